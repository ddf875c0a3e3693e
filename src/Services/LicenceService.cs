using LorleVo.Models;

namespace LorleVo.Services;

// SKELETON
public sealed class LicenceStatus
{
    public string Caption { get; init; } = "";
    public bool CanUseApp { get; init; }
    public bool IsTrial { get; init; }
}

// SKELETON
public sealed class LicenceService
{
    public LicenceService(AppPaths paths) { }
    public LicenceState Load() => throw new NotImplementedException();
    public LicenceStatus Evaluate(LicenceState state) => throw new NotImplementedException();
    public LicenceStatus Activate(LicenceState state, string email, string key) => throw new NotImplementedException();
}

// SKELETON
public static class MachineIdService
{
    public static string Get() => throw new NotImplementedException();
}
