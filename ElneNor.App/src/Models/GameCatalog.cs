/*
 * JSON contracts for a game catalog: an envelope with schema and catalog versions wrapping game
 * entries, and a separate set of overlay filter option lists. Attributes map snake_case keys onto
 * these properties.
 */
using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

public sealed class GameCatalogEntry
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Several executable names can belong to one game.
    /// </summary>
    [JsonPropertyName("executables")]
    public List<string> Executables { get; set; } = [];

    /// <summary>
    /// Kept as the raw string from the JSON, defaulting to "supported" when absent, unlike the enum
    /// on DetectedGame.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "supported";

    [JsonPropertyName("graphics_api")]
    public string GraphicsApi { get; set; } = string.Empty;

    [JsonPropertyName("launcher")]
    public string Launcher { get; set; } = string.Empty;

    /// <summary>
    /// Held as text; this type does not parse it.
    /// </summary>
    [JsonPropertyName("min_app_version")]
    public string MinimumAppVersion { get; set; } = string.Empty;

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = string.Empty;
}

public sealed class OverlayFilterSet
{
    [JsonPropertyName("colors")]
    public List<OverlayFilterOption> Colors { get; set; } = [];

    [JsonPropertyName("categories")]
    public List<OverlayFilterOption> Categories { get; set; } = [];

    [JsonPropertyName("audiences")]
    public List<OverlayFilterOption> Audiences { get; set; } = [];

    [JsonPropertyName("orientations")]
    public List<OverlayFilterOption> Orientations { get; set; } = [];
}

public sealed class GameCatalogEnvelope
{
    /// <summary>
    /// Numeric schema version, separate from the string CatalogVersion below.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("catalog_version")]
    public string CatalogVersion { get; set; } = string.Empty;

    [JsonPropertyName("generated_at")]
    public string GeneratedAt { get; set; } = string.Empty;

    [JsonPropertyName("games")]
    public List<GameCatalogEntry> Games { get; set; } = [];
}
