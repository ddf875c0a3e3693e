using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorleVo.Services.Logs;

/// <summary>
/// One Techstream data-list CSV: free preamble lines (the VIN may sit on one of them), a header
/// row, an optional units row, then data rows. Columns are kept by channel key.
/// </summary>
public sealed class RoadRunLog
{
    public Dictionary<string, double?[]> Channels { get; } = new();
    public int Count { get; private set; }
    public double?[]? this[string key] => Channels.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Header names to channel keys, matched after lower-casing and dropping units in brackets:
    /// Techstream's parameter names and this program's own channel labels. A key also names itself.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["time"] = "time", ["elapsed time"] = "time", ["seconds"] = "time",
        ["engine speed"] = "rpm", ["engine spd"] = "rpm",
        ["vehicle speed"] = "speed", ["vehicle spd"] = "speed",
        ["accelerator position"] = "tps", ["accel position"] = "tps", ["accel pedal position"] = "tps", ["throttle position"] = "tps",
        ["injection volume"] = "inj_vol", ["injection quantity"] = "inj_vol", ["inj vol"] = "inj_vol",
        ["gauge boost"] = "boost", ["boost pressure"] = "boost",
        ["target booster pressure"] = "boost_target", ["target boost pressure"] = "boost_target", ["target boost"] = "boost_target",
        ["manifold absolute pressure"] = "map", ["intake manifold pressure"] = "map",
        ["atmosphere pressure"] = "atm", ["atmospheric pressure"] = "atm", ["atmosphere"] = "atm", ["barometric pressure"] = "atm",
        ["common rail pressure"] = "rail", ["rail pressure"] = "rail", ["fuel rail pressure"] = "rail",
        ["target common rail pressure"] = "rail_target", ["target rail pressure"] = "rail_target", ["target rail"] = "rail_target",
        ["fuel press"] = "fuel_press", ["fuel pressure"] = "fuel_press",
        ["exhaust temperature b1s1"] = "egt", ["exhaust temp b1s1"] = "egt", ["egt b1s1"] = "egt",
        ["exhaust temperature b1s2"] = "egt_b1s2", ["exhaust temp b1s2"] = "egt_b1s2", ["egt b1s2"] = "egt_b1s2",
        ["coolant temp"] = "coolant", ["coolant temperature"] = "coolant",
        ["intake air"] = "iat", ["intake air temp"] = "iat", ["intake air temperature"] = "iat",
        ["calculate load"] = "load", ["engine load"] = "load",
        ["mass air flow"] = "maf",
        ["pm accumulation ratio"] = "pm_ratio", ["pm accumulation"] = "pm_ratio", ["pm ratio"] = "pm_ratio",
        ["dpf differential pressure"] = "dpf_dp", ["dpf differential"] = "dpf_dp", ["differential pressure"] = "dpf_dp",
        ["actual egr valve pos."] = "egr", ["egr position"] = "egr",
        ["a/f lambda"] = "lambda", ["lambda b1s1"] = "lambda",
        ["target vn turbo position"] = "vn_target", ["target vn position"] = "vn_target",
        ["actual vn position"] = "vn_actual", ["vn turbo position"] = "vn_actual",
    };

    private static readonly HashSet<string> Keys = new(Aliases.Values);

    public static RoadRunLog Load(string path)
    {
        var rows = File.ReadLines(path).Where(l => l.Trim().Length > 0).Select(Split).ToList();
        // The header is the first row naming two or more known channels; everything above it is
        // preamble (title, date, VIN).
        int h = rows.FindIndex(r => r.Count(c => KeyOf(c) is not null) >= 2);
        var log = new RoadRunLog();
        if (h < 0) return log;
        var header = rows[h];
        // A row straight after the header with no number in it is the units row.
        bool hasUnits = h + 1 < rows.Count && !rows[h + 1].Any(c => Num(c) is not null);
        var data = rows.Skip(h + (hasUnits ? 2 : 1)).ToList();
        log.Count = data.Count;

        var units = new Dictionary<string, string>();
        for (int c = 0; c < header.Length; c++)
        {
            var key = KeyOf(header[c]);
            // The first column for a key wins.
            if (key is null || log.Channels.ContainsKey(key)) continue;
            var col = data.Select(r => c < r.Length ? r[c] : "").ToArray();
            log.Channels[key] = key == "time" ? Seconds(col) : col.Select(Num).ToArray();
            units[key] = (header[c] + " " + (hasUnits && c < rows[h + 1].Length ? rows[h + 1][c] : "")).ToLowerInvariant();
        }

        // Boost is psi gauge: a psi column is taken as is, a boost or target boost in kPa absolute
        // becomes (value − atmosphere) / 6.895, and with no boost column MAP stands in. Without
        // an atmosphere channel standard sea-level pressure is used.
        var atm = log["atm"];
        double?[] Gauge(double?[] kpa) => kpa.Select((v, i) => (v - (atm?[i] ?? 101.325)) / 6.895).ToArray();
        foreach (var key in new[] { "boost", "boost_target" })
            if (units.TryGetValue(key, out var u) && u.Contains("kpa")) log.Channels[key] = Gauge(log.Channels[key]);
        if (log["boost"] is null && log["map"] is { } map) log.Channels["boost"] = Gauge(map);
        return log;
    }

    private static string[] Split(string line) => line.Split(',').Select(c => c.Trim().Trim('"').Trim()).ToArray();

    private static string? KeyOf(string name)
    {
        // Case and units in brackets are ignored: "Engine Speed (rpm)" reads as "engine speed".
        var n = Regex.Replace(Regex.Replace(name, @"[\(\[][^\)\]]*[\)\]]", " "), @"\s+", " ").Trim();
        if (Aliases.TryGetValue(n, out var key)) return key;
        n = n.ToLowerInvariant();
        return Keys.Contains(n) ? n : null;
    }

    /// <summary>Blank or non-numeric cells read as null.</summary>
    private static double? Num(string cell) =>
        double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Seconds as logged; clock times become seconds from the first row.</summary>
    private static double?[] Seconds(string[] col)
    {
        double? t0 = null;
        return col.Select(c =>
        {
            if (Num(c) is double s) return s;
            if (!DateTime.TryParse(c, CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock)) return (double?)null;
            double t = clock.Ticks / (double)TimeSpan.TicksPerSecond;
            t0 ??= t;
            return Math.Round(t - t0.Value, 3);
        }).ToArray();
    }
}
