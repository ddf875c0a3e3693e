namespace LorleVo.Services.Live;

/// <summary>
/// One broadcast-PID sensor. The header Combo lists every channel on the ECU so nothing is hidden;
/// <see cref="CanRead"/> says whether it's a standard OBD-II broadcast the adapter can poll.
/// Manufacturer-only channels are shown disabled with the reason, rather than failing silently.
/// </summary>
public sealed class LiveChannel
{
    /// <summary>
    /// A null pidHex marks a channel the adapter cannot poll; it is still listed so the user sees
    /// why it is disabled.
    /// </summary>
    public LiveChannel(string label, string? pidHex)
    {
        Label = label;
        PidHex = pidHex;
    }

    public string Label { get; }
    public string? PidHex { get; }
    public bool CanRead => PidHex is not null;
    /// <summary>
    /// A channel with no PID gets the "(not Mode 01)" suffix, except the label "Gauge boost", which
    /// shows bare even though CanRead is false.
    /// </summary>
    public string Display => PidHex is null && Label is not "Gauge boost" ? $"{Label}  (not Mode 01)" : Label;
    public string ValueText { get; set; } = "—";
    public override string ToString() => Display;
}
