namespace LorleVo.Services.Logs;

/// <summary>
/// One line of the checks panel: level (info / ok / warn / alert), title and detail. Key names the
/// check so the job can store it as ignored.
/// </summary>
public sealed class CheckRow
{
    public string? Key { get; init; }
    public string Level { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool Ignored { get; set; }
    public string DisplayLevel => Ignored ? "IGNORED" : Level.ToUpperInvariant();
}
