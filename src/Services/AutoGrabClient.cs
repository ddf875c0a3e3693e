/*
 * Looks up a vehicle on the AutoGrab v2 API and reduces the JSON reply to a flat AutoGrabInfo of
 * strings. LookupAsync picks the endpoint: by VIN when the cleaned VIN has at least 11 characters,
 * otherwise by registration. It then hands the path and query to GetAsync. GetAsync sends one GET
 * and turns HTTP errors and success:false replies into InvalidOperationException. It then reads
 * fields through Read, which yields null for any missing property, so each field falls back to an
 * alternate name or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorleVo.Services;

/// <summary>
/// Every property defaults to an empty string, so callers get "" rather than null for anything the
/// reply lacks.
/// </summary>
public sealed class AutoGrabInfo
{
    public string Title { get; init; } = "";
    public string Year { get; init; } = "";
    public string Make { get; init; } = "";
    public string Model { get; init; } = "";
    public string Engine { get; init; } = "";
    public string Vin { get; init; } = "";
}

/// <summary>
/// AutoGrab JSON v2 can answer with success:false — surface the JSON message clearly.
/// </summary>
public static class AutoGrabClient
{
    private const string Base = "https://api.autograb.com.au";

    public static async Task<AutoGrabInfo> LookupAsync(string? vin, string plate, string key, string region, string state)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("No AutoGrab API key in Settings.");

        var cleanVin = VehicleLookup.CleanVin(vin);
        // A cleaned VIN shorter than 11 characters falls through to the registration lookup; the
        // VIN route sends only the region, never the state.
        if (cleanVin.Length >= 11)
        {
            return await GetAsync(
                $"/v2/vehicles/vins/{Uri.EscapeDataString(cleanVin)}",
                key,
                new() { ["region"] = region });
        }

        // Keeps letters and digits and upper-cases them, so "abc 12-3" becomes "ABC123"; a null
        // plate is treated as empty.
        var rego = new string((plate ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (rego.Length == 0)
            throw new InvalidOperationException("Enter a VIN or registration first.");

        var query = new Dictionary<string, string> { ["region"] = region };
        if (!string.IsNullOrWhiteSpace(state)) query["state"] = state;
        return await GetAsync($"/v2/vehicles/registrations/{Uri.EscapeDataString(rego)}", key, query);
    }

    private static async Task<AutoGrabInfo> GetAsync(string path, string key, Dictionary<string, string> query)
    {
        var qs = string.Join("&", query.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var req = new HttpRequestMessage(HttpMethod.Get, Base + path + "?" + qs);
        req.Headers.TryAddWithoutValidation("ApiKey", key);
        req.Headers.Accept.ParseAdd("application/json");

        using var resp = await http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"AutoGrab HTTP {(int)resp.StatusCode}: {body[..Math.Min(300, body.Length)]}");

        // An empty or blank body is parsed as "{}", which yields an info with every field empty
        // instead of a parse error.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;

        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("success", out var ok) &&
            ok.ValueKind == JsonValueKind.False)
        {
            var msg = Read(root, "message") ?? Read(root, "error") ?? "AutoGrab request failed.";
            throw new InvalidOperationException(msg);
        }

        // vehicle object, or the first entry of a vehicles array
        var vehicle = root.TryGetProperty("vehicle", out var v) ? v : default;
        // A missing vehicle property leaves the default element, whose kind is not Object, so the
        // first entry of a vehicles array is tried; if neither exists, every Read below returns
        // null.
        if (vehicle.ValueKind != JsonValueKind.Object &&
            root.TryGetProperty("vehicles", out var vs) &&
            vs.ValueKind == JsonValueKind.Array && vs.GetArrayLength() > 0)
            vehicle = vs[0];

        string? title = Read(vehicle, "title");
        if (title is null)
        {
            // Without a title, the non-blank year, make, model and engine are joined with spaces,
            // e.g. only year 2015 and engine 2.8 present gives "2015 2.8", and none present gives
            // "".
            title = string.Join(" ", new[]
            {
                Read(vehicle, "year"), Read(vehicle, "make"), Read(vehicle, "model"), Read(vehicle, "engine")
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        return new AutoGrabInfo
        {
            Title = title ?? "",
            Year = Read(vehicle, "year") ?? Read(vehicle, "model_year") ?? "",
            Make = Read(vehicle, "make") ?? "",
            Model = Read(vehicle, "model") ?? "",
            Engine = Read(vehicle, "engine") ?? Read(vehicle, "engine_type") ?? "",
            Vin = Read(root, "vin") ?? Read(vehicle, "vin") ?? ""
        };
    }

    private static string? Read(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(name, out var p)) return null;
        // Non-string values come back as their JSON text, so a numeric year 2015 reads as "2015".
        return p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString();
    }
}
