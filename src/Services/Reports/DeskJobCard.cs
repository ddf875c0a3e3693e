/*
 * Builds a one-page-size A4 job card PDF for a light-vehicle ECU recalibration job from a
 * JobRecord's form fields and writes it to the given path. Write lays out the page: a header and
 * footer, then numbered sections built with three helpers. Banner prints section titles, Checks
 * prints tick lists, and Kv and KvTable print label/value grids. Each DPF-specific block is
 * skipped when the job's DPF-omit flags read true. Blank text values pass through Dash so empty
 * cells print a dash, and several fields fall back to fixed default wording when the job leaves
 * them null.
 */
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using LorleVo.Models;

namespace LorleVo.Services.Reports;

/// <summary>
/// The light-vehicle desk job card, filled in from the job's form fields.
/// Blank fields print as a dash so the card reads.
/// </summary>
public static class DeskJobCard
{
    /// <summary>
    /// Colour strings shared by the header, banners, borders and table shading so the whole card
    /// uses one palette.
    /// </summary>
    private const string Navy = "#0B1F3A";
    private const string Accent = "#2A6FBF";
    private const string Line = "#C5CDD4";
    private const string Cream = "#E4ECF4";
    private const string LabelBg = "#EEF2F6";
    private const string Warn = "#7A1F12";

