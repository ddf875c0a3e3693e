using System;
using System.Diagnostics;
using System.IO;

namespace LorleVo.Services;

/// <summary>
/// Contact support through the mail client and select the zip in Explorer.
/// </summary>
public static class SupportMail
{
    public static void Send(string zipPath, string subject, string intro)
    {
        var body = intro + "\n\nFile: " + Path.GetFileName(zipPath) + "\n" + zipPath +
                   "\n\nAttach the zip if the mail window did not include it.";
        // Subject and body are escaped so spaces, newlines and & survive inside the mailto URI.
        var mailto = "mailto:support@deskmail.example" +
                     "?subject=" + Uri.EscapeDataString(subject) +
                     "&body=" + Uri.EscapeDataString(body);
        // mailto cannot attach files, which is why the body asks the user to attach the zip.
        Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
        // select the zip so it can be dragged into the mail in one motion if needed
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{zipPath}\"") { UseShellExecute = true });
    }
}
