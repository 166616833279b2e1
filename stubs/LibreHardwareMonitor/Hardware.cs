// Stand-in for the LibreHardwareMonitor.Hardware API (LibreHardwareMonitorLib), which reads the
// machine's sensors through a kernel driver and is not served by the package registry here. It holds
// only the members LibreHardwareProvider calls; Open finds no hardware, so the provider reports nothing.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise }

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    float? Value { get; }
    string Name { get; }
    SensorType SensorType { get; }
    Identifier Identifier { get; }
}

public interface IParameter
{
}

public sealed class Identifier(params string[] parts)
{
    public override string ToString() => "/" + string.Join('/', parts);
}

public sealed class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    /// <summary>No sensor driver is loaded here, so no hardware is found.</summary>
    public void Open() { }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hw in _hardware) hw.Accept(visitor);
    }
}
