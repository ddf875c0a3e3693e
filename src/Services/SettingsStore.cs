using LorleVo.Models;

namespace LorleVo.Services;

// SKELETON
public sealed class SettingsStore
{
    public SettingsStore(AppPaths paths) { }
    public AppSettings Load() => throw new NotImplementedException();
    public void Save(AppSettings settings) => throw new NotImplementedException();
}
