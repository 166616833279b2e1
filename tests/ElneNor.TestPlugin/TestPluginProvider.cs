/*
 * Implements a sensor provider with no-op setup and disposal that always reports one fixed
 * reading.
 */
using ElneNor.Core.Models;
using ElneNor.Core.Sensors;

namespace ElneNor.TestPlugin;

public sealed class TestPluginProvider : ISensorProvider
{
    public string Name => "TestPlugin";
    public void Initialize() { }
    /// <summary>
    /// Each call returns a new one-item list holding a load of 42 with unit "%".
    /// </summary>
    public IReadOnlyList<SensorReading> Poll() =>
        [new("plugin/load", "Plugin", "Plugin Load", SensorCategory.Other, SensorKind.Load, 42, "%")];
    public void Dispose() { }
}
