/*
 * Tests for JobStore: importing a job pack zip, listing and searching saved jobs, and deleting and
 * restoring them. Each test builds its own store through NewStore, which points the jobs root at a
 * fresh folder, so jobs from one test never show up in another's List or Search. Pack builds a zip
 * with job.json, two logs, an ECU file and an id text, and ImportPack is expected to unpack it
 * under a folder named by the rego in that job.json.
 */
using System.IO.Compression;
using LorleVo.Models;
using LorleVo.Services;
using Xunit;

namespace LorleVo.Tests;

public class JobStoreTests
{
    /// <summary>A store whose jobs root (settings JobsRootOverride) is a new folder of its own.</summary>
    private static JobStore NewStore()
    {
        // AppPaths sits under the temp application-data root that TestAppData sets up when the
        // module loads, so this settings file is a throwaway.
        var paths = new AppPaths();
        var settings = new SettingsStore(paths);
        var s = settings.Load();
        s.JobsRootOverride = TestAppData.NewFolder();
        // The override is saved before the store is built, so the store gets settings that already
        // hold it.
        settings.Save(s);
        return new JobStore(paths, settings);
    }

    /// <summary>A pack laid out as the workspace's WriteJobPack writes it.</summary>
    private static string Pack(bool withJob = true)
    {
        // The zip's file name is checked later in the refusal message, so it must keep this name.
        var zipPath = Path.Combine(TestAppData.NewFolder(), "JobPack_1IEN526.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        if (withJob)
            Add("job.json", """{ "id": "a1b2c3", "rego": "1IEN526", "factory_path": "/gone/Factory.csv", "factory_ecu": "/gone/stock.bin" }""");
        Add("logs/factory.csv", "Time,Engine Speed\n0,900\n");
        Add("logs/modified.csv", "Time,Engine Speed\n0,900\n");
        Add("ecu/factory.bin", "ecu");
        Add("id.txt", "89663-0K420");
        return zipPath;
    }

    [Fact]
    public void ImportPackUnpacksIntoTheRegoFolderAndPointsThePathsThere()
    {
        var store = NewStore();
        var folder = TestAppData.NewFolder();
        var zip = Pack();

        // The third argument is the overwrite flag, which the comment below describes.
        var job = store.ImportPack(zip, folder, true);
        Assert.Equal("1IEN526", job.Rego);
        Assert.Equal("a1b2c3", job.Id);
        // The job lands at folder/<rego>/job.json, with the rego and id read from the pack's
        // job.json.
        Assert.Equal(Path.Combine(folder, "1IEN526", "job.json"), job.FilePath);
        // The job file, both logs, the ECU file and the id text must all exist and lie under the
        // target folder, not at the paths recorded in the pack.
        Assert.All(new[] { job.FilePath, job.FactoryLog, job.ModifiedLog, job.FactoryEcu, job.IdText },
            p => Assert.True(File.Exists(p) && p.StartsWith(folder), p));

        // Without overwrite a second folder is taken; with it the first is replaced in place.
        var again = store.ImportPack(zip, folder, false);
        Assert.NotEqual(job.FilePath, again.FilePath);
        Assert.True(File.Exists(job.FilePath) && File.Exists(again.FactoryLog));
        // With overwrite on, the import reuses the first folder instead of taking a new one.
        Assert.Equal(job.FilePath, store.ImportPack(zip, folder, true).FilePath);
    }

    [Fact]
    public void ImportPackRefusesAZipWithoutJobJson()
    {
        // The pack has logs and ECU files but no job.json, which must be refused.
        var ex = Assert.Throws<InvalidOperationException>(() => NewStore().ImportPack(Pack(withJob: false), TestAppData.NewFolder(), true));
        Assert.Contains("JobPack_1IEN526.zip", ex.Message);
    }

    [Fact]
    public void ListHidesBlankDraftsNewestFirstAndSearchNeedsEveryWordInAnyCase()
    {
        var store = NewStore();
        // This blank draft gets fields, so it is listed; the third draft below stays blank and
        // must be hidden.
        var older = JobRecord.NewBlank();
        older.Set("customer_name", "Dale Hurst");
        older.Set("vin", "JTMHV05J604123456");
        older.Set("created_utc", "2020-01-02T03:04:05Z");
        store.Save(older);
        var newer = JobRecord.NewBlank();
        newer.Set("customer_name", "Kim Ng");
        store.Save(newer);
        store.Save(JobRecord.NewBlank());

        // Only the two drafts with fields appear, and the later-saved one comes first.
        Assert.Equal(new[] { newer.Id, older.Id }, store.List().Select(j => j.Id));
        // The grid's updated column shows the last save, not the creation time.
        Assert.Equal(DateTimeOffset.Parse(older.GetString("updated_utc")!).ToLocalTime().ToString("dd MMM yyyy HH:mm"), older.UpdatedLabel);
        // Both words match one job (one in the customer name, one in the VIN), compared without
        // regard to case.
        Assert.Equal(older.Id, Assert.Single(store.Search("hurst jtmhv05j604123456")).Id);
        Assert.Equal(newer.Id, Assert.Single(store.Search("KIM")).Id);
        // Each word matches a different job, and no single job holds both, so nothing is returned.
        Assert.Empty(store.Search("hurst kim"));
        // A whitespace-only query matches both listed jobs, and the blank draft is still left out.
        Assert.Equal(2, store.Search(" ").Count);
    }

    [Fact]
    public void DeleteMovesJobsIntoRemovedAndRestoreRemovedBringsThemBack()
    {
        var store = NewStore();
        var saved = JobRecord.NewBlank();
        saved.Set("rego", "1XYZ999");
        store.Save(saved);
        var imported = store.ImportPack(Pack());

        store.Delete(saved);
        store.Delete(imported);
        Assert.Empty(store.List());
        // A saved job moves as a single <id>.json file, while an imported job moves as its whole
        // rego folder with the logs inside.
        Assert.True(File.Exists(Path.Combine(store.JobsRoot, "_removed", saved.Id + ".json")));
        Assert.True(File.Exists(Path.Combine(store.JobsRoot, "_removed", "1IEN526", "logs", "factory.csv")));

        store.RestoreRemoved();
        // After the restore, both jobs list again, with the imported one first.
        Assert.Equal(new[] { imported.Id, saved.Id }, store.List().Select(j => j.Id));
    }
}
