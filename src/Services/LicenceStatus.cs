namespace LorleVo.Services;

/// <summary>What the licence allows right now, as Home and the Licence window show it.</summary>
public sealed class LicenceStatus
{
    public string Caption { get; init; } = "";
    public bool CanUseApp { get; init; }
    public bool IsTrial { get; init; }
}
