using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ElneNor.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneNor.App.Tests;

/// <summary>
/// Before any test: app data and temp go to a temp folder, and the local stand-in server runs on a
/// free port with test data, the app's server URL settings pointing at it.
/// </summary>
internal static class TestServer
{
    public static string DataDir { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("elnenor-app-tests-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch { } };
        foreach (var name in new[] { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "TMPDIR" })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(root, name.ToLowerInvariant())).FullName);
        DataDir = Path.Combine(root, "server");
        LayOutData();

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new LocalServer($"http://127.0.0.1:{port}/", DataDir);
        server.Start();
        Environment.SetEnvironmentVariable("ELNENOR_HUB_URL", server.Prefix + "api/");
        Environment.SetEnvironmentVariable("ELNENOR_DASHBOARD_URL", server.Prefix + "api/app-dashboard.php");
        Environment.SetEnvironmentVariable("ELNENOR_MARKETPLACE_URL", server.Prefix + "api/app-marketplace.php");
        Environment.SetEnvironmentVariable("ELNENOR_UPDATE_URL", server.Prefix + "api/app-update.php");
    }

    private static void Write(string relative, object content)
    {
        var path = Path.Combine(DataDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
        else File.WriteAllText(path, JsonSerializer.Serialize(content));
    }

    private static void LayOutData()
    {
        Write("overlays/neon.json", new { title = "Neon HUD", category = "hud", created = "2026-03-01" });
        Write("overlays/neon.png", new byte[] { 1, 2, 3 });
        Write("overlays/mono.json", new { title = "Mono Bar", category = "minimal", created = "2026-05-01" });
        Write("overlays/frost.json", new { title = "Frost", category = "hud", created = "2026-04-01" });

        for (int i = 1; i <= 13; i++)
            Write($"marketplace/item{i:00}.json", new
            {
                title = $"Item {i:00}", description = "", author = "Ann", price = i % 2 == 0 ? 0 : 4.5,
                sales = i, views = 100 - i, rating = i % 5, created = $"2026-01-{i:00}", category = i % 2 == 0 ? "Minimal" : "HUD"
            });

        Write("dashboard/dashboard.json", new
        {
            slides = new[] { new { image = "one.png", link = "https://elnenor.example/a" }, new { image = "missing.png", link = "" } },
            changelog = new
            {
                whats_new = new object[] { new { heading = true, text = "9.1" }, new { heading = false, text = "Bell" } },
                whats_fixed = Array.Empty<object>()
            }
        });
        Write("dashboard/one.png", new byte[] { 9, 9, 9 });

        Write("updates/ElneNor-Setup-2.0.0.exe", new byte[] { 2 });
        Write("updates/ElneNor-Setup-9.1.0.exe", Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        Write("notifications.json", new[] { new { id = 7, title = "New overlays", subtitle = "3 designs", when = "2026-06-01T10:00:00" } });
    }
}
