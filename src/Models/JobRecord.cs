/*
 * Wraps one job file's parsed JSON object and exposes it through computed properties that read
 * Data on every access. Nothing is cached, so edits made through Set, SetBool, SetMass,
 * SetIgnoredChecks or TouchUpdated show up at once. Most getters go through GetString, which tries
 * several alternative key names in order. Some also fall back to nested objects such as
 * logs.<side>.path. TryLoad builds a record from a file on disk, and NewBlank builds one in memory
 * with an empty FilePath. Display properties then turn blanks into placeholders for the job grid
 * and printed titles.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorleVo.Models;

/// <summary>
/// A single job loaded off disk. Wraps the raw JSON node so any key we don't
/// model explicitly survives a save unchanged. We model the well-known keys as
/// typed properties so XAML bindings are clean, but anything custom lives
/// untouched in Data.
/// </summary>
public sealed class JobRecord
{
    public JobRecord(JsonObject data, string filePath)
    {
        // The object is kept by reference, so writes through Data or the setters change the very
        // object the caller passed in, and keys no property reads stay in it as they were.
        Data = data;
        FilePath = filePath;
    }

    public JsonObject Data { get; }
    /// <summary>
    /// Empty for records made by NewBlank; Id falls back to this path's file name when no id,
    /// job_id or uuid key holds a value.
    /// </summary>
    public string FilePath { get; set; }

    // ----- Identity -----
    public string Id => GetString("id", "job_id", "uuid") ?? Path.GetFileNameWithoutExtension(FilePath);

    // ----- Customer -----
    public string CustomerName => GetString("customer_name", "customer", "name") ?? string.Empty;
    /// <summary>
    /// As with every GetString lookup, the first key present with a non-null value wins even if it
    /// is an empty string, so an empty "phone" hides a filled "mobile".
    /// </summary>
    public string Phone => GetString("phone", "mobile", "tel") ?? string.Empty;
    public string Email => GetString("email", "customer_email") ?? string.Empty;

    // ----- Vehicle -----
    public string Make => GetString("make", "vehicle_make") ?? string.Empty;
    public string Model => GetString("model", "vehicle_model") ?? string.Empty;
    public string Year => GetString("year", "vehicle_year") ?? string.Empty;
    public string Vehicle
    {
        get
        {
            // A stored "vehicle" string, or the name of a "vehicle" object, takes priority;
            // otherwise year, make and model are joined with blanks skipped, e.g. 2019, empty make
            // and Hilux give "2019 Hilux".
            var explicitVehicle = GetString("vehicle");
            if (!string.IsNullOrWhiteSpace(explicitVehicle)) return explicitVehicle!;
            return string.Join(" ", new[] { Year, Make, Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
        }
    }
    public string Rego => GetString("rego", "registration", "plate") ?? string.Empty;
    public string Odo => GetString("odo", "odometer", "kms", "odometer_km") ?? string.Empty;
    public string BuildDate => GetString("build_date", "build", "built") ?? string.Empty;
    public string RegoOdo
    {
        get
        {
            // Rego and odometer are joined with a middle dot only when both are present; rego
            // ABC123 with a blank odo gives "ABC123", and both blank give an empty string.
            if (string.IsNullOrWhiteSpace(Odo)) return string.IsNullOrWhiteSpace(Rego) ? "" : Rego;
            if (string.IsNullOrWhiteSpace(Rego)) return Odo;
            return Rego + " · " + Odo;
        }
    }
    /// <summary>
    /// Key lookup is case-sensitive, so the upper- and mixed-case spellings have to be listed as
    /// separate keys.
    /// </summary>
    public string Vin => GetString("vin", "VIN", "Vin", "vehicle_vin", "chassis") ?? string.Empty;
    public string Engine => GetString("engine", "ecu") ?? string.Empty;

    // ----- File/program info -----
    public string CalibrationId => GetString("calibration_id", "cal_id", "calibration") ?? string.Empty;
    public string Notes => GetString("notes") ?? string.Empty;
    public string CustomerNotes => GetString("customer_notes") ?? string.Empty;
    /// <summary>All notes for the sign card (any source).</summary>
    public string CardNotes
    {
        get
        {
            // Order is customer notes, then job notes, then sign_notes, each trimmed and joined by
            // newlines; blank sources are dropped so no empty lines appear.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(CustomerNotes))
                parts.Add(CustomerNotes.Trim());
            if (!string.IsNullOrWhiteSpace(Notes))
                parts.Add(Notes.Trim());
            var signNotes = GetString("sign_notes");
            if (!string.IsNullOrWhiteSpace(signNotes))
                parts.Add(signNotes.Trim());
            return string.Join("\n", parts);
        }
    }

    // ----- Work -----
    public string Work => GetString("work") ?? string.Empty;
    public string WorkOrder => GetString("wo") ?? string.Empty;
    public string Status => GetString("status") ?? string.Empty;
    /// <summary>
    /// A flat factory_path key wins over the nested logs.factory.path; a job from NewBlank has that
    /// nested path set to an empty string, which is returned as is.
    /// </summary>
    public string FactoryLog =>
        GetString("factory_path") ?? NestedLogPath("factory") ?? string.Empty;
    public string ModifiedLog =>
        GetString("tuned_path", "modified_path") ?? NestedLogPath("modified") ?? string.Empty;
    public string VerifyLog
    {
        get
        {
            // A flat mid_path or verify_path wins; otherwise the nested "mid" log is tried before
            // "verify".
            return GetString("mid_path", "verify_path")
                ?? NestedLogPath("mid")
                ?? NestedLogPath("verify")
                ?? string.Empty;
        }
    }

    /// <summary>PSI line: target / target after tune.</summary>
    public string TyrePsi => GetString("tyre_psi") ?? string.Empty;

    /// <summary>Gear(s) used when datalogging (e.g. 5).</summary>
    public string GearNote => GetString("gear_note") ?? string.Empty;

    public string FactoryEcu => GetString("factory_ecu") ?? string.Empty;
    public string ModifiedEcu => GetString("modified_ecu") ?? string.Empty;
    public string IdText => GetString("id_text") ?? string.Empty;
    /// <summary>
    /// Tries mass_kg before mass and weight_kg; numbers stored as text are parsed too, as in
    /// GetDouble.
    /// </summary>
    public double? MassKg => GetDouble("mass_kg", "mass", "weight_kg");
    /// <summary>
    /// Prefers the stored text forms, so a "mass" string written by SetMass is shown as saved; the
    /// number is formatted with invariant culture only when neither key holds a value.
    /// </summary>
    public string MassText => GetString("mass", "mass_kg")
        ?? MassKg?.ToString(System.Globalization.CultureInfo.InvariantCulture)
        ?? string.Empty;

    public string ShopTag =>
        GetString("tag") ?? "Lakeside, WA  ·  Diesel Performance Tuning  ·  Custom Calibration";

    /// <summary>Shop check keys deliberately ignored (never mute whole classes).</summary>
    public HashSet<string> IgnoredChecks()
    {
        // Comparison ignores case, so two entries differing only in case count as one ignored
        // check; entries are trimmed and blanks dropped, and a missing or non-array ignored_checks
        // gives an empty set.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Data.TryGetPropertyValue("ignored_checks", out var node) && node is JsonArray arr)
        {
            foreach (var item in arr)
            {
                var s = item?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(s)) set.Add(s);
            }
        }
        return set;
    }

    public void SetIgnoredChecks(IEnumerable<string> keys)
    {
        var arr = new JsonArray();
        // Blanks are removed, duplicates differing only in case collapse to the first seen, and
        // the rest are sorted so the saved array keeps a stable order; the new array replaces any
        // previous one.
        foreach (var k in keys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            arr.Add(k);
        Data["ignored_checks"] = arr;
    }

    /// <summary>Strings saved with job — used to refresh severity when checks are ignored/restored.</summary>
    public List<string> StoredSupplierWarnings()
    {
        // Only a JSON array is read; each entry is stringified and trimmed and blanks are skipped,
        // otherwise an empty list is returned.
        if (Data.TryGetPropertyValue("supplier_warnings", out var node) && node is JsonArray arr)
            return arr.Select(x => x?.ToString()?.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Cast<string>().ToList();
        return new List<string>();
    }

    public DateTimeOffset? Created
    {
        get
        {
            // Takes the first present of several date keys; parsing tries invariant culture with
            // round-trip kind first, so ISO 8601 text such as NewBlank writes parses, then retries
            // with the current culture, and gives null when both fail or no key exists.
            var raw = GetString("created_utc", "created", "created_at", "updated");
            return DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                ? dt
                : DateTimeOffset.TryParse(raw, out dt) ? dt : null;
        }
    }

    /// <summary>
    /// True only when all five fields are blank; DisplayTitle uses it to choose "Untitled job" over
    /// the raw Id.
    /// </summary>
    public bool LooksEmpty =>
        string.IsNullOrWhiteSpace(CustomerName)
        && string.IsNullOrWhiteSpace(Rego)
        && string.IsNullOrWhiteSpace(Vin)
        && string.IsNullOrWhiteSpace(FactoryLog)
        && string.IsNullOrWhiteSpace(ModifiedLog);

    // ----- Display helpers for the grid -----
    /// <summary>Last saved: updated_utc, which every Save writes, else Created for a file that has none.</summary>
    public DateTimeOffset? Updated =>
        DateTimeOffset.TryParse(GetString("updated_utc"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var updated)
            ? updated
            : Created;
    /// <summary>
    /// Converts to the machine's local time for display; a record with no parseable updated_utc or
    /// created date shows an em dash.
    /// </summary>
    public string UpdatedLabel => Updated?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? "—";
    public string CustomerLabel => string.IsNullOrWhiteSpace(CustomerName) ? "—" : CustomerName;
    public string RegoLabel => string.IsNullOrWhiteSpace(Rego) ? "—" : Rego;
    public string VinLabel => string.IsNullOrWhiteSpace(Vin) ? "—" : Vin;
    public string CalLabel => string.IsNullOrWhiteSpace(CalibrationId) ? "—" : CalibrationId;
    public string VehicleLabel => string.IsNullOrWhiteSpace(Vehicle) ? "—" : Vehicle;
    public string StatusLabel
    {
        get
        {
            // Blank and both spellings of in progress map to "In progress", and "completed" in any
            // case maps to "Completed"; other values only get their first letter upper-cased, e.g.
            // "on hold" becomes "On hold".
            var s = (Status ?? "").Trim();
            if (s.Length == 0) return "In progress";
            if (s.Equals("completed", StringComparison.OrdinalIgnoreCase)) return "Completed";
            if (s.Equals("in progress", StringComparison.OrdinalIgnoreCase)
                || s.Equals("in_progress", StringComparison.OrdinalIgnoreCase)) return "In progress";
            return char.ToUpper(s[0]) + s[1..];
        }
    }
    public string WoLabel => string.IsNullOrWhiteSpace(WorkOrder) ? "—" : WorkOrder;

    /// <summary>Peak power (modified side when available). Estimate — not a dyno.</summary>
    public string PowerLabel
    {
        get
        {
            if (Data.TryGetPropertyValue("stats", out var node) && node is JsonObject stats)
            {
                // Reads stats.tuned, falling back to stats.modified when tuned is not an object; a
                // zero, negative or missing peak power shows an em dash.
                var tuned = stats["tuned"] as JsonObject ?? stats["modified"] as JsonObject;
                double? kw = tuned?["peak_power_kw"]?.GetValue<double?>();
                if (kw is { } kwVal && kwVal > 0)
                {
                    // Converts kilowatts to mechanical horsepower; 150 kW gives 201.15, shown as
                    // "150 / 201" once both are rounded to whole numbers.
                    double hp = kwVal * 1.34102209;
                    return $"{kwVal:0} / {hp:0}";
                }
            }
            return "—";
        }
    }

    /// <summary>Title shown on sign/prints. Plain job name when only customer is known.</summary>
    public string DisplayTitle
    {
        get
        {
            // Precedence is rego with vehicle, then rego, vehicle and customer name; a job holding
            // only a VIN or a log path is not LooksEmpty, so its Id is shown.
            var vehicle = Vehicle;
            if (!string.IsNullOrWhiteSpace(Rego) && !string.IsNullOrWhiteSpace(vehicle))
                return Rego + " — " + vehicle;
            if (!string.IsNullOrWhiteSpace(Rego)) return Rego;
            if (!string.IsNullOrWhiteSpace(vehicle)) return vehicle;
            if (!string.IsNullOrWhiteSpace(CustomerName)) return CustomerName;
            return LooksEmpty ? "Untitled job" : Id;
        }
    }

    /// <summary>
    /// Every part is a non-null string, so the space-joined result can be searched directly; blank
    /// fields just leave extra spaces.
    /// </summary>
    public string SearchBlob =>
        string.Join(" ", new[]
            {
                CustomerName, Phone, Email, Rego, Vin, CalibrationId,
                Vehicle, Make, Model, Year, Engine, WorkOrder, Notes, Id,
            });

    public static JobRecord NewBlank()
    {
        // Created and updated share one timestamp in round-trip format, which Created and Updated
        // parse back with invariant culture.
        var now = DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        // Pre-seeds the keys the typed properties read; the id is a GUID written without hyphens,
        // status starts as "in progress", and road_load marks its peaks as estimates.
        var json = new JsonObject
        {
            ["schema"] = "elremex-job",
            ["schema_version"] = 3,
            ["id"] = Guid.NewGuid().ToString("N"),
            ["created_utc"] = now,
            ["updated_utc"] = now,
            ["app_version"] = ShopInfo.ProductVersion,
            ["customer_name"] = "",
            ["phone"] = "",
            ["email"] = "",
            ["tyre_psi"] = "",
            ["gear_note"] = "",
            ["make"] = "",
            ["model"] = "",
            ["year"] = "",
            ["rego"] = "",
            ["vin"] = "",
            ["engine"] = "",
            ["calibration_id"] = "",
            ["mass_kg"] = null,
            ["notes"] = "",
            ["customer_notes"] = "",
            ["status"] = "in progress",
            ["dtcs"] = new JsonArray(),
            ["ecu_files"] = new JsonArray(),
            ["logs"] = new JsonObject
            {
                ["factory"] = new JsonObject { ["label"] = "Factory", ["path"] = "" },
                ["modified"] = new JsonObject { ["label"] = "Modified", ["path"] = "" },
            },
            ["road_load"] = new JsonObject
            {
                ["is_estimate"] = true,
                ["not_a_dyno"] = true,
                ["peak_kw_estimate"] = null,
                ["peak_nm_estimate"] = null,
            },
        };
        // With no path yet, Id comes from the id key rather than from a file name.
        return new JobRecord(json, filePath: string.Empty);
    }

    public void TouchUpdated()
    {
        // Stamps the save time that Updated reads, together with the product version.
        Data["updated_utc"] = DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        Data["app_version"] = ShopInfo.ProductVersion;
    }

    /// <summary>
    /// Null becomes an empty string, so the key is always present as text.
    /// </summary>
    public void Set(string key, string value) => Data[key] = value ?? "";

    public void SetBool(string key, bool value) => Data[key] = value;

    public bool GetBool(params string[] keys)
    {
        foreach (var key in keys)
        {
            JsonNode? node = null;
            // An exact key match is tried first, then a case-insensitive scan of all keys; a
            // missing key or JSON null moves on to the next key.
            if (!Data.TryGetPropertyValue(key, out node) || node is null)
            {
                node = Data.FirstOrDefault(kv =>
                    string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
                if (node is null) continue;
            }
            if (node is JsonValue jv)
            {
                // A real JSON boolean returns at once, false included; the strings "true" in any
                // case and "1" count as true, and any other value falls through to the next key,
                // ending in false.
                if (jv.TryGetValue<bool>(out var b)) return b;
                var s = jv.ToString();
                if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (s == "1") return true;
            }
        }
        return false;
    }

    public void SetMass(double? kg)
    {
        // Keeps mass_kg and the text mass key in step; clearing stores JSON null and an empty
        // string, so MassText then returns an empty string because "mass" is present.
        if (kg is null)
        {
            Data["mass_kg"] = null;
            Data["mass"] = "";
        }
        else
        {
            Data["mass_kg"] = kg.Value;
            Data["mass"] = kg.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Short summary of stored road-load peaks.
    /// Label everything as an estimate (not dyno).
    /// </summary>
    public string StatsSummary()
    {
        // Each side prints peak power, torque, boost and rpm window, with an em dash for any
        // missing figure and "label: —" for a side that is not an object.
        if (Data.TryGetPropertyValue("stats", out var node) && node is JsonObject stats)
        {
            string Side(string key, string label)
            {
                if (stats.TryGetPropertyValue(key, out var v) && v is JsonObject o)
                {
                    string N(string n) => o[n]?.ToString() ?? "—";
                    return $"{label}: {N("peak_power_kw")} kW  ·  {N("peak_tq_nm")} Nm  ·  boost {N("peak_boost")}  ·  {N("rpm_start")}–{N("rpm_end")} rpm";
                }
                return $"{label}: —";
            }
            // "tuned" is preferred over "modified", as in PowerLabel.
            return Side("factory", "Factory") + Environment.NewLine + Side(stats["tuned"] is JsonObject ? "tuned" : "modified", "Modified");
        }
        return "No road-load figures stored on this job yet. Charts stay empty until the log overlay is ported — kW is an estimate, not a dyno.";
    }

    // -------------------------------------------------------------------------
    // Internals
    // -------------------------------------------------------------------------
    private string? NestedVin()
    {
        if (Data.TryGetPropertyValue("vehicle", out var node)
            && node is JsonObject o
            && o.TryGetPropertyValue("vin", out var v)
            && v is not null)
        {
            return v.ToString();
        }
        return null;
    }

    private string? NestedLogPath(string side)
    {
        // Walks logs.<side>.path and gives null when any level is missing or not an object, so
        // callers can chain fallbacks with ??; a present empty path returns an empty string and
        // ends the chain.
        if (Data.TryGetPropertyValue("logs", out var node)
            && node is JsonObject o
            && o.TryGetPropertyValue(side, out var inner)
            && inner is JsonObject inner2
            && inner2.TryGetPropertyValue("path", out var path)
            && path is not null)
        {
            return path.ToString();
        }
        return null;
    }

    public string? GetString(params string[] keys)
    {
        foreach (var k in keys)
        {
            // Keys are tried in order and matched case-sensitively; the first key with a non-null
            // node returns, even when its value is an empty string.
            if (Data.TryGetPropertyValue(k, out var node) && node is not null)
            {
                if (node is JsonValue jv)
                {
                    if (jv.TryGetValue<string>(out var s)) return s;
                    // Numbers and booleans come back as their JSON text, e.g. 2019 as "2019".
                    return jv.ToString();
                }
                // An object with a string "name" property yields that name; an object without one,
                // or an array, is skipped and the next key is tried.
                if (node is JsonObject o && o.TryGetPropertyValue("name", out var nameNode)
                    && nameNode is JsonValue nv && nv.TryGetValue<string>(out var name))
                {
                    return name;
                }
            }
        }
        return null;
    }

    public double? GetDouble(params string[] keys)
    {
        foreach (var k in keys)
        {
            if (Data.TryGetPropertyValue(k, out var node) && node is JsonValue jv)
            {
                // Native numbers come first; text is parsed with NumberStyles.Any and invariant
                // culture, so "1,950" reads as 1950 because the comma is taken as a group
                // separator.
                if (jv.TryGetValue<double>(out var d)) return d;
                if (jv.TryGetValue<int>(out var i)) return i;
                if (double.TryParse(jv.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var p)) return p;
            }
        }
        return null;
    }

    // -------------------------------------------------------------------------
    // Static helpers
    // -------------------------------------------------------------------------
    public static JobRecord? TryLoad(string path)
    {
        try
        {
            // Only a JSON object at the root makes a record; a root array or scalar, malformed
            // JSON, or an I/O failure gives null so callers can skip the file.
            var node = JsonNode.Parse(File.ReadAllText(path));
            if (node is JsonObject o) return new JobRecord(o, path);
        }
        catch (JsonException)
        {
            // Skip malformed files.
        }
        catch (IOException)
        {
        }
        return null;
    }
}
