namespace LorleVo.Services.Logs;

// SKELETON
public sealed class CheckRow
{
    public string? Key { get; init; }
    public string Level { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool Ignored { get; set; }
    public string DisplayLevel => Ignored ? "IGNORED" : Level.ToUpperInvariant();
}
