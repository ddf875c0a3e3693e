/*
 * Builds two PDF reports from one JobRecord and one OverlaySession: a single landscape customer
 * page and a portrait calibration pack that runs to more than one page. Each chart is first drawn
 * with ScottPlot into PNG bytes. Add or AddOnAxis pull (rpm, value) points from RoadLoad for one
 * log's sample window I0..I1, and RenderPng turns the plot into bytes. QuestPDF then places the
 * bytes through image helpers that ignore empty or tiny arrays. StyleLight, Stroke and CrispType
 * scale line and type sizes by image pixels per slot point, so a bitmap shrunk into its slot keeps
 * readable proportions. Tables format numbers in en-AU culture and show a dash where a value is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using LorleVo.Models;
using LorleVo.Services.Logs;
using ScottPlot;
using Alignment = ScottPlot.Alignment;
using Color = ScottPlot.Color;
using ImageFormat = ScottPlot.ImageFormat;

namespace LorleVo.Services.Reports;

/// <summary>
/// Two PDF deliverables for one finished car:
///   1. Customer report  — modified vs factory, side by side, clean and shareable
///   2. File-supplier pack — metadata, peak tables and every channel overlay
///
/// Charts are drawn with ScottPlot and embedded straight into the PDF, so a
/// report is one self-contained file.
/// </summary>
public static class DeskReports
{
    /// <summary>
    /// Runs before any member of the class is first used, so the QuestPDF licence type is set
    /// before either writer calls Document.Create.
    /// </summary>
    static DeskReports()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// The first pair colours the customer charts. SaveSeries with cal: true uses the second pair,
    /// and SavePowerTorque uses it for its power lines.
    /// </summary>
    private const string FactoryRed = "#C0392B";
    private const string ModifiedBlue = "#1F618D";
    private const string FactorySteel = "#6B7C8A";
    private const string ModifiedCal = "#2A6FBF";

    /// <summary>
    /// Probe speeds for the "Values at engine speed" table. The array length sets both the column
    /// count in SnapshotTable and the size of the array Slice returns, so a probe added here widens
    /// the header and every data row together.
    /// </summary>
    private static readonly int[] SnapshotRpm = { 1800, 2200, 2600, 3000, 3400 };

    #region Customer report — factory vs modified comparison

    /// <summary>Generate the before/after report. Returns the file written.</summary>
    public static string WriteCustomer(JobRecord job, OverlaySession overlay, string destPath)
    {
        // Either stats object may be null. Every read below goes through ?., so a missing pull
        // becomes a dash, an empty header line or a bare legend name.
        var fs = overlay.FactoryStats;
        var ms = overlay.ModifiedStats;
        // The charts are rendered before the page is built. 2200 × 608 px for a 214 pt high, 774
        // pt wide slot is about 2.84 px per point both ways; 774 pt is the landscape A4 width less
        // the two 34 pt margins. The matching ratio lets FrameImage stretch the bitmap with almost
        // no distortion.
        var powerPng = SaveCustomerChart(overlay, "power_kw_wh", "Estimated wheel power  ·  road load (not a hub dyno)",
            "Power (kW)", 2200, 608, fs?.PeakPowerKw, ms?.PeakPowerKw, "kW", hp: true);
        var tqPng = SaveCustomerChart(overlay, "torque_nm_wh", "Estimated wheel torque",
            "Torque (Nm)", 2200, 585, fs?.PeakTqNm, ms?.PeakTqNm, "Nm", hp: false);
        // Header power figure for the modified pull, converted by 1.341 hp per kW. For example,
        // 150 kW gives "150 kW / 201 hp". The string is empty when there is no modified peak.
        var hp = ms?.PeakPowerKw is double mo ? $"{mo:0} kW / {mo * 1.341:0} hp" : "";

        Document.Create(c => c.Page(p =>
        {
            p.Size(PageSizes.A4.Landscape());
            p.Margin(0);
            p.DefaultTextStyle(t => t.FontSize(9.5f).FontColor("#1A2332").FontFamily("Segoe UI"));
            // HeaderBar splits this string on newlines and drops empty entries, so an empty hp
            // piece leaves no blank line in the header.
            p.Header().Element(h => HeaderBar(h, "Customer report",
                ShopBrand.Name + "\n" + (string.IsNullOrWhiteSpace(hp) ? "" : "Modified " + hp + "\n") + "ElreMex Desk  3.0", pad: 34));
            p.Content().PaddingHorizontal(34).PaddingTop(2).Column(col =>
            {
                col.Spacing(2);
                col.Item().Element(e => JobTable(e, job));
                // FrameImage fixes the height and stretches the bitmap to the item width. A chart
                // that rendered to an empty array adds nothing to the column.
                FrameImage(col.Item(), powerPng, heightPt: 214);
                FrameImage(col.Item(), tqPng, heightPt: 206);
            });
            p.Footer().PaddingHorizontal(34).PaddingBottom(8).PaddingTop(2).Row(r =>
            {
                // The left part joins the issue date and the pull timing summary. The right part
                // is a fixed 250 pt block, right-aligned.
                r.RelativeItem().AlignMiddle().Text(CustomerFoot(overlay)).FontSize(7).FontColor("#4A5560");
                r.ConstantItem(250).AlignMiddle().AlignRight().Text("Road-load estimate at the wheels. Not a dynamometer result.").FontSize(7).FontColor("#4A5560");
            });
        })).WithSettings(SharpSettings()).GeneratePdf(destPath);
        return destPath;
    }

    /// Peak block for one channel: Factory / Modified / Change, unit then hp
    /// for power.
    private static string PeakBox(double? factory, double? modified, string unit, int digits, bool hp)
    {
        // Formats one value with the given number of decimals in en-AU and appends the unit. For
        // power it also appends hp, so 152.3 with 1 digit gives "152.3 kW / 204 hp". A null value
        // gives a dash.
        string One(double? v)
        {
            if (v is null) return "—";
            var s = v.Value.ToString("F" + digits,
                CultureInfo.GetCultureInfo("en-AU")) + $" {unit}";
            if (hp) s += $" / {v.Value * 1.341:0} hp";
            return s;
        }
        var a = One(factory);
        var b = One(modified);
        var change = "—";
        // The change is filled in only when both peaks exist, and the percentage is dropped when
        // the factory peak is 0. For example, factory 120 and modified 150 in kW with hp and 0
        // digits gives "+30 kW / +40 hp (25%)".
        if (factory is double f1 && modified is double m1)
        {
            var d = m1 - f1;
            var pct = f1 == 0 ? "" : $" ({d / f1 * 100:0}%)";
            var dhp = hp ? $" / +{d * 1.341:0} hp" : "";
            change = $"+{d.ToString("F" + digits, CultureInfo.GetCultureInfo("en-AU"))} {unit}{dhp}{pct}";
        }
        return $"Factory   {a}\nModified  {b}\nChange    {change}";
    }

    /// <summary>
    /// Legend label for one pull. It is the bare name when the peak is missing. Otherwise it adds
    /// the peak rounded to whole units, so ("Modified", 150, "kW", hp) gives "Modified  150 kW /
    /// 201 hp".
    /// </summary>
    private static string PeakLegend(string name, double? v, string unit, bool hp) =>
        v is null ? name : hp ? $"{name}  {v.Value:0} {unit} / {v.Value * 1.341:0} hp"
                              : $"{name}  {v.Value:0} {unit}";

    /// One peak at a time, padded like the rev charts, legend names the peak.
    private static byte[] SaveCustomerChart(OverlaySession o, string channel, string title, string ylabel, int w, int h,
        double? fac, double? mod, string unit, bool hp)
    {
        var plt = new Plot();
        // Line width for a 774 pt slot. With w = 2200 this is 1.45 × 2200 / 774 ≈ 4.12 px, which
        // lands near 1.45 pt once the image is shrunk into the page.
        var lw = Stroke(w, 774);
        StyleLight(plt, title, ylabel, customer: true, imageW: w, slotPt: 774);

        // Holds the value range of each series that was actually drawn. A log with fewer than two
        // usable points adds nothing, so the y limits come only from plotted lines.
        var span = new List<(double Lo, double Hi)>();
        Remember(span, Add(plt, o.Factory, o.FactoryI0, o.FactoryI1, channel, FactoryRed, PeakLegend("Factory", fac, unit, hp), lw));
        Remember(span, Add(plt, o.Modified, o.ModifiedI0, o.ModifiedI1, channel, ModifiedBlue, PeakLegend("Modified", mod, unit, hp), lw));
        // Skipped when either peak is missing or the factory peak is within 1e-6 of zero, where
        // the percentage would run away.
        if (fac is double f && mod is double m && Math.Abs(f) > 1e-6)
        {
            // Invisible spacer series whose legend entry carries the change.
            var d = m - f;
            // Worked case: factory 120 kW and modified 150 kW give d = 30 and pct = 25. The legend
            // then reads "Change  +30 kW / +40 hp  (+25%)"; the format sections force a sign on
            // positive and negative values.
            var pct = d / f * 100;
            var deltaText = hp
                ? $"Change  {d:+0;-0;0} {unit} / {d * 1.34102209:+0;-0;0} hp  ({pct:+0;-0;0}%)"
                : $"Change  {d:+0;-0;0} {unit}  ({pct:+0;-0;0}%)";
            // The NaN point draws nothing, and zero line width and marker size leave the legend
            // entry as text alone.
            var spacer = plt.Add.Scatter(new[] { double.NaN }, new[] { double.NaN });
            spacer.LegendText = deltaText;
            spacer.LineWidth = 0;
            spacer.MarkerSize = 0;
        }
        // The view is fixed at 1500–3500 rpm. Add keeps points out to 1450–3800 rpm, so the curves
        // run to the frame edges.
        plt.Axes.SetLimitsX(1500, 3500);
        // On the customer page the power chart sits above the torque chart, so only torque carries
        // the rpm axis title. StyleLight leaves it off for every customer chart.
        if (!hp)
            plt.XLabel("Engine speed (rpm)");
        // Uses 5% headroom below and 29% above. A span of 80–200 kW gives pad = 120, so the limits
        // are 74 to 234.8, which leaves room above the curves for the upper-left legend.
        PadAxis(plt.Axes.Left, span, below: 0.05, above: 0.29);
        plt.ShowLegend();
        // The empty catch means a failure to set the alignment leaves the default legend position
        // rather than stopping the report.
        try { plt.Legend.Alignment = Alignment.UpperLeft; } catch { /* API shape moves */ }
        return RenderPng(plt, w, h);
    }

    #endregion

    #region Calibration (file supplier) report

    /// <summary>
    /// Builds the calibration pack. Page one has the metadata, KPIs, the combined power and torque
    /// chart and the channel overlays. After a page break come the peak table, the rpm snapshot
    /// table, any warnings and the notes.
    /// </summary>
    public static string WriteCalibration(JobRecord job, OverlaySession overlay, string destPath)
    {
        var fs = overlay.FactoryStats;
        var ms = overlay.ModifiedStats;
        // Every SaveSeries call below is 1800 × 392 px for a 514 × 112 pt slot, which is 3.5 px
        // per point both ways. A channel with no drawable data returns an empty array, and
        // FullChart then skips it rather than leaving a blank frame.
        var combo = SavePowerTorque(overlay);
        var channels = new[]
        {
            SaveSeries(overlay, "boost", "Boost vs RPM", "Boost (psi gauge)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "inj_vol", "Fuelling vs RPM", "Injection volume (mm³/st)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "rail", "Common-rail pressure vs RPM", "Rail pressure (kPa)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "egt", "Exhaust gas temperature vs RPM", "EGT (°C)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "map", "Manifold pressure vs RPM", "MAP (kPa)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "boost_target", "Target boost vs RPM", "Target boost (psi gauge)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "rail_target", "Target rail vs RPM", "Target rail (kPa)", 1800, 392, 514, cal: true),
            SaveSeries(overlay, "vn_target", "Target VN vs RPM", "Target VN (%)", 1800, 392, 514, cal: true),
        };

        Document.Create(c => c.Page(p =>
        {
            p.Size(PageSizes.A4.Portrait());
            p.Margin(0);
            p.DefaultTextStyle(t => t.FontSize(8.5f).FontColor("#1A2332").FontFamily("Segoe UI"));
            // The centre title is empty here, since the page title is the first content line. The
            // right block shows the shop name, the product line and the local date from
            // HeaderStamp.
            p.Header().Element(h => HeaderBar(h, "", ShopBrand.Name + "\n" +
                "ElreMex Desk  3.0\n" + HeaderStamp(), pad: 40));

            p.Content().PaddingHorizontal(40).PaddingTop(10).Column(col =>
            {
                col.Spacing(0);
                col.Item().Text("Calibration comparison").FontSize(18).SemiBold().FontColor("#0B1F3A");
                col.Item().PaddingTop(2).Text(job.ShopTag).FontSize(8).Italic().FontColor("#3D5A73");
                col.Item().PaddingTop(6).Element(e => CalMeta(e, job));
                col.Item().PaddingTop(6).Element(e => Kpis(e, fs, ms));

                col.Item().PaddingTop(10).Text("Estimated wheel power and torque").FontSize(11).SemiBold();
                // FullChart centres each chart at 514 pt wide and keeps it whole on one page.
                FullChart(col, combo, widthPt: 514, heightPt: 164);
                col.Item().PaddingTop(12).Text("Channel overlays").FontSize(11).SemiBold();
                foreach (var ch in channels)
                    FullChart(col, ch, widthPt: 514, heightPt: 112);

                // The peak and snapshot tables always start on a fresh page, after however many
                // pages the charts filled.
                col.Item().PageBreak();
                col.Item().Text("Peak comparison").FontSize(10).SemiBold();
                col.Item().Table(tbl =>
                {
                    // The label column is twice the width of each value column.
                    tbl.ColumnsDefinition(d => { d.RelativeColumn(2.0f); d.RelativeColumn(1f); d.RelativeColumn(1f); d.RelativeColumn(1f); });
                    // Row counter for alternate shading. It is passed by ref, so each C call's
                    // increment carries into the next.
                    var row = 0;
                    // These local functions are static and cannot capture locals, so the table
                    // descriptor and the counter come in as parameters.
                    static void H(string s, ref TableDescriptor tbl) =>
                        tbl.Cell().Background("#D5E0EA").Border(0.3f).BorderColor("#C5D0DA").Padding(3).AlignCenter().Text(s).SemiBold();
                    static void C(string n, double? a, double? b, string u, int d, bool group, ref TableDescriptor tbl, ref int row)
                    {
                        // Pre-increments before the test. The first data row gets 1 and stays
                        // white, the second is shaded, and so on.
                        var bg = ++row % 2 == 0 ? "#EEF3F7" : "#FFFFFF";
                        tbl.Cell().Background(bg).Border(0.3f).BorderColor("#C5D0DA").Padding(2).Text(n);
                        tbl.Cell().Background(bg).Border(0.3f).BorderColor("#C5D0DA").Padding(2).AlignCenter().Text(FmtVal(a, d, group) + (a is null ? "" : u));
                        tbl.Cell().Background(bg).Border(0.3f).BorderColor("#C5D0DA").Padding(2).AlignCenter().Text(FmtVal(b, d, group) + (b is null ? "" : u));
                        // The unit is left off when Delta returns "—", as in the cells beside it.
                        tbl.Cell().Background(bg).Border(0.3f).BorderColor("#C5D0DA").Padding(2).AlignCenter().Text(Delta(a, b, d, group) + (a is null || b is null ? "" : u));
                    }
                    // The header cells fill the four defined columns in order, so they must stay
                    // four and in this order.
                    H("Channel", ref tbl); H("Factory", ref tbl); H("Modified", ref tbl); H("Delta", ref tbl);
                    C("Wheel power", fs?.PeakPowerKw, ms?.PeakPowerKw, " kW", 1, false, ref tbl, ref row);
                    C("Wheel torque", fs?.PeakTqNm, ms?.PeakTqNm, " Nm", 0, false, ref tbl, ref row);
                    C("Boost", fs?.PeakBoostPsi, ms?.PeakBoostPsi, " psi", 1, false, ref tbl, ref row);
                    // MAP has no field on the stats objects used here, so PeakOf takes it from
                    // each log's window.
                    C("MAP", PeakOf(overlay.Factory, overlay.FactoryI0, overlay.FactoryI1, "map"), PeakOf(overlay.Modified, overlay.ModifiedI0, overlay.ModifiedI1, "map"), " kPa", 0, false, ref tbl, ref row);
                    // An empty unit string leaves the injection volume cells as bare numbers.
                    C("Injection volume", fs?.PeakInj, ms?.PeakInj, "", 1, false, ref tbl, ref row);
                    C("Rail pressure", fs?.PeakRail, ms?.PeakRail, " kPa", 0, false, ref tbl, ref row);
                    C("EGT B1S1", fs?.PeakEgt, ms?.PeakEgt, " °C", 0, false, ref tbl, ref row);
                    // DurationS gives null outside 0.5–600 s, which shows as a dash in both the
                    // value and Delta cells.
                    C("Pull duration", DurationS(overlay.Factory, overlay.FactoryI0, overlay.FactoryI1), DurationS(overlay.Modified, overlay.ModifiedI0, overlay.ModifiedI1), " s", 1, false, ref tbl, ref row);
                });

                col.Item().PaddingTop(6).Text("Values at engine speed").FontSize(10).SemiBold();
                col.Item().Element(e => SnapshotTable(e, overlay));

                // CalibrationFlags gets both stats objects and both log windows. The warnings
                // block and its numbered lines appear only when it returns at least one flag.
                var flags = RoadLoad.CalibrationFlags(fs, ms, overlay.Factory, overlay.Modified,
                    overlay.FactoryI0, overlay.FactoryI1, overlay.ModifiedI0, overlay.ModifiedI1);
                if (flags.Count > 0)
                {
                    col.Item().PaddingTop(8).Text("Log warnings for the file supplier").FontSize(9).SemiBold();
                    for (int i = 0; i < flags.Count; i++)
                        col.Item().Text($"{i + 1}. {flags[i]}").FontSize(8);
                }

                // ShowEntire moves the whole notes block to the next page rather than splitting
                // it.
                col.Item().PaddingTop(8).ShowEntire().Column(notes =>
                {
                    notes.Spacing(2);
                    notes.Item().Text("Supplier notes").FontSize(9).SemiBold();
                    // CRLF is normalised before the split, so Windows line endings leave no stray
                    // carriage returns. Blank lines are dropped and the rest are trimmed.
                    if (!string.IsNullOrWhiteSpace(job.Notes))
                        foreach (var line in job.Notes.Replace("\r\n", "\n").Split('\n'))
                            if (!string.IsNullOrWhiteSpace(line))
                                notes.Item().Text(line.Trim()).FontSize(8);
                    notes.Item().Text("Power and torque are estimated from speed, time and vehicle mass. Use this sheet to review the calibration, not as a certified power figure.")
                        .FontSize(7.5f).FontColor("#4A5560");
                });
            });
            // The footer repeats on every page of the pack.
            p.Footer().PaddingHorizontal(40).PaddingBottom(10).PaddingTop(2).Element(CalFoot);
        })).WithSettings(SharpSettings()).GeneratePdf(destPath);
        return destPath;
    }

    /// <summary>
    /// Customer job table. The four columns hold two key/value pairs per table line, and each Row
    /// call emits two cells. The eight calls therefore fill four lines: Customer|Vehicle, VIN|Work
    /// completed, Build date|Rego / odo, Phone|Road load.
    /// </summary>
    private static void JobTable(IContainer box, JobRecord job)
    {
        box.Border(1).BorderColor("#1F4E79").Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.ConstantColumn(90);
                d.RelativeColumn();
                d.ConstantColumn(90);
                d.RelativeColumn();
            });
            void Row(string k, string? v)
            {
                t.Cell().Background("#F4F7FA").Border(0.4f).BorderColor("#C5D0DA").Padding(3).Text(k).SemiBold();
                // A null or blank value shows as a dash. This covers RoadLoadNote's empty string
                // too.
                t.Cell().Background("#F4F7FA").Border(0.4f).BorderColor("#C5D0DA").Padding(3).Text(string.IsNullOrWhiteSpace(v) ? "—" : v);
            }
            Row("Customer", job.CustomerName);
            Row("Vehicle", job.Vehicle);
            Row("VIN", job.Vin);
            Row("Work completed", job.Work);
            Row("Build date", job.BuildDate);
            Row("Rego / odo", FormatRegoOdo(job));
            Row("Phone", job.Phone);
            Row("Road load", RoadLoadNote(job));
        });
    }

    /// <summary>
    /// Same two-pairs-per-line layout as JobTable, with slightly narrower key columns and thinner
    /// borders.
    /// </summary>
    private static void CalMeta(IContainer box, JobRecord job)
    {
        box.Border(1).BorderColor("#1F4E79").Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.ConstantColumn(88);
                d.RelativeColumn();
                d.ConstantColumn(88);
                d.RelativeColumn();
            });
            void Row(string k, string? v)
            {
                t.Cell().Background("#F4F7FA").Border(0.3f).BorderColor("#C5D0DA").Padding(3).Text(k).SemiBold();
                t.Cell().Background("#F4F7FA").Border(0.3f).BorderColor("#C5D0DA").Padding(3).Text(string.IsNullOrWhiteSpace(v) ? "—" : v);
            }
            Row("Vehicle", job.Vehicle);
            Row("Registration", job.Rego);
            Row("VIN", job.Vin);
            Row("Build", job.BuildDate);
            Row("Odometer", FormatOdo(job.Odo));
            Row("Calibration ID", job.CalibrationId);
            // Only the file name is printed, not the folder. A null path gives null, which Row
            // shows as a dash.
            Row("Factory log", Path.GetFileName(job.FactoryLog));
            Row("Modified log", Path.GetFileName(job.ModifiedLog));
        });
    }

    /// <summary>
    /// Five equal cells. The modified value is large and the factory value small beneath it, so a
    /// missing modified peak reads like "— kW".
    /// </summary>
    private static void Kpis(IContainer box, PullStats? fs, PullStats? ms)
    {
        box.Row(r =>
        {
            KpiCell(r, "Peak power", FmtVal(ms?.PeakPowerKw, 1) + " kW", $"factory {FmtVal(fs?.PeakPowerKw, 1)}");
            KpiCell(r, "Peak torque", FmtVal(ms?.PeakTqNm, 0) + " Nm", $"factory {FmtVal(fs?.PeakTqNm, 0)}");
            KpiCell(r, "Peak boost", FmtVal(ms?.PeakBoostPsi, 1) + " psi", $"factory {FmtVal(fs?.PeakBoostPsi, 1)}");
            KpiCell(r, "Peak rail", FmtVal(ms?.PeakRail, 0) + " kPa", $"factory {FmtVal(fs?.PeakRail, 0)}");
            KpiCell(r, "Peak EGT", FmtVal(ms?.PeakEgt, 0) + " °C", $"factory {FmtVal(fs?.PeakEgt, 0)}");
        });
    }

    private static void KpiCell(RowDescriptor r, string label, string big, string small)
    {
        r.RelativeItem().Border(0.4f).BorderColor("#1E5A9A").Padding(4).AlignCenter().Column(c =>
        {
            c.Item().AlignCenter().Text(label).FontSize(7).FontColor("#4A5560");
            c.Item().AlignCenter().Text(big).FontSize(14).SemiBold().FontColor("#0B1F3A");
            c.Item().AlignCenter().Text(small).FontSize(7).FontColor("#4A5560");
        });
    }

    /// <summary>
    /// One label column plus one column per SnapshotRpm entry. Each Chan call adds a factory row
    /// and a shaded modified row.
    /// </summary>
    private static void SnapshotTable(IContainer box, OverlaySession overlay)
    {
        box.Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.RelativeColumn(2.2f);
                foreach (var _ in SnapshotRpm) d.RelativeColumn();
            });

            // Header row: the label cell, then one cell per probe speed, matching the column
            // definition above.
            t.Cell().Background("#D5E0EA").Border(0.3f).BorderColor("#C5D0DA").Padding(2).Text("RPM").SemiBold();
            foreach (var rpm in SnapshotRpm)
                t.Cell().Background("#D5E0EA").Border(0.3f).BorderColor("#C5D0DA").Padding(2).AlignCenter().Text(rpm.ToString()).SemiBold();

            void Chan(string label, string channel, int digits, bool group)
            {
                void Line(RoadRunLog? log, int i0, int i1, string tag, bool alt)
                {
                    // Slice returns exactly SnapshotRpm.Length values, nulls included, so each row
                    // fills its line with no cell left over.
                    var vals = Slice(log, i0, i1, channel);
                    var bg = alt ? "#F4F7FA" : "#FFFFFF";
                    t.Cell().Background(bg).Border(0.3f).BorderColor("#C5D0DA").Padding(2).Text($"{label}  {tag}");
                    foreach (var v in vals)
                        t.Cell().Background(bg).Border(0.3f).BorderColor("#C5D0DA").Padding(2).AlignCenter().Text(FmtVal(v, digits, group));
                }
                Line(overlay.Factory, overlay.FactoryI0, overlay.FactoryI1, "factory", false);
                Line(overlay.Modified, overlay.ModifiedI0, overlay.ModifiedI1, "modified", true);
            }

            Chan("Boost psi", "boost", 1, false);
            Chan("Fuel mm³", "inj_vol", 1, false);
            Chan("Rail kPa", "rail", 0, false);
            Chan("EGT °C", "egt", 0, false);
            // Power comes from the same road-load channel the charts plot, so it matches the
            // curves.
            Chan("Power kW", "power_kw_wh", 1, false);
        });
    }

    /// Interpolated or nearest reading for one channel at each probe RPM.
    private static double?[] Slice(RoadRunLog? log, int i0, int i1, string channel)
    {
        // The array starts as all nulls, so a missing log yields a row of dashes.
        var vals = new double?[SnapshotRpm.Length];
        if (log is null) return vals;
        var vs = RoadLoad.VsRpm(log, channel, i0, i1);
        // Falls back to RoadLoad.RawVsRpm when VsRpm gives fewer than two points. The same
        // fallback appears in Add, AddOnAxis and PeakOf.
        if (vs.Count < 2) vs = RoadLoad.RawVsRpm(log, channel, i0, i1);
        for (int k = 0; k < SnapshotRpm.Length; k++)
            vals[k] = AtRpm(vs, SnapshotRpm[k]);
        return vals;
    }

    /// Linear interpolate along a sorted (rpm, value) curve at one rpm.
    private static double? AtRpm(List<(double Rpm, double Val)> pts, double target)
    {
        // Past either end of the curve it returns the end value only within 120 rpm, and null
        // beyond that. For a curve spanning 1900–3300 rpm, 1800 and 3400 get the end values. If
        // the curve starts at 2000, 1800 gives a dash.
        if (pts.Count == 0) return null;
        if (target <= pts[0].Rpm)
            return pts[0].Rpm - target <= 120 ? pts[0].Val : null;
        if (target >= pts[^1].Rpm)
            return target - pts[^1].Rpm <= 120 ? pts[^1].Val : null;
        for (int i = 1; i < pts.Count; i++)
        {
            // Finds the first point at or above the target. The earlier end checks ensure this
            // point has a predecessor at i − 1.
            if (pts[i].Rpm < target) continue;
            var (x0, y0) = pts[i - 1];
            var (x1, y1) = pts[i];
            var dx = x1 - x0;
            // Two points within 0.01 rpm would make the division blow up, so the later value is
            // returned as is.
            if (dx <= 0.01) return y1;
            // Worked case: points (2000, 100) and (2400, 140) with target 2200 give t = 0.5 and a
            // result of 120.
            var t = (target - x0) / dx;
            return y0 + t * (y1 - y0);
        }
        return null;
    }

    /// <summary>
    /// Draws one channel for both pulls. It returns an empty array when neither pull had drawable
    /// data, and the image helpers then ignore it.
    /// </summary>
    private static byte[] SaveSeries(OverlaySession o, string channel, string title, string ylabel, int w, int h,
        float slotPt, bool cal = false)
    {
        var plt = new Plot();
        var lw = Stroke(w, slotPt);
        StyleLight(plt, title, ylabel, customer: false, imageW: w, slotPt: slotPt);

        var fac = cal ? FactorySteel : FactoryRed;
        var mod = cal ? ModifiedCal : ModifiedBlue;
        var span = new List<(double Lo, double Hi)>();
        Remember(span, Add(plt, o.Factory, o.FactoryI0, o.FactoryI1, channel, fac, "Factory", lw));
        Remember(span, Add(plt, o.Modified, o.ModifiedI0, o.ModifiedI1, channel, mod, "Modified", lw));
        if (span.Count == 0)
            return Array.Empty<byte>();
        plt.Axes.SetLimitsX(1500, 3500);
        // Uses 8% headroom below and 10% above the combined span, so the lower-right legend may
        // overlap low data.
        PadAxis(plt.Axes.Left, span, below: 0.08, above: 0.10);
        plt.ShowLegend();
        try { plt.Legend.Alignment = Alignment.LowerRight; } catch { }

        return RenderPng(plt, w, h);
    }

    /// <summary>
    /// Like Add, but it can dash the line and move it to a second y axis. The rightAxis is typed
    /// object and matched as IYAxis at run time; any other value leaves the series on the default
    /// axis. Unlike Add, it trims to the rpm band before the point-count check.
    /// </summary>
    private static (double Lo, double Hi)? AddOnAxis(Plot plt, RoadRunLog? log, int i0, int i1, string channel,
        string hex, string label, object? rightAxis, bool dashed, float lineWidth)
    {
        if (log is null) return null;
        var vs = RoadLoad.VsRpm(log, channel, i0, i1);
        if (vs.Count < 2) vs = RoadLoad.RawVsRpm(log, channel, i0, i1);
        vs = vs.Where(p => p.Item1 >= 1450 && p.Item1 <= 3800).ToList();
        if (vs.Count < 2) return null;
        var xs = vs.Select(p => p.Item1).ToArray();
        var ys = vs.Select(p => p.Item2).ToArray();
        var s = plt.Add.Scatter(xs, ys);
        s.LegendText = label;
        s.Color = Color.FromHex(hex);
        s.LineWidth = lineWidth;
        s.MarkerSize = 0;
        if (dashed) s.LinePattern = LinePattern.Dashed;
        if (rightAxis is IYAxis ry) s.Axes.YAxis = ry;
        // The range returned goes to the caller's span list for PadAxis on the right axis.
        return (vs.Min(p => p.Item2), vs.Max(p => p.Item2));
    }

    /// Power on the left axis, torque on the right, factory vs modified.
    private static byte[] SavePowerTorque(OverlaySession o)
    {
        // Road-load estimate at the wheels (kW and Nm at the tyres, not hub).
        var plt = new Plot();
        // 1.45 × 1800 / 514 ≈ 5.08 px. Both this chart and the channel overlays share this width
        // and slot.
        var lw = Stroke(1800, 514);
        StyleLight(plt, "Road-load comparison  ·  estimated at the wheels (not a hub dyno)",
            "Estimated wheel power (kW)", customer: false, imageW: 1800, slotPt: 514, rpmGutter: false);
        var kwSpan = new List<(double Lo, double Hi)>();
        var nmSpan = new List<(double Lo, double Hi)>();
        Remember(kwSpan, Add(plt, o.Factory, o.FactoryI0, o.FactoryI1, "power_kw_wh", FactorySteel, "Factory power", lw));
        // The modified power line is drawn 15% thicker than factory.
        Remember(kwSpan, Add(plt, o.Modified, o.ModifiedI0, o.ModifiedI1, "power_kw_wh", ModifiedCal, "Modified power", lw * 1.15f));
        // Any failure in this block is swallowed. The chart then keeps its power lines and
        // whatever torque series were added before the failure.
        try
        {
            var ry = plt.Axes.Right;
            ry.IsVisible = true;
            ry.Label.Text = "Estimated wheel torque (Nm)";
            Remember(nmSpan, AddOnAxis(plt, o.Factory, o.FactoryI0, o.FactoryI1, "torque_nm_wh", "#A9B7C2", "Factory torque", ry, false, lw * 0.9f));
            Remember(nmSpan, AddOnAxis(plt, o.Modified, o.ModifiedI0, o.ModifiedI1, "torque_nm_wh", "#1F4E79", "Modified torque", ry, false, lw));
            // The right axis is padded only from the torque ranges, so kW and Nm get independent
            // scales.
            PadAxis(ry, nmSpan, 0.06, 0.12);
            PlainYTicks(ry);
            // StyleLight already ran CrispType. Running it again here sizes the right axis text
            // after its label has been set.
            CrispType(plt, imageW: 1800, slotPt: 514);
        }
        catch { /* right-axis API shapes move between point releases */ }
        plt.Axes.SetLimitsX(1500, 3500);
        PadAxis(plt.Axes.Left, kwSpan, 0.06, 0.16);
        plt.ShowLegend();
        try { plt.Legend.Alignment = Alignment.UpperLeft; } catch { }
        // 1800 × 574 px for the 514 × 164 pt slot is 3.5 px per point both ways, so
        // FitUnproportionally barely distorts the image.
        return RenderPng(plt, 1800, 574);
    }

    /// One log's channel against RPM, kept to 1450–3800 rpm. Returns the value range drawn.
    private static (double Lo, double Hi)? Add(Plot plt, RoadRunLog? log, int i0, int i1, string channel,
        string hex, string label, float lineWidth)
    {
        // Returns null instead of drawing when there is no log or fewer than two points remain,
        // and Remember then skips that result.
        if (log is null) return null;
        var vs = RoadLoad.VsRpm(log, channel, i0, i1);
        if (vs.Count < 2) vs = RoadLoad.RawVsRpm(log, channel, i0, i1);
        if (vs.Count < 2) return null;
        // The kept band of 1450–3800 rpm is wider than the 1500–3500 view, so lines reach the plot
        // edges.
        vs = vs.Where(p => p.Item1 >= 1450 && p.Item1 <= 3800).ToList();
        if (vs.Count < 2) return null;
        var xs = vs.Select(p => p.Item1).ToArray();
        var ys = vs.Select(p => p.Item2).ToArray();
        var s = plt.Add.Scatter(xs, ys);
        s.LegendText = label;
        s.Color = Color.FromHex(hex);
        s.LineWidth = lineWidth;
        s.MarkerSize = 0;
        return (vs.Min(p => p.Item2), vs.Max(p => p.Item2));
    }

    /// <summary>Collect a series' value range when one was drawn.</summary>
    private static void Remember(List<(double, double)> span, (double Lo, double Hi)? range)
    {
        // Null results, which mean nothing was drawn, are skipped so they do not pull the axis
        // limits toward zero.
        if (range.HasValue) span.Add(range.Value);
    }

    /// Explicit limits: the data span plus fractional headroom below and above.
    private static void PadAxis(IYAxis axis, List<(double Lo, double Hi)> span, double below, double above)
    {
        // With no drawn series the axis keeps whatever limits ScottPlot chose.
        if (span.Count == 0) return;
        var lo = span.Min(s => s.Lo);
        var hi = span.Max(s => s.Hi);
        // The 1e-6 floor keeps a flat line from giving a zero span. The limits then sit just
        // around that one value.
        var pad = Math.Max(hi - lo, 1e-6);
        // Each setter is tried on its own, so a failure on Min still lets Max be set.
        try { axis.Min = lo - pad * below; } catch { }
        try { axis.Max = hi + pad * above; } catch { }
    }

    /// <summary>
    /// Gives nine labelled ticks, 1500, 1750 and so on up to 3500. Invariant culture keeps the
    /// labels free of thousands separators.
    /// </summary>
    private static void ApplyRpmTicks(Plot plt)
    {
        var gen = new ScottPlot.TickGenerators.NumericManual();
        for (int r = 1500; r <= 3500; r += 250)
            gen.AddMajor(r, r.ToString(CultureInfo.InvariantCulture));
        plt.Axes.Bottom.TickGenerator = gen;
    }

    /// <summary>
    /// Values of 1000 or more print whole and smaller values with up to one decimal. For example,
    /// 12345.6 gives "12346", 12.34 gives "12.3" and 12.0 gives "12".
    /// </summary>
    private static void PlainYTicks(IYAxis axis)
    {
        var gen = new ScottPlot.TickGenerators.NumericAutomatic();
        gen.LabelFormatter = v => Math.Abs(v) >= 1000
            ? v.ToString("0", CultureInfo.InvariantCulture)
            : v.ToString("0.#", CultureInfo.InvariantCulture);
        axis.TickGenerator = gen;
    }

    private static byte[] RenderPng(Plot plt, int w, int h) => PlotBytes(plt, w, h);

    /// <summary>
    /// Renders in memory first. If that throws, it writes a PNG to a uniquely named temp file and
    /// reads it back.
    /// </summary>
    private static byte[] PlotBytes(Plot plt, int w, int h)
    {
        try { return plt.GetImageBytes(w, h, ImageFormat.Png); }
        catch
        {
            var tmp = Path.Combine(Path.GetTempPath(),
                $"sed-{Guid.NewGuid():N}.png");
            plt.SavePng(tmp, w, h);
            try
            {
                // FileShare.ReadWrite | Delete lets the file be opened even if the plotting
                // library still holds a handle to it.
                using var fs = new FileStream(tmp,
                    FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                return ms.ToArray();
            }
            finally
            {
                // A failed delete is ignored, so a leftover temp file never fails the report.
                try { File.Delete(tmp); } catch { }
            }
        }
    }

    /// Line width in pixels: 1.45 pt scaled by the chart's pixels per point.
    private static float Stroke(int imageW, float slotPt) =>
        1.45f * imageW / Math.Max(slotPt, 1);

    /// Best image quality and 300 DPI rasterizing.
    private static DocumentSettings SharpSettings() => new()
    {
        ImageCompressionQuality = ImageCompressionQuality.Best,
        ImageRasterDpi = 300,
    };

    /// Font sizes for a bitmap drawn into a slot of known width, at least 11 px.
    private static void CrispType(Plot plt, int imageW, float slotPt)
    {
        // Converts point sizes to pixels for the given width-to-slot ratio, with an 11 px floor. A
        // 9 pt tick label is ≈25.6 px at 2200/774 and ≈31.5 px at 1800/514.
        float Px(float pt) => Math.Max(11f, pt * imageW / Math.Max(slotPt, 1f));
        try
        {
            plt.Axes.Title.Label.FontSize = Px(11.5f);
            plt.Axes.Left.Label.FontSize = Px(10f);
            plt.Axes.Bottom.Label.FontSize = Px(10f);
            plt.Axes.Left.TickLabelStyle.FontSize = Px(9);
            plt.Axes.Bottom.TickLabelStyle.FontSize = Px(9);
            plt.Axes.Right.Label.FontSize = Px(10f);
            plt.Axes.Right.TickLabelStyle.FontSize = Px(9);
            plt.Legend.FontSize = Px(8.5f);
        }
        catch { /* theme/API shapes move between point releases */ }
    }

    /// Light chart theme shared by both reports.
    private static void StyleLight(Plot plt, string title, string ylabel,
        bool customer = false, int imageW = 0, float slotPt = 0, bool rpmGutter = true)
    {
        // Font and most theme setters are wrapped in try, so a failing setter keeps the library
        // default instead of failing the chart.
        try { plt.Font.Set("Segoe UI"); } catch { }
        if (!string.IsNullOrWhiteSpace(title))
            plt.Title(title);
        // Customer charts set their own x label per chart, so only calibration charts get it here.
        if (!customer)
            plt.XLabel("Engine speed (rpm)");
        plt.YLabel(ylabel);
        plt.FigureBackground.Color = Color.FromHex("#FFFFFF");
        plt.DataBackground.Color = Color.FromHex(customer ? "#FAFBFC" : "#FAFAF7");
        plt.Axes.Color(Color.FromHex("#1A2332"));
        plt.Grid.MajorLineColor = Color.FromHex(customer ? "#C5CDD6" : "#D0D7DE");
        // Calibration charts get dashed major grid lines. Customer charts instead hide the top
        // axis and set a minor grid colour and width.
        if (!customer)
            try { plt.Grid.MajorLinePattern = LinePattern.Dashed; } catch { }
        else
        {
            try
            {
                plt.Axes.Top.IsVisible = false;
                plt.Grid.MinorLineColor = Color.FromHex("#E4E8ED");
                plt.Grid.MinorLineWidth = 1f;
            }
            catch { /* theme/API shapes move between point releases */ }
        }
        ApplyRpmTicks(plt);
        PlainYTicks(plt.Axes.Left);
        // Fixed RPM range, no automatic margins.
        try { plt.Axes.Margins(0, 0); } catch { }
        // These limits match the later SetLimitsX calls, and the zero margins stop auto-scaling
        // from widening the rpm range.
        plt.Axes.Bottom.Min = 1500;
        plt.Axes.Bottom.Max = 3500;
        // Reserves at least 42 px at the right edge with a visible but blank right axis.
        // SavePowerTorque turns this off because it uses that axis for torque.
        if (rpmGutter)
        {
            // Blank right gutter: visible right panel with no label or ticks.
            try
            {
                var ry = plt.Axes.Right;
                ry.IsVisible = true;
                ry.Label.Text = "";
                ry.TickLabelStyle.IsVisible = false;
                ry.MinimumSize = 42;
                ry.FrameLineStyle.Width = 0;
            }
            catch { }
        }
        // An imageW of 0, the default, skips font scaling and leaves ScottPlot's default sizes.
        if (imageW > 0)
            CrispType(plt, imageW, slotPt);
    }

    /// Peak table: factory, modified and change per channel.
    private static void CustomerPeaks(IContainer box, PullStats? fs, PullStats? ms)
    {
        // Four equal columns for label, factory, modified and change.
        box.Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.RelativeColumn();
                d.RelativeColumn();
                d.RelativeColumn();
                d.RelativeColumn();
            });
            void H(string s) => t.Cell().Background("#D5E0EA").Padding(3).Text(s).SemiBold();
            void Row(string n, double? a, double? b, string u, int d, bool group)
            {
                t.Cell().BorderBottom(0.4f).BorderColor("#C5CDD4").Padding(2).Text(n);
                t.Cell().BorderBottom(0.4f).BorderColor("#C5CDD4").Padding(3).Text(FmtVal(a, d, group) + (a is null ? "" : u));
                t.Cell().BorderBottom(0.4f).BorderColor("#C5CDD4").Padding(3).Text(FmtVal(b, d, group) + (b is null ? "" : u));
                t.Cell().BorderBottom(0.4f).BorderColor("#C5CDD4").Padding(3).Text(Delta(a, b, d, group) + u);
            }
            H(" "); H("Factory"); H("Modified"); H("Change");
            Row("Wheel power", fs?.PeakPowerKw, ms?.PeakPowerKw, " kW", 1, false);
            // The hp row scales both peaks by 1.341. A null peak stays null through the lifted
            // multiplication and shows as a dash.
            Row("Wheel power (hp)", fs?.PeakPowerKw * 1.341, ms?.PeakPowerKw * 1.341, " hp", 0, false);
            Row("Wheel torque", fs?.PeakTqNm, ms?.PeakTqNm, " Nm", 0, false);
            Row("Boost", fs?.PeakBoostPsi, ms?.PeakBoostPsi, " psi", 1, false);
        });
    }

    /// <summary>
    /// Local time with invariant month abbreviations, for example "3 Mar 2025".
    /// </summary>
    private static string HeaderStamp() =>
        DateTime.Now.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    private static void CalFoot(IContainer box) =>
        box.Row(r =>
        {
            r.RelativeItem().AlignMiddle().Text("Road-load estimate at the wheels. Not a dynamometer result. File supplier only.")
                .FontSize(7).FontColor("#4A5560");
            r.ConstantItem(140).AlignMiddle().AlignRight().Text("ElreMex Desk 3.0")
                .FontSize(7).FontColor("#4A5560");
        });

    /// <summary>
    /// Issue date with the full en-AU month name, followed by the PullTiming summary when it has
    /// anything to report.
    /// </summary>
    private static string CustomerFoot(OverlaySession overlay) =>
        "Factory vs Modified  ·  issued " + DateTime.Now.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-AU")) +
        "  ·  confidential" +
        PullTiming(overlay);

    /// Mass, tyre pressure and gear note from the job, joined for the job table.
    private static string RoadLoadNote(JobRecord job)
    {
        // Joins the mass, tyre pressure and gear note with " · ". For example, 2450 kg, "36" and
        // "3rd" give "2450 kg · 36 psi · 3rd". A mass of zero or below is left out, and an empty
        // result shows as a dash in JobTable.
        var parts = new List<string>();
        if (job.MassKg is double mass && mass > 0)
            parts.Add(mass.ToString("0", CultureInfo.InvariantCulture) + " kg");
        if (!string.IsNullOrWhiteSpace(job.TyrePsi))
            parts.Add(job.TyrePsi.Trim() + " psi");
        if (!string.IsNullOrWhiteSpace(job.GearNote))
            parts.Add(job.GearNote.Trim());
        return parts.Count == 0 ? "" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns rego and odometer joined, whichever one exists, or a dash when neither does.
    /// "ABC123" with "123456" gives "ABC123 · 123,456".
    /// </summary>
    private static string FormatRegoOdo(JobRecord job)
    {
        var odo = FormatOdo(job.Odo);
        if (string.IsNullOrWhiteSpace(odo))
            return string.IsNullOrWhiteSpace(job.Rego) ? "—" : job.Rego;
        return string.IsNullOrWhiteSpace(job.Rego) ? odo : $"{job.Rego} · {odo}";
    }

    private static string FormatOdo(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Keeps only the digits, so "123,456 km" parses as 123456 and prints with en-AU grouping.
        // With no digits, a zero, or a number too long for long, the trimmed raw text is returned.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (long.TryParse(digits, out var km) && km > 0)
            return km.ToString("N0", CultureInfo.GetCultureInfo("en-AU"));
        return raw.Trim();
    }

    /// <summary>
    /// When group is true the decimals argument is ignored and the value prints as a grouped whole
    /// number.
    /// </summary>
    private static string FmtVal(double? v, int d, bool group = false) =>
        v is null ? "—" : v.Value.ToString(
            group ? "N0" : "F" + d,
            CultureInfo.GetCultureInfo("en-AU"));

    /// <summary>
    /// Returns modified minus factory with an explicit sign. For example, 120 and 150 with 0 digits
    /// give "+30", and a drop of 2.5 with 1 digit gives "-2.5".
    /// </summary>
    private static string Delta(double? a, double? b, int d, bool group = false)
    {
        if (a is null || b is null) return "—";
        var v = b.Value - a.Value;
        var abs = group ? Math.Abs(v).ToString("N0", CultureInfo.GetCultureInfo("en-AU"))
            : Math.Abs(v).ToString("F" + d, CultureInfo.GetCultureInfo("en-AU"));
        return (v >= 0 ? "+" : "-") + abs;
    }

    #endregion

    #region Shared bits

    private static void HeaderBar(IContainer box, string title, string right, float pad = 34)
    {
        // Three slots: a 190 pt logo, the centred title, and a 190 pt right-aligned text column.
        // An empty 190 pt item stands in for a missing logo so the title stays centred.
        box.BorderBottom(3).BorderColor("#1E5A9A").PaddingHorizontal(pad).PaddingTop(6).PaddingBottom(4).Row(r =>
        {
            var logo = LogoBytes();
            if (logo.Length > 0)
                r.ConstantItem(190).Height(32).AlignMiddle().AlignLeft()
                    .Image(logo).FitHeight();
            else
                r.ConstantItem(190);
            r.RelativeItem().AlignCenter().AlignMiddle().Text(title).FontSize(13).SemiBold().FontColor("#0B1F3A");
            r.ConstantItem(190).AlignMiddle().AlignRight().Column(c =>
            {
                foreach (var line in right.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    c.Item().AlignRight().Text(line).FontSize(8).FontColor("#0B1F3A");
            });
        });
    }

    /// Whole image fitted into the available area.
    private static void SafeImage(IContainer box, byte[] png)
    {
        // Arrays of 32 bytes or fewer are treated as no image, which covers the empty array from a
        // chart with no data.
        if (png is null || png.Length <= 32) return;
        box.Image(png).FitArea();
    }

    /// Original image, fitted to the available width.
    private static void FitWidthImage(IContainer box, byte[] png)
    {
        if (png is null || png.Length <= 32) return;
        box.Image(png).UseOriginalImage().FitWidth();
    }

    private static void FrameImage(IContainer box, byte[] png, float heightPt)
    {
        if (png is null || png.Length <= 32) return;
        // FitUnproportionally fills the fixed height and the item width, so the bitmap's aspect
        // ratio should match the slot.
        box.Height(heightPt).Image(png).UseOriginalImage().FitUnproportionally();
    }

    private static void SlotImage(IContainer box, byte[] png, float widthPt, float heightPt)
    {
        if (png is null || png.Length <= 32) return;
        box.Width(widthPt).Height(heightPt).Image(png).UseOriginalImage().FitUnproportionally();
    }

    /// Centered chart of fixed size, kept whole on one page.
    private static void FullChart(ColumnDescriptor col, byte[] png, float widthPt, float heightPt)
    {
        if (png is null || png.Length <= 32) return;
        // ShowEntire moves the chart to the next page rather than splitting it across a page
        // break.
        col.Item().ShowEntire().PaddingTop(8).AlignCenter()
            .Width(widthPt).Height(heightPt).Image(png).UseOriginalImage().FitUnproportionally();
    }

    private static byte[] ReadPng(string? path)
    {
        // A missing or blank path returns an empty array, which the image helpers skip.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Array.Empty<byte>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    /// Peak of any channel over the same window as the charts use.
    private static double? PeakOf(RoadRunLog? log, int i0, int i1, string channel)
    {
        // Uses the same VsRpm-then-RawVsRpm fallback as the charts, over I0..I1, but without the
        // 1450–3800 rpm trim.
        if (log is null) return null;
        var pts = RoadLoad.VsRpm(log, channel, i0, i1);
        if (pts.Count < 2) pts = RoadLoad.RawVsRpm(log, channel, i0, i1);
        return pts.Count == 0 ? null : pts.Max(p => p.Item2);
    }

    /// Seconds between the first and last sample of the chart window;
    /// null when outside 0.5–600 s.
    private static double? DurationS(RoadRunLog? log, int i0, int i1)
    {
        // For example, a time of 12.0 s at I0 and 19.5 s at I1 gives 7.5. Returns null for a
        // missing log, a missing time channel, out-of-range indices or a missing time sample.
        if (log is null) return null;
        var t = log["time"];
        if (t is null || i0 < 0 || i1 >= t.Length) return null;
        double? t0 = t[i0], t1 = t[i1];
        if (!t0.HasValue || !t1.HasValue) return null;
        var seconds = t1.Value - t0.Value;
        return seconds > 0.5 && seconds < 600 ? seconds : null;
    }

    /// One-line timing quality for report subtitles.
    private static string PullTiming(OverlaySession o)
    {
        var parts = new List<string>();
        // Both labels come from RoadLoad.PullQuality. Each one is listed only when it is
        // non-empty, with the prefixes "F" and "S1" as they stand.
        var f = RoadLoad.PullQuality(o.Factory, o.FactoryI0, o.FactoryI1);
        var m = RoadLoad.PullQuality(o.Modified, o.ModifiedI0, o.ModifiedI1);
        if (f.Length > 0) parts.Add("F " + f);
        if (m.Length > 0) parts.Add("S1 " + m);
        return parts.Count == 0 ? "" : "  ·  " + string.Join("  |  ", parts);
    }

    private static double? PeakChan(RoadRunLog? log, int i0, int i1, string channel)
    {
        if (log is null) return null;
        var buf = log[channel];
        if (buf is null || buf.Length == 0) return null;
        double? peak = null;
        // The window is clamped to the buffer. hi is at least lo, so a reversed window reads just
        // the one sample at lo.
        var lo = Math.Max(0, i0);
        var hi = Math.Min(buf.Length - 1, Math.Max(i1, lo));
        for (var i = lo; i <= hi; i++)
        {
            var v = buf[i];
            // Null samples are skipped. The result stays null only if every sample in the window
            // is null.
            if (v is not { } x) continue;
            if (peak is null || x > peak) peak = x;
        }
        return peak;
    }

    private static double? PullSeconds(RoadRunLog? log, int i0, int i1)
    {
        if (log is null) return null;
        var t = log["time"];
        if (t is null || t.Length == 0) return null;
        var lo = Math.Max(0, i0);
        // Uses the same clamping as PeakChan. The absolute difference makes the order of the two
        // samples irrelevant.
        var hi = Math.Min(t.Length - 1, Math.Max(i1, lo));
        var a = t[lo];
        var b = t[hi];
        if (a is null || b is null) return null;
        return Math.Abs(b.Value - a.Value);
    }

    private static List<string> FuelWarning(PullStats? fs, PullStats? ms)
    {
        var warnings = new List<string>();
        // Raises a warning only when both peaks exist, the factory peak is positive, and the
        // modified peak is more than 15% above it. For example, factory 40 and modified 48 clear
        // the 46 threshold and report 20%.
        if (fs?.PeakInj is double fInj && ms?.PeakInj is double mInj &&
            fInj > 0 && mInj > fInj * 1.15)
        {
            var pct = (mInj / fInj - 1) * 100;
            warnings.Add($"Modified peak injection volume is {pct:0}% above factory " +
                $"({mInj:0.0} vs {fInj:0.0} mm³/st). That over-fuel is consistent with Toyota " +
                "P1609 (air-fuel too rich). Review main/pilot quantity and the smoke limiter.");
        }
        return warnings;
    }

    /// <summary>
    /// The logo bytes come from ShopBrand. HeaderBar treats an empty array as no logo.
    /// </summary>
    private static byte[] LogoBytes() => ShopBrand.LogoBytes();

    #endregion
}
