/*
 * Supplies warn and alert ceilings for named check profiles by combining three built-in rule
 * tables with profiles saved in Settings. Each name goes through Resolve first: a saved custom
 * name wins, otherwise the name maps to a built-in, falling back to Light diesel. Rules then
 * either overlays a saved copy of a built-in key by key, or builds rules only from a custom
 * profile's saved limits. Fingerprint and ClipWindow read that resolved rule set, while ToShop and
 * Matches convert rules to saved Settings entries and compare them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVo.Models;

namespace LorleVo.Services.Logs;

/// <summary>
/// Named check ceilings (warn / alert) per profile; saved Settings profiles overlay or replace the built-ins.
/// </summary>
public static class CheckProfiles
{
    public const string LightDiesel = "Light diesel";
    public const string HeavyDiesel = "Heavy diesel";
    public const string Petrol = "Petrol";

    public static readonly string[] BuiltInNames = { LightDiesel, HeavyDiesel, Petrol };

    /// <summary>
    /// Peak tables are checked against the highest value a log reaches on each key, and Warn sits
    /// below Alert in every entry; an empty unit marks keys shown without a unit.
    /// </summary>
    private static readonly CheckRule[] LightPeaks =
    {
        new("egt", 780, 880, "C"),
        new("egt_b1s2", 800, 900, "C"),
        new("boost", 22, 28, "psi"),
        new("rail", 200_000, 220_000, "kPa"),
        new("coolant", 105, 115, "C"),
        new("iat", 58, 72, "C"),
        new("rpm", 4200, 4600, "rpm"),
        new("pm_ratio", 80, 100, ""),
        new("dpf_dp", 40, 80, ""),
    };

    /// <summary>
    /// Delta tables apply to the modified peak minus the factory peak, not to absolute values.
    /// </summary>
    private static readonly CheckRule[] LightDeltas =
    {
        new("boost", 6, 10, "psi"),
        new("egt", 80, 140, "C"),
        new("rail", 20_000, 40_000, "kPa"),
        new("inj_vol", 12, 22, ""),
    };

    private static readonly CheckRule[] HeavyPeaks =
    {
        new("egt", 720, 820, "C"),
        new("egt_b1s2", 740, 840, "C"),
        new("boost", 32, 38, "psi"),
        new("rail", 220_000, 250_000, "kPa"),
        new("coolant", 102, 112, "C"),
        new("iat", 60, 75, "C"),
        new("rpm", 2800, 3200, "rpm"),
        new("pm_ratio", 80, 100, ""),
        new("dpf_dp", 40, 80, ""),
    };

    private static readonly CheckRule[] HeavyDeltas =
    {
        new("boost", 6, 12, "psi"),
        new("egt", 70, 120, "C"),
        new("rail", 20_000, 40_000, "kPa"),
        new("inj_vol", 10, 20, ""),
    };

    /// <summary>
    /// Petrol carries no rail, pm_ratio, dpf_dp or inj_vol rules, so those channels are never
    /// checked under this profile.
    /// </summary>
    private static readonly CheckRule[] PetrolPeaks =
    {
        new("egt", 880, 980, "C"),
        new("egt_b1s2", 900, 1000, "C"),
        new("boost", 18, 24, "psi"),
        new("coolant", 108, 118, "C"),
        new("iat", 55, 70, "C"),
        new("rpm", 6800, 7200, "rpm"),
    };

    private static readonly CheckRule[] PetrolDeltas =
    {
        new("boost", 5, 9, "psi"),
        new("egt", 70, 120, "C"),
    };

    /// <summary>
    /// Matching is trimmed and case-insensitive and accepts the alias "Petrol / LPG".
    /// </summary>
    public static bool IsBuiltIn(string? name) => CanonicalOrNull(name) is not null;

    /// <summary>
    /// Null, blank or unknown names fall back to Light diesel, so callers always get one of the
    /// three built-in spellings.
    /// </summary>
    public static string Canonical(string? name) => CanonicalOrNull(name) ?? LightDiesel;

    /// <summary>Built-in name, or a custom name when it exists in the Settings profile list.</summary>
    public static string Resolve(string? name, IReadOnlyList<ShopCheckProfile>? shop)
    {
        var trimmed = (name ?? "").Trim();
        // Saved entries that carry a built-in name are skipped so built-in names always resolve to
        // their canonical spelling; a custom match returns the saved spelling, e.g. "my van"
        // becomes "My Van".
        var custom = shop?.FirstOrDefault(p =>
            !IsBuiltIn(p.Name) && p.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (custom is not null)
            return custom.Name;
        // A custom name absent from the saved list ends up as Light diesel here.
        return Canonical(trimmed);
    }

    /// <summary>Effective peak + delta rules for a profile name (Settings overlay on built-ins).</summary>
    public static (CheckRule[] Peaks, CheckRule[] Deltas) Rules(string? name, IReadOnlyList<ShopCheckProfile>? shop = null)
    {
        var resolved = Resolve(name, shop);
        // For a built-in this finds a saved override of that built-in; for a custom name it finds
        // the custom entry itself.
        var saved = shop?.FirstOrDefault(p => p.Name.Equals(resolved, StringComparison.OrdinalIgnoreCase));
        var builtIn = Standard(resolved);
        if (saved is null)
            return builtIn;
        // Built-ins keep the template's keys, order and units and take only Warn/Alert from saved
        // entries, so saved keys unknown to the template are dropped; custom profiles use exactly
        // the saved keys.
        return IsBuiltIn(resolved)
            ? (Merge(builtIn.Peaks, saved.Peaks), Merge(builtIn.Deltas, saved.Deltas))
            : (Materialize(saved.Peaks), Materialize(saved.Deltas));
    }

    /// <summary>Rules for a built-in profile (factory defaults).</summary>
    public static (CheckRule[] Peaks, CheckRule[] Deltas) Standard(string? name)
    {
        return Canonical(name) switch
        {
            HeavyDiesel => (HeavyPeaks, HeavyDeltas),
            Petrol => (PetrolPeaks, PetrolDeltas),
            _ => (LightPeaks, LightDeltas),
        };
    }

    /// <summary>
    /// Units are not stored; Materialize re-derives them from the key when a custom profile is read
    /// back.
    /// </summary>
    public static ShopCheckProfile ToShop(string name, (CheckRule[] Peaks, CheckRule[] Deltas) rules) =>
        new()
        {
            Name = name,
            Peaks = rules.Peaks.Select(ToLimit).ToList(),
            Deltas = rules.Deltas.Select(ToLimit).ToList(),
        };

    /// <summary>
    /// True only when each list has the same count and every rule key is found with equal Warn and
    /// Alert.
    /// </summary>
    public static bool Matches(ShopCheckProfile profile, (CheckRule[] Peaks, CheckRule[] Deltas) rules) =>
        Same(profile.Peaks, rules.Peaks) && Same(profile.Deltas, rules.Deltas);

    /// <summary>
    /// Keys with delta rules switch to "rise" wording when delta is set; a peak label for inj_vol
    /// and unknown keys fall back to the raw key.
    /// </summary>
    public static string FieldLabel(string key, bool delta) => key switch
    {
        "egt" => delta ? "EGT rise" : "EGT B1S1 peak",
        "egt_b1s2" => "EGT B1S2 peak",
        "boost" => delta ? "Boost rise" : "Boost peak",
        "rail" => delta ? "Rail pressure rise" : "Rail pressure peak",
        "coolant" => "Coolant peak",
        "iat" => "Intake air peak",
        "rpm" => "Engine speed peak",
        "pm_ratio" => "PM accumulation peak",
        "dpf_dp" => "DPF differential peak",
        "inj_vol" => delta ? "Injection volume rise" : key,
        _ => key,
    };

    /// <summary>
    /// The string changes whenever the resolved name or any key or threshold changes, e.g.
    /// "Petrol|egt:880:980,…|boost:5:9,egt:70:120"; thresholds are written with at most three
    /// decimals.
    /// </summary>
    public static string Fingerprint(string? name, IReadOnlyList<ShopCheckProfile>? shop)
    {
        var resolved = Resolve(name, shop);
        var (peaks, deltas) = Rules(resolved, shop);
        return resolved + "|" + Pack(peaks) + "|" + Pack(deltas);
    }

    public readonly record struct RpmWindow(int Low, int High, int Step)
    {
        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        public bool Contains(double rpm) => rpm >= Low && rpm <= High;
    }

    /// <summary>
    /// RPM span drawn on the Road Run overlays. Low end follows the profile; the top is stepped
    /// down to sit under the profile's engine-speed caution limit.
    /// </summary>
    public static RpmWindow ClipWindow(string? name, IReadOnlyList<ShopCheckProfile>? shop = null)
    {
        var resolved = Resolve(name, shop);
        // If the profile has no rpm rule, the returned element's key does not match and the
        // ceiling falls back to 4200.
        var rpm = Rules(resolved, shop).Peaks.FirstOrDefault(rule =>
            rule.Key.Equals("rpm", StringComparison.OrdinalIgnoreCase));
        var high = string.Equals(rpm.Key, "rpm", StringComparison.OrdinalIgnoreCase)
            ? rpm.Warn
            : 4200d;
        var low = ClipLow(resolved, high);
        // Worked examples: Light diesel warn 4200 gives low 1500, step 250, floor(2500/250)=10,
        // top 4000; Petrol warn 6800 gives low 2000, step 500, floor(4600/500)=9, top 6500; Heavy
        // diesel warn 2800 gives 1000 to 2500.
        var step = high >= 5000 ? 500 : 250;
        // Subtracting 200 before flooring to whole steps keeps the top at least 200 rpm under the
        // warn ceiling.
        var top = low + (int)Math.Floor((high - 200d - low) / step) * step;
        // When the warn ceiling sits too close to low, e.g. custom warn 1200 with low 1000, the
        // floor yields zero steps; forcing one step (top 1250) keeps the window non-empty even
        // though it then passes warn.
        if (top <= low)
            top = low + step;

        return new RpmWindow(low, top, step);
    }

    private static int ClipLow(string resolved, double warn)
    {
        if (IsBuiltIn(resolved))
        {
            return Canonical(resolved) switch
            {
                HeavyDiesel => 1000,
                Petrol => 2000,
                _ => 1500,
            };
        }

        // Custom profiles derive the low end from their rpm warn ceiling: at least 5000 gives
        // 2000, at most 3500 gives 1000, anything between gives 1500.
        return warn >= 5000 ? 2000 : warn <= 3500 ? 1000 : 1500;
    }

    private static string? CanonicalOrNull(string? name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Equals(LightDiesel, StringComparison.OrdinalIgnoreCase))
            return LightDiesel;
        if (trimmed.Equals(HeavyDiesel, StringComparison.OrdinalIgnoreCase))
            return HeavyDiesel;
        if (trimmed.Equals(Petrol, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Petrol / LPG", StringComparison.OrdinalIgnoreCase))
            return Petrol;
        return null;
    }

    private static ShopCheckLimit ToLimit(CheckRule rule) =>
        new() { Key = rule.Key, Warn = rule.Warn, Alert = rule.Alert };

    /// <summary>
    /// Output order and units follow the template; when saved holds duplicate keys, the first match
    /// wins.
    /// </summary>
    private static CheckRule[] Merge(CheckRule[] template, IReadOnlyList<ShopCheckLimit>? saved) =>
        template.Select(rule =>
        {
            var s = saved?.FirstOrDefault(x => x.Key.Equals(rule.Key, StringComparison.OrdinalIgnoreCase));
            return s is null ? rule : rule with { Warn = s.Warn, Alert = s.Alert };
        }).ToArray();

    /// <summary>
    /// A null list yields no rules; blank keys are skipped and saved order is kept.
    /// </summary>
    private static CheckRule[] Materialize(IReadOnlyList<ShopCheckLimit>? saved) =>
        (saved ?? Array.Empty<ShopCheckLimit>())
        .Where(s => !string.IsNullOrWhiteSpace(s.Key))
        .Select(s => new CheckRule(s.Key, s.Warn, s.Alert, Unit(s.Key)))
        .ToArray();

    /// <summary>
    /// Matching here is case-sensitive, so a key spelled with different case gets an empty unit.
    /// </summary>
    private static string Unit(string key) => key switch
    {
        "egt" or "iat" or "egt_b1s2" or "coolant" => "C",
        "boost" => "psi",
        "rail" => "kPa",
        "rpm" => "rpm",
        _ => "",
    };

    /// <summary>
    /// The count check plus a per-rule lookup means extra saved keys make the lists differ.
    /// </summary>
    private static bool Same(IReadOnlyList<ShopCheckLimit> saved, CheckRule[] rules)
    {
        if (saved.Count != rules.Length)
            return false;
        foreach (var rule in rules)
        {
            var s = saved.FirstOrDefault(x => x.Key.Equals(rule.Key, StringComparison.OrdinalIgnoreCase));
            if (s is null || s.Warn != rule.Warn || s.Alert != rule.Alert)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rule order is kept, so the same thresholds in a different order give a different string.
    /// </summary>
    private static string Pack(IEnumerable<CheckRule> rules) =>
        string.Join(",", rules.Select(r => r.Key + ":" + r.Warn.ToString("0.###") + ":" + r.Alert.ToString("0.###")));
}
