/*
 * Turns a raw diagnostic trouble code string into a canonical form and looks up a short English
 * title for it in a built-in table, with no network access. Describe calls Normalise first, so any
 * input Normalise rejects describes as an empty string, while a well-formed code that is not in
 * the table is reported as manufacturer specific. SearchQuery builds a free-text search phrase
 * from a code and optional vehicle and engine text, and it does not normalise or validate the code
 * it is given.
 */
using System.Text.RegularExpressions;

namespace LorleVo.Services.Dtc;

/// <summary>Offline code titles for common DTCs.</summary>
public static class DtcCatalog
{
    /// <summary>
    /// Accepts exactly one system letter P, C, B or U followed by four uppercase hex digits. Input
    /// is upper-cased before this test, so a lowercase code still matches.
    /// </summary>
    private static readonly Regex CodePattern = new("^[PCBU][0-9A-F]{4}$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the canonical five-character code, or null for null, blank or malformed input.
    /// Spaces and hyphens anywhere are removed, so " p-0087 " becomes "P0087" and "P 244 a" becomes
    /// "P244A".
    /// </summary>
    public static string? Normalise(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
        // Only a bare four-character hex string gets the prefix, so "244A" becomes "P244A". A
        // five-character string that starts with another letter is left as it is and judged by the
        // pattern.
        if (value.Length == 4 && value.All(Uri.IsHexDigit)) value = "P" + value; // mode 03 often returns 4 hex chars without P
        return CodePattern.IsMatch(value) ? value : null;
    }

    /// <summary>
    /// Example: "p0101" normalises to "P0101" and returns its table title. "P1234" passes the
    /// pattern but is not in the table, so it returns "Manufacturer specific". "X12" fails
    /// normalisation and returns "".
    /// </summary>
    public static string Describe(string? raw)
    {
        var code = Normalise(raw);
        if (code is null) return "";
        if (Titles.TryGetValue(code, out var title)) return title;
        return "Manufacturer specific";
    }

    /// <summary>Search string when the user wants to open a browser.</summary>
    public static string SearchQuery(string code, string? vehicle, string? engine)
    {
        var v = (vehicle ?? "").Trim();
        var e = (engine ?? "").Trim();
        // With neither vehicle nor engine text, the generic suffix is used. Otherwise only the
        // non-blank parts are appended, each trimmed, so ("P0087", "  van  ", null) gives "P0087
        // van".
        if (v.Length == 0 && e.Length == 0) return code + " diesel DTC";
        if (v.Length == 0) return $"{code} {e}";
        if (e.Length == 0) return $"{code} {v}";
        return $"{code} {v} {e}";
    }

    /// <summary>
    /// Keys are stored in canonical form. The case-insensitive comparer would also match lowercase
    /// lookups, but Describe only passes normalised uppercase codes.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["P0087"] = "Fuel Rail/System Pressure Too Low",
        ["P0088"] = "Fuel Rail/System Pressure Too High",
        ["P0089"] = "Fuel Pressure Regulator Performance",
        ["P0100"] = "MAF Circuit",
        ["P0101"] = "MAF Circuit Range/Performance",
        ["P0102"] = "MAF Circuit Low",
        ["P0103"] = "MAF Circuit High",
        ["P0104"] = "MAF Circuit Intermittent",
        ["P0105"] = "MAP Circuit",
        ["P0106"] = "MAP Circuit Range/Performance",
        ["P0107"] = "MAP Circuit Low",
        ["P0108"] = "MAP Circuit High",
        ["P0110"] = "IAT Circuit",
        ["P0111"] = "IAT Circuit Range/Performance",
        ["P0112"] = "IAT Circuit Low",
        ["P0113"] = "IAT Circuit High",
        ["P0114"] = "IAT Circuit Intermittent",
        ["P0115"] = "Coolant Temp Circuit",
        ["P0116"] = "Coolant Temp Circuit Range/Performance",
        ["P0117"] = "Coolant Temp Circuit Low",
        ["P0118"] = "Coolant Temp Circuit High",
        ["P0120"] = "Throttle Position Circuit",
        ["P0121"] = "Throttle Position Range/Performance",
        ["P0122"] = "Throttle Position Circuit Low",
        ["P0123"] = "Throttle Position Circuit High",
        ["P0128"] = "Coolant Thermostat",
        ["P0130"] = "O2 Sensor Circuit (Bank 1 Sensor 1)",
        ["P0135"] = "O2 Sensor Heater Circuit (Bank 1 Sensor 1)",
        ["P0171"] = "System Too Lean (Bank 1)",
        ["P0172"] = "System Too Rich (Bank 1)",
        ["P0190"] = "Fuel Rail Pressure Sensor Circuit",
        ["P0191"] = "Fuel Rail Pressure Sensor Range/Performance",
        ["P0192"] = "Fuel Rail Pressure Sensor Low",
        ["P0193"] = "Fuel Rail Pressure Sensor High",
        ["P0200"] = "Injector Circuit",
        ["P0201"] = "Injector Circuit Cylinder 1",
        ["P0202"] = "Injector Circuit Cylinder 2",
        ["P0203"] = "Injector Circuit Cylinder 3",
        ["P0204"] = "Injector Circuit Cylinder 4",
        ["P0215"] = "Engine Shutoff Solenoid",
        ["P0217"] = "Engine Overtemp",
        ["P0234"] = "Turbocharger Overboost",
        ["P0235"] = "Turbo Boost Sensor Circuit",
        ["P0236"] = "Turbo Boost Sensor Range/Performance",
        ["P0237"] = "Turbo Boost Sensor Low",
        ["P0238"] = "Turbo Boost Sensor High",
        ["P0263"] = "Cylinder 1 Contribution/Balance",
        ["P0299"] = "Turbocharger Underboost",
        ["P0300"] = "Random/Multiple Misfire",
        ["P0335"] = "Crankshaft Position Sensor",
        ["P0336"] = "Crankshaft Position Sensor Range/Performance",
        ["P0340"] = "Camshaft Position Sensor",
        ["P0380"] = "Glow Plug Circuit",
        ["P0400"] = "EGR Flow",
        ["P0401"] = "EGR Insufficient Flow",
        ["P0402"] = "EGR Excessive Flow",
        ["P0403"] = "EGR Control Circuit",
        ["P0420"] = "Catalyst Efficiency Below Threshold",
        ["P0500"] = "Vehicle Speed Sensor",
        ["P0562"] = "System Voltage Low",
        ["P0563"] = "System Voltage High",
        ["P0601"] = "Internal Control Module Memory Checksum",
        ["P0606"] = "ECM/PCM Processor",
        ["P0627"] = "Fuel Pump Control Circuit",
        ["P1609"] = "Air Fuel Ratio Too Rich",
        ["P2002"] = "DPF Efficiency Below Threshold",
        ["P2263"] = "Turbo Boost System Performance",
        ["P244A"] = "DPF Differential Pressure Too Low",
        ["P244B"] = "DPF Differential Pressure Too High",
        ["P2458"] = "DPF Regeneration Duration",
        ["P2459"] = "DPF Regeneration Frequency",
        ["P2463"] = "DPF Soot Accumulation",
    };
}
