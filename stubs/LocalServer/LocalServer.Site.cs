// Stand-in for elnenor.example's app endpoints: the home dashboard, the marketplace listing and the
// update feed, all read from DataDir, plus "files?path=..." serving DataDir's files (images, installers).
//   dashboard/dashboard.<lang>.json or dashboard.json: {slides:[{image:"<file in dashboard/>", link}], changelog}
//   marketplace/<slug>.json: {title, description, author, price, sales, views, rating, created, category};
//     <slug>.png beside it is the thumbnail
//   updates/ElneNor-Setup-<version>.exe: the newest is the release; notifications.json: the bell's items
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ElneNor.Stubs;

public sealed partial class LocalServer
{
    private const int MarketPerPage = 12;

    private void MapSite()
    {
        Map("api/app-dashboard.php", DashboardAsync);
        Map("api/app-marketplace.php", MarketplaceAsync);
        Map("api/app-update.php", UpdateFeedAsync);
        Map("files", FileAsync);
    }

    private string FileUrl(string relative) => Prefix + "files?path=" + Uri.EscapeDataString(relative);

    private async Task FileAsync(HttpListenerContext ctx)
    {
        var root = Path.GetFullPath(DataDir) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, ctx.Request.QueryString["path"] ?? ""));
        if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
        {
            await WriteJsonAsync(ctx, new { success = false, error = "not found" }, 404);
            return;
        }
        var bytes = await File.ReadAllBytesAsync(path);
        ctx.Response.ContentType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "application/octet-stream"
        };
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    private async Task DashboardAsync(HttpListenerContext ctx)
    {
        var dir = Path.Combine(DataDir, "dashboard");
        var file = new[] { $"dashboard.{ctx.Request.QueryString["lang"]}.json", "dashboard.json" }
            .Select(name => Path.Combine(dir, name)).FirstOrDefault(File.Exists);
        var data = file is null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        foreach (var slide in data["slides"]?.AsArray() ?? [])
            slide!["image"] = FileUrl("dashboard/" + slide["image"]!.GetValue<string>());
        await WriteJsonAsync(ctx, data);
    }

    private async Task MarketplaceAsync(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var dir = Path.Combine(DataDir, "marketplace");
        var all = (Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json") : []).Select(file =>
        {
            var item = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            item["slug"] = Path.GetFileNameWithoutExtension(file);
            return item;
        }).ToList();
        static string S(JsonObject i, string name) => i[name]?.GetValue<string>() ?? "";
        static double N(JsonObject i, string name) => i[name]?.GetValue<double>() ?? 0;
        static string Slug(string name) => string.Concat(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-'));

        IEnumerable<JsonObject> items = all;
        if (q["q"] is { } text)
            items = items.Where(i => new[] { "title", "description", "author" }.Any(f => S(i, f).Contains(text, StringComparison.OrdinalIgnoreCase)));
        if (q["category"] is { } category) items = items.Where(i => Slug(S(i, "category")) == category);
        items = q["sort"] switch
        {
            "sales" => items.OrderByDescending(i => N(i, "sales")),
            "popular" => items.OrderByDescending(i => N(i, "views")),
            "rating" => items.OrderByDescending(i => N(i, "rating")),
            _ => items.OrderByDescending(i => S(i, "created")),
        };
        var list = items.ToList();
        var page = Math.Max(1, int.TryParse(q["page"], out var p) ? p : 1);

        await WriteJsonAsync(ctx, new
        {
            site_url = Prefix + "marketplace.php",
            categories = all.GroupBy(i => S(i, "category")).Where(g => g.Key != "").OrderBy(g => g.Key)
                .Select(g => new { name = g.Key, slug = Slug(g.Key), total = g.Count() }),
            items = list.Skip((page - 1) * MarketPerPage).Take(MarketPerPage).Select(i => new
            {
                title = S(i, "title"),
                description = S(i, "description"),
                thumbnail = File.Exists(Path.Combine(dir, S(i, "slug") + ".png")) ? FileUrl("marketplace/" + S(i, "slug") + ".png") : "",
                page_url = Prefix + "marketplace.php?item=" + S(i, "slug"),
                by_text = "by " + S(i, "author"),
                price_text = N(i, "price") <= 0 ? "Free" : "$" + N(i, "price").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                sales = (int)N(i, "sales"),
            }),
            total = list.Count,
            has_more = page * MarketPerPage < list.Count,
        });
    }

    private async Task UpdateFeedAsync(HttpListenerContext ctx)
    {
        var dir = Path.Combine(DataDir, "updates");
        var newest = (Directory.Exists(dir) ? Directory.GetFiles(dir, "ElneNor-Setup-*.exe") : [])
            .Select(file => (file, version: Version.TryParse(Path.GetFileNameWithoutExtension(file)["ElneNor-Setup-".Length..], out var v) ? v : null))
            .Where(x => x.version != null).MaxBy(x => x.version);
        // The checksum is computed from the served file itself, so the check in
        // UpdateService.DownloadAsync fails only for a download that was cut short or changed on
        // the way.
        object? release = newest.file is null ? null : new
        {
            version = newest.version!.ToString(),
            released = File.GetLastWriteTimeUtc(newest.file).ToString("yyyy-MM-dd"),
            url = FileUrl("updates/" + Path.GetFileName(newest.file)),
            sha256 = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(newest.file))),
        };
        var notes = Path.Combine(DataDir, "notifications.json");
        var notifications = File.Exists(notes) ? JsonNode.Parse(File.ReadAllText(notes)) : new JsonArray();
        await WriteJsonAsync(ctx, new { success = true, data = new { release, notifications } });
    }
}
