/*
 * Collects every sensor that has a value from LibreHardwareMonitor, covering CPU, GPU, memory,
 * motherboard, controllers, PSU and battery. Initialize opens one Computer and must run before
 * Poll, which otherwise returns nothing. Poll first refreshes the hardware through UpdateVisitor,
 * then Collect flattens each top-level device and its direct sub-devices into readings. For GPUs,
 * GpuD3DAliases renames D3D sensors so that a GPU without native core-load or memory sensors still
 * shows them under the usual names.
 */
using ElneNor.Core.Models;
using LibreHardwareMonitor.Hardware;

namespace ElneNor.Core.Sensors;

public sealed class LibreHardwareProvider : ISensorProvider, IIntervalSensorProvider
{
    private Computer? _computer;
    private readonly UpdateVisitor _visitor = new();

    public string Name => "LibreHardwareMonitor";
    public int PreferredIntervalMs => 1000;

    public void Initialize()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = false,
            IsNetworkEnabled = false,
            IsControllerEnabled = true,     // fan controllers
            IsPsuEnabled = true,
            IsBatteryEnabled = true,
        };
        _computer.Open();
    }

    public IReadOnlyList<SensorReading> Poll()
    {
        if (_computer is null) return Array.Empty<SensorReading>();
        // Values are refreshed here before they are read; Collect itself never updates hardware.
        _computer.Accept(_visitor);

        var list = new List<SensorReading>(256);
        foreach (var hw in _computer.Hardware)
        {
            Collect(hw, list);
            // Only one level of sub-hardware is collected here, although the visitor updates
            // deeper levels.
            foreach (var sub in hw.SubHardware)
                Collect(sub, list);
        }
        return list;
    }

    private static void Collect(IHardware hw, List<SensorReading> list)
    {
        var cat = hw.HardwareType switch
        {
            HardwareType.Cpu => SensorCategory.Cpu,
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => SensorCategory.Gpu,
            HardwareType.Memory => SensorCategory.Memory,
            HardwareType.Storage => SensorCategory.Storage,
            HardwareType.Motherboard or HardwareType.SuperIO => SensorCategory.Motherboard,
            HardwareType.Network => SensorCategory.Network,
            _ => SensorCategory.Other,
        };
        // The alias map is built once per GPU device and is null for other categories, so the
        // lookup is skipped for non-GPU devices or when nothing was renamed.
        var gpuAliases = cat == SensorCategory.Gpu ? GpuD3DAliases(hw) : null;

        foreach (var s in hw.Sensors)
        {
            if (s.Value is null || float.IsNaN(s.Value.Value)) continue;
            var (kind, unit) = Map(s.SensorType);
            var sname = gpuAliases is not null && gpuAliases.TryGetValue(s, out var alias)
                ? alias
                : s.Name;
            // The id is the library's sensor identifier, and any fan sensor is filed under Fan
            // whatever the device type.
            list.Add(new SensorReading(
                s.Identifier.ToString(),
                hw.Name,
                sname,
                s.SensorType == SensorType.Fan ? SensorCategory.Fan : cat,
                kind,
                s.Value.Value,
                unit));
        }
    }

    // "GPU Core" load na ho to D3D 3D ko GPU Core naam do; "GPU Memory" na ho to D3D memory pool ko.
    private static Dictionary<ISensor, string>? GpuD3DAliases(IHardware hw)
    {
        var t = hw.Sensors;
        ISensor? F(SensorType type, string name)
            => t.FirstOrDefault(s => s.SensorType == type && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        bool H(string prefix)
            => t.Any(s => s.SensorType is SensorType.SmallData or SensorType.Data
                && s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        var map = new Dictionary<ISensor, string>();
        // The core-load alias is added only when no Load sensor named GPU Core exists and a D3D 3D
        // load sensor does.
        if (F(SensorType.Load, "GPU Core") is null)
            if (F(SensorType.Load, "D3D 3D") is { } core) map[core] = "GPU Core";
        if (!H("GPU Memory"))
        {
            // The dedicated pool is chosen only when its total is above 256. A total of 8192 picks
            // "D3D Dedicated Memory Used" and "D3D Dedicated Memory Total"; a total of 128, or no
            // such sensor, picks the shared pool.
            var pool = (F(SensorType.SmallData, "D3D Dedicated Memory Total")?.Value ?? 0f) > 256f
                ? "D3D Dedicated Memory" : "D3D Shared Memory";
            if (F(SensorType.SmallData, pool + " Used") is { } u) map[u] = "GPU Memory Used";
            if (F(SensorType.SmallData, pool + " Total") is { } tot) map[tot] = "GPU Memory Total";
        }
        return map.Count > 0 ? map : null;
    }

    /// <summary>
    /// Units are fixed per sensor type instead of being read from the sensor. SmallData is labelled
    /// MB, which is the unit the 256 threshold above is compared in.
    /// </summary>
    private static (SensorKind Kind, string Unit) Map(SensorType t) => t switch
    {
        SensorType.Load => (SensorKind.Load, "%"),
        SensorType.Temperature => (SensorKind.Temperature, "°C"),
        SensorType.Clock => (SensorKind.Clock, "MHz"),
        SensorType.Power => (SensorKind.Power, "W"),
        SensorType.Fan => (SensorKind.FanRpm, "RPM"),
        SensorType.Data => (SensorKind.Data, "GB"),
        SensorType.SmallData => (SensorKind.Data, "MB"),
        SensorType.Throughput => (SensorKind.Throughput, "MB/s"),
        SensorType.Voltage => (SensorKind.Voltage, "V"),
        SensorType.Control => (SensorKind.Usage, "%"),
        SensorType.Level => (SensorKind.Usage, "%"),
        SensorType.Factor => (SensorKind.Other, "x"),
        SensorType.Frequency => (SensorKind.Clock, "Hz"),
        _ => (SensorKind.Other, ""),
    };

    /// <summary>
    /// Closes the Computer if Initialize created it; nothing happens otherwise.
    /// </summary>
    public void Dispose() => _computer?.Close();

    /// <summary>
    /// Walks the whole hardware tree and updates each node; sensor and parameter visits need no
    /// work here.
    /// </summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update(); // root pe update sub-hardware ko cascade nahi karta
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }
}
