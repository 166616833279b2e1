using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

/// <summary>
/// Every reply of the website's JSON API: success, data on success, error otherwise.
/// </summary>
public sealed class ApiEnvelope<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class LoginResult
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("user")]
    public UserProfile? User { get; set; }
}

public sealed class UserProfile
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }
}
