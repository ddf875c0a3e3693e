/*
 * Describes a named shop check profile as two lists of limits, peaks and deltas, each pairing a
 * check key with a warn and an alert threshold; both classes are plain JSON-serialised data with
 * snake_case property names.
 */
using System.Text.Json.Serialization;

namespace LorleVo.Models;

/// <summary>Per-shop pass/fail tuning for ECU checks (saved in settings).</summary>
public sealed class ShopCheckProfile
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("peaks")]
    public List<ShopCheckLimit> Peaks { get; set; } = new();

    [JsonPropertyName("deltas")]
    public List<ShopCheckLimit> Deltas { get; set; } = new();
}

public sealed class ShopCheckLimit
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("warn")]
    public double Warn { get; set; }

    [JsonPropertyName("alert")]
    public double Alert { get; set; }
}
