using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ElneNor.Core.Models;
using ElneNor.Core.Sensors;

// Tests share static state (resolver units, plugin folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneNor.Core.Tests;

/// <summary>Before any test: the user's folders go to a temp dir, the licence URL to the local stand-in's port.</summary>
internal static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "elnenor-tests-" + Guid.NewGuid().ToString("N")[..8]);
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static int ServerPort { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
        // GetFolderPath gives "" for a folder that does not exist, so each is made here.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Home).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(Home, "Documents")).FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        ServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("ELNENOR_LICENSE_URL", $"http://127.0.0.1:{ServerPort}/api/license.php");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
    }

    public static SensorReading R(string id, string hw, string name, SensorCategory cat, SensorKind kind, float value, string unit) =>
        new(id, hw, name, cat, kind, value, unit);
}

/// <summary>Returns the same readings on every poll and counts its polls; interval 0 = every tick.</summary>
internal sealed class FakeProvider(int intervalMs, params SensorReading[] readings) : ISensorProvider, IIntervalSensorProvider
{
    public int Polls;
    public string Name => "Fake";
    public int PreferredIntervalMs => intervalMs;
    public void Initialize() { }
    public IReadOnlyList<SensorReading> Poll() { Interlocked.Increment(ref Polls); return readings; }
    public void Dispose() { }
}
