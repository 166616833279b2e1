using System.Globalization;
using System.Management;
using ElneNor.Core.Models;

namespace ElneNor.Core.Sensors;

/// <summary>
/// The win/* readings SensorResolver reads: display resolution, refresh rate and driver version of
/// the video controller (WMI), total RAM and the local time as 24 h and 12 h text.
/// </summary>
public sealed class SystemInfoProvider : ISensorProvider, IIntervalSensorProvider
{
    // The video controller is asked again after this long, so a resolution change shows up.
    private const long DisplayRefreshMs = 10_000;
    private SensorReading[] _display = Array.Empty<SensorReading>();
    private long _displayReadAt = -DisplayRefreshMs; // due on the first poll

    public string Name => "System";
    public int PreferredIntervalMs => 1000;

    public void Initialize() { }

    public IReadOnlyList<SensorReading> Poll()
    {
        var now = Environment.TickCount64;
        if (now - _displayReadAt >= DisplayRefreshMs) { _display = ReadDisplay(); _displayReadAt = now; }
        var time = DateTime.Now;
        var ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024f * 1024f * 1024f);
        return
        [
            .. _display,
            Text("win/time", time.ToString("HH:mm", CultureInfo.InvariantCulture)),
            Text("win/time12", time.ToString("h:mm tt", CultureInfo.InvariantCulture)),
            new SensorReading("win/ram/total_gb", "System", "RAM Total", SensorCategory.Sys, SensorKind.Data, ramGb, "GB"),
        ];
    }

    // Text readings carry their text in SensorName, with kind Other and no unit.
    private static SensorReading Text(string id, string text, string hardware = "System") =>
        new(id, hardware, text, SensorCategory.Sys, SensorKind.Other, 0, "");

    /// <summary>The first video controller driving a display; none where WMI is not available.</summary>
    private static SensorReading[] ReadDisplay()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, DriverVersion FROM Win32_VideoController");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    var width = Convert.ToInt32(mo["CurrentHorizontalResolution"] ?? 0);
                    var height = Convert.ToInt32(mo["CurrentVerticalResolution"] ?? 0);
                    if (width <= 0 || height <= 0) continue;
                    var gpu = mo["Name"]?.ToString() ?? "GPU";
                    return
                    [
                        Text("win/resolution", $"{width} x {height}", "Display"),
                        new SensorReading("win/refresh", gpu, "Refresh Rate", SensorCategory.Sys, SensorKind.Other,
                            Convert.ToSingle(mo["CurrentRefreshRate"] ?? 0), "Hz"),
                        Text("win/gpu/driver", mo["DriverVersion"]?.ToString() ?? "", gpu),
                    ];
                }
            }
        }
        catch { }
        return Array.Empty<SensorReading>();
    }

    public void Dispose() { }
}
