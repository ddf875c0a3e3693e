namespace LorleVo.Services.Logs;

/// <summary>
/// One warn/alert threshold rule for a signal key, with its unit.
/// </summary>
public readonly record struct CheckRule(
    string Key,
    double Warn,
    double Alert,
    string Unit);