    /// <summary>Write the job card as an A4 portrait PDF.</summary>
    public static string Write(JobRecord job, string destPath)
    {
        // The QuestPDF licence must be set before Document.Create/GeneratePdf runs; it is set on
        // every call, so callers need no setup step of their own.
        QuestPDF.Settings.License = LicenseType.Community;

        // DPF work omitted for this job → don't print the DPF checklist as work to do.
        bool hideDpf = job.GetBool("dpf_omit", "regen_omit");

        // Creates the destination folder first so GeneratePdf can write the file even when the
        // folder does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        Document.Create(c => c.Page(p =>
        {
            // Sizes are in points. The top margin is larger than the sides, and the bottom margin
            // holds the footer line.
            p.Size(PageSizes.A4);
            p.MarginTop(72);
            p.MarginLeft(36);
            p.MarginRight(36);
            p.MarginBottom(40);
            // Every text element inherits this 9-point navy style unless it sets its own size or
            // colour.
            p.DefaultTextStyle(t => t.FontSize(9).FontFamily("Times New Roman").FontColor(Navy));

            p.Header().Element(h => Header(h, job));
            p.Footer().Element(f => Footer(f, job));
            p.Content().Column(col =>
            {
                // Eight points of space between every block in the column, including between each
                // banner and the table under it.
                col.Spacing(8);

                // Title block.
                col.Item().Text("ENGINE RECALIBRATION FILE").Bold().FontSize(13).FontColor(Navy);
                col.Item().Text("Light vehicle — ECU preparation, file modification and verification")
                    .Italic().FontSize(8.5f).FontColor("#1E5A9A");

                // The ECU-prep gate notice. Skipped when the job omits DPF work:
                // there's no prep gate if there's no hardware job.
                if (!hideDpf)
                    col.Item().Border(0.5f).BorderColor(Line).Padding(6).Text(
                            "COMPLETE ECU PREPARATION (SECTION 2) BEFORE ANY DPF HARDWARE WORK. " +
                            "Do not proceed until preparation items are ticked and signed.")
                        .Bold().FontSize(8.5f).FontColor(Warn);

                Banner(col, "1. Job details");
                col.Item().Element(e => Details(e, job));

                // Section 2 and section 5 share the same flag as the gate notice, so a DPF-omitted
                // card jumps straight from section 1 to section 3 and keeps the original section
                // numbers.
                if (!hideDpf)
                {
                    Banner(col, "2. ECU preparation (before DPF hardware work)");
                    Checks(col,
                    [
                        ("1", "Clear all DPF-related fault codes.", job.GetBool("prep_dtc")),
                        ("2", "Reset soot load counter data.", job.GetBool("prep_soot")),
                        ("3", "Reset regeneration history and interval timers.", job.GetBool("prep_hist")),
                        ("4", "Reset DPF ash accumulation counter.", job.GetBool("prep_ash")),
                    ]);
                    // Each of the three sign-off values is dashed separately, so a missing time
                    // still prints as "Time: —" rather than vanishing.
                    col.Item().Text(
                        $"Preparation completed by: {Dash(job.GetString("prep_by"))}    " +
                        $"Date: {Dash(job.GetString("prep_date"))}    " +
                        $"Time: {Dash(job.GetString("prep_time"))}");
                }

                Banner(col, "3. File read, modification and write-back");
                Checks(col,
                [
                    ("1", "Connect battery charger to main battery for stable voltage.", job.GetBool("file_chg")),
                    ("2", "Connect to ECU, read system files and save a complete vehicle copy.", job.GetBool("file_read")),
                    ("3", "Format the file and send for the specified calibration change.", job.GetBool("file_fmt")),
                    ("4", "Download modified file, complete checksums, confirm vehicle / ECU match.", job.GetBool("file_chk")),
                    ("5", "Write the modified file to the engine control unit.", job.GetBool("file_write")),
                    ("6", "Test ECU functions and confirm communication is stable.", job.GetBool("file_comm")),
                    ("7", "Check live data values are within the expected range.", job.GetBool("file_live")),
                ]);

                Banner(col, "4. Recalibration and road test");
                // Only a null "work" value gets the generic wording; an empty string is passed
                // through and prints as an empty action label.
                string workScope = job.GetString("work") ?? "Carry out the calibration and hardware work specified on this job.";
                Checks(col,
                [
                    ("1", workScope, job.GetBool("rt_work")),
                    ("2", "Resolve any remaining faults found during programming or live-data checks.", job.GetBool("rt_faults")),
                    ("3", "Conduct a test drive and confirm there are no faults.", job.GetBool("rt_drive")),
                    ("4", "Re-scan ECU after road test. Confirm no stored or pending codes.", job.GetBool("rt_scan")),
                ]);

                if (!hideDpf)
                {
                    Banner(col, "5. DPF regen result (if performed)");
                    // Every value here goes through Dash, so an unrecorded regen shows a column of
                    // dashes rather than empty cells.
                    Kv(col,
                    [
                        ("Regen performed", Dash(job.GetString("regen_done"))),
                        ("Started", Dash(job.GetString("regen_start"))),
                        ("Finished", Dash(job.GetString("regen_end"))),
                        ("PM ratio before", Dash(job.GetString("pm_before"))),
                        ("PM ratio after", Dash(job.GetString("pm_after"))),
                        ("Peak EGT B1S1", Dash(job.GetString("egt_s1"))),
                        ("Peak EGT B1S2", Dash(job.GetString("egt_s2"))),
                        ("DPF ΔP after (cool)", Dash(job.GetString("dpf_dp"))),
                        ("Reju(PM) status", Dash(job.GetString("reju"))),
                        ("Tool used", Dash(string.IsNullOrWhiteSpace(job.GetString("regen_tool"))
                            ? "Techstream + SM3" : job.GetString("regen_tool"))),
                    ]);
                }

                Banner(col, "6. Report and sign-off");
                // When a result field is null, the "X / Y" default prints both options for the
                // technician to circle by hand. The notes row takes CardNotes as-is, without Dash.
                Kv(col,
                [
                    ("Live data check", job.GetString("sign_live") ?? "Correct / Not correct"),
                    ("Functions tested", job.GetString("sign_fn") ?? "Pass / Fail"),
                    ("Road test result", job.GetString("sign_road") ?? "No faults / Faults present"),
                    ("Final report", job.GetString("sign_final") ?? "ALL OK / Further work required"),
                    ("Notes / deviations", job.CardNotes),
                ]);
                // Two equal-width signature boxes separated by an 8-point gap. The technician name
                // and date come from the job, and the QC date is always a blank line to fill in.
                col.Item().Row(r =>
                {
                    r.RelativeItem().Border(0.5f).BorderColor(Line).Padding(8).Column(c2 =>
                    {
                        c2.Item().Text("Technician").Bold();
                        c2.Item().Text("Name: " + Dash(job.GetString("tech")));
                        c2.Item().Text("Signature: ________________");
                        c2.Item().Text("Date: " + Dash(job.GetString("date")));
                    });
                    r.ConstantItem(8);
                    r.RelativeItem().Border(0.5f).BorderColor(Line).Padding(8).Column(c2 =>
                    {
                        c2.Item().Text("Supervisor / QC").Bold();
                        c2.Item().Text("Name: " + Dash(job.GetString("qc")));
                        c2.Item().Text("Signature: ________________");
                        c2.Item().Text("Date: __________");
                    });
                });
            });
        })).GeneratePdf(destPath);
        // Returns the same path it was given, so a caller can pass the result straight on.
        return destPath;
    }

    /// <summary>
    /// Header row: the wide logo at a fixed 220×36 box when logo bytes exist, otherwise the shop
    /// name in capitals, with the brand line right-aligned and a 3-point accent rule underneath.
    /// </summary>
    private static void Header(IContainer box, JobRecord job)
    {
        box.Column(col =>
        {
            col.Item().Row(r =>
            {
                var logo = LogoWide();
                // An empty byte array means no logo is available, and the uppercase shop name
                // takes its place.
                if (logo.Length > 0)
                    r.ConstantItem(220).Height(36).Image(logo).FitArea();
                else
                    r.RelativeItem().AlignMiddle().Text(ShopBrand.Name.ToUpperInvariant()).Bold().FontColor(Navy);
                r.RelativeItem().AlignMiddle().AlignRight()
                    .Text($"{ShopBrand.Name}  ·  Job card  ·  ElreMex Desk v3.0.0")
                    .FontSize(8).FontColor(Navy);
            });
            col.Item().Height(3).Background(Accent);
        });
    }

    /// <summary>
    /// Footer row with a strapline on the left and "Page n" in an 80-point right-aligned cell.
    /// QuestPDF fills in CurrentPageNumber for each page.
    /// </summary>
    private static void Footer(IContainer box, JobRecord job)
    {
        // A job can override the strapline via its own "tag" field.
        string tag = job.GetString("tag") ?? "Kestrel  ·  Diesel Performance Tuning  ·  Custom Calibration";
        box.BorderTop(0.5f).BorderColor(Line).PaddingTop(4).Row(r =>
        {
            r.RelativeItem().Text(tag).FontSize(7.5f).FontColor(Navy);
            r.ConstantItem(80).AlignRight().Text(text =>
            {
                text.Span("Page ").FontSize(7.5f);
                text.CurrentPageNumber().FontSize(7.5f);
            });
        });
    }

    /// <summary>
    /// Full-width navy bar with white bold text, used as the heading above every section.
    /// </summary>
    private static void Banner(ColumnDescriptor col, string title) =>
        col.Item().Background(Navy).Padding(6).Text(title).Bold().FontSize(10).FontColor("#FFFFFF");

    /// <summary>
    /// Renders a three-column checklist of number, action and done mark. Only items whose Done flag
    /// is true get a row, and each keeps its original number. For example, if items 1 and 3 of four
    /// are ticked, rows "1" and "3" appear and 2 and 4 are absent.
    /// </summary>
    private static void Checks(ColumnDescriptor col, (string N, string Label, bool Done)[] items)
    {
        col.Item().Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                // Fixed 28-point number column and 40-point done column; the action text takes
                // whatever width is left.
                d.ConstantColumn(28);
                d.RelativeColumn();
                d.ConstantColumn(40);
            });
            // QuestPDF places cells left to right and wraps after three, so these three calls form
            // the header row, and every later row must also add exactly three cells.
            Head(t, "#"); Head(t, "Action"); Head(t, "Done");
            var ticked = items.Where(i => i.Done).ToArray();
            if (ticked.Length == 0)
            {
                // Print the format, never a tick assigned that wasn't made: an all-clear
                // checklist on a job that recorded nothing reads as work the tech signed
                // off as done.
                t.Cell().ColumnSpan(3).Border(0.4f).BorderColor(Line).Padding(4)
                    .Text("None ticked on this section.").Italic();
            }
            else foreach (var (n, label, _) in ticked)
            {
                // The "[X]" mark is fixed text, because only ticked items reach this loop.
                t.Cell().Border(0.4f).BorderColor(Line).Padding(4).AlignCenter().Text(n).Bold();
                t.Cell().Border(0.4f).BorderColor(Line).Padding(4).Text(label);
                t.Cell().Border(0.4f).BorderColor(Line).Padding(4).AlignCenter().Text("[X]");
            }
        });
    }

    /// <summary>
    /// Header cell with the cream fill, used for the checklist's column titles.
    /// </summary>
    private static void Head(TableDescriptor t, string s) =>
        t.Cell().Background(Cream).Border(0.4f).BorderColor(Line).Padding(4).Text(s).Bold();

    /// <summary>
    /// Job details as two key/value tables side by side (seven rows on the left, five on the right)
    /// with an 8-point gap. The diagnostic tool falls back to a default only when the field is
    /// null.
    /// </summary>
    private static void Details(IContainer box, JobRecord job)
    {
        box.Row(r =>
        {
            r.RelativeItem().Element(e => KvTable(e,
            [
                ("Date", Dash(job.GetString("date"))),
                ("Customer", Dash(job.CustomerName)),
                ("Vehicle", Dash(job.Vehicle)),
                ("VIN", Dash(job.Vin)),
                ("Calibration ID", Dash(job.CalibrationId)),
                ("Build date", Dash(job.BuildDate)),
                ("Odometer", Dash(job.Odo)),
            ]));
            r.ConstantItem(8);
            r.RelativeItem().Element(e => KvTable(e,
            [
                ("Job / WO No.", Dash(job.WorkOrder)),
                ("Technician", Dash(job.GetString("tech"))),
                ("Registration", Dash(job.Rego)),
                ("Engine / ECU", Dash(job.Engine)),
                ("Diagnostic tool", job.GetString("tool") ?? "Scanmatik SM3 + Techstream"),
            ]));
        });
    }

    /// <summary>
    /// Adds a key/value table as its own item in the page column, for sections that sit directly in
    /// the main flow.
    /// </summary>
    private static void Kv(ColumnDescriptor col, (string K, string V)[] rows) =>
        col.Item().Element(e => KvTable(e, rows));

    /// <summary>
    /// Two-column grid with a fixed 120-point shaded label column and a flexible value column. Each
    /// pair adds two cells, which QuestPDF wraps into one row.
    /// </summary>
    private static void KvTable(IContainer box, (string K, string V)[] rows)
    {
        box.Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.ConstantColumn(120);
                d.RelativeColumn();
            });
            foreach (var (k, v) in rows)
            {
                t.Cell().Background(LabelBg).Border(0.4f).BorderColor(Line).Padding(4).Text(k).Bold();
                t.Cell().Border(0.4f).BorderColor(Line).Padding(4).Text(v);
            }
        });
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes an em dash, and any other string is returned
    /// unchanged, including its surrounding spaces.
    /// </summary>
    private static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s!;

    /// <summary>
    /// Thin wrapper that gives Header its logo bytes from ShopBrand.
    /// </summary>
    private static byte[] LogoWide() => ShopBrand.LogoBytes();
}
