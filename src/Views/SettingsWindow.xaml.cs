/*
 * Settings dialog that loads the saved AppSettings once in the constructor and copies them into
 * the controls. It writes them back only when OnSave runs, which saves and closes with
 * DialogResult true. Other buttons work apart from that save: an update check through the shared
 * updater, opening the user guide PDF, zipping the last crash report with a support mail, and
 * choosing or clearing the shop logo with a preview. Logo changes touch only the controls until
 * OnSave stores the path.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using LorleVo.Models;
using LorleVo.Services;
using LorleVo.Services.Reports;

namespace LorleVo.Views;

public partial class SettingsWindow : Window
{
    private readonly AppServices _services;
    private readonly AppSettings _settings;

    public SettingsWindow(AppServices services)
    {
        _services = services;
        _settings = services.Settings.Load();
        InitializeComponent();

        ShopNameBox.Text = _settings.ShopName;
        LogoPathBox.Text = _settings.LogoPath ?? "";
        ShowLogoPreview(LogoPathBox.Text);
        LocationBox.Text = _settings.ShopLocation;
        EmailBox.Text = _settings.Email;
        TechBox.Text = _settings.Technician;
        // A blank stored tool falls back to a fixed default name; OnSave applies the same default,
        // so the field is never saved blank.
        ToolBox.Text = string.IsNullOrWhiteSpace(_settings.DiagnosticTool)
            ? "Scanmatik SM3 + Techstream" : _settings.DiagnosticTool;
        WorkshopLiveBox.IsChecked = _settings.WorkshopLive;
        OneDriveBox.IsChecked = _settings.UseOneDriveJobs;
        JobsOverrideBox.Text = _settings.JobsRootOverride ?? string.Empty;
        AutograbKeyBox.Text = _settings.AutograbKey ?? "";
        J2534Line.Text = _services.J2534.StatusText;
        UpdateLine.Text = _services.Updater.StatusLine();
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the message box is closed, so checks cannot overlap; any
        // exception becomes message text, so this async void handler does not throw.
        CheckUpdateButton.IsEnabled = false;
        UpdateLine.Text = "Checking…";
        string msg;
        try { msg = await _services.Updater.CheckMessageAsync(); }
        catch (Exception ex) { msg = "Update check crashed: " + ex.Message; }
        // The status line gets the message flattened to one line, while the box below shows it
        // with its line breaks.
        UpdateLine.Text = msg.Replace("\n", " ").Trim();
        MessageBox.Show(this, msg, "Desk update", MessageBoxButton.OK, MessageBoxImage.Information);
        CheckUpdateButton.IsEnabled = true;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _settings.ShopName = ShopNameBox.Text.Trim();
        _settings.LogoPath = LogoPathBox.Text.Trim();
        _settings.ShopLocation = LocationBox.Text.Trim();
        _settings.Email = EmailBox.Text.Trim();
        _settings.Technician = TechBox.Text.Trim();
        _settings.DiagnosticTool = string.IsNullOrWhiteSpace(ToolBox.Text)
            ? "Scanmatik SM3 + Techstream" : ToolBox.Text.Trim();
        _settings.WorkshopLive = WorkshopLiveBox.IsChecked == true;
        _settings.UseOneDriveJobs = OneDriveBox.IsChecked == true;
        var o = JobsOverrideBox.Text.Trim();
        // A blank override is stored as null so AppPaths.ResolveJobsRoot falls through to the
        // OneDrive or local jobs folder.
        _settings.JobsRootOverride = string.IsNullOrWhiteSpace(o) ? null : o;
        // A blank key is saved as an empty string, which makes AutoGrabClient.LookupAsync refuse
        // to run.
        _settings.AutograbKey = AutograbKeyBox.Text.Trim();
        _services.Settings.Save(_settings);
        DialogResult = true;
    }

    private void OnUserGuide(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = System.IO.Path.Combine(_services.Paths.LocalDeskRoot,
                "ElreMex_Desk_User_Guide.pdf");
            // UserGuide.Write is called on every click before the PDF is opened with its
            // associated program; any failure is shown as a warning.
            UserGuide.Write(path);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "User guide", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCrashLog(object sender, RoutedEventArgs e)
    {
        // Checking here gives an information message instead of the FileNotFoundException that
        // ZipLast would throw.
        if (!CrashLog.HasLast)
        {
            MessageBox.Show(this,
                "No crash has been recorded on this PC yet.",
                "Crash log", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The zip goes to the desktop with a yyyyMMdd-HHmmss timestamp in its name, so clicks
            // in different seconds make separate files.
            var zip = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                $"ElreMex-last-crash-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            CrashLog.ZipLast(zip);
            SupportMail.Send(zip, "ElreMex Desk 3.0.0 crash", "Last crash from this PC.");
            MessageBox.Show(this,
                "Crash zip saved:\n" + zip +
                "\n\nA mail window should open to support@deskmail.example.\nAttach that zip if it is not already on the message.",
                "Crash log", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Crash log", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnBrowseLogo(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Business logo",
            Filter = "Logo (PNG or JPG)|*.png;*.jpg;*.jpeg"
        };
        if (dlg.ShowDialog(this) != true) return;
        // The box receives the path TryInstall returns, not the picked file; a null return means
        // no logo was installed, and its message is shown.
        var installed = ShopBrand.TryInstall(dlg.FileName, out var message);
        if (installed == null)
        {
            MessageBox.Show(this, message, "Logo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        LogoPathBox.Text = installed;
        ShowLogoPreview(installed);
    }

    private void OnClearLogo(object sender, RoutedEventArgs e)
    {
        // Clears only the controls; the stored path becomes empty on the next OnSave.
        LogoPathBox.Text = "";
        LogoPreview.Source = null;
    }

    private void ShowLogoPreview(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        { LogoPreview.Source = null; return; }
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole image at EndInit so the file is not held open, and Freeze
            // makes the bitmap immutable; a relative path or unreadable image is caught and leaves
            // no preview.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            LogoPreview.Source = image;
        }
        catch { LogoPreview.Source = null; }
    }
}
