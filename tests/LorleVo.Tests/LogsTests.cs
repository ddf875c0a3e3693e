/*
 * Tests for the log pipeline: RoadRunLog loading a data-list CSV, RoadLoad estimating power over a
 * detected pull, LogChecks reviewing peaks against ceilings and profiles, and the report and
 * sample-check entry points. Log builds a one-row log from key and value pairs, enough for the
 * review checks, which look at channel values.
 */
using System.Text.RegularExpressions;
using LorleVo.Models;
using LorleVo.Services.Logs;
using LorleVo.Services.Reports;
using Xunit;

namespace LorleVo.Tests;

public class LogsTests
{
    /// <summary>An in-memory log holding one row per channel.</summary>
    private static RoadRunLog Log(params (string Key, double Value)[] peaks)
    {
        var log = new RoadRunLog();
        // Each channel gets a one-element array, so the log has exactly one row.
        foreach (var (key, value) in peaks) log.Channels[key] = new double?[] { value };
        return log;
    }

    [Fact]
    public void LoadReadsATechstreamDataListWithPreambleVinAndUnitsRow()
    {
        // Two preamble lines (a title and a VIN) come before the header, and a units row follows
        // it; none of them may count as data.
        var path = Path.Combine(TestAppData.NewFolder(), "pull.csv");
        File.WriteAllText(path, string.Join("\n",
            "Engine and ECT",
            "JTEXAMPLE00000001",
            "Time,Engine Speed,Vehicle Speed,Injection Volume,MAP,Atmosphere Pressure,Target Booster Pressure,Exhaust Temperature B1S1 (C)",
            "sec,rpm,km/h,mm3/st,kPa(abs),kPa(abs),kPa(abs),",
            "10:21:07.000,1500,56,,170,101,180,450",
            "10:21:07.250,1520,57,61.5,205,101,205,455"));

        var log = RoadRunLog.Load(path);

        // Only the two timed rows count.
        Assert.Equal(2, log.Count);
        // Header names map to short channel keys, and boost is derived rather than read from a
        // column.
        Assert.All(new[] { "time", "rpm", "speed", "inj_vol", "map", "atm", "boost", "boost_target", "egt" }, k => Assert.NotNull(log[k]));
        Assert.Null(log["rail"]);
        // The empty injection-volume cell in the first row reads as null, not zero.
        Assert.Null(log["inj_vol"]![0]);
        // Clock times become seconds from the first row: 10:21:07.000 gives 0 and 10:21:07.250
        // gives 0.25.
        Assert.Equal(new double?[] { 0, 0.25 }, log["time"]);
        // Boost is MAP minus atmosphere, turned from kPa to psi: (205 − 101) / 6.895 ≈ 15.08.
        Assert.Equal((205 - 101) / 6.895, log["boost"]![1]!.Value, 6);
        // The boost target is taken relative to atmosphere the same way: (180 − 101) / 6.895 ≈
        // 11.46.
        Assert.Equal((180 - 101) / 6.895, log["boost_target"]![0]!.Value, 6);
    }

    [Fact]
    public void RoadLoadCheckPassesOnTheShippedSamples()
    {
        var output = new StringWriter();
        // A return of 0 and a PASS line mean the check agreed on the shipped samples.
        Assert.Equal(0, RoadLoadCheck.Run(output));
        Assert.Contains("PASS", output.ToString());
    }

    [Fact]
    public void WriteReportsWritesBothPdfsWithATwoPageCalibrationReport()
    {
        var dir = TestAppData.NewFolder();
        RoadLoadCheck.WriteReports(dir);
        Assert.True(File.Exists(Path.Combine(dir, "Customer_Report.pdf")));
        var pdf = File.ReadAllText(Path.Combine(dir, "Calibration_Report.pdf"));
        // At least two page objects; \s* allows any spacing between /Type and /Page.
        Assert.True(Regex.Matches(pdf, @"/Type\s*/Page\b").Count >= 2);
    }

    [Fact]
    public void SamplePairAnalysesWithTheModifiedPullStronger()
    {
        var dir = TestAppData.NewFolder();
        SampleLogs.WritePair(dir);
        // The 3300 here is the vehicle mass, the same value given as MassKg below.
        var session = OverlaySession.Analyse(Path.Combine(dir, "Factory_Road_Run-SAMPLE.csv"),
            Path.Combine(dir, "Modified_Road_Run-SAMPLE.csv"), 3300);
        Assert.NotNull(session.FactoryStats?.PeakPowerKw);
        Assert.True(session.ModifiedStats?.PeakPowerKw > session.FactoryStats.PeakPowerKw);

        // Speed samples missing inside the pull are bridged, not spread as NaN through the power.
        var log = RoadRunLog.Load(Path.Combine(dir, "Factory_Road_Run-SAMPLE.csv"));
        var (i0, i1) = RoadLoad.DetectPull(log);
        // Three speed samples from the middle of the pull are blanked.
        for (var i = (i0 + i1) / 2; i < (i0 + i1) / 2 + 3; i++) log["speed"]![i] = null;
        RoadLoad.Estimate(log, new VehicleProfile { MassKg = 3300 });
        // The estimate must bridge the gap, so no power sample is NaN and the peak stays a number.
        Assert.DoesNotContain(log["power_kw_wh"]!, kw => kw is double.NaN);
        Assert.False(double.IsNaN(RoadLoad.Summarise(log, i0, i1, "Factory").PeakPowerKw!.Value));
    }

    [Fact]
    public void ReviewRaisesCeilingAlertsRiseWarningsAndNoLogInfo()
    {
        // In the factory log, 900 for egt trips the alert ceiling, and boost rising from 10 to 18
        // gives a warning.
        var rows = LogChecks.Review(Log(("rpm", 3600), ("boost", 10), ("egt", 900)), Log(("rpm", 3600), ("boost", 18), ("egt", 700)));
        Assert.Contains(rows, r => r is { Key: "egt_b1s1_ceil", Level: "alert" } && r.Title.StartsWith("Factory"));
        Assert.Contains(rows, r => r is { Key: "boost_rise", Level: "warn" });

        // With no logs at all, the review returns one info row instead of nothing.
        Assert.Equal("No log loaded", Assert.Single(LogChecks.Review(null, null)).Title);
    }

    [Fact]
    public void SavedProfileOverridingABuiltInCeilingChangesTheResult()
    {
        var log = Log(("rpm", 3600), ("egt", 900));
        // A shop profile with the built-in profile's name replaces its egt limits; 900 is below
        // the new warn of 950.
        var shop = new List<ShopCheckProfile>
        {
            new() { Name = CheckProfiles.LightDiesel, Peaks = [new() { Key = "egt", Warn = 950, Alert = 1000 }] },
        };

        Assert.Contains(LogChecks.Review(log, null, CheckProfiles.LightDiesel), r => r.Key == "egt_b1s1_ceil");
        Assert.DoesNotContain(LogChecks.Review(log, null, CheckProfiles.LightDiesel, shop), r => r.Key == "egt_b1s1_ceil");
    }
}
