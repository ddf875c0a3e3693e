/*
 * Turns one or two road-run logs into check rows at levels info, ok, warn or alert. Review
 * resolves the profile through CheckProfiles, compares each loaded log's channel peaks with peak
 * ceilings, then, when both logs exist, compares the modified-minus-factory difference with delta
 * ceilings and adds a summary row when nothing was flagged. Dpf reports particulate channels on a
 * fixed threshold, independent of any profile. Every check reduces a channel to its maximum via
 * Peak, and Digits feeds both Round and Fmt so comparisons match the displayed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVo.Models;

namespace LorleVo.Services.Logs;

public static class LogChecks
{
    /// <summary>
    /// Pass / warn / alert against the selected shop profile (Light diesel / Heavy diesel / Petrol).
    /// Re-run on profile change — same logs, different ceilings.
    /// </summary>
    public static List<CheckRow> Review(
        RoadRunLog? factory,
        RoadRunLog? modified,
        string? profile = null,
        IReadOnlyList<ShopCheckProfile>? shop = null)
    {
        var rows = new List<CheckRow>();
        // The resolved name is kept for the closing summary note; Rules resolves it again to the
        // same result.
        var canonical = CheckProfiles.Resolve(profile, shop);
        var (peaks, deltas) = CheckProfiles.Rules(canonical, shop);

        // Null logs are filtered out so each remaining name stays paired with a real log.
        var labels = new (string Name, RoadRunLog Log)[]
        {
            ("Factory", factory!),
            ("Modified", modified!),
        }.Where(x => x.Log is not null).ToArray();

        if (labels.Length == 0)
        {
            Row(rows, "info", "No log loaded", "Load a road-run CSV to run these checks.", "no_log");
            return rows;
        }

        foreach (var (name, log) in labels)
        {
            // A missing rpm channel is flagged but the peak rules below still run.
            if (log["rpm"] is null)
                Row(rows, "alert", name + ": no engine speed", "Power, pull detection and overlays need Engine Speed.", "rpm_missing");

            if (log["boost"] is null && log["map"] is null)
                Row(rows, "info", name + ": no boost / MAP", "Boost overlay will be empty for this file.", "no_boost");

            foreach (var rule in peaks)
            {
                // Null means the channel is absent or holds no values, so that rule adds no row.
                var peak = Peak(log, rule.Key);
                if (peak is null)
                    continue;

                var label = Label(rule.Key);
                var digits = Digits(rule.Key);
                var rounded = Round(peak.Value, digits);
                // Both sides are rounded to display precision so a value shown equal to the
                // ceiling is not flagged, e.g. boost 28.04 rounds to 28.0, is not above alert 28,
                // but is above warn 22, giving one warn row. Alert is tested first, so each rule
                // yields at most one row per log.
                if (rounded > Round(rule.Alert, digits))
                {
                    Row(
                        rows,
                        "alert",
                        $"{name}: {label} {Fmt(peak, rule.Unit, digits)}",
                        $"Above the alert ceiling ({Fmt(rule.Alert, rule.Unit, digits)}). Confirm sensor, load and tune.",
                        CeilId(rule.Key));
                }
                else if (rounded > Round(rule.Warn, digits))
                {
                    Row(
                        rows,
                        "warn",
                        $"{name}: {label} {Fmt(peak, rule.Unit, digits)}",
                        $"Above the caution ceiling ({Fmt(rule.Warn, rule.Unit, digits)}).",
                        CeilId(rule.Key));
                }
            }
        }

        // Delta checks need both logs; a single log only gets peak checks.
        if (factory is not null && modified is not null)
        {
            foreach (var rule in deltas)
            {
                var f = Peak(factory, rule.Key);
                var m = Peak(modified, rule.Key);
                if (f is null || m is null)
                    continue;

                var digits = Digits(rule.Key);
                var delta = m.Value - f.Value;
                var title = DeltaTitle(rule.Key);
                var extra = rule.Key.StartsWith("egt", StringComparison.OrdinalIgnoreCase)
                    ? " Confirm the EGT probe and the load."
                    : "";
                // Unlike peaks, deltas are unrounded and inclusive: on Light diesel, boost peaks
                // of 20 and 26 psi give a delta of 6, which meets warn 6 exactly and raises a
                // warn.
                if (delta >= rule.Alert)
                {
                    Row(
                        rows,
                        "alert",
                        title + " " + Fmt(delta, rule.Unit, digits) + " vs factory",
                        $"Factory peak {Fmt(f, rule.Unit, digits)} → modified {Fmt(m, rule.Unit, digits)}.{extra}",
                        RiseId(rule.Key));
                }
                else if (delta >= rule.Warn)
                {
                    Row(
                        rows,
                        "warn",
                        title + " " + Fmt(delta, rule.Unit, digits) + " vs factory",
                        $"Factory peak {Fmt(f, rule.Unit, digits)} → modified {Fmt(m, rule.Unit, digits)}.{extra}",
                        RiseId(rule.Key));
                }
                else if (delta > 1)
                {
                    Row(
                        rows,
                        "ok",
                        $"{title.Replace(" rose", "")}: {Fmt(f, rule.Unit, digits)} → {Fmt(m, rule.Unit, digits)}",
                        "Change vs factory is inside a typical Stage 1 band.",
                        OkId(rule.Key));
                }
            }
        }

        // Only warn and alert rows suppress the summary, so info rows such as a missing boost
        // channel still allow it.
        if (!rows.Any(r => r.Level is "warn" or "alert"))
        {
            var note = canonical + " ceilings. Always read the overlay. Not printed on the customer report.";
            Row(rows, "ok", "No unsafe peaks flagged", note, "no_flags");
        }

        return rows;
    }

    /// <summary>
    /// These keys identify rows in CheckRow.Key; egt maps to egt_b1s1_ceil, while the other listed
    /// keys give the same result as the default branch.
    /// </summary>
    private static string CeilId(string key) => key switch
    {
        "egt" => "egt_b1s1_ceil",
        "egt_b1s2" => "egt_b1s2_ceil",
        "iat" => "iat_ceil",
        _ => key + "_ceil",
    };

    private static string RiseId(string key) => key switch
    {
        "egt" => "egt_rise",
        "boost" => "boost_rise",
        "inj_vol" => "inj_rise",
        "rail" => "rail_rise",
        _ => key + "_rise",
    };

    private static string OkId(string key) => key switch
    {
        "rail" => "rail_ok",
        "boost" => "boost_ok",
        "egt" => "egt_ok",
        "inj_vol" => "inj_ok",
        _ => key + "_ok",
    };

    private static string Label(string key) =>
        Labels.TryGetValue(key, out var s) ? s : key;

    private static string DeltaTitle(string key) => key switch
    {
        "boost" => "Boost rose",
        "egt" => "EGT rose",
        "egt_b1s2" => "EGT B1S2 rose",
        "rail" => "Rail pressure rose",
        "inj_vol" => "Injection volume rose",
        _ => Label(key) + " rose",
    };

    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["egt"] = "EGT B1S1",
        ["egt_b1s2"] = "EGT B1S2",
        ["boost"] = "Gauge boost",
        ["rail"] = "Rail pressure",
        ["coolant"] = "Coolant",
        ["iat"] = "Intake air temp",
        ["rpm"] = "Engine speed",
        ["pm_ratio"] = "PM accumulation",
        ["dpf_dp"] = "DPF differential",
        ["inj_vol"] = "Injection volume",
    };

    /// <summary>
    /// Rows are built per loaded log, and a log with neither DPF channel contributes nothing.
    /// </summary>
    public static List<CheckRow> Dpf(RoadRunLog? factory, RoadRunLog? modified)
    {
        var rows = new List<CheckRow>();
        var any = false;
        foreach (var (name, log) in new (string, RoadRunLog?)[] { ("Factory", factory), ("Modified", modified) })
        {
            if (log is null)
                continue;

            var pm = Peak(log, "pm_ratio");
            var dp = Peak(log, "dpf_dp");
            if (pm is null && dp is null)
                continue;

            any = true;
            Row(rows, "info", name + " DPF", $"PM accumulation {Fmt(pm, "", 0)}   ·   differential {Fmt(dp, "", 0)}.");
            // The pattern is false for a null peak, so only a present PM value of 80 or more
            // warns.
            if (pm is >= 80)
                Row(rows, "warn", name + ": PM accumulation high", "Expected to drop after a DPF job. Confirm regen / delete state.");
        }

        if (!any)
            Row(rows, "info", "No DPF channels", "This Techstream snapshot has no PM accumulation or DPF differential column.");

        return rows;
    }

    /// <summary>
    /// Null samples are skipped; the result is null when the channel is missing or every sample is
    /// null.
    /// </summary>
    public static double? Peak(RoadRunLog log, string key)
    {
        var s = log[key];
        if (s is null)
            return null;
        double? best = null;
        foreach (var v in s)
        {
            if (v is null)
                continue;
            if (best is null || v > best)
                best = v;
        }
        return best;
    }

    /// <summary>
    /// Temperatures, rpm and the DPF channels display and compare as whole numbers; other keys use
    /// one decimal.
    /// </summary>
    private static int Digits(string key) =>
        key is "egt" or "egt_b1s2" or "rpm" or "pm_ratio" or "dpf_dp" ? 0 : 1;

    /// <summary>
    /// AwayFromZero makes a midpoint round up in magnitude, e.g. 0.5 becomes 1 instead of the
    /// default even rounding to 0.
    /// </summary>
    private static double Round(double v, int digits) => Math.Round(v, digits, MidpointRounding.AwayFromZero);

    private static string Fmt(double? v, string unit, int digits = 1)
    {
        if (v is null)
            return "—";
        // Values of 1000 or more, or zero-digit keys, print with group separators and no decimals,
        // e.g. rail 220000 shows as "220,000 kPa" in the current culture.
        var body = Math.Abs(v.Value) >= 1000 || digits <= 0
            ? v.Value.ToString("N0")
            : v.Value.ToString("F" + digits);
        return string.IsNullOrWhiteSpace(unit) ? body : body + " " + unit;
    }

    private static void Row(List<CheckRow> rows, string level, string title, string detail, string? key = null) =>
        rows.Add(new CheckRow { Key = key, Level = level, Title = title, Detail = detail });
}
