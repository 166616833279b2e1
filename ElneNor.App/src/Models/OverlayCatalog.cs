/*
 * JSON shapes of one page of the website's overlay listing, each item with a title and a
 * thumbnail; a missing list or field leaves an empty default rather than null.
 */
using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

/// <summary>
/// One page of the website's overlay listing.
/// </summary>
public sealed class OverlayPage
{
    [JsonPropertyName("items")]
    public List<OverlayItem> Items { get; set; } = [];
}

public sealed class OverlayItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("thumbnail")]
    public string Thumbnail { get; set; } = "";
}

public sealed class OverlayCategory
{
}

public sealed class OverlayFilterOption
{
}
