/*
 * Builds a printable A4 user guide as a PDF with QuestPDF and writes it to the given path. Write
 * sets the library licence, makes sure the target folder exists, then describes one page template.
 * That template's header, footer and content column repeat as QuestPDF flows the text across as
 * many pages as it needs. Each topic goes through Section, which appends a heading, a body
 * paragraph and a spacer to the shared column in call order.
 */
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace LorleVo.Services.Reports;

/// <summary>Printable user guide.</summary>
public static class UserGuide
{
    /// <summary>
    /// Returns destPath unchanged once the file is written. Nothing is caught, so a failure to
    /// create the folder or to generate the PDF reaches the caller as an exception.
    /// </summary>
    public static string Write(string destPath)
    {
        // QuestPDF expects a licence type before it generates a document. This sets the
        // process-wide setting again on every call.
        QuestPDF.Settings.License = LicenseType.Community;
        // For a bare file name such as "guide.pdf" this is empty, so no folder is created and the
        // relative path is used as given. CreateDirectory does nothing when the folder already
        // exists.
        var directory = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // Create only records the layout. Nothing is rendered until GeneratePdf at the end writes
        // the file.
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                // QuestPDF measures in points by default, so 36 is half an inch on every side.
                page.Margin(36);
                page.DefaultTextStyle(t => t.FontSize(10).FontFamily("Segoe UI").FontColor("#1A2332"));

                // The header is drawn on every page, with a 2-point rule under it that separates
                // it from the content.
                page.Header().BorderBottom(2).BorderColor("#1E5A9A").PaddingBottom(6).Row(row =>
                {
                    row.RelativeItem().Text("ElreMex Desk 3.0").FontSize(16).SemiBold().FontColor("#0B1F3A");
                    // The right cell is fixed at 120 points wide. The RelativeItem to its left
                    // takes whatever width remains.
                    row.ConstantItem(120).AlignRight().AlignBottom().Text("User guide").FontSize(10).FontColor("#1E5A9A");
                });

                // The footer repeats on every page. The spans share one text block, so the
                // disclaimer and the page number sit on a single line.
                page.Footer().BorderTop(0.5f).BorderColor("#C5D0DA").PaddingTop(4).Text(text =>
                {
                    text.Span("Road-load kW is an estimate, not a dyno.  ").FontSize(8).FontColor("#4A5560");
                    text.Span("Page ").FontSize(8).FontColor("#4A5560");
                    // QuestPDF fills the page number in while rendering, so each page shows its
                    // own number.
                    text.CurrentPageNumber().FontSize(8).FontColor("#4A5560");
                });

                // The 12-point top padding keeps the first heading clear of the header rule. A
                // column can break between items, so long content continues onto further pages.
                page.Content().PaddingTop(12).Column(col =>
                {
                    // This 8-point gap falls between every item, including the three items each
                    // Section adds, so it counts twice inside every section gap.
                    col.Spacing(8);

                    // Sections print in the order of these calls. A new topic needs only another
                    // call here.
                    Section(col, "What this desk does",
                        "ElreMex Desk keeps the job, compares a factory road pull with a modified road pull, and prints a customer sheet and a calibration sheet. The kilowatt figure is a road-load estimate from vehicle mass, speed and time. It is not a chassis, hub or engine dyno result.");

                    Section(col, "Open a job",
                        "Home lists previous jobs. Search by customer, phone, plate, VIN or calibration ID. New job starts a blank record. Double-click a row, or select it and choose Open job. Jobs and the licence stay on this PC under %AppData%\\ElreMex Desk, unless Settings points them at OneDrive or another folder.");

                    Section(col, "Fill in the vehicle",
                        "Enter the customer, phone and email, then the vehicle, rego, odometer, build date and VIN. Leave email blank when the customer does not want the sheet sent. Letters typed or pasted into the VIN become capitals. Attach the logs next. Mass in kilograms sits under the logs and is required before the kilowatt estimate can be calculated. Tyre pressure and the gear held for the pull sit next to the mass. They are printed on the customer sheet. They do not change the kilowatt maths. Guess mass and AutoGrab can fill a hint. Confirm the mass on the compliance plate. Previous visits lists other jobs with the same customer name or phone.");

                    Section(col, "Attach the logs",
                        "Attach the factory Techstream CSV, then the modified CSV, and choose Analyse overlay. Extra log stays on None unless you need a third pull. Choose Verify pull when you want a trace after a retune. That trace is green on the overlay and is listed on the Data tab. The customer report and the calibration report stay factory against modified. Replacing a CSV, or changing the mass, recalculates the overlay.");

                    Section(col, "Read the comparison",
                        "Overlay shows wheel power and torque, boost, injection volume and EGT against engine speed. Show rpm only follows the check profile. Light diesel is 1500–4000 rpm in 250 rpm steps. Heavy diesel uses a lower band and petrol a higher one. Editing the engine-speed caution in Settings moves the top of that band. Numbers is the peak table. Checks uses the profile chosen in Settings. Light diesel, heavy diesel, and petrol are the starting ceilings. A shop can edit those numbers or add its own profile. A large EGT rise, a high EGT, a boost rise, or an injection rise is guidance only and is not printed on the customer report. Data plays the log row by row. Pick Factory, Modified or Verify in the log list.");

                    Section(col, "On the car",
                        "Live connects a J2534 interface such as the Scanmatik SM3. Probe PIDs asks which Mode 01 channels the ECU answers. EGT B1S1 and B1S2 are Mode 01 and join the recording when the ECU answers. Injection volume and target boost are not Mode 01. A Techstream log is what fills those. Arm factory, Arm modified or Arm verify, then stop the snapshot. The CSV is saved and loaded as that road pull. Fault codes are on the DTCs tab. Cleared codes stay on the job.");

                    Section(col, "Sign off and print",
                        "The job card is the workshop checklist. Tick the work, then Print job card. What you type is saved on the job as you go, including a manual DTC, and Desk keeps it. Save Job Pack zips the logs, ECU files, overlay and checks. Customer report and Calibration report write the PDFs. A customer report asks before printing if tyre pressure is empty. Email customer report writes the PDF and opens a mail message to the customer. Attach the PDF yourself. Windows does not attach it. Complete job marks the job completed and returns to History.");

                    Section(col, "Your shop on the sheet",
                        "Settings, Business name is printed on the reports and shown on the home screen. Logo accepts a PNG or JPG, wide rather than square, about 1000 × 180 pixels. The accepted size is 600–2400 px wide and 80–400 px tall, under 2 MB. A transparent PNG sits cleanly on the header. Leave the logo blank to keep the ElreMex mark. Technician and diagnostic tool are the defaults for a new job card.");

                    Section(col, "Send a problem to ElreMex",
                        "On the job, Help saves the complete job pack, including the last crash when one has been recorded, and opens a mail message to support@tuning-desk.example. Attach the zip. Settings, Crash log sends only the last crash, as a zip on the desktop. If this PC has not crashed, Crash log says so and does not send a file.");
                });
            });
        }).GeneratePdf(destPath);

        return destPath;
    }

    /// <summary>
    /// Adds three items to the column: a 13-point semibold heading, a 10-point body at 1.25 line
    /// height, and an empty spacer.
    /// </summary>
    private static void Section(ColumnDescriptor col, string title, string body)
    {
        col.Item().Text(title).FontSize(13).SemiBold().FontColor("#0B1F3A");
        col.Item().Text(body).FontSize(10).LineHeight(1.25f);
        // The spacer is 4 points tall. The gap from a body paragraph to the next heading is
        // therefore 8 (column spacing) + 4 (spacer) + 8 (column spacing) = 20 points.
        col.Item().PaddingBottom(4);
    }
}
