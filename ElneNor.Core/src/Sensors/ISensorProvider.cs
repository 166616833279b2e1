using ElneNor.Core.Models;

namespace ElneNor.Core.Sensors;

public interface ISensorProvider : IDisposable
{
    string Name { get; }
    void Initialize();
    IReadOnlyList<SensorReading> Poll();
}

/// <summary>A provider that SensorEngine polls no more often than PreferredIntervalMs.</summary>
public interface IIntervalSensorProvider
{
    int PreferredIntervalMs { get; }
}
