/*
 * Builds a one-page-size A4 PDF engine recalibration job card from a JobRecord with QuestPDF,
 * writes it to destPath and returns that path. Write lays out a header, a column of numbered
 * sections and a footer. The small helpers Banner, Checks, Head, Cell and Blank draw the repeated
 * section strips, checklists, label/value rows and handwriting blanks. Each value comes from the
 * record's typed properties or from keyed lookups through GetString and GetBool. Missing values
 * print fallback text, a dash, or an underscore line to be filled in by hand.
 */
using LorleVo.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace LorleVo.Services.Reports;

/// <summary>
/// Engine recalibration job card — light vehicle, vehicle-agnostic.
/// dpf_omit/regen_omit hides the DPF sections.
/// </summary>
public static class JobCardReports
{
    public static string Write(JobRecord job, string destPath)
    {
        // QuestPDF needs a license type set before any document is generated, so it is set on
        // every call and Write can safely be the first PDF call in the process.
        QuestPDF.Settings.License = LicenseType.Community;

        // This one flag, looked up under two keys, controls three places: the red warning, section
        // 2 and section 5. The titles keep their fixed numbers, so a card with the flag set runs
        // 1, 3, 4, 6.
        bool hideDpf = job.GetBool("dpf_omit", "regen_omit");
        // The logo is read once before layout. An empty array skips the logo slot and lets the
        // header text take the whole row.
        byte[] logo = LogoBytes();

        Document.Create(c =>
        {
            c.Page(p =>
            {
                p.Size(PageSizes.A4);
                p.Margin(16);
                p.DefaultTextStyle(t => t.FontSize(9).FontColor("#0B1F3A"));

                p.Header().Element(h =>
                {
                    h.BorderBottom(2).BorderColor("#2A6FBF").PaddingBottom(6).Row(r =>
                    {
                        // The image is scaled to fit a fixed 140 by 28 slot, so logos of any size
                        // keep the header at the same height.
                        if (logo.Length > 0)
                            r.ConstantItem(140).Height(28).Image(logo).FitArea();
                        r.RelativeItem().AlignRight().AlignMiddle()
                            .Text(ShopBrand.Name + "  ·  Job card  ·  ElreMex Desk 3.0").FontSize(8).FontColor("#1E5A9A");
                    });
                });

                p.Content().Column(col =>
                {
                    col.Spacing(6);

                    col.Item().Text("ENGINE RECALIBRATION FILE").SemiBold().FontSize(13).FontColor("#0B1F3A");
                    col.Item().Text("Light vehicle — ECU preparation, file modification and verification")
                        .Italic().FontSize(8).FontColor("#1E5A9A");
                    if (!hideDpf)
                        col.Item().Background("#F8E8E4").Padding(6)
                            .Text("COMPLETE ECU PREPARATION BEFORE ANY DPF HARDWARE WORK. Do not proceed until preparation items are ticked and signed.")
                            .FontColor("#7A1F12").FontSize(8).SemiBold();

                    // 1. Job details
                    Banner(col, "1. Job details");
                    // Each Cell call fills two cells (label then value), so this four-column table
                    // holds two pairs per row. The twelve calls below make six rows, and their
                    // order decides which pairs share a row.
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(d =>
                        {
                            d.ConstantColumn(88);
                            d.RelativeColumn();
                            d.ConstantColumn(88);
                            d.RelativeColumn();
                        });
                        // ?? only catches null. A missing "date" falls back to UpdatedLabel, but a
                        // whitespace value passes through and Cell prints it as blank.
                        Cell(t, "Date", job.GetString("date") ?? job.UpdatedLabel);
                        Cell(t, "Job / WO", job.WorkOrder);
                        Cell(t, "Customer", job.CustomerName);
                        Cell(t, "Technician", job.GetString("tech") ?? "");
                        Cell(t, "Vehicle", job.Vehicle);
                        Cell(t, "Registration", job.Rego);
                        Cell(t, "VIN", job.Vin);
                        Cell(t, "Engine / ECU", job.Engine);
                        Cell(t, "Calibration ID", job.CalibrationId);
                        // When no "tool" is recorded, the default tool text is printed instead of
                        // an empty cell.
                        Cell(t, "Diagnostic tool", job.GetString("tool") ?? "Scanmatik SM3 + Techstream");
                        Cell(t, "Build date", job.BuildDate);
                        Cell(t, "Odometer", job.Odo);
                    });

                    // 2. ECU preparation (DPF only)
                    if (!hideDpf)
                    {
                        Banner(col, "2. ECU preparation (before DPF hardware work)");
                        // Each tuple is (row number, action text, ticked). The ticked state comes
                        // from a per-step boolean key on the job.
                        Checks(col,
                            ("1", "Clear all DPF-related fault codes.", job.GetBool("prep_dtc")),
                            ("2", "Reset soot load counter data.", job.GetBool("prep_soot")),
                            ("3", "Reset regeneration history and interval timers.", job.GetBool("prep_hist")),
                            ("4", "Reset DPF ash accumulation counter.", job.GetBool("prep_ash")));
                        // Blank turns each missing value into an underscore line, so the preparer
                        // can write it in on paper.
                        col.Item().Text(
                            $"Preparation completed by: {Blank(job.GetString("prep_by"))}    Date: {Blank(job.GetString("prep_date"))}    Time: {Blank(job.GetString("prep_time"))}");
                    }

                    // 3. File read + modify + write-back
                    Banner(col, "3. File read, modification and write-back");
                    Checks(col,
                        ("1", "Connect battery charger to main battery for stable voltage.", job.GetBool("file_chg")),
                        ("2", "Connect to ECU, read system files and save a complete vehicle copy.", job.GetBool("file_read")),
                        ("3", "Format the file and send for the specified calibration change.", job.GetBool("file_fmt")),
                        ("4", "Download modified file, complete checksums, confirm vehicle / ECU match.", job.GetBool("file_chk")),
                        ("5", "Write the modified file to the engine control unit.", job.GetBool("file_write")),
                        ("6", "Test ECU functions and confirm communication is stable.", job.GetBool("file_comm")),
                        ("7", "Check live data values are within the expected range.", job.GetBool("file_live")));

                    // 4. Recalibration and road test
                    Banner(col, "4. Recalibration and road test");
                    // A non-blank job.Work replaces the generic first action. This puts the job's
                    // own description at the top of the road-test checklist.
                    string firstAction = string.IsNullOrWhiteSpace(job.Work)
                        ? "Carry out the calibration and hardware work specified on this job."
                        : job.Work;
                    Checks(col,
                        ("1", firstAction, job.GetBool("rt_work")),
                        ("2", "Resolve any remaining faults found during programming or live-data checks.", job.GetBool("rt_faults")),
                        ("3", "Conduct a test drive and confirm there are no faults.", job.GetBool("rt_drive")),
                        ("4", "Re-scan ECU after road test. Confirm no stored or pending codes.", job.GetBool("rt_scan")));

                    // 5. DPF regen result
                    if (!hideDpf)
                    {
                        Banner(col, "5. DPF regen result (if performed)");
                        // With two columns, each Cell call makes one full row. Missing readings
                        // print a dash, except "Regen performed", which defaults to "No".
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(d =>
                            {
                                d.ConstantColumn(120);
                                d.RelativeColumn();
                            });
                            Cell(t, "Regen performed", job.GetString("regen_done") ?? "No");
                            Cell(t, "Started", job.GetString("regen_start") ?? "—");
                            Cell(t, "Finished", job.GetString("regen_end") ?? "—");
                            Cell(t, "PM ratio before", job.GetString("pm_before") ?? "—");
                            Cell(t, "PM ratio after", job.GetString("pm_after") ?? "—");
                            Cell(t, "Peak EGT B1S1", job.GetString("egt_s1") ?? "—");
                            Cell(t, "Peak EGT B1S2", job.GetString("egt_s2") ?? "—");
                            Cell(t, "DPF ΔP after (cool)", job.GetString("dpf_dp") ?? "—");
                            Cell(t, "Reju(PM) status", job.GetString("reju") ?? "—");
                            Cell(t, "Tool used", job.GetString("regen_tool") ?? "Techstream + SM3");
                        });
                    }

                    // 6. Report and sign-off
                    Banner(col, "6. Report and sign-off");
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(d =>
                        {
                            d.ConstantColumn(120);
                            d.RelativeColumn();
                        });
                        // These defaults list both outcomes so the printed card shows the choices
                        // when nothing was recorded; a stored value replaces the whole text.
                        Cell(t, "Live data check", job.GetString("sign_live") ?? "Correct / Not correct");
                        Cell(t, "Functions tested", job.GetString("sign_fn") ?? "Pass / Fail");
                        Cell(t, "Road test result", job.GetString("sign_road") ?? "No faults / Faults present");
                        Cell(t, "Final report", job.GetString("sign_final") ?? "ALL OK / Further work required");
                        Cell(t, "Notes / deviations", job.CardNotes);
                    });
                    // Two equal-width signature boxes side by side. The technician date here reads
                    // "date" through Blank without the UpdatedLabel fallback used in section 1, so
                    // a missing date prints a line rather than the updated label.
                    col.Item().PaddingTop(8).Table(t =>
                    {
                        t.ColumnsDefinition(d => { d.RelativeColumn(); d.RelativeColumn(); });
                        t.Cell().Border(0.5f).BorderColor("#C5CDD4").Padding(8)
                            .Text("Technician\nName: " + Blank(job.GetString("tech")) + "\nSignature: ________________\nDate: " + Blank(job.GetString("date")));
                        t.Cell().Border(0.5f).BorderColor("#C5CDD4").Padding(8)
                            .Text("Supervisor / QC\nName: " + Blank(job.GetString("qc")) + "\nSignature: ________________\nDate: __________");
                    });
                });

                p.Footer().BorderTop(0.5f).BorderColor("#C5CDD4").PaddingTop(4)
                    .Text("Workshop job card  ·  Factory vs Modified  ·  ElreMex Solutions, Harbourside WA")
                    .FontSize(7).FontColor("#4A5560");
            });
        }).GeneratePdf(destPath);

        return destPath;
    }

    /// <summary>
    /// Draws the dark full-width strip that titles each section, with white semibold text.
    /// </summary>
    private static void Banner(ColumnDescriptor col, string title) =>
        col.Item().Background("#0B1F3A").Padding(5)
            .Text(title).FontColor(Colors.White).SemiBold();

    /// <summary>
    /// Adds one table per call: a header row from Head, then three cells per item. Cells fill left
    /// to right, so each item must add exactly three cells to keep rows aligned with the 22-wide,
    /// flexible and 36-wide columns.
    /// </summary>
    private static void Checks(ColumnDescriptor col, params (string N, string Action, bool Done)[] items)
    {
        col.Item().Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.ConstantColumn(22); d.RelativeColumn(); d.ConstantColumn(36);
            });
            Head(t, "#"); Head(t, "Action"); Head(t, "Done");
            foreach (var c in items)
            {
                // The step number is centred in the narrow first column; the Done column shows
                // "[X]" when ticked and "[ ]" otherwise.
                t.Cell().Border(0.4f).BorderColor("#C5CDD4").Padding(3).AlignCenter().Text(c.N);
                t.Cell().Border(0.4f).BorderColor("#C5CDD4").Padding(3).Text(c.Action);
                t.Cell().Border(0.4f).BorderColor("#C5CDD4").Padding(3).AlignCenter()
                    .Text(c.Done ? "[X]" : "[ ]");
            }
        });
    }

    /// <summary>
    /// Header cell for the checklist tables, shaded light blue to set it apart from the item rows.
    /// </summary>
    private static void Head(TableDescriptor t, string s) =>
        t.Cell().Background("#E4ECF4").Border(0.4f).BorderColor("#C5CDD4").Padding(3)
            .Text(s).SemiBold();

    /// <summary>
    /// Emits a shaded, semibold label cell followed by its value cell. Tables using this helper
    /// need an even column count so pairs stay on one row.
    /// </summary>
    private static void Cell(TableDescriptor t, string k, string v)
    {
        t.Cell().Background("#EEF2F6").Border(0.4f).BorderColor("#C5CDD4").Padding(3).Text(k).SemiBold();
        // Null, empty or whitespace values are rendered as a single space rather than passed to
        // Text as they are.
        t.Cell().Border(0.4f).BorderColor("#C5CDD4").Padding(3).Text(string.IsNullOrWhiteSpace(v) ? " " : v);
    }

    /// <summary>
    /// Returns sixteen underscores for null, empty or whitespace input, and the input itself
    /// otherwise.
    /// </summary>
    private static string Blank(string? s) => string.IsNullOrWhiteSpace(s) ? "________________" : s;

    /// <summary>
    /// Delegates to ShopBrand; the header checks for an empty result before drawing the image.
    /// </summary>
    private static byte[] LogoBytes() => ShopBrand.LogoBytes();
}
