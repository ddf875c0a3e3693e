/*
 * Builds the rows behind the job workspace's Numbers, Snapshot, Checks, Bench and Previous-visits
 * grids from the analysed factory and modified road logs and from the stored job list.
 * RefreshPanels collects peak rows through AddNumberRow and per-speed rows through AddSnapshotRows
 * into one PanelRows value, then binds both lists and the checks. Slice reads one channel at each
 * SnapshotRpm over the detected pull. RefreshBench and RefreshPreviousVisits filter
 * _services.Jobs.List() against the current job and leave that job out by Id. Smaller helpers turn
 * pull peaks into JSON and copy log files.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorleVo.Models;
using LorleVo.Services.Live;
using LorleVo.Services.Logs;
using LorleVo.Services.Overlay;

namespace LorleVo.Views;

/// <summary>
/// One row of either the peak table (Metric, Factory, Modified, Change) or the snapshot table
/// (Channel, Rpm, Factory, Modified); every value is already formatted as text.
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

/// <summary>
/// Job holds the record the row was built from; the kW columns are text with one decimal, or a dash
/// when no peak is stored.
/// </summary>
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
/// One channel's value at the Data tab's current sample. Value is updated in place as playback
/// moves, so it tells the grid.
/// </summary>
public sealed class SampleCell : INotifyPropertyChanged
{
    private string _value;

    public SampleCell(string label, string value)
    {
        Label = label;
        _value = value;
    }

    public string Label { get; }

    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            // Raises the event on every set, even when the new text equals the old.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class ChannelPick
{
    public ChannelPick(string key, string label)
    {
        Key = key;
        Label = label;
        // Every pick starts switched on.
        IsOn = true;
    }

    public string Key { get; }
    public string Label { get; }
    public bool IsOn { get; set; }

    /// <summary>
    /// Returns Label, so a control that shows the object without a template shows the label.
    /// </summary>
    public override string ToString() => Label;
}

public partial class JobWorkspaceWindow : UserControl
{
    /// <summary>
    /// Five engine speeds; Slice and AddSnapshotRows size and walk their arrays by this length.
    /// </summary>
    private static readonly int[] SnapshotRpm = [1800, 2200, 2600, 3000, 3400];
    /// <summary>
    /// The instances are static, so a change to IsOn on any of them is seen by every
    /// JobWorkspaceWindow in the process.
    /// </summary>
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
    /// The catalog's keys without pm_ratio and egr.
    /// </summary>
    private static readonly string[] RoadPullChannels =
    [
        "rpm", "speed", "boost", "inj_vol", "rail", "fuel_press", "boost_target",
        "tps", "maf", "map", "atm", "coolant", "iat", "egt", "egt_b1s2", "load",
    ];

    /// <summary>
    /// Each band pairs a label, a check profile and a Clip flag; the full band reuses the
    /// light-diesel profile with Clip off.
    /// </summary>
    private static readonly OverlayBand[] OverlayBands =
    [
        new(BandLight, CheckProfiles.LightDiesel, true),
        new(BandHeavy, CheckProfiles.HeavyDiesel, true),
        new(BandPetrol, CheckProfiles.Petrol, true),
        new(BandFull, CheckProfiles.LightDiesel, false),
    ];

    /// <summary>Copy the road log named in the box into the destination folder.</summary>
    private static void StampRoadLogIntoWorkspace(TextBox box, ref CopyTarget target)
    {
        var src = PathFromBox(box);
        // A blank box or a missing file is skipped silently.
        if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
        {
            return;
        }

        Directory.CreateDirectory(target.destDir);
        // Creates the folder if needed and overwrites any file of the same name there.
        File.Copy(src, Path.Combine(target.destDir, Path.GetFileName(src)), true);
    }

    private void AddNumberRow(string label, double? fac, double? mod, int digits, string? suffix, ref PanelRows tables)
    {
        // Metric and Channel both take the label.
        tables.rows.Add(new NumberRow
        {
            Metric = label,
            Channel = label,
            Factory = Num(fac, digits, suffix),
            Modified = Num(mod, digits, suffix),
            Change = Chg(fac, mod, digits, suffix),
        });
    }

    /// <summary>
    /// Null gives a dash; otherwise "N" formatting in the current culture, e.g. 1234.56 with digits
    /// 1 and " kW" gives "1,234.6 kW" under English grouping.
    /// </summary>
    private static string Num(double? v, int digits, string? suffix)
    {
        if (v is null)
        {
            return "—";
        }

        var t = digits <= 0 ? v.Value.ToString("N0") : v.Value.ToString("N" + digits);
        return suffix is null ? t : t + suffix;
    }

    /// <summary>
    /// Needs both values; e.g. factory 100.0, modified 112.34, digits 1, " kW" gives d = 12.34 and
    /// "+12.3 kW".
    /// </summary>
    private static string Chg(double? fac, double? mod, int digits, string? suffix)
    {
        if (fac is null || mod is null)
        {
            return "—";
        }

        var d = mod.Value - fac.Value;
        // Zero and positive changes get a plus; a negative change takes its minus from the number
        // format.
        var sign = d >= 0 ? "+" : "";
        var t = digits <= 0 ? d.ToString("N0") : d.ToString("N" + digits);
        var s = sign + t;
        return suffix is null ? s : s + suffix;
    }

    private void AddSnapshotRows(string label, string channel, int digits, ref PanelRows tables)
    {
        var fS = Slice(_factory, channel);
        var mS = Slice(_modified, channel);
        // The factory and modified slices are indexed per snapshot speed, so each needs at least
        // SnapshotRpm.Length entries. tables.snap must already be set.
        for (var i = 0; i < SnapshotRpm.Length; i++)
        {
            // Same formatting as Num but with no suffix.
            tables.snap!.Add(new NumberRow
            {
                Channel = label,
                Rpm = SnapshotRpm[i].ToString(),
                Factory = fS[i] is null ? "—" : digits <= 0 ? fS[i]!.Value.ToString("N0") : fS[i]!.Value.ToString("N" + digits),
                Modified = mS[i] is null ? "—" : digits <= 0 ? mS[i]!.Value.ToString("N0") : mS[i]!.Value.ToString("N" + digits),
            });
        }
    }

    /// <summary>
    /// Values of one channel at each SnapshotRpm over the detected pull, read as the calibration
    /// report's table reads them; all null without a log.
    /// </summary>
    private static double?[] Slice(RoadRunLog? log, string channel)
    {
        // Starts all null, so without a log every snapshot cell shows a dash.
        var vals = new double?[SnapshotRpm.Length];
        if (log is null)
        {
            return vals;
        }

        // The pull is the sample range i0..i1 used by both point readers.
        var (i0, i1) = RoadLoad.DetectPull(log);
        var pts = RoadLoad.VsRpm(log, channel, i0, i1);
        // With fewer than two points from VsRpm, RawVsRpm is read over the same range instead.
        if (pts.Count < 2)
        {
            pts = RoadLoad.RawVsRpm(log, channel, i0, i1);
        }

        for (var k = 0; k < SnapshotRpm.Length; k++)
        {
            // AtRpm may return null for a speed, which shows as a dash.
            vals[k] = OverlayCharts.AtRpm(pts, SnapshotRpm[k]);
        }

        return vals;
    }

    /// <summary>
    /// Numbers (peak table and values at engine speed) and Checks, from the analysed logs. Run again
    /// after each analysis, band change and Ignore tick.
    /// </summary>
    private void RefreshPanels()
    {
        // Either side's stats may be null; the null-conditional reads then make those cells
        // dashes.
        var fs = _factoryStats;
        var ms = _modifiedStats;
        // snap must be set here because AddSnapshotRows dereferences it with the null-forgiving
        // operator.
        var tables = new PanelRows { rows = new List<NumberRow>(), snap = new List<NumberRow>() };
        AddNumberRow("Wheel power", fs?.PeakPowerKw, ms?.PeakPowerKw, 1, " kW", ref tables);
        AddNumberRow("Wheel torque", fs?.PeakTqNm, ms?.PeakTqNm, 0, " Nm", ref tables);
        AddNumberRow("Boost", fs?.PeakBoostPsi, ms?.PeakBoostPsi, 1, " psi", ref tables);
        AddNumberRow("MAP", fs?.PeakMap, ms?.PeakMap, 0, " kPa", ref tables);
        AddNumberRow("Injection volume", fs?.PeakInj, ms?.PeakInj, 1, " mm³/st", ref tables);
        AddNumberRow("Rail pressure", fs?.PeakRail, ms?.PeakRail, 0, " kPa", ref tables);
        AddNumberRow("EGT B1S1", fs?.PeakEgt, ms?.PeakEgt, 0, " °C", ref tables);
        AddNumberRow("Pull duration", fs?.DurationSec, ms?.DurationSec, 1, " s", ref tables);
        AddSnapshotRows("Boost psi", "boost", 1, ref tables);
        AddSnapshotRows("Fuel mm³", "inj_vol", 1, ref tables);
        AddSnapshotRows("Rail kPa", "rail", 0, ref tables);
        AddSnapshotRows("EGT °C", "egt", 0, ref tables);
        AddSnapshotRows("Power kW", "power_kw_wh", 1, ref tables);
        // Fresh lists on every refresh replace the grids' sources instead of changing them in
        // place.
        NumbersGrid.ItemsSource = tables.rows;
        SnapshotGrid.ItemsSource = tables.snap;
        // DPF rows carry no key, so they sit under the reviewed checks and cannot be ignored.
        ChecksGrid.ItemsSource = ReviewedChecks().Concat(LogChecks.Dpf(_factory, _modified)).ToList();
    }

    /// <summary>Other jobs of the same vehicle, with the peak kW stored on each.</summary>
    private void RefreshBench()
    {
        static string Kw(JobRecord j, string side) =>
            (double?)(j.Data["stats"] as JsonObject)?[side]?["peak_power_kw"] is double kw ? kw.ToString("0.0") : "—";
        var vehicle = _job.Vehicle.Trim();
        // An empty vehicle name yields no rows; otherwise names are compared trimmed and
        // case-insensitively.
        BenchList.ItemsSource = _services.Jobs.List()
            .Where(j => vehicle.Length > 0 && j.Id != _job.Id && string.Equals(j.Vehicle.Trim(), vehicle, StringComparison.OrdinalIgnoreCase))
            .Select(j => new BenchRow { Job = j, When = j.UpdatedLabel, Who = j.CustomerLabel, FactoryKw = Kw(j, "factory"), ModifiedKw = Kw(j, "tuned") })
            .ToList();
    }

    /// <summary>Other jobs with this customer's name, or phone (digits compared).</summary>
    private void RefreshPreviousVisits()
    {
        // Keeps only digits, so "12 34-56" and "123456" match.
        static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
        var name = _job.CustomerName.Trim();
        var phone = Digits(_job.Phone);
        // A job matches on name or on phone; an empty name or empty phone on this job never
        // matches on that field.
        VisitsList.ItemsSource = _services.Jobs.List()
            .Where(j => j.Id != _job.Id && (name.Length > 0 && string.Equals(j.CustomerName.Trim(), name, StringComparison.OrdinalIgnoreCase)
                                        || phone.Length > 0 && Digits(j.Phone) == phone))
            .Select(j => new VisitRow { When = j.UpdatedLabel, Rego = j.RegoLabel, Vehicle = j.VehicleLabel, Work = j.Work, Phone = j.Phone, Email = j.Email, Power = j.PowerLabel })
            .ToList();
    }

    /// <summary>
    /// A null input gives an empty object; otherwise five keys, with boost written under
    /// "peak_boost".
    /// </summary>
    internal static JsonObject PullPeaksJson(PullStats? s)
    {
        var o = new JsonObject();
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

    /// <summary>
    /// Overwrites dest; a blank or missing source is skipped silently.
    /// </summary>
    internal static void CopyFileIfPresent(string? src, string dest)
    {
        if (!string.IsNullOrWhiteSpace(src) && File.Exists(src))
        {
            File.Copy(src, dest, true);
        }
    }

    private readonly record struct OverlayBand(string Label, string Profile, bool Clip);

    /// <summary>
    /// Carries both row lists through the row builders; snap is nullable but RefreshPanels always
    /// sets it.
    /// </summary>
    private struct PanelRows
    {
        public List<NumberRow> rows;
        public List<NumberRow>? snap;
    }

    private struct CopyTarget
    {
        public string destDir;
    }
}
