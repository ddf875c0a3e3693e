using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorleVo.Models;

namespace LorleVo.Services;

/// <summary>
/// Jobs are JSON files under the jobs root:
///   &lt;id&gt;.json            a job saved on this desk
///   &lt;rego or id&gt;\job.json  an imported job pack, next to its unpacked logs and ECU files
///   _removed\            deleted jobs, moved here rather than erased
/// </summary>
public sealed class JobStore
{
    public const string RemovedFolderName = "_removed";

    private readonly AppPaths _paths;
    private readonly SettingsStore _settings;

    public JobStore(AppPaths paths, SettingsStore settings)
    {
        _paths = paths;
        _settings = settings;
    }

    /// <summary>
    /// Settings are read on every call, so a jobs folder changed in Settings applies at once.
    /// </summary>
    public string JobsRoot => _paths.ResolveJobsRoot(_settings.Load());

    /// <summary>
    /// Blank drafts (a new job closed before anything was typed) are left out. Newest first.
    /// </summary>
    public List<JobRecord> List()
    {
        var root = JobsRoot;
        if (!Directory.Exists(root)) return new List<JobRecord>();
        var files = Directory.EnumerateFiles(root, "*.json")
            .Concat(Directory.EnumerateDirectories(root)
                .Where(d => !string.Equals(Path.GetFileName(d), RemovedFolderName, StringComparison.OrdinalIgnoreCase))
                .Select(d => Path.Combine(d, "job.json"))
                .Where(File.Exists));
        return files.Select(JobRecord.TryLoad)
            .Where(j => j is not null && !j.LooksEmpty)
            .Cast<JobRecord>()
            .OrderByDescending(Newest)
            .ToList();
    }

    /// <summary>
    /// Every word of the text must appear somewhere in the job's SearchBlob, in any case. Blank
    /// text gives every job.
    /// </summary>
    public List<JobRecord> Search(string? text)
    {
        var words = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return List().Where(j => words.All(w => j.SearchBlob.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    public void Save(JobRecord job)
    {
        job.TouchUpdated();
        // A new job has no file yet: it is written to the jobs root, named by its id.
        if (string.IsNullOrWhiteSpace(job.FilePath))
            job.FilePath = Path.Combine(JobsRoot, job.Id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(job.FilePath)!);
        File.WriteAllText(job.FilePath, job.Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A job saved as folder\job.json moves with its whole folder; a job saved as &lt;id&gt;.json
    /// moves alone. A name already taken in _removed gets a -2, -3, ... suffix.
    /// </summary>
    public void Delete(JobRecord job)
    {
        var removed = Path.Combine(JobsRoot, RemovedFolderName);
        Directory.CreateDirectory(removed);
        if (string.Equals(Path.GetFileName(job.FilePath), "job.json", StringComparison.OrdinalIgnoreCase))
        {
            var folder = Path.GetDirectoryName(job.FilePath)!;
            Directory.Move(folder, FreeName(Path.Combine(removed, Path.GetFileName(folder))));
        }
        else
            File.Move(job.FilePath, FreeName(Path.Combine(removed, Path.GetFileName(job.FilePath))));
    }

    /// <summary>Moves every file and folder in _removed back into the jobs root.</summary>
    public void RestoreRemoved()
    {
        var root = JobsRoot;
        var removed = Path.Combine(root, RemovedFolderName);
        if (!Directory.Exists(removed)) return;
        foreach (var file in Directory.GetFiles(removed))
            File.Move(file, FreeName(Path.Combine(root, Path.GetFileName(file))));
        foreach (var dir in Directory.GetDirectories(removed))
            Directory.Move(dir, FreeName(Path.Combine(root, Path.GetFileName(dir))));
    }

    public JobRecord ImportPack(string zipPath) => ImportPack(zipPath, JobsRoot, false);

    /// <summary>
    /// Unpacks a Job Pack, as the workspace's Save Job Pack writes it, into jobsRoot\&lt;rego or
    /// id&gt;, points the job's file keys at the unpacked copies and saves it there as job.json.
    /// With overwrite an earlier import in that folder is replaced; without it a free folder name
    /// is taken.
    /// </summary>
    public JobRecord ImportPack(string zipPath, string jobsRoot, bool overwrite)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.GetEntry("job.json")
            ?? throw new InvalidOperationException($"{Path.GetFileName(zipPath)} is not a job pack: it has no job.json.");
        JsonObject data;
        using (var stream = entry.Open())
            data = JsonNode.Parse(stream) as JsonObject
                ?? throw new InvalidOperationException($"{Path.GetFileName(zipPath)} is not a job pack: its job.json holds no job.");
        // The zip stands in as the job's file until it is saved, so a pack with neither rego nor
        // id is named after the zip.
        var job = new JobRecord(data, zipPath);
        var folder = Path.Combine(jobsRoot, string.IsNullOrWhiteSpace(job.Rego) ? job.Id : job.Rego.Trim());
        if (!overwrite)
            folder = FreeName(folder);
        else if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        zip.ExtractToDirectory(folder);

        // A key is pointed at its unpacked copy only when the pack holds that file; keys for files
        // the pack lacks keep their old value.
        void Point(string key, string? file)
        {
            if (File.Exists(file)) job.Set(key, file);
        }
        // The ECU copies keep their source extension, e.g. ecu/factory.bin.
        string? Ecu(string stem)
        {
            var dir = Path.Combine(folder, "ecu");
            return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, stem + ".*").FirstOrDefault() : null;
        }
        Point("factory_path", Path.Combine(folder, "logs", "factory.csv"));
        Point("tuned_path", Path.Combine(folder, "logs", "modified.csv"));
        Point("mid_path", Path.Combine(folder, "logs", "mid.csv"));
        Point("factory_ecu", Ecu("factory"));
        Point("modified_ecu", Ecu("modified"));
        Point("id_text", Path.Combine(folder, "id.txt"));
        // PCAN traces keep their own file names in pcan/. Keys such as pcan_bitrate name no file
        // there and stay as they are.
        foreach (var key in data.Select(kv => kv.Key).Where(k => k.StartsWith("pcan_", StringComparison.Ordinal)).ToList())
            Point(key, Path.Combine(folder, "pcan", Path.GetFileName(job.GetString(key) ?? "")));

        job.FilePath = Path.Combine(folder, "job.json");
        Save(job);
        return job;
    }

    /// <summary>Newest means last saved (JobRecord.Updated).</summary>
    private static DateTimeOffset Newest(JobRecord job) => job.Updated ?? DateTimeOffset.MinValue;

    /// <summary>The path itself when nothing is there, else the first free name-2, name-3, ...</summary>
    private static string FreeName(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var candidate = path;
        for (var n = 2; File.Exists(candidate) || Directory.Exists(candidate); n++)
            candidate = Path.Combine(dir, stem + "-" + n + ext);
        return candidate;
    }
}
