/*
 * Finds two sample CSV logs and analyses them with OverlaySession.Analyse at a mass of 3000. It
 * then either prints the peak figures with a pass/fail verdict or writes two PDF reports. Run and
 * WriteReports are independent: each calls Find and Analyse itself, and they share no state.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using LorleVo.Models;
using LorleVo.Services.Reports;

namespace LorleVo.Services.Logs;

/// <summary>
/// Validation: the sample road pull. Expected 124.2 kW / 376 Nm at the factory tune and
/// 163.6 kW / 618 Nm modified, within ±2.5 kW / ±12 Nm.
/// </summary>
public static class RoadLoadCheck
{
    /// <summary>
    /// Returns 2 when either sample is missing, 1 when any of the four peak checks fails, and 0
    /// when all pass. Calibration warnings and pull-quality notes are printed but never change the
    /// exit code.
    /// </summary>
    public static int Run(TextWriter output)
    {
        string? f = Find("Factory Engine and ECT_DATALIST1.csv");
        string? m = Find("MOD2 Engine and ECT_DATALIST1.csv");
        if (f == null || m == null) { output.WriteLine("missing sample CSVs"); return 2; }
        var session = OverlaySession.Analyse(f, m, 3000);
        // Either stats value may be null. The interpolated lines then print an empty value, and
        // Close counts null as a failure.
        PullStats? fs = session.FactoryStats, ms = session.ModifiedStats;
        output.WriteLine($"factory_kw={fs?.PeakPowerKw:0.000}  expect 124.2");
        output.WriteLine($"factory_nm={fs?.PeakTqNm:0.000}  expect 376");
        output.WriteLine($"modified_kw={ms?.PeakPowerKw:0.000}  expect 163.6");
        output.WriteLine($"modified_nm={ms?.PeakTqNm:0.000}  expect 618");
        output.WriteLine($"factory_boost={fs?.PeakBoostPsi:0.00}  modified_boost={ms?.PeakBoostPsi:0.00}");
        output.WriteLine($"factory_dur={fs?.DurationSec:0.0}  modified_dur={ms?.DurationSec:0.0}");
        output.WriteLine($"factory_inj={fs?.PeakInj:0.0}  modified_inj={ms?.PeakInj:0.0}");
        output.WriteLine($"factory_pm={fs?.PeakPmRatio:0}  modified_pm={ms?.PeakPmRatio:0}");
        foreach (string w in RoadLoad.CalibrationFlags(fs, ms,
                     session.Factory, session.Modified,
                     session.FactoryI0, session.FactoryI1,
                     session.ModifiedI0, session.ModifiedI1))
            output.WriteLine("warn: " + w);
        // Only peak power and torque decide the verdict. Boost, duration, injection and ratio are
        // printed for inspection only.
        bool ok = Close(fs?.PeakPowerKw, 124.2, 2.5) && Close(ms?.PeakPowerKw, 163.6, 2.5)
                  && Close(fs?.PeakTqNm, 376, 12) && Close(ms?.PeakTqNm, 618, 12);
        output.WriteLine(ok ? "PASS" : "FAIL");
        output.WriteLine("factory_note=" + RoadLoad.PullQuality(session.Factory, session.FactoryI0, session.FactoryI1));
        output.WriteLine("modified_note=" + RoadLoad.PullQuality(session.Modified, session.ModifiedI0, session.ModifiedI1));
        return ok ? 0 : 1;
    }

    public static void WriteReports(string destDir)
    {
        Directory.CreateDirectory(destDir);
        string? f = Find("Factory Engine and ECT_DATALIST1.csv");
        string? m = Find("MOD2 Engine and ECT_DATALIST1.csv");
        if (f == null || m == null) throw new FileNotFoundException("sample CSVs");
        // The job file is looked up under two names. When neither exists, an empty object is used
        // and the job is given a path inside destDir.
        string? jobPath = Find("job-1ABC234.json") ?? Find("1ABC234-job.json");
        JsonObject doc;
        if (jobPath != null)
            doc = JsonNode.Parse(File.ReadAllText(jobPath))!.AsObject();
        else
            doc = new JsonObject();
        // Paths and mass are always overwritten, while ??= keeps any customer, vehicle, rego or
        // notes already in a loaded job.
        doc["factory_path"] = f;
        doc["tuned_path"] = m;
        // Mass is stored as the string "3000", while Analyse is given the number 3000 directly.
        doc["mass"] = "3000";
        doc["customer"] ??= "Sample Customer";
        doc["vehicle"] ??= "Toyota VDJ79 1VD-FTV 4.5 V8";
        doc["rego"] ??= "1ABC234";
        doc["notes"] ??= "- 4th gear wide-open-throttle road pull.\n- Factory baseline against Modified calibration and exhaust.";
        var job = new JobRecord(doc, jobPath ?? Path.Combine(destDir, "job.json"));
        var session = OverlaySession.Analyse(f, m, 3000);
        DeskReports.WriteCustomer(job, session, Path.Combine(destDir, "Customer_Report.pdf"));
        DeskReports.WriteCalibration(job, session, Path.Combine(destDir, "Calibration_Report.pdf"));
    }

    /// <summary>
    /// The bound is inclusive and null is out of tolerance. For example, got 125.9 with expect
    /// 124.2 and tol 2.5 differs by 1.7, so true; 127.0 differs by 2.8, so false.
    /// </summary>
    private static bool Close(double? got, double expect, double tol) => got.HasValue && Math.Abs(got.Value - expect) <= tol;

    private static string? Find(string name)
    {
        // Directories are tried in order and the first existing file wins. The second entry climbs
        // five levels from the build output to a samples folder. Returns null when no directory
        // has the file.
        foreach (string d in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "samples"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "samples")),
            @"C:\Users\DevUser\Desktop\Project WPF\LorleVo\samples",
        })
        {
            string p = Path.Combine(d, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }
}
