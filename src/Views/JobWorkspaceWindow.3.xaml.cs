using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorleVo.Models;
using LorleVo.Services.Live;
using LorleVo.Services.Logs;

namespace LorleVo.Views;

/// <summary>
/// One display row of the peak-figure or snapshot tables. Every column is preformatted text, and
/// "—" marks a missing value.
/// </summary>
public sealed class NumberRow
{
    public string Metric { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Rpm { get; set; } = "";
    public string Factory { get; set; } = "";
    public string Modified { get; set; } = "";
    public string Change { get; set; } = "";
}

public sealed class PlaybackRow
{
    public string Sample { get; set; } = "";
    public string Rpm { get; set; } = "";
    public string Speed { get; set; } = "";
    public string Boost { get; set; } = "";
    public string Fuel { get; set; } = "";
}

public sealed class BenchRow
{
    public JobRecord? Job { get; set; }
    public string When { get; set; } = "";
    public string Who { get; set; } = "";
    public string FactoryKw { get; set; } = "";
    public string ModifiedKw { get; set; } = "";
}

public sealed class VisitRow
{
    public string When { get; set; } = "";
    public string Rego { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string Work { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Power { get; set; } = "";
}

/// <summary>
/// A selectable log channel. Each one starts switched on, and ToString supplies the text shown in
/// lists.
/// </summary>
public sealed class ChannelPick
{
    public ChannelPick(string key, string label)
    {
        Key = key;
        Label = label;
        IsOn = true;
    }

    public string Key { get; }
    public string Label { get; }
    public bool IsOn { get; set; }

    public override string ToString() => Label;
}

public partial class JobWorkspaceWindow : UserControl
{
    /// <summary>
    /// Fixed engine speeds for the snapshot rows. Snapshot slices are read by position, so each one
    /// must line up with this array.
    /// </summary>
    private static readonly int[] SnapshotRpm = [1800, 2200, 2600, 3000, 3400];
    private static readonly ChannelPick[] ChannelCatalog =
    [
        new("rpm", "Engine speed"),
        new("speed", "Vehicle speed"),
        new("boost", "Gauge boost"),
        new("inj_vol", "Injection volume"),
        new("rail", "Rail pressure"),
        new("fuel_press", "Fuel press"),
        new("boost_target", "Target boost"),
        new("tps", "Accel position"),
        new("maf", "MAF"),
        new("map", "MAP"),
        new("atm", "Atmosphere"),
        new("coolant", "Coolant"),
        new("iat", "Intake air temp"),
        new("egt", "EGT B1S1"),
        new("egt_b1s2", "EGT B1S2"),
        new("load", "Engine load"),
        new("pm_ratio", "PM ratio"),
        new("egr", "EGR"),
    ];
    /// <summary>
    /// This is the catalogue without pm_ratio and egr.
    /// </summary>
    private static readonly string[] RoadPullChannels =
    [
        "rpm", "speed", "boost", "inj_vol", "rail", "fuel_press", "boost_target",
        "tps", "maf", "map", "atm", "coolant", "iat", "egt", "egt_b1s2", "load",
    ];

    /// <summary>
    /// Clip is false only for the full pull. That band still names a profile so it has one to use.
    /// </summary>
    private static readonly OverlayBand[] OverlayBands =
    [
        new("Light diesel 1500–4000", "Light diesel", true),
        new("Heavy diesel 1000–2500", "Heavy diesel", true),
        new("Petrol 2000–6500", "Petrol", true),
        new("Full pull", "Light diesel", false),
    ];

    /// <summary>Copy the road log named in the box into the destination folder.</summary>
    private static void StampRoadLogIntoWorkspace(TextBox box, ref TlSave a)
    {
        // A blank or nonexistent path returns quietly without copying anything, so a job can be
        // saved with no road log.
        var src = PathFromBox(box);
        if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
        {
            return;
        }

        // This does nothing if the folder already exists. The copy keeps the source file name and
        // overwrites any earlier file with that name.
        Directory.CreateDirectory(a.destDir);
        File.Copy(src, Path.Combine(a.destDir, Path.GetFileName(src)), true);
    }

    private void AddNumberRow(string label, double? fac, double? mod, int digits, string? suffix, ref TlNumber a)
    {
        var d = digits;
        var x = suffix;
        var f = fac;
        var m = mod;
        // Metric and Channel both take the label. Factory, Modified and Change share the same
        // digits and suffix so the columns line up.
        a.rows.Add(new NumberRow
        {
            Metric = label,
            Channel = label,
            Factory = Num(f, digits, suffix),
            Modified = Num(m, d, x),
            Change = Chg(f, m, d, x),
        });
    }

    private static string Num(double? v, int digits, string? suffix)
    {
        if (v is null)
        {
            return "—";
        }

        // Zero or negative digits give whole numbers. For example, 123.456 with digits 1 and
        // suffix " kW" gives "123.5 kW", using the current culture's separators.
        var t = digits <= 0 ? v.Value.ToString("N0") : v.Value.ToString("N" + digits);
        return suffix is null ? t : t + suffix;
    }

    private static string Chg(double? fac, double? mod, int digits, string? suffix)
    {
        // A change is only shown when both sides are present.
        if (fac is null || mod is null)
        {
            return "—";
        }

        var d = mod.Value - fac.Value;
        // Zero counts as a gain here, so it shows as "+0". Negative values already carry their
        // minus sign from formatting. For example, factory 100 and modified 112.5 with digits 1
        // give "+12.5".
        var sign = d >= 0 ? "+" : "";
        var t = digits <= 0 ? d.ToString("N0") : d.ToString("N" + digits);
        var s = sign + t;
        return suffix is null ? s : s + suffix;
    }

    private void AddSnapshotRows(string label, string channel, int digits, ref TlNumber a)
    {
        var fS = Slice(_factory, channel);
        var mS = Slice(_modified, channel);
        // The factory and modified slices are indexed per snapshot speed, so each needs at least
        // SnapshotRpm.Length entries. a.snap must already be set.
        for (var i = 0; i < SnapshotRpm.Length; i++)
        {
            a.snap!.Add(new NumberRow
            {
                Channel = label,
                Rpm = SnapshotRpm[i].ToString(),
                Factory = fS[i] is null ? "—" : digits <= 0 ? fS[i]!.Value.ToString("N0") : fS[i]!.Value.ToString("N" + digits),
                Modified = mS[i] is null ? "—" : digits <= 0 ? mS[i]!.Value.ToString("N0") : mS[i]!.Value.ToString("N" + digits),
            });
        }
    }

    internal static JsonObject PullPeaksJson(PullStats? s)
    {
        var o = new JsonObject();
        // A missing pull gives an empty object rather than null, so callers can always attach it.
        if (s is null)
        {
            return o;
        }

        o["peak_power_kw"] = s.PeakPowerKw;
        o["peak_tq_nm"] = s.PeakTqNm;
        o["peak_boost"] = s.PeakBoostPsi;
        o["rpm_start"] = s.RpmStart;
        o["rpm_end"] = s.RpmEnd;
        return o;
    }

    internal static void CopyFileIfPresent(string? src, string dest)
    {
        // A blank or missing source is skipped without error. An existing destination is
        // overwritten.
        if (!string.IsNullOrWhiteSpace(src) && File.Exists(src))
        {
            File.Copy(src, dest, true);
        }
    }

    private readonly record struct OverlayBand(string Label, string Profile, bool Clip);

    private struct TlNumber
    {
        public List<NumberRow> rows;
        public List<NumberRow>? snap;
    }

    private struct TlSave
    {
        public string destDir;
    }
}
