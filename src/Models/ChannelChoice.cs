/*
 * Defines a chart channel as a key with a display label, and a fixed table of known channel keys
 * with their labels.
 */
namespace LorleVo.Models;

/// <summary>One selectable chart channel (also used in log compare).</summary>
public sealed class ChannelChoice
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";

    public static readonly (string Key, string Label)[] Known =
    [
        ("rpm", "Engine speed"),
        ("speed", "Vehicle speed"),
        ("boost", "Gauge boost"),
        ("inj_vol", "Injection volume"),
        ("rail", "Rail pressure"),
        ("egt", "EGT B1S1"),
        ("coolant", "Coolant temp"),
        ("iat", "Intake air temp"),
        ("pm_ratio", "PM ratio"),
        ("map", "MAP"),
        ("atm", "Atmosphere"),
        ("egr", "EGR"),
        ("load", "Engine load"),
        ("maf", "MAF"),
    ];

    public static string LabelFor(string key)
    {
        // An unknown key gives the tuple default with a null label, so the key itself is returned
        // as its own label.
        var label = Known.FirstOrDefault(k => k.Key == key).Label;
        return string.IsNullOrEmpty(label) ? key : label;
    }

    public override string ToString() => Key;
}
