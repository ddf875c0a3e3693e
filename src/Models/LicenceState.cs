/*
 * Holds the stored licence record under snake_case JSON names: activation flag, email, machine id,
 * first-seen and activation times, and key, plus a fixed trial length of 14 days.
 */
using System.Text.Json.Serialization;

namespace LorleVo.Models;

public sealed class LicenceState
{
    [JsonPropertyName("activated")]
    public bool Activated { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = string.Empty;

    [JsonPropertyName("first_seen_utc")]
    public DateTimeOffset FirstSeenUtc { get; set; }

    [JsonPropertyName("activated_utc")]
    public DateTimeOffset? ActivatedUtc { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    public const int TrialDays = 14;
}
