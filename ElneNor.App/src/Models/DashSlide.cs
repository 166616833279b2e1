using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

/// <summary>
/// One home-page slide. Image is the web address; LocalPath the downloaded copy (null until it is fetched).
/// </summary>
public sealed class DashSlide
{
    [JsonPropertyName("image")]
    public string Image { get; set; } = "";

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("local_path")]
    public string? LocalPath { get; set; }
}

public sealed class ChangeLog
{
    [JsonPropertyName("whats_new")]
    public List<ChangeLine> WhatsNew { get; set; } = [];

    [JsonPropertyName("whats_fixed")]
    public List<ChangeLine> WhatsFixed { get; set; } = [];
}

public sealed class ChangeLine
{
    [JsonPropertyName("heading")]
    public bool Heading { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}
