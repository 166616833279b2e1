// Stand-in for the servers the program calls: a small HTTP server on this machine. Each server
// area adds its routes in a file of its own (LocalServer.<Area>.cs) through Map.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ElneNor.Stubs;

public sealed partial class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<HttpListenerContext, Task>> _routes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Base address, e.g. http://127.0.0.1:5099/</summary>
    public string Prefix { get; }
    /// <summary>Folder the stand-in serves its files from (catalogs, listings).</summary>
    public string DataDir { get; }

    public LocalServer(string prefix, string dataDir)
    {
        Prefix = prefix.EndsWith('/') ? prefix : prefix + "/";
        DataDir = dataDir;
        _listener.Prefixes.Add(Prefix);
        MapAll();
    }

    /// <summary>Each area's Map* method, called once at construction.</summary>
    private void MapAll()
    {
        MapLicense();
        MapHub();
        MapSite();
    }

    /// <summary>Routes a path (without the leading slash, e.g. "api/license.php/validate").</summary>
    private void Map(string path, Func<HttpListenerContext, Task> handler) => _routes[path.Trim('/')] = handler;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath.Trim('/');
            if (_routes.TryGetValue(path, out var handler)) await handler(ctx);
            else await WriteJsonAsync(ctx, new { success = false, error = "not found" }, 404);
        }
        catch (Exception ex)
        {
            try { await WriteJsonAsync(ctx, new { success = false, error = ex.Message }, 500); } catch { }
        }
        finally { try { ctx.Response.Close(); } catch { } }
    }

    internal static async Task<JsonElement> ReadJsonAsync(HttpListenerContext ctx)
    {
        using var doc = await JsonDocument.ParseAsync(ctx.Request.InputStream);
        return doc.RootElement.Clone();
    }

    internal static async Task WriteJsonAsync(HttpListenerContext ctx, object body, int status = 200)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5099/";
        var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
        using var server = new LocalServer(prefix, data);
        server.Start();
        Console.WriteLine("Listening on " + server.Prefix + " (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
