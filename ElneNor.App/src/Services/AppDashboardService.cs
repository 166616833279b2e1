/*
 * Fetches the home dashboard and the marketplace listing over HTTP, each URL overridable by an
 * environment variable. FetchAsync stores slide images beside a per-language JSON file, and
 * LoadCached reads that file back so the page can render before a fetch completes. Failures return
 * null instead of throwing, except cancellation, which reaches the caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElneNor.App.Models;

namespace ElneNor.App.Services;

/// <summary>
/// Home-page slides and changelog, and the marketplace listing, from elnenor.example.
/// The last dashboard per language is kept on disk with its slide images so the page shows at once.
/// </summary>
public sealed class AppDashboardService
{
    private static readonly string DashboardUrl =
        Environment.GetEnvironmentVariable("ELNENOR_DASHBOARD_URL") ?? "https://elnenor.example/api/app-dashboard.php";
    private static readonly string MarketplaceUrl =
        Environment.GetEnvironmentVariable("ELNENOR_MARKETPLACE_URL") ?? "https://elnenor.example/api/app-marketplace.php";

    /// <summary>
    /// One client shared by all instances, as HttpClient is meant to be reused; each request is
    /// bounded at 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly string _cacheDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneNor", "dashboard");

    private string CacheFile(string lang) => Path.Combine(_cacheDir, "dashboard-" + lang + ".json");

    public DashboardData? LoadCached(string lang)
    {
        // A missing or unreadable cache file yields null, meaning nothing cached.
        try { return JsonSerializer.Deserialize<DashboardData>(File.ReadAllText(CacheFile(lang)), JsonOpts); }
        catch { return null; }
    }

    public async Task<DashboardData?> FetchAsync(string lang, CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(DashboardUrl + "?lang=" + Uri.EscapeDataString(lang), ct);
            var data = JsonSerializer.Deserialize<DashboardData>(json, JsonOpts);
            if (data is null) return null;
            Directory.CreateDirectory(_cacheDir);
            // Images are fetched one by one before saving so the stored JSON carries each slide's
            // LocalPath; a failed image leaves LocalPath null but keeps the slide.
            foreach (var slide in data.Slides)
                slide.LocalPath = await DownloadImageAsync(slide.Image, ct);
            // The cache is only rewritten after a complete fetch, so any failure keeps the
            // previous copy.
            File.WriteAllText(CacheFile(lang), JsonSerializer.Serialize(data, JsonOpts));
            return data;
        }
        catch when (!ct.IsCancellationRequested) { return null; }
    }

    private async Task<string?> DownloadImageAsync(string url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // The name is the first 24 hex digits of the URL's SHA-256, so one URL always maps to one
        // file and later fetches reuse it.
        var path = Path.Combine(_cacheDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..24] + ".img");
        // An empty file, as left by an interrupted write, is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
        try
        {
            await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(url, ct), ct);
            return path;
        }
        catch when (!ct.IsCancellationRequested) { return null; }
    }

    public async Task<MarketPage?> GetMarketplaceAsync(int page, string query, string category, string sort, CancellationToken ct = default)
    {
        // Page and sort always go into the query string; blank query and category are left out,
        // and every value is escaped.
        var url = $"{MarketplaceUrl}?page={page}&sort={Uri.EscapeDataString(sort)}";
        if (!string.IsNullOrWhiteSpace(query)) url += "&q=" + Uri.EscapeDataString(query);
        if (!string.IsNullOrWhiteSpace(category)) url += "&category=" + Uri.EscapeDataString(category);
        try { return JsonSerializer.Deserialize<MarketPage>(await Http.GetStringAsync(url, ct), JsonOpts); }
        catch when (!ct.IsCancellationRequested) { return null; }
    }
}
