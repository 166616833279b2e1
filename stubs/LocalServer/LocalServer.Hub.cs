// Stand-in for the overlay hub's app API (app-auth.php, app-account.php, app-overlays.php).
// Sign-in is a plain stand-in: any email and password, or any browser pairing, signs in at once;
// the account it returns has no paid licence. Overlays are listed from DataDir/overlays/<slug>.json
// (title, category, color, audience, orientation, created), with <slug>.png as the thumbnail.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace ElneNor.Stubs;

public sealed partial class LocalServer
{
    private readonly ConcurrentDictionary<string, string> _sessions = new();   // token -> username
    private readonly ConcurrentDictionary<string, string> _pairings = new();   // pairing code -> token

    private void MapHub()
    {
        Map("api/app-auth.php", AuthAsync);
        Map("api/app-account.php", AccountAsync);
        Map("api/app-overlays.php", OverlaysAsync);
    }

    private static object User(string name) => new { username = name, avatar = (string?)null };

    private string NewSession(string username)
    {
        var token = Guid.NewGuid().ToString("N");
        _sessions[token] = username;
        return token;
    }

    private string? SessionUser(HttpListenerContext ctx)
    {
        var auth = ctx.Request.Headers["Authorization"] ?? "";
        return auth.StartsWith("Bearer ") && _sessions.TryGetValue(auth[7..], out var name) ? name : null;
    }

    private async Task AuthAsync(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        switch (q["action"])
        {
            case "login":
                var body = await ReadJsonAsync(ctx);
                var email = body.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
                var password = body.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
                if (email.Trim().Length == 0 || password.Length == 0)
                {
                    await WriteJsonAsync(ctx, new { success = false, error = "Email and password are required." });
                    return;
                }
                var username = email.Split('@')[0];
                await WriteJsonAsync(ctx, new { success = true, data = new { token = NewSession(username), user = User(username) } });
                return;
            case "check":
                if (SessionUser(ctx) is { } current)
                    await WriteJsonAsync(ctx, new { success = true, data = new { user = User(current) } });
                else await WriteJsonAsync(ctx, new { success = false, error = "Invalid or expired token" }, 401);
                return;
            case "logout":
                var header = ctx.Request.Headers["Authorization"] ?? "";
                if (header.StartsWith("Bearer ")) _sessions.TryRemove(header[7..], out _);
                await WriteJsonAsync(ctx, new { success = true });
                return;
            case "pair_start":
                var pairing = await ReadJsonAsync(ctx);
                var provider = pairing.TryGetProperty("provider", out var pv) ? pv.GetString() ?? "web" : "web";
                var code = Guid.NewGuid().ToString("N");
                _pairings[code] = NewSession(provider + "-user");
                // Only a code is returned, with no url, so OAuthPairing.SignInAsync opens no
                // browser, and its first poll already receives the token.
                await WriteJsonAsync(ctx, new { success = true, data = new { code } });
                return;
            case "pair_poll":
                if (_pairings.TryRemove(q["code"] ?? "", out var token) && _sessions.TryGetValue(token, out var paired))
                    await WriteJsonAsync(ctx, new { success = true, data = new { token, user = User(paired) } });
                else await WriteJsonAsync(ctx, new { success = false, error = "Sign-in expired. Try again." });
                return;
            default:
                await WriteJsonAsync(ctx, new { success = false, error = "Unknown action." }, 400);
                return;
        }
    }

    private async Task AccountAsync(HttpListenerContext ctx)
    {
        if (SessionUser(ctx) is not { } name)
        {
            await WriteJsonAsync(ctx, new { success = false, error = "Invalid or expired token" }, 401);
            return;
        }
        await WriteJsonAsync(ctx, new
        {
            success = true,
            data = new { profile = User(name), license = (object?)null, licenses = Array.Empty<object>(), links = new Dictionary<string, string>() }
        });
    }

    private List<JsonObject> LoadOverlays()
    {
        var dir = Path.Combine(DataDir, "overlays");
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.json").Select(file =>
        {
            var item = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            var slug = Path.GetFileNameWithoutExtension(file);
            item["slug"] = slug;
            item["thumbnail"] = File.Exists(Path.ChangeExtension(file, ".png")) ? FileUrl("overlays/" + slug + ".png") : "";
            return item;
        }).ToList();
    }

    private static string Field(JsonObject item, string name) => item[name]?.GetValue<string>() ?? "";

    private async Task OverlaysAsync(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var all = LoadOverlays();
        switch (q["action"])
        {
            case "filters":
                object Options(string field) => all.Select(i => Field(i, field)).Where(v => v != "").Distinct()
                    .Order().Select(v => new { slug = v, name = v }).ToList();
                await WriteJsonAsync(ctx, new { success = true, data = new
                {
                    colors = Options("color"), categories = Options("category"),
                    audiences = Options("audience"), orientations = Options("orientation")
                } });
                return;
            case "categories":
                var categories = all.GroupBy(i => Field(i, "category")).Where(g => g.Key != "").OrderBy(g => g.Key)
                    .Select(g => new { slug = g.Key, name = g.Key, total = g.Count() });
                await WriteJsonAsync(ctx, new { success = true, data = new { categories } });
                return;
            case "one":
                var one = all.FirstOrDefault(i => Field(i, "slug") == q["slug"]);
                if (one is null) await WriteJsonAsync(ctx, new { success = false, error = "Overlay not found." }, 404);
                else await WriteJsonAsync(ctx, new { success = true, data = new { overlay = one } });
                return;
        }

        IEnumerable<JsonObject> items = all;
        if (q["q"] is { } text) items = items.Where(i => Field(i, "title").Contains(text, StringComparison.OrdinalIgnoreCase));
        foreach (var field in new[] { "category", "color", "audience", "orientation" })
            if (q[field] is { } value) items = items.Where(i => string.Equals(Field(i, field), value, StringComparison.OrdinalIgnoreCase));
        items = q["sort"] == "recent" ? items.OrderByDescending(i => Field(i, "created")) : items.OrderBy(i => Field(i, "title"));
        var list = items.ToList();
        int page = Math.Max(1, int.TryParse(q["page"], out var pg) ? pg : 1), per = Math.Clamp(int.TryParse(q["per"], out var pp) ? pp : 24, 1, 100);
        await WriteJsonAsync(ctx, new
        {
            success = true,
            data = new { items = list.Skip((page - 1) * per).Take(per), total = list.Count, page, per, has_more = page * per < list.Count }
        });
    }
}
