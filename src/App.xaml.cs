/*
 * Starts the desktop app along one of three paths chosen from the command-line arguments. The
 * constructor runs the Velopack bootstrap first. OnStartup then either runs a road-load
 * self-check, imports job pack zips, or opens the home window. The two command-line modes write a
 * plain text log under the temp folder and shut down with an exit code. Only the window path
 * installs crash logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using LorleVo.Services;
using LorleVo.Services.Logs;
using LorleVo.Views;
using Velopack;

namespace LorleVo;

public partial class App : Application
{
    /// <summary>
    /// Hides the base Current with a cast to App, so callers reach Services without casting it
    /// themselves.
    /// </summary>
    public static new App Current => (App)Application.Current;
    /// <summary>
    /// One AppServices instance is created with the App; the import mode and HomeWindow both use
    /// it.
    /// </summary>
    public AppServices Services { get; } = new();

    public App()
    {
        // Packed-build bootstrap. Must run before anything heavy; auto-apply
        // on startup stays off.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();
    }

    /// <summary>
    /// The check flag is matched at any position in the arguments, and it is tested before the
    /// import mode.
    /// </summary>
    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Self-check of the road-load computations, then exit. Optionally also
        // writes the reports to a temp folder.
        if (e.Args.Any(a => string.Equals(a, "--check-roadload", StringComparison.OrdinalIgnoreCase)))
        {
            // The file name is fixed, so each run overwrites the previous log.
            var path = Path.Combine(Path.GetTempPath(), "smartdesk-roadload.txt");
            int code;
            using (var sw = new StreamWriter(path))
            {
                // The value from Run becomes the process exit code passed to Shutdown below.
                code = RoadLoadCheck.Run(sw);
                if (e.Args.Any(a => string.Equals(a, "--write-reports", StringComparison.OrdinalIgnoreCase)))
                {
                    var dir = Path.Combine(Path.GetTempPath(), "smartdesk-reports-3000");
                    RoadLoadCheck.WriteReports(dir);
                    sw.WriteLine("reports=" + dir);
                }
                sw.WriteLine("exit=" + code);
            }
            // Returning here means no window is created and no crash handler is installed.
            Shutdown(code);
            return;
        }

        // Job pack import. After it runs it exits - no window, no
        // dispatcher. For driving the import by hand.
        var mode = e.Args.FirstOrDefault();
        // The import mode is recognised only as the first argument.
        if (mode is not null && string.Equals(mode, "--import-pack", StringComparison.OrdinalIgnoreCase))
        {
            var logPath = Path.Combine(Path.GetTempPath(), "smartdesk-import.txt");
            var code = 0;
            using (var sw = new StreamWriter(logPath))
            {
                // rest[0] is the jobs folder and every later entry is a zip; for example,
                // "--import-pack D:\jobs a.zip b.zip" imports a.zip and b.zip into D:\jobs.
                var rest = e.Args.Skip(1).ToArray();
                if (rest.Length < 2) { sw.WriteLine("need a jobs folder and at least one zip"); code = 1; }
                else
                {
                    foreach (var zip in rest.Skip(1))
                    {
                        // Each zip gets its own try, so one failure is logged and the loop goes
                        // on, but it leaves exit code 1.
                        try
                        {
                            var imp = Services.Jobs.ImportPack(zip, rest[0], true);
                            sw.WriteLine("rego=" + imp.Rego);
                            sw.WriteLine("id=" + imp.Id);
                            sw.WriteLine("saved=" + imp.FilePath);
                            // These lines log only whether each extracted file exists
                            // (True/False), not its contents.
                            sw.WriteLine("factory=" + File.Exists(imp.FactoryLog));
                            sw.WriteLine("modified=" + File.Exists(imp.ModifiedLog));
                            sw.WriteLine("ecu=" + File.Exists(imp.FactoryEcu));
                            sw.WriteLine("idtext=" + File.Exists(imp.IdText));
                            sw.WriteLine("---");
                        }
                        catch (Exception ex) { sw.WriteLine("fail=" + zip); sw.WriteLine(ex.GetBaseException().Message); code = 1; }
                    }
                }
                sw.WriteLine("exit=" + code);
            }
            Shutdown(code);
            return;
        }

        Services.Paths.EnsureLocalDesk();

        // A crash must leave something to read. Without this the tool dies silently.
        CrashLog.Install();
        // Setting Handled keeps the app running after an exception on the UI thread; the error is
        // logged and then shown to the user.
        DispatcherUnhandledException += (_, args) =>
        {
            CrashLog.Write(args.Exception, "UI");
            args.Handled = true;
            MessageBox.Show(args.Exception.Message, "ElreMex Desk",
                MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // The window receives the shared services, and assigning MainWindow makes it the
        // application's main window.
        var home = new HomeWindow(Services);
        MainWindow = home;
        home.Show();
    }
}
