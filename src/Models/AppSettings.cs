using System.Text.Json.Serialization;

namespace LorleVo.Models;

/// <summary>
/// Per-user shop settings. App-level config, not tied to any individual job.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The JSON names are the on-disk settings keys; renaming one drops that value from existing
    /// settings files on the next load.
    /// </summary>
    [JsonPropertyName("shop_name")]
    public string ShopName { get; set; } = "ElreMex Solutions";

    [JsonPropertyName("logo_path")]
    public string LogoPath { get; set; } = "";

    [JsonPropertyName("shop_location")]
    public string ShopLocation { get; set; } = "Lakeside WA";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "office@tuning-shop.example";

    [JsonPropertyName("website")]
    public string Website { get; set; } = "tuning-shop.example";

    /// <summary>
    /// Defaults to false, so jobs stay in the local jobs root unless this is switched on.
    /// </summary>
    [JsonPropertyName("use_onedrive_jobs")]
    public bool UseOneDriveJobs { get; set; }

    /// <summary>
    /// Names the active check profile, so it should match a ShopCheckProfile.Name or a built-in
    /// profile name.
    /// </summary>
    [JsonPropertyName("check_profile")]
    public string CheckProfile { get; set; } = "Light diesel";

    /// <summary>
    /// Starts empty rather than null, so callers can enumerate it when the settings file has no
    /// such key.
    /// </summary>
    [JsonPropertyName("shop_check_profiles")]
    public List<ShopCheckProfile> ShopCheckProfiles { get; set; } = new();

    [JsonPropertyName("autograb_key")]
    public string AutograbKey { get; set; } = "";

    [JsonPropertyName("autograb_region")]
    public string AutograbRegion { get; set; } = "au";

    [JsonPropertyName("autograb_state")]
    public string AutograbState { get; set; } = "WA";

    /// <summary>Staff name printed on reports.</summary>
    [JsonPropertyName("technician")]
    public string Technician { get; set; } = "";

    /// <summary>Tool label on reports (e.g. SM3 + Techstream).</summary>
    [JsonPropertyName("diagnostic_tool")]
    public string DiagnosticTool { get; set; } = "Scanmatik SM3 + Techstream";

    /// <summary>
    /// Defaults to false when the key is absent from the settings file.
    /// </summary>
    [JsonPropertyName("workshop_live")]
    public bool WorkshopLive { get; set; }

    /// <summary>Override jobs root path (optional).</summary>
    [JsonPropertyName("jobs_root_override")]
    public string? JobsRootOverride { get; set; }

    /// <summary>Remember last job so you pick up where you left off.</summary>
    [JsonPropertyName("last_job_id")]
    public string? LastJobId { get; set; }
}
