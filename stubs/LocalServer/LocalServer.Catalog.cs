// Stand-in for the games compatibility catalog (GameDetectionService, ELNENOR_CATALOG_URL):
// serves supported-games.json from the server's data folder as it is.
namespace ElneNor.Stubs;

public sealed partial class LocalServer
{
    private void MapCatalog() => Map("api/supported-games.php", async ctx =>
    {
        var file = Path.Combine(DataDir, "supported-games.json");
        if (!File.Exists(file)) { await WriteJsonAsync(ctx, new { success = false, error = "no catalog" }, 404); return; }
        var bytes = await File.ReadAllBytesAsync(file);
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    });
}
