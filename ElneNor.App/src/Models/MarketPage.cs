/*
 * JSON shapes of one marketplace listing page, read by AppDashboardService.GetMarketplaceAsync
 * with case-insensitive names while the attributes map the snake_case wire names. Lists start
 * empty and strings start as empty text, so a response that leaves them out still yields usable
 * values; only SiteUrl and PageUrl can be null.
 */
using System.Text.Json.Serialization;

namespace ElneNor.App.Models;

/// <summary>
/// One page of the marketplace listing. Total counts every match, HasMore says whether a next page exists.
/// </summary>
public sealed class MarketPage
{
    [JsonPropertyName("site_url")]
    public string? SiteUrl { get; set; }

    [JsonPropertyName("categories")]
    public List<MarketCategory> Categories { get; set; } = [];

    [JsonPropertyName("items")]
    public List<MarketItem> Items { get; set; } = [];

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("has_more")]
    public bool HasMore { get; set; }
}

public sealed class MarketItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("thumbnail")]
    public string Thumbnail { get; set; } = "";

    [JsonPropertyName("page_url")]
    public string? PageUrl { get; set; }

    [JsonPropertyName("by_text")]
    public string ByText { get; set; } = "";

    [JsonPropertyName("price_text")]
    public string PriceText { get; set; } = "";

    [JsonPropertyName("sales")]
    public int Sales { get; set; }
}

public sealed class MarketCategory
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("slug")]
    public string Slug { get; set; } = "";

    /// <summary>
    /// Match count for this category alone, held apart from the page's own Total.
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }
}
