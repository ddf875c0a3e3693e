using System;

namespace LorleVo.Services;

/// <summary>
/// Desk file locations sit under one root:
///   %AppData%\ElreMex Desk\
///     licence.json          licence state
///     settings.json         shop defaults
///     jobs\                 local jobs folder
/// The jobs folder can be pinned with settings JobsRootOverride or moved to OneDrive.
/// </summary>
public sealed class AppPaths
{
    public const string DeskFolderName = "ElreMex Desk";
    public const string JobsFolderName = "jobs";
    public const string LicenceFileName = "licence.json";
    public const string SettingsFileName = "settings.json";

    public AppPaths()
    {
        // The root is a fixed folder under the user's roaming AppData, so all settings, licence
        // and local jobs follow that user profile.
        LocalDeskRoot = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            DeskFolderName);
        LicenceFile = System.IO.Path.Combine(LocalDeskRoot, LicenceFileName);
        SettingsFile = System.IO.Path.Combine(LocalDeskRoot, SettingsFileName);
        LocalJobsRoot = System.IO.Path.Combine(LocalDeskRoot, JobsFolderName);

        // The first variable that is set wins, in order OneDrive, OneDriveConsumer,
        // OneDriveCommercial; if none is set OneDriveJobsRoot stays null.
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive")
            ?? Environment.GetEnvironmentVariable("OneDriveConsumer")
            ?? Environment.GetEnvironmentVariable("OneDriveCommercial");
        if (!string.IsNullOrWhiteSpace(oneDrive))
            OneDriveJobsRoot = System.IO.Path.Combine(oneDrive, DeskFolderName, JobsFolderName);
    }

    public string LocalDeskRoot { get; }
    public string LocalJobsRoot { get; }
    public string LicenceFile { get; }
    public string SettingsFile { get; }
    public string? OneDriveJobsRoot { get; }

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists, so this can be called on
    /// every start.
    /// </summary>
    public void EnsureLocalDesk()
    {
        System.IO.Directory.CreateDirectory(LocalDeskRoot);
        System.IO.Directory.CreateDirectory(LocalJobsRoot);
    }

    /// <summary>
    /// Resolve jobs folder: the override first, then OneDrive when on, else the local folder.
    /// </summary>
    public string ResolveJobsRoot(Models.AppSettings settings)
    {
        // The override is used as typed apart from trimming; the folder is not checked or created
        // here.
        if (!string.IsNullOrWhiteSpace(settings.JobsRootOverride))
            return settings.JobsRootOverride!.Trim();
        // Turning on OneDrive has no effect on a PC where no OneDrive variable was set; jobs then
        // stay local.
        if (settings.UseOneDriveJobs && !string.IsNullOrWhiteSpace(OneDriveJobsRoot))
            return OneDriveJobsRoot!;
        return LocalJobsRoot;
    }
}
