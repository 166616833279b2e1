/*
 * JSON shape holding slides and an optional changelog, each mapped by key name.
 */
using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

public sealed class DashboardData
{
    [JsonPropertyName("slides")]
    public List<DashSlide> Slides { get; set; } = [];

    [JsonPropertyName("changelog")]
    public ChangeLog? Changelog { get; set; }
}
