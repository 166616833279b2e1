namespace ElneNor.Core.Models;

public enum SensorCategory { Cpu, Gpu, Memory, Motherboard, Storage, Network, Fan, Sys, Other }

public enum SensorKind { Temperature, Clock, Load, Usage, Voltage, Power, FanRpm, Data, Throughput, Other }

/// <summary>One value read from a provider; Id is unique across providers.</summary>
public sealed record SensorReading(
    string Id, string HardwareName, string SensorName,
    SensorCategory Category, SensorKind Kind, float Value, string Unit)
{
    /// <summary>The value as text, without its unit (the resolver adds the unit separately).</summary>
    public string Display => $"{Value:0.##}";
}
