/*
 * Shows the job history list and, in its place, one job workspace at a time, by swapping the
 * visibility of the HistoryRoot and WorkspaceHost panels. Each load or activation re-reads the
 * licence, settings and job list, so the badge, shop line, New job button and list follow changes
 * made in other windows. The New job and Open buttons pass a licence check, then build a workspace
 * whose RequestClose event brings the list back and refreshes it. Delete, import and the
 * jobs-folder button go through the shared job service. Two screenshot paths capture the home view
 * and a briefly shown settings window into one folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using LorleVo.Models;
using LorleVo.Services;

namespace LorleVo.Views;

/// <summary>
/// Home window. Job workspaces are hosted inside this window.
/// </summary>
public partial class HomeWindow : Window
{
    /// <summary>
    /// Shared service container that supplies the licence, settings, jobs, paths and updater read
    /// throughout this window.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Stays false until the first ReloadHistory call and only controls the one-time restore of
    /// removed jobs.
    /// </summary>
    private bool _firstPaintDone;

    public HomeWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // Both Loaded and Activated refresh, so coming back from the settings or licence dialog or
        // from another app picks up a new licence state or changed job files.
        Loaded += (_, _) =>
        {
            RefreshGate();
            ReloadHistory();
        };
        Activated += (_, _) =>
        {
            RefreshGate();
            ReloadHistory();
        };
    }

    /// <summary>
    /// Reads the licence once, applies it to the caption, badge and New job button, and returns
    /// that same reading so RequireLicence acts on it. There are three cases: a usable trial gets a
    /// faint grey badge and muted text, a usable full licence gets green with OkBrush, and an
    /// unusable licence gets red with BadBrush.
    /// </summary>
    private LicenceStatus RefreshGate()
    {
        var st = _services.CurrentLicence();
        LicenceCaption.Text = st.Caption;
        FooterPath.Text = $"Jobs: {_services.Jobs.JobsRoot}   ·   {_services.Updater.StatusLine()}";
        var settings = _services.Settings.Load();
        // A blank or whitespace shop name falls back to a fixed default. The location adds a " · "
        // separator only when it is present, for example "Shop · Town".
        var shop = string.IsNullOrWhiteSpace(settings.ShopName) ? "ElreMex Solutions" : settings.ShopName.Trim();
        var loc = string.IsNullOrWhiteSpace(settings.ShopLocation) ? "" : " · " + settings.ShopLocation.Trim();
        if (ShopLine is not null) ShopLine.Text = shop + loc;
        var gated = !st.CanUseApp;
        // Only the New job button is disabled here; opening an existing job checks again in
        // RequireLicence.
        NewJobButton.IsEnabled = !gated;
        if (st.CanUseApp && st.IsTrial)
        {
            LicenceBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x22, 0x8A, 0x96, 0xA3));
            LicenceCaption.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
        }
        else if (st.CanUseApp)
        {
            LicenceBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x33, 0x3D, 0x9B, 0x6E));
            LicenceCaption.Foreground = (System.Windows.Media.Brush)FindResource("OkBrush");
        }
        else
        {
            LicenceBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x33, 0xC9, 0x4C, 0x4C));
            LicenceCaption.Foreground = (System.Windows.Media.Brush)FindResource("BadBrush");
        }
        return st;
    }

    private void ReloadHistory()
    {
        // First paint must not wait on WPF bindings or require pressing Search. Only the first
        // load brings removed jobs back into an empty list, so deleting the last job sticks.
        if (!_firstPaintDone && _services.Jobs.List().Count == 0)
            _services.Jobs.RestoreRemoved();
        _firstPaintDone = true;
        // ItemsSource gets a fresh result each time, so the current selection is dropped on every
        // reload.
        var rows = _services.Jobs.Search(SearchBox.Text);
        JobList.ItemsSource = rows;
        if (SearchHint is not null)
            SearchHint.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Lists with no results name the jobs folder being searched; otherwise the count is shown
        // with a usage hint.
        EmptyLine.Text = rows.Count == 0
            ? $"No jobs in {_services.Jobs.JobsRoot}. Blank drafts stay hidden."
            : $"{rows.Count} job(s) — double-click to open. Overlay loads the logs on that job.";
    }

    /// <summary>
    /// Returns true at once when licensed. Otherwise it explains the block, opens the licence
    /// dialog modally and re-reads the licence after it closes, so a key entered there lets the
    /// action go on without a second click.
    /// </summary>
    private bool RequireLicence()
    {
        var st = RefreshGate();
        if (st.CanUseApp) return true;
        MessageBox.Show(this, "This PC needs a licence key before a new job can open.",
            "Licence required", MessageBoxButton.OK, MessageBoxImage.Information);
        OpenLicence();
        return _services.CurrentLicence().CanUseApp;
    }

    private void OnNewJob(object sender, RoutedEventArgs e)
    {
        if (!RequireLicence()) return;
        OpenWorkspace(null);
    }

    private void OnSearch(object sender, RoutedEventArgs e) => ReloadHistory();

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ReloadHistory();
    }

    /// <summary>
    /// Only toggles the hint; the list is filtered only on Enter or the Search button.
    /// </summary>
    private void OnSearchText(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (SearchHint is not null)
            SearchHint.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void OnOpenClick(object sender, RoutedEventArgs e) => OpenSelected();

    private void OnOpen(object? sender, MouseButtonEventArgs e) => OpenSelected();

    /// <summary>
    /// The licence is checked before the selection, so an unlicensed PC gets the licence prompt
    /// even when no job is selected.
    /// </summary>
    private void OpenSelected()
    {
        if (!RequireLicence()) return;
        if (JobList.SelectedItem is not JobRecord job)
        {
            MessageBox.Show(this, "Select a job in the history list first.",
                "History", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenWorkspace(job);
    }

    /// <summary>
    /// These public entry points open the workspace without the licence check.
    /// </summary>
    public void OpenJob(JobRecord job) => OpenWorkspace(job);

    public void OpenFromHistory(JobRecord job) => OpenWorkspace(job);

    /// <summary>
    /// Each call builds a new workspace and replaces any hosted one. ShowHistory is subscribed
    /// before the workspace is shown, so its close request returns to the list.
    /// </summary>
    private void OpenWorkspace(JobRecord? job)
    {
        var ws = new JobWorkspaceWindow(_services, job);
        ws.RequestClose += ShowHistory;
        HistoryRoot.Visibility = Visibility.Collapsed;
        WorkspaceHost.Content = ws;
        WorkspaceHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Briefly shows the history view in front of the current workspace to capture it, then puts
    /// the workspace back. The UpdateLayout calls force a layout pass so each capture reflects the
    /// swapped visibility.
    /// </summary>
    public void CaptureHomeAndSettings(string dir)
    {
        var keepWs = WorkspaceHost.Content;
        WorkspaceHost.Visibility = Visibility.Collapsed;
        HistoryRoot.Visibility = Visibility.Visible;
        UpdateLayout();
        ScreenshotPack.CaptureElement(this, Path.Combine(dir, "01-home.png"));
        HistoryRoot.Visibility = Visibility.Collapsed;
        WorkspaceHost.Visibility = Visibility.Visible;
        WorkspaceHost.Content = keepWs;
        UpdateLayout();
        // A failure capturing settings is swallowed so the home capture already written is kept;
        // the settings window is closed either way.
        SettingsWindow? s = null;
        try
        {
            // The settings window is owned by this window and kept out of the taskbar while it is
            // shown only to be captured.
            s = new SettingsWindow(_services) { Owner = this, ShowInTaskbar = false };
            s.Show();
            s.UpdateLayout();
            ScreenshotPack.CaptureElement(s, Path.Combine(dir, "08-settings.png"));
        }
        catch
        {
        }
        finally
        {
            s?.Close();
        }
    }

    /// <summary>
    /// Unsubscribes first so the discarded workspace no longer holds a handler on this window, then
    /// shows the list, refreshes the licence and history, and brings the window to the front.
    /// </summary>
    private void ShowHistory()
    {
        if (WorkspaceHost.Content is JobWorkspaceWindow ws)
            ws.RequestClose -= ShowHistory;
        WorkspaceHost.Content = null;
        WorkspaceHost.Visibility = Visibility.Collapsed;
        HistoryRoot.Visibility = Visibility.Visible;
        RefreshGate();
        ReloadHistory();
        Activate();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (JobList.SelectedItem is not JobRecord job)
        {
            MessageBox.Show(this, "Select a job to delete.", "History",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var ok = MessageBox.Show(this,
            $"This job JSON is shared with Python Desk.\nIt will be moved to jobs\\_removed, not erased.\n\n{job.DisplayTitle}",
            "Delete job?", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the box, cancels the delete.
        if (ok != MessageBoxResult.Yes) return;
        _services.Jobs.Delete(job);
        ReloadHistory();
    }

    private void OnJobsFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // With UseShellExecute the shell opens the folder path in its default handler; a
            // missing folder or a failed launch shows the exception message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_services.Jobs.JobsRoot)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Jobs folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnScreenshotPack(object sender, RoutedEventArgs e)
    {
        try
        {
            // CaptureHome writes the home image and returns the folder that the settings image is
            // then saved into.
            var dir = ScreenshotPack.CaptureHome(this, _services.Paths.LocalDeskRoot);
            var saved = "Home + Settings";
            SettingsWindow? s = null;
            try
            {
                // Manual placement with Left at -32000 keeps the settings window off screen while
                // it is shown for the capture.
                s = new SettingsWindow(_services)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -32000
                };
                s.Show();
                ScreenshotPack.CaptureElement(s, Path.Combine(dir, "08-settings.png"));
            }
            catch (Exception ex)
            {
                // The home capture is kept; the message says the settings image is missing.
                saved = "Home only (Settings failed: " + ex.Message + ")";
            }
            finally
            {
                s?.Close();
            }
            MessageBox.Show(this, $"Saved {saved} to\n{dir}", "Shot pack",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Reached when the home capture itself fails, so no success message is shown.
            MessageBox.Show(this, ex.Message, "Shot pack", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until settings close. Afterwards an open workspace reapplies the
        // workshop settings, and the gate and list are refreshed.
        new SettingsWindow(_services) { Owner = this }.ShowDialog();
        if (WorkspaceHost.Content is JobWorkspaceWindow ws)
            ws.ApplyWorkshop();
        RefreshGate();
        ReloadHistory();
    }

    private void OnLicence(object sender, RoutedEventArgs e) => OpenLicence();

    private void OpenLicence()
    {
        new LicenceWindow(_services) { Owner = this }.ShowDialog();
        RefreshGate();
    }

    private void OnImportPack(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Import ElreMex Desk job pack",
            Filter = "Job pack zip|*.zip|All|*.*"
        };
        // A cancelled dialog returns false or null, and both stop here.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The history list is reloaded before the workspace opens, so the imported job is
            // already listed when the user returns to the list.
            var job = _services.Jobs.ImportPack(dlg.FileName);
            ReloadHistory();
            OpenWorkspace(job);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Import pack", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
