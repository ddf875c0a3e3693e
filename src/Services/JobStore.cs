using LorleVo.Models;

namespace LorleVo.Services;

// SKELETON
public sealed class JobStore
{
    public JobStore(AppPaths paths, SettingsStore settings) { }
    public string JobsRoot => throw new NotImplementedException();
    public List<JobRecord> List() => throw new NotImplementedException();
    public List<JobRecord> Search(string? text) => throw new NotImplementedException();
    public void Save(JobRecord job) => throw new NotImplementedException();
    public void Delete(JobRecord job) => throw new NotImplementedException();
    public void RestoreRemoved() => throw new NotImplementedException();
    public JobRecord ImportPack(string zipPath) => throw new NotImplementedException();
    public JobRecord ImportPack(string zipPath, string jobsRoot, bool overwrite) => throw new NotImplementedException();
}
