/*
 * Tests AppDashboardService against the data TestServer writes. Fetching the dashboard for a
 * language downloads its slide images and caches the result per language, so a fresh service
 * instance can reload it. Marketplace listings are checked for paging, search, category filter and
 * sort.
 */
using ElneNor.App.Services;

namespace ElneNor.App.Tests;

public class DashboardTests
{
    [Fact]
    public async Task Fetch_downloads_the_slides_and_caches_the_dashboard_for_its_language()
    {
        var dash = new AppDashboardService();
        Assert.Null(dash.LoadCached("de"));

        var data = await dash.FetchAsync("de");
        Assert.True(File.Exists(data!.Slides[0].LocalPath));
        Assert.Null(data.Slides[1].LocalPath);   // its image is missing: the home page leaves it out
        Assert.Equal(["9.1", "Bell"], data.Changelog!.WhatsNew.Select(l => l.Text));
        Assert.True(data.Changelog.WhatsNew[0].Heading);

        // A new service instance reads the cache back, so the cache outlives the object that wrote
        // it. A language that was never fetched has no cache.
        var cached = new AppDashboardService().LoadCached("de");
        Assert.Equal(data.Slides[0].LocalPath, cached!.Slides[0].LocalPath);
        Assert.Equal("https://elnenor.example/a", cached.Slides[0].Link);
        Assert.Null(dash.LoadCached("fr"));
    }

    /// <summary>
    /// TestServer writes 13 items and the rows imply pages of 12: page 1 runs from Item 13 down to
    /// Item 02 with more left, and page 2 holds Item 01. "item 1" matches 10 to 13, so total is 4,
    /// and Item 10 has the most views. The even-numbered Minimal items number 6, and Item 12 has
    /// the most sales. The category counts stay unfiltered in every case.
    /// </summary>
    [Theory]
    [InlineData(1, "", "", "newest", 13, 12, "Item 13", true)]
    [InlineData(2, "", "", "newest", 13, 1, "Item 01", false)]
    [InlineData(1, "item 1", "", "popular", 4, 4, "Item 10", false)]
    [InlineData(1, "", "minimal", "sales", 6, 6, "Item 12", false)]
    public async Task Marketplace_listing_pages_searches_filters_and_sorts(
        int pageNo, string query, string category, string sort, int total, int count, string first, bool hasMore)
    {
        var page = await new AppDashboardService().GetMarketplaceAsync(pageNo, query, category, sort, CancellationToken.None);
        Assert.Equal((total, count, first, hasMore), (page!.Total, page.Items.Count, page.Items[0].Title, page.HasMore));
        Assert.Equal(["HUD 7", "Minimal 6"], page.Categories.Select(c => $"{c.Name} {c.Total}"));
    }
}
