/*
 * Wraps a Velopack UpdateManager built from a fixed web feed and channel, and turns its results
 * into user-facing text. TryCreate returns a manager only when this process runs from an installed
 * package. StatusLine and CheckMessageAsync each build a fresh manager through it and fall back to
 * instructions when there is none. CheckMessageAsync checks the feed, stops if a job window is
 * open, asks the user, then downloads the update and applies it with a restart. Errors from those
 * steps come back as message text rather than exceptions.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace LorleVo.Services;

/// <summary>
/// Automatic updates for an installed Desk.
/// Channel must match vpk pack: --channel win-x86
/// </summary>
public sealed class DeskUpdater
{
    public string FeedUrl => "https://updates.example/app/";
    public string Channel => "win-x86";

    public bool IsPackagedInstall
    {
        get
        {
            try
            {
                // Any failure while building the manager or reading IsInstalled counts as not
                // installed.
                var mgr = new UpdateManager(new SimpleWebSource(FeedUrl), new UpdateOptions { ExplicitChannel = Channel });
                return mgr.IsInstalled;
            }
            catch { return false; }
        }
    }

    public UpdateManager? TryCreate()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(FeedUrl), new UpdateOptions
            {
                ExplicitChannel = Channel
            });
            // Returns null for a non-installed run, which both callers below treat as the case
            // where no update can run.
            return mgr.IsInstalled ? mgr : null;
        }
        catch { return null; }
    }

    public string StatusLine()
    {
        var mgr = TryCreate();
        if (mgr is null)
            return "This copy was launched from source or publish\\ — not Setup.exe. Update check cannot download until you run scripts\\pack-velopack.cmd and install Releases\\LorleVo-Setup.exe.";
        // A null CurrentVersion falls back to the literal version text.
        var v = mgr.CurrentVersion?.ToString() ?? "3.0.0";
        return $"Installed {v} · channel {Channel} · feed {FeedUrl}";
    }

    public async Task<string> CheckMessageAsync()
    {
        var mgr = TryCreate();
        if (mgr is null)
        {
            return
                "No update check ran.\n\n" +
                "This process is not a Velopack install (dotnet run / publish\\LorleVo.exe).\n" +
                "Feed would be: " + FeedUrl + "releases." + Channel + ".json\n\n" +
                "To test the button for real:\n" +
                "1. scripts\\publish-win-x86.cmd\n" +
                "2. dotnet tool install -g vpk --version 1.2.0\n" +
                "3. scripts\\pack-velopack.cmd\n" +
                "4. Run Releases\\LorleVo-Setup.exe\n" +
                "5. Check for update from that installed copy.\n\n" +
                "The site feed is empty this week, so an installed copy should then say the feed is empty or offline — not silent.";
        }

        try
        {
            var info = await mgr.CheckForUpdatesAsync();
            // A null result means the feed has no release newer than the running one.
            if (info is null)
                return "Checked " + DateTime.Now.ToString("t") + ". No newer build than " + (mgr.CurrentVersion) + " on " + FeedUrl;

            // The open-job check runs only after a newer build is found and before the prompt, so
            // nothing is downloaded or restarted while a job workspace is shown.
            if (JobIsOpen())
                return "Finish or close the job, then check for update.";

            var newer = info.TargetFullRelease.Version;
            var ok = System.Windows.MessageBox.Show(
                System.Windows.Application.Current?.MainWindow,
                newer + " is on the feed.\nDownload and restart Desk now?",
                "Desk update",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (ok != System.Windows.MessageBoxResult.Yes)
                return "Checked " + DateTime.Now.ToString("t") + ". " + newer + " is on the feed. Not downloaded.";

            // The download finishes before apply; a No answer above returns before anything is
            // downloaded.
            await mgr.DownloadUpdatesAsync(info);
            mgr.ApplyUpdatesAndRestart(info);
            return "Checked " + DateTime.Now.ToString("t") + ". Restarting into " + newer + ".";
        }
        catch (Exception ex)
        {
            return "Checked " + DateTime.Now.ToString("t") + ". Feed error: " + ex.Message + "\n" + FeedUrl + "releases." + Channel + ".json";
        }
    }

    private static bool JobIsOpen()
    {
        var app = System.Windows.Application.Current;
        if (app is null) return false;
        foreach (System.Windows.Window w in app.Windows)
            if (w.Content is System.Windows.DependencyObject content && ContainsJob(content))
                return true;
        return false;
    }

    private static bool ContainsJob(System.Windows.DependencyObject node)
    {
        // Matches on the runtime type name, searching depth-first from each window's content and
        // following a ContentControl's Content as well as its visual children.
        if (node.GetType().Name == "JobWorkspaceWindow")
            return true;
        if (node is System.Windows.Controls.ContentControl cc && cc.Content is System.Windows.DependencyObject child)
            if (ContainsJob(child)) return true;
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
            if (ContainsJob(System.Windows.Media.VisualTreeHelper.GetChild(node, i)))
                return true;
        return false;
    }
}
