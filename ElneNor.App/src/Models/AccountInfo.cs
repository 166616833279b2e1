/*
 * Deserialization targets for an account response: a profile, a current license, a list of
 * licenses and a string map, plus display helpers on each license for a masked key and an expiry
 * label.
 */
using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

public sealed class AccountInfo
{
    [JsonPropertyName("profile")]
    public UserProfile? Profile { get; set; }

    [JsonPropertyName("license")]
    public LicenseInfo? License { get; set; }

    [JsonPropertyName("licenses")]
    public List<LicenseInfo> Licenses { get; set; } = [];

    [JsonPropertyName("links")]
    public Dictionary<string, string> Links { get; set; } = [];
}

public sealed class LicenseInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    /// <summary>
    /// Stays "Beta" when the JSON has no plan field.
    /// </summary>
    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "Beta";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("is_demo")]
    public bool IsDemo { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("lifetime")]
    public bool Lifetime { get; set; }

    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    [JsonPropertyName("activated_devices")]
    public int ActivatedDevices { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    /// <summary>
    /// Replaces every character of each dash-separated group except the last with X, so
    /// "AB12-CD34-EF56" becomes "XXXX-XXXX-EF56"; a key with no dash is masked whole and an empty
    /// key gives an empty string.
    /// </summary>
    public string Masked
    {
        get
        {
            if (string.IsNullOrEmpty(Key)) return "";
            var parts = Key.Split('-');
            if (parts.Length < 2) return new string('X', Key.Length);
            for (int i = 0; i < parts.Length - 1; i++)
                parts[i] = new string('X', parts[i].Length);
            return string.Join('-', parts);
        }
    }

    /// <summary>
    /// Lifetime wins over any ExpiresAt; a null or empty date shows "-".
    /// </summary>
    public string ExpiryText => Lifetime ? "Lifetime" : (string.IsNullOrEmpty(ExpiresAt) ? "-" : ExpiresAt);
}
