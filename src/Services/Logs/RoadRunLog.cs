namespace LorleVo.Services.Logs;

// SKELETON: filled in by the logs work (issue 3).
public sealed class RoadRunLog
{
    public Dictionary<string, double?[]> Channels { get; } = new();
    public int Count { get; private set; }
    public double?[]? this[string key] => Channels.TryGetValue(key, out var v) ? v : null;
    public static RoadRunLog Load(string path) => throw new NotImplementedException();
}
