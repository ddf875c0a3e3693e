/*
 * Lists stored jobs that match the search box text. The list reloads when the window is built, on
 * the search button or Enter, after a delete and after an opened job closes. Opening a job puts a
 * workspace control in a maximized modal window, owned by this window's owner or by this window if
 * it has none.
 */
using System.Windows;
using System.Windows.Input;
using LorleVo.Models;

namespace LorleVo.Views;

public partial class HistoryWindow : Window
{
    private readonly AppServices _services;

    public HistoryWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        // Every reload uses the current search text, so the filter stays in place after deleting
        // or closing a job.
        var jobs = _services.Jobs.Search(SearchBox.Text);
        JobList.ItemsSource = jobs;
        EmptyLine.Text = jobs.Count == 0
            ? $"No jobs in {_services.Jobs.JobsRoot}"
            : $"{jobs.Count} job(s) — double-click to open. Overlay loads the attached logs.";
    }

    private void OnSearch(object sender, RoutedEventArgs e) => Reload();

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Reload();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e) => OpenSelected();

    private void OnOpen(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // With no selected job, delete does nothing, and so does open.
        if (JobList.SelectedItem is not JobRecord job)
            return;
        if (MessageBox.Show(this,
                $"Remove this stored job file?\nPrinted PDFs are not deleted.\n\n{job.DisplayTitle}",
                "Delete job?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _services.Jobs.Delete(job);
        Reload();
    }

    private void OpenSelected()
    {
        if (JobList.SelectedItem is not JobRecord job)
            return;
        var ws = new JobWorkspaceWindow(_services, job);
        var host = new Window
        {
            Title = $"{job.DisplayTitle} — ElreMex Desk",
            Content = ws,
            Owner = Owner ?? this,
            WindowState = WindowState.Maximized,
            Background = Background
        };
        // The workspace closes its host through this event. ShowDialog blocks until then, so the
        // reload that follows sees any changes the job made.
        ws.RequestClose += () => host.Close();
        host.ShowDialog();
        Reload();
    }
}
