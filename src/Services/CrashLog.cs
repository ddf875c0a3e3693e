/*
 * Records unhandled exceptions to a single text file under the roaming application-data folder and
 * can zip that file for sending. Install hooks the AppDomain and unobserved-task events, and both
 * call Write. Each crash overwrites the previous report, so only the latest survives. ZipLast
 * reads that same file, so it only works after Write has run at least once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace LorleVo.Services;

/// <summary>
/// Writes unhandled crashes to a file for support.
/// ZipLast packs the last crash into a zip for email.
/// </summary>
public static class CrashLog
{
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ElreMex Desk", "crashes");

    public static string LastPath => Path.Combine(DirectoryPath, "last-crash.txt");
    public static bool HasLast => File.Exists(LastPath);

    public static void Install()
    {
        // Each call adds another pair of handlers, so calling Install twice writes every crash
        // twice.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Exception objects that are not Exception instances are not written.
            if (e.ExceptionObject is Exception ex) Write(ex, "AppDomain");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(e.Exception, "Task");
            e.SetObserved();
        };
    }

    public static void Write(Exception ex, string source)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var body = string.Join(Environment.NewLine,
                "ElreMex Desk 3.0.0",
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                "Source: " + source,
                "OS: " + Environment.OSVersion,
                "",
                ex.ToString());
            File.WriteAllText(LastPath, body);
        }
        catch { /* never throw from crash handler */ }
    }

    /// <summary>Zip last-crash.txt for drag-drop / email.</summary>
    public static void ZipLast(string zipPath)
    {
        if (!HasLast) throw new FileNotFoundException("No crash has been recorded on this PC yet.", LastPath);
        var dir = Path.GetDirectoryName(zipPath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        // ZipFile.Open in Create mode throws if the file already exists, so an older zip at the
        // same path is removed first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(LastPath, "last-crash.txt");
    }
}
