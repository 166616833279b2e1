/*
 * Turns a sensor reading into a short display label by trying checks in a fixed order. Exact ids
 * for FPS values come first, then anything that looks like a resolution. Next come rules per
 * category and kind, based on words in the lowercased sensor name. Last is the trimmed name
 * itself, or "Sensor" when that is empty. Within each group the first match wins, so narrower
 * words are tested before broader ones.
 */
using ElneNor.Core.Models;
namespace ElneNor.Core.Services
{
    /// <summary>
    /// Generic sensor key/id -> clean, human-friendly display name.
    /// Raw keys/ids never change.
    /// </summary>
    public static class SensorNameMap
    {
        public static string Friendly(SensorReading r)
        {
            // A null sensor name becomes empty. The lowercased copy is used for every word test,
            // while raw keeps its casing for labels and digit extraction.
            var raw = r.SensorName?.Trim() ?? "";
            var l = raw.ToLowerInvariant();

            switch (r.Id)
            {
                case "fps/current": return "FPS";
                case "fps/frametime": return "Frametime";
                case "fps/low1": return "1% Low";
                case "fps/low01": return "0.1% Low";
                case "fps/average": return "Average FPS";
                case "fps/max": return "Max FPS";
            }

            // This runs before any category check, so any name containing "resolution", or any
            // reading whose hardware is Display, gets this label whatever its category.
            if (l.Contains("1920x") || l.Contains("resolution") || r.HardwareName.Equals("Display", StringComparison.OrdinalIgnoreCase))
                return "Resolution";

            if (r.Category == SensorCategory.Gpu)
            {
                // Kinds with no case here fall out of the switch and, since the later checks test
                // other categories, end at the raw-name fallback.
                switch (r.Kind)
                {
                    case SensorKind.Temperature:
                        if (l.Contains("hot spot") || l.Contains("hotspot")) return "GPU Hotspot";
                        if (l.Contains("memory")) return "VRAM Temp";
                        return "GPU Temp";
                    case SensorKind.Load:
                    case SensorKind.Usage:
                        // "memory controller" is tested before "memory"; otherwise "GPU Memory
                        // Controller" would become VRAM Usage.
                        if (l.Contains("memory controller")) return "VRAM Controller";
                        if (l.Contains("memory")) return "VRAM Usage";
                        if (l.Contains("video")) return "GPU Video Engine";
                        return "GPU Usage";
                    case SensorKind.Clock:
                        if (l.Contains("memory")) return "VRAM Clock";
                        return "GPU Clock";
                    case SensorKind.FanRpm: return "GPU Fan";
                    case SensorKind.Power: return "GPU Power";
                    case SensorKind.Voltage: return "GPU Voltage";
                    case SensorKind.Data:
                        if (l.Contains("used")) return "VRAM Used";
                        if (l.Contains("total")) return "VRAM Total";
                        if (l.Contains("free")) return "VRAM Free";
                        // Data readings naming none of used, total or free get the plain VRAM
                        // label.
                        return "VRAM";
                }
            }

            if (r.Category == SensorCategory.Cpu)
            {
                switch (r.Kind)
                {
                    case SensorKind.Temperature:
                        if (l.Contains("average")) return "CPU Temp";
                        if (l.Contains("package")) return "CPU Temp";
                        // "max" is tested before "core #", so a name containing both gets CPU Temp
                        // Max; "CPU Core #3" gives "CPU Core 3 Temp".
                        if (l.Contains("max")) return "CPU Temp Max";
                        if (l.Contains("core #")) return "CPU " + CoreLabel(raw) + " Temp";
                        return "CPU Temp";
                    case SensorKind.Load:
                        if (l.Contains("total")) return "CPU Usage";
                        // "CPU Core #1 Thread #2" becomes "CPU Core 1 Thread 2 Load".
                        if (l.IndexOf("thread") is int t and >= 0) return "CPU " + CoreLabel(raw[..t]) + " Thread " + DigitsOnly(raw[t..]) + " Load";
                        if (l.Contains("core #")) return "CPU " + CoreLabel(raw) + " Load";
                        return "CPU Usage";
                    case SensorKind.Usage:
                        // Every CPU reading of kind Usage is labeled CPU Usage, whatever its name.
                        return "CPU Usage";
                    case SensorKind.Clock:
                        if (l.Contains("bus")) return "Bus Speed";
                        if (l.Contains("core #")) return "CPU " + CoreLabel(raw) + " Clock";
                        return "CPU Clock";
                    case SensorKind.Power:
                        if (l.Contains("package")) return "CPU Power";
                        return "CPU Power";
                    case SensorKind.Voltage:
                        return "CPU Voltage";
                }
            }

            if (r.Category == SensorCategory.Memory)
            {
                // "virtual" is tested first, so "Virtual Memory Used" is not labeled RAM Used.
                if (l.Contains("virtual"))
                {
                    if (l.Contains("used")) return "Virtual RAM Used";
                    if (l.Contains("available")) return "Virtual RAM Free";
                    return "Virtual RAM";
                }
                // A Load reading is labeled RAM Usage before any name test.
                if (r.Kind == SensorKind.Load) return "RAM Usage";
                if (l.Contains("used")) return "RAM Used";
                if (l.Contains("available")) return "RAM Free";
                if (l.Contains("speed") || r.Kind == SensorKind.Clock) return "RAM Speed";
                return "RAM";
            }

            if (r.Category == SensorCategory.Fan)
            {
                if (l.Contains("cpu"))
                    return r.Kind == SensorKind.FanRpm ? "CPU Fan" : "CPU Fan %";
                if (l.Contains("pump")) return "Pump Fan";
                // "System Fan #2" gives "System Fan 2" for RPM readings and "System Fan 2 %" for
                // other kinds.
                if (l.Contains("system fan")) return "System Fan " + DigitsOnly(raw) + (r.Kind == SensorKind.FanRpm ? "" : " %");
                // Fans matching none of the words above keep their raw name.
                return raw;
            }

            if (r.Category == SensorCategory.Motherboard && r.Kind == SensorKind.Temperature)
            {
                if (l.Contains("system")) return "Motherboard Temp";
                if (l.Contains("vrm")) return "VRM Temp";
                if (l.Contains("pch")) return "Chipset Temp";
                // Motherboard temperatures with no known word get " Temp" added to the raw name.
                return raw + " Temp";
            }

            // Categories and kinds with no rule above keep the trimmed raw name.
            return string.IsNullOrEmpty(raw) ? "Sensor" : raw;

            // Joins every digit in the text, so "CPU Core #12" gives "Core 12"; with no digits it
            // returns plain Core.
            static string CoreLabel(string name)
            {
                var d = DigitsOnly(name);
                return d.Length > 0 ? "Core " + d : "Core";
            }
            // Keeps the digits in order and drops everything else, so "Thread #2" gives "2".
            static string DigitsOnly(string s) => new(s.Where(char.IsDigit).ToArray());
        }
    }
}
