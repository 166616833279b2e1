/*
 * Turns a widget's sensor id and the current list of sensor readings into either a display value
 * with a unit or a raw number. ResolveParts and ResolveNumeric first narrow the readings to one
 * GPU adapter for "auto/" ids through ForAutoId. When PreferAfterburner is set they then try the
 * readings that AbAuto picks out, and otherwise dispatch on the id to helpers that search the
 * readings by category, kind, unit and name text. The unit preferences are static properties
 * shared by every call and set through ApplySettings. The clock helpers share a locked peak-hold
 * cache, and ResolveValue and UnitFor must agree on each id because ResolveParts pairs their
 * results.
 */
using ElneNor.Core.Models;
using System.Text.RegularExpressions;

namespace ElneNor.Core.Services;

/// <summary>
/// Resolves a sensor selection (auto or specific) to the widget's display string,
/// applying temperature and memory unit preferences.
/// </summary>
public static class SensorResolver
{
    /// <summary>
    /// Process-wide switch read at resolve time by Temp, FormatTemp, FormatAuto, UnitFor,
    /// NormalizeUnit and the fallback branch of ResolveValue, so a converted value and its "°F"
    /// label both come from this one flag.
    /// </summary>
    public static bool UseFahrenheit { get; set; }
    /// <summary>
    /// Affects only auto/vram and the fallback path for memory-like readings; the fixed-unit ids
    /// auto/rammb, auto/ramgb, auto/vrammb and auto/vramgb ignore it.
    /// </summary>
    public static bool UseMemoryMegabytes { get; set; }

    /// <summary>
    /// Prefer MSI Afterburner live values for the canonical auto/* widgets over
    /// LHM's matching sensors; falls back to LHM when Afterburner has none.
    /// </summary>
    public static bool PreferAfterburner { get; set; }

    /// <summary>Sets the preferences above from the saved settings.</summary>
    public static void ApplySettings(AppSettings s)
    {
        // Any unit string other than "F", in any case, selects Celsius; likewise any memory unit
        // other than "MB" selects gigabytes.
        UseFahrenheit      = s.TemperatureUnit.Equals("F", StringComparison.OrdinalIgnoreCase);
        UseMemoryMegabytes = s.MemoryUnit.Equals("MB", StringComparison.OrdinalIgnoreCase);
        PreferAfterburner  = s.PreferAfterburnerForAuto;
    }

    /// <summary>
    /// Guards the read-compare-write sequence on _clockPeaks in PeakHold so that checking and
    /// storing a peak happen as one step.
    /// </summary>
    private static readonly object _peakLock = new();
    /// <summary>
    /// Keyed by "clk:cpu", "clk:gpu" and "clk:vram"; each entry holds the highest recent value and
    /// the Environment.TickCount64 millisecond tick at which it was stored.
    /// </summary>
    private static readonly Dictionary<string, (float peak, long at)> _clockPeaks = new();
    /// <summary>
    /// Length of the hold window in milliseconds, compared against the difference of two
    /// TickCount64 values.
    /// </summary>
    private const long ClockPeakHoldMs = 2500;

    /// <summary>Panel value plus its unit.</summary>
    public readonly record struct DisplayParts(string Value, string Unit)
    {
        /// <summary>
        /// A blank unit yields the value alone, so ("1440p", "") gives "1440p", while ("57", "%")
        /// gives "57 %".
        /// </summary>
        public string Combined => string.IsNullOrWhiteSpace(Unit) ? Value : Value + " " + Unit;
    }

    /// <summary>
    /// Clock widgets momentarily catch boost peaks; hold the highest recent value
    /// for a few seconds.
    /// </summary>
    private static float? PeakHold(string key, float? current)
    {
        // TickCount64 counts milliseconds since system start and does not jump when the wall clock
        // is changed, so the hold window is measured reliably.
        long now = Environment.TickCount64;
        lock (_peakLock)
        {
            // A missing key acts as a zero peak stored at tick 0; that peak is never returned
            // because the check further down requires a peak above zero.
            var peak = _clockPeaks.TryGetValue(key, out var p) ? p : (peak: 0f, at: 0L);
            // A stored peak is fresh while no more than 2500 ms have passed since it was recorded.
            bool fresh = now - peak.at <= ClockPeakHoldMs;
            // A new value replaces the stored one when the window has expired or when it is at
            // least the stored peak, and the tick resets. Example: peak 4800 stored at t=1000. At
            // t=2000 a reading of 4500 returns 4800. At t=3600 the gap is 2600 ms, so 4500 is
            // stored and returned.
            if (current is float cur && (!fresh || cur >= peak.peak))
            {
                _clockPeaks[key] = (cur, now);
                return cur;
            }
            // A null current reading inside the window still returns the held peak, so a
            // momentarily missing sensor keeps showing the last boost value.
            if (fresh && peak.peak > 0) return peak.peak;
            // Reached with null after the window has expired, or with the current value when no
            // positive peak exists; the stored entry is left untouched.
            return current;
        }
    }

    /// <summary>
    /// Reports the highest per-core clock, or an aggregate clock sensor when no per-core sensor
    /// exists, and passes both through the shared "clk:cpu" peak hold.
    /// </summary>
    private static float? CpuClock(IReadOnlyList<SensorReading> r)
    {
        // ClockCandidates accepts anything whose hardware or sensor name looks CPU-related. This
        // narrows it to the Cpu category, MHz, 200 to 10000, and non-effective clocks, so the
        // effective-first ordering from ClockCandidates has no effect here.
        var candidates = ClockCandidates(r, gpu: false, memory: false)
            .Where(s => s.Category == SensorCategory.Cpu &&
                        s.Unit.Equals("MHz", StringComparison.OrdinalIgnoreCase) &&
                        s.Value is >= 200 and <= 10000 &&
                        !s.SensorName.Contains("effective", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Per-core sensors are found by name text; the candidate order from ClockCandidates is
        // kept.
        var coreClocks = candidates
            .Where(s => s.SensorName.Contains("Core #", StringComparison.OrdinalIgnoreCase) ||
                        s.SensorName.Contains("Core Clock", StringComparison.OrdinalIgnoreCase) ||
                        s.SensorName.Contains("Core Frequency", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Takes the maximum rather than the average, so cores at 4200, 4650 and 3900 report 4650.
        if (coreClocks.Count > 0)
            return PeakHold("clk:cpu", coreClocks.Max(s => s.Value));
        // Only consulted when no per-core sensor matched; takes the first aggregate-named
        // candidate in list order.
        var fallback = candidates.FirstOrDefault(s =>
            s.SensorName.Contains("CPU Clock", StringComparison.OrdinalIgnoreCase) ||
            s.SensorName.Contains("Core Average", StringComparison.OrdinalIgnoreCase));
        // With no fallback sensor the value is null, yet PeakHold may still return a peak held
        // from earlier calls.
        return PeakHold("clk:cpu", fallback?.Value);
    }

    /// <summary>
    /// CPU temperature by name priority: Core (Tdie), Core (Tctl/Tdie), CPU Package,
    /// Package, then the highest Core # / Core Temperature reading.
    /// Values above 125°C or zero are distrusted.
    /// </summary>
    private static float? CpuTemperature(IReadOnlyList<SensorReading> readings)
    {
        // Drops NaN, zero, negative and above-125 readings before any name check, so a bad package
        // sensor falls through to the next name in the priority list.
        var temps = readings.Where(s =>
            s.Category == SensorCategory.Cpu && s.Kind == SensorKind.Temperature &&
            !float.IsNaN(s.Value) && s.Value > 0 && s.Value <= 125).ToList();
        static bool Has(SensorReading s, string text) => s.SensorName.Contains(text, StringComparison.OrdinalIgnoreCase);

        // Names are tried in order and the first match wins; matching is by substring, which is
        // why the broad "Package" comes after "CPU Package".
        foreach (var name in new[] { "Core (Tdie)", "Core (Tctl/Tdie)", "CPU Package", "Package" })
        {
            var hit = temps.FirstOrDefault(s => Has(s, name));
            if (hit is not null) return hit.Value;
        }
        // Reached only when no package-style name matched; the hottest core is reported instead of
        // an average.
        var cores = temps.Where(s => Has(s, "Core #") || Has(s, "Core Temperature")).ToList();
        // An empty list after filtering yields null, which FormatTemp shows as "--".
        return cores.Count > 0 ? cores.Max(s => s.Value) : null;
    }

    /// <summary>
    /// For the CPU path this plainly averages every candidate, with no range filter and no peak
    /// hold. The GPU path picks one sensor and holds its peak.
    /// </summary>
    private static float? LiveClock(IReadOnlyList<SensorReading> r, bool gpu, bool memory)
    {
        // The memory flag already splits candidates into memory clocks and core clocks by name, so
        // each GPU request sees only one kind.
        var candidates = ClockCandidates(r, gpu, memory).ToList();
        if (!gpu)
            return candidates.Count == 0 ? null : candidates.Average(s => s.Value);

        // Filters to GPU-category MHz readings in 100 to 15000. A canonical name ("GPU Core"/"GPU
        // Clock" for core, "GPU Memory"/"Memory Clock" for memory) sorts first because true orders
        // above false, and Id breaks ties so the same sensor is picked every time.
        var best = candidates
            .Where(s => s.Category == SensorCategory.Gpu &&
                        s.Unit.Equals("MHz", StringComparison.OrdinalIgnoreCase) &&
                        float.IsFinite(s.Value) && s.Value is >= 100 and <= 15000 &&
                        !s.SensorName.Contains("effective", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => memory
                ? s.SensorName.Equals("GPU Memory", StringComparison.OrdinalIgnoreCase) ||
                  s.SensorName.Equals("Memory Clock", StringComparison.OrdinalIgnoreCase)
                : s.SensorName.Equals("GPU Core", StringComparison.OrdinalIgnoreCase) ||
                  s.SensorName.Equals("GPU Clock", StringComparison.OrdinalIgnoreCase))
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // Separate hold keys keep the core clock peak and the memory clock peak from overwriting
        // each other.
        return PeakHold(memory ? "clk:vram" : "clk:gpu", best?.Value);
    }

    /// <summary>
    /// True live MHz candidates, effective/current sensors first;
    /// base/default/limit clocks are excluded.
    /// </summary>
    private static IEnumerable<SensorReading> ClockCandidates(IReadOnlyList<SensorReading> readings, bool gpu, bool memory)
    {
        // Accepts by category or by name text, so a clock reported under another category still
        // counts if its hardware or sensor name carries a GPU marker.
        static bool IsGpu(SensorReading s)
        {
            string context = s.HardwareName + " " + s.SensorName;
            return s.Category == SensorCategory.Gpu ||
                   context.Contains("GPU", StringComparison.OrdinalIgnoreCase) ||
                   context.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                   context.Contains("Radeon", StringComparison.OrdinalIgnoreCase);
        }
        // Same approach as IsGpu, using CPU markers in the combined hardware and sensor name.
        static bool IsCpu(SensorReading s)
        {
            string context = s.HardwareName + " " + s.SensorName;
            return s.Category == SensorCategory.Cpu ||
                   context.Contains("CPU", StringComparison.OrdinalIgnoreCase) ||
                   context.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ||
                   context.Contains("Core i", StringComparison.OrdinalIgnoreCase);
        }

        // A reading qualifies when it is a positive clock on the requested device class and not a
        // base or limit clock. A memory request takes only names containing "memory" or "vram",
        // and a core request excludes them. The stable sort lists effective or current sensors
        // first and otherwise keeps input order. The query is deferred until the caller enumerates
        // it.
        return readings
            .Where(s => s.Kind == SensorKind.Clock && s.Value > 0 &&
                        (gpu ? IsGpu(s) : IsCpu(s)) && !IsBaseClockSensor(s.SensorName))
            .Where(s => memory == (s.SensorName.Contains("memory", StringComparison.OrdinalIgnoreCase) ||
                                   s.SensorName.Contains("vram", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(s => s.SensorName.Contains("effective", StringComparison.OrdinalIgnoreCase) ||
                                    s.SensorName.Contains("current", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Substring tests in any case, so names such as "Bus Speed", "Max Boost Clock" or "Base
    /// Frequency" are all dropped as non-live clocks.
    /// </summary>
    private static bool IsBaseClockSensor(string name) =>
        name.Contains("base", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("default", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("limit", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("maximum", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("boost", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("bus", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Display resolution as height only (e.g. 1440 from "2560 x 1440").
    /// </summary>
    private static int? ResolutionHeight(IReadOnlyList<SensorReading> readings)
    {
        // The resolution arrives as text in the SensorName of the reading with id
        // "win/resolution", not as a numeric Value.
        var display = readings.FirstOrDefault(s => s.Id == "win/resolution")?.SensorName;
        if (string.IsNullOrWhiteSpace(display)) return null;
        // Requires the whole string to be width, an x, X or ×, then height, with optional spaces.
        // "2560 x 1440" captures 1440, while "2560x1440@144" fails and yields null.
        var m = Regex.Match(display, @"^\s*\d+\s*[xX×]\s*(\d+)\s*$");
        // A height of zero, or digits too long for an int, gives null instead of a bogus value.
        return m.Success && int.TryParse(m.Groups[1].Value, out var h) && h > 0 ? h : null;
    }

    /// <summary>GPU memory-used reading, dedicated memory preferred.</summary>
    private static SensorReading? VramUsedReading(IReadOnlyList<SensorReading> readings) =>
        readings
            .Where(s => s.Category == SensorCategory.Gpu &&
                        s.Kind == SensorKind.Data &&
                        (s.Unit.Equals("MB", StringComparison.OrdinalIgnoreCase) ||
                         s.Unit.Equals("GB", StringComparison.OrdinalIgnoreCase)) &&
                        !s.SensorName.Contains("Shared", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.SensorName.Contains("Dedicated", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(s => s.SensorName.Contains("Memory Used", StringComparison.OrdinalIgnoreCase) ||
                                 s.SensorName.Contains("VRAM Used", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only "GB" is converted; any other unit is taken as megabytes already. Example: 6.5 GB
    /// becomes 6656 MB.
    /// </summary>
    private static float MemoryMb(SensorReading s) =>
        s.Unit.Equals("GB", StringComparison.OrdinalIgnoreCase) ? s.Value * 1024f : s.Value;

    /// <summary>
    /// Null when VramUsedReading finds no used-memory reading; otherwise the value is always in
    /// megabytes.
    /// </summary>
    private static float? VramUsedMb(IReadOnlyList<SensorReading> readings)
    {
        var used = VramUsedReading(readings);
        return used is null ? null : MemoryMb(used);
    }

    /// <summary>
    /// Returns gigabytes. Example: a reading of 16384 with unit MB becomes 16; a reading with any
    /// other unit is passed through as gigabytes.
    /// </summary>
    private static float? RamUsedGb(IReadOnlyList<SensorReading> r)
    {
        // Takes the first matching Memory-category reading in list order, so the input order
        // decides which of several candidates is used.
        var used = r.FirstOrDefault(x => x.Category == SensorCategory.Memory &&
                                         (x.SensorName.Contains("Memory Used", StringComparison.OrdinalIgnoreCase) ||
                                          x.SensorName.Contains("RAM Used", StringComparison.OrdinalIgnoreCase)));
        if (used is null) return null;
        return used.Unit.Equals("MB", StringComparison.OrdinalIgnoreCase) ? used.Value / 1024f : used.Value;
    }

    /// <summary>
    /// Returns gigabytes, converting an MB reading by dividing by 1024.
    /// </summary>
    private static float? RamTotalGb(IReadOnlyList<SensorReading> readings)
    {
        // Prefer dedicated total-RAM reading.
        var total = readings.FirstOrDefault(x => x.Id == "win/ram/total_gb")
                  ?? readings.FirstOrDefault(x => x.Category == SensorCategory.Memory &&
                         (x.SensorName.Contains("RAM Total", StringComparison.OrdinalIgnoreCase) ||
                          x.SensorName.Contains("Memory Total", StringComparison.OrdinalIgnoreCase)));
        // A zero or negative total is treated as missing, so "auto/ramtotal" shows "--".
        if (total is null || total.Value <= 0) return null;
        return total.Unit.Equals("MB", StringComparison.OrdinalIgnoreCase) ? total.Value / 1024f : total.Value;
    }

    /// <summary>
    /// Celsius to Fahrenheit when the preference is set, e.g. 65 becomes 149; null passes through.
    /// </summary>
    private static float? Temp(float? celsius)
        => celsius is null ? null : (UseFahrenheit ? celsius * 9f / 5f + 32f : celsius);

    private static string FormatTemp(float? celsius)
    {
        // The placeholder is padded to four characters to match the width of the numeric format;
        // ResolveValue trims either result.
        if (celsius is not float c) return "  --";
        // The format right-aligns to four characters and rounds to a whole degree, so 65.4 °C
        // gives "  65", or " 150" in Fahrenheit.
        return UseFahrenheit ? $"{c * 9f / 5f + 32f,4:0}" : $"{c,4:0}";
    }

    /// <summary>
    /// Returns CPU package power in watts from finite readings between 0 and 1500.
    /// </summary>
    private static float? CpuPower(IReadOnlyList<SensorReading> readings)
    {
        var power = readings.Where(s => s.Category == SensorCategory.Cpu &&
                                         s.Kind == SensorKind.Power &&
                                         s.Unit.Equals("W", StringComparison.OrdinalIgnoreCase) &&
                                         float.IsFinite(s.Value) && s.Value is >= 0 and <= 1500).ToList();
        static bool Has(SensorReading s, string name) => s.SensorName.Contains(name, StringComparison.OrdinalIgnoreCase);
        // The ?? chain tries each name in priority order; the broad "Package" match comes last so
        // that more specific package names win.
        return power.FirstOrDefault(s => Has(s, "CPU Package"))?.Value ??
               power.FirstOrDefault(s => Has(s, "Package Power"))?.Value ??
               power.FirstOrDefault(s => Has(s, "CPU PPT"))?.Value ??
               power.FirstOrDefault(s => Has(s, "Package"))?.Value;
    }

    /// <summary>
    /// Names must match exactly (Equals, not Contains). Load readings above 100 are rejected. The
    /// result is the sensor whose name comes earliest in names, with Id as tie-break. Example: with
    /// both "Hot Spot" and "Hotspot" present, "Hot Spot" wins. Casting to float? makes an empty
    /// result null instead of 0.
    /// </summary>
    private static float? OptionalMetric(IReadOnlyList<SensorReading> readings, SensorCategory category, SensorKind kind, string unit, params string[] names)
    {
        // Prefer sensor name order, then id.
        return readings
            .Where(s => s.Category == category && s.Kind == kind && s.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase) &&
                        float.IsFinite(s.Value) && s.Value >= 0 && !(kind == SensorKind.Load && s.Value > 100) &&
                        names.Any(name => s.SensorName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(s => Array.FindIndex(names, name => s.SensorName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .Select(s => (float?)s.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks voltages for a known rail so CPU widget does not show GPU memory
    /// controller rails when several voltages exist.
    /// </summary>
    private static float? OptionalVoltage(IReadOnlyList<SensorReading> readings, string role)
    {
        // Role-specific name rules; an unknown role matches nothing, so OptionalVoltage returns
        // null for it.
        bool Match(SensorReading s) => role switch
        {
            "cpu" => (s.Category == SensorCategory.Cpu || s.Category == SensorCategory.Motherboard) &&
                     (s.SensorName.Contains("CPU Core", StringComparison.OrdinalIgnoreCase) ||
                      s.SensorName.Contains("Core Voltage", StringComparison.OrdinalIgnoreCase) ||
                      s.SensorName.Equals("Vcore", StringComparison.OrdinalIgnoreCase)) &&
                     !s.SensorName.Contains("Memory", StringComparison.OrdinalIgnoreCase) &&
                     !s.SensorName.Contains("SoC", StringComparison.OrdinalIgnoreCase),
            "dram" => s.Category == SensorCategory.Motherboard &&
                      (s.SensorName.Contains("DRAM", StringComparison.OrdinalIgnoreCase) ||
                       s.SensorName.Contains("DIMM", StringComparison.OrdinalIgnoreCase) ||
                       s.SensorName.Contains("Memory Voltage", StringComparison.OrdinalIgnoreCase)) &&
                      !s.SensorName.Contains("Controller", StringComparison.OrdinalIgnoreCase),
            "gpu" => s.Category == SensorCategory.Gpu &&
                     (s.SensorName.Contains("GPU Core", StringComparison.OrdinalIgnoreCase) ||
                      s.SensorName.Contains("GPU Voltage", StringComparison.OrdinalIgnoreCase) ||
                      s.SensorName.Contains("Core Voltage", StringComparison.OrdinalIgnoreCase)) &&
                     !s.SensorName.Contains("Memory", StringComparison.OrdinalIgnoreCase) &&
                     !s.SensorName.Contains("VRAM", StringComparison.OrdinalIgnoreCase),
            "vram" => s.Category == SensorCategory.Gpu &&
                      (s.SensorName.Contains("Memory Voltage", StringComparison.OrdinalIgnoreCase) ||
                       s.SensorName.Contains("VRAM Voltage", StringComparison.OrdinalIgnoreCase) ||
                       s.SensorName.Contains("GPU Memory", StringComparison.OrdinalIgnoreCase)) &&
                      !s.SensorName.Contains("Controller", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

        // Keeps only finite volt readings strictly between 0.1 and 3.5 whose names are not VID,
        // offset, limit or max values, then applies the role rules. The lowest Id wins among
        // several matches.
        return readings
            .Where(s => s.Kind == SensorKind.Voltage &&
                        s.Unit.Equals("V", StringComparison.OrdinalIgnoreCase) &&
                        float.IsFinite(s.Value) &&
                        s.Value > 0.1f && s.Value < 3.5f &&
                        !s.SensorName.Contains("VID", StringComparison.OrdinalIgnoreCase) &&
                        !s.SensorName.Contains("Offset", StringComparison.OrdinalIgnoreCase) &&
                        !s.SensorName.Contains("Limit", StringComparison.OrdinalIgnoreCase) &&
                        !s.SensorName.Contains("Max", StringComparison.OrdinalIgnoreCase))
            .Where(Match)
            .OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .Select(s => (float?)s.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Fans are limited to ids beginning with "/gpu", with RPM values from 0 to 20000, sorted by Id
    /// so that "first" is stable between calls.
    /// </summary>
    private static float? GpuFan(IReadOnlyList<SensorReading> readings, int index)
    {
        var fans = readings.Where(s => s.Category == SensorCategory.Fan &&
                                        s.Kind == SensorKind.FanRpm &&
                                        s.Unit.Equals("RPM", StringComparison.OrdinalIgnoreCase) &&
                                        s.Id.StartsWith("/gpu", StringComparison.OrdinalIgnoreCase) &&
                                        float.IsFinite(s.Value) && s.Value >= 0 && s.Value <= 20000)
                           .OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
                           .ToList();
        // Index 0 prefers the first spinning fan. If every fan reads 0 it returns the first fan's
        // 0, and with no fans it returns null.
        if (index == 0)
        {
            var nonZero = fans.FirstOrDefault(s => s.Value > 0) ?? fans.FirstOrDefault();
            return nonZero?.Value;
        }
        // Indexes 1 to 3 look for "Fan 2", "Fan#2" or "Fan2" as a separate word. "Fan 12" does not
        // match because a non-word character or end of string must follow the digit. A failed
        // match gives an empty group, which never equals the index, so any other index returns
        // null.
        return fans.FirstOrDefault(s => Regex.Match(s.SensorName, @"(?:^|\W)Fan\s*#?\s*([123])(?:\W|$)", RegexOptions.IgnoreCase)
                                                   .Groups[1].Value == index.ToString(System.Globalization.CultureInfo.InvariantCulture))?.Value;
    }

    /// <summary>
    /// Picks GPU power in watts under a "/gpu" id from finite readings between 0 and 1500, and only
    /// from the named kinds that PreferenceRank ranks.
    /// </summary>
    private static float? GpuPower(IReadOnlyList<SensorReading> readings)
    {
        // The rank test excludes every unranked name, so a GPU with only unrecognised power sensor
        // names yields null rather than an arbitrary value.
        static bool IsGpuPower(SensorReading s) =>
            s.Kind == SensorKind.Power && s.Unit.Equals("W", StringComparison.OrdinalIgnoreCase) &&
            float.IsFinite(s.Value) && s.Value >= 0 && s.Value <= 1500 &&
            s.Category == SensorCategory.Gpu && s.Id.StartsWith("/gpu", StringComparison.OrdinalIgnoreCase) &&
            PreferenceRank(s) < 10;

        // The checks run from specific to broad. "Total Board Power" also contains "board power"
        // but returns 0 first. "GPU Power" must match exactly, while the others match by
        // substring.
        static int PreferenceRank(SensorReading sensor)
        {
            string n = sensor.SensorName;
            if (n.Contains("total board", StringComparison.OrdinalIgnoreCase)) return 0;
            if (n.Contains("board power", StringComparison.OrdinalIgnoreCase)) return 1;
            if (n.Contains("gpu package", StringComparison.OrdinalIgnoreCase)) return 2;
            if (n.Equals("GPU Power", StringComparison.OrdinalIgnoreCase)) return 3;
            if (n.Contains("chip power", StringComparison.OrdinalIgnoreCase)) return 4;
            return 10;
        }

        // Lowest rank wins and Id breaks ties, so the same sensor is picked every time.
        return readings.Where(IsGpuPower)
            .OrderBy(PreferenceRank)
            .ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
            .Select(s => (float?)s.Value)
            .FirstOrDefault();
    }

    /// <summary>Display string: value followed by its unit.</summary>
    public static string Resolve(string sensorId, IReadOnlyList<SensorReading> r) => ResolveParts(sensorId, r).Combined;

    /// <summary>
    /// Value and unit are resolved separately from the same narrowed readings, so each id needs
    /// matching branches in ResolveValue and UnitFor.
    /// </summary>
    public static DisplayParts ResolveParts(string sensorId, IReadOnlyList<SensorReading> r)
    {
        // The adapter narrowing must run before both lookups so that value and unit describe the
        // same GPU.
        r = ForAutoId(sensorId, r);
        string value = ResolveValue(sensorId, r);
        string unit = UnitFor(sensorId, r);
        // The % unit is carried separately. A value such as "57%" from FormatWhole or FormatAuto is shown as
        // "57" with unit "%" and not as "57% %".
        if (unit == "%" && value.EndsWith('%')) value = value[..^1];
        // Example: for auto/cpu, ResolveValue gives "57%" and UnitFor gives "%", so this returns
        // ("57", "%") and Combined becomes "57 %".
        return new DisplayParts(value, unit);
    }

    /// <summary>
    /// Falls back to "--" wherever a reading is missing. Ids without a branch go to the default
    /// arm, which looks the id up directly: text-only readings return their SensorName,
    /// temperatures are converted, memory readings follow the MB/GB preference, and anything else
    /// uses the reading's own Display.
    /// </summary>
    private static string ResolveValue(string sensorId, IReadOnlyList<SensorReading> r)
    {
        // Only ids that AbAuto knows can take this path; any other id, or a null result, falls
        // through to the built-in lookup. FormatAuto may append "%", which ResolveParts then
        // strips.
        if (PreferAfterburner && AbAuto(sensorId, r) is float ab) return FormatAuto(sensorId, ab);

        // auto/vram shows "used/total" when the same adapter has a positive total reading. With
        // megabytes off, 6144 used and 8192 total give "6/8"; without a total it shows only "6".
        return sensorId switch
        {
            "auto/gpu"     => FormatWhole(Pick(r, SensorCategory.Gpu, SensorKind.Load, "GPU Core")) + "%",
            "auto/cpu"     => FormatWhole(Pick(r, SensorCategory.Cpu, SensorKind.Load, "CPU Total")) + "%",
            "auto/gputemp" => FormatTemp(Pick(r, SensorCategory.Gpu, SensorKind.Temperature, "GPU Core")).Trim(),
            "auto/cputemp" => FormatTemp(CpuTemperature(r)).Trim(),
            "auto/ram"     => FormatWhole(Pick(r, SensorCategory.Memory, SensorKind.Load, "Memory")) + "%",
            "auto/rammb"   => RamUsedGb(r) is float ramMb ? $"{ramMb * 1024f:0}" : "--",
            "auto/ramgb"   => RamUsedGb(r) is float ramGb ? $"{ramGb:0.0}" : "--",
            "auto/ramtotal" => RamTotalGb(r) is float ramTotal ? $"{ramTotal:0}" : "--",
            "auto/vram"    => VramUsedReading(r) is not { } vramUsed
                ? "--"
                : r.Where(s => s.Category == SensorCategory.Gpu &&
                               s.HardwareName == vramUsed.HardwareName &&
                               s.Kind == SensorKind.Data &&
                               (s.SensorName.Contains("Memory Total", StringComparison.OrdinalIgnoreCase) ||
                                s.SensorName.Contains("GPU Memory Limit", StringComparison.OrdinalIgnoreCase)))
                    .Select(s => (float?)MemoryMb(s))
                    .FirstOrDefault(v => v > 0) is float totalMb
                    ? $"{MemoryMb(vramUsed) / (UseMemoryMegabytes ? 1f : 1024f):0}/{totalMb / (UseMemoryMegabytes ? 1f : 1024f):0}"
                    : $"{MemoryMb(vramUsed) / (UseMemoryMegabytes ? 1f : 1024f):0}",
            "auto/vrammb"  => VramUsedMb(r) is float vramMb ? $"{vramMb:0}" : "--",
            "auto/vramgb"  => VramUsedMb(r) is float vramGb ? $"{vramGb / 1024f:0.0}" : "--",
            "auto/resolutionp" => ResolutionHeight(r) is int res ? $"{res}p" : "--",
            "auto/cpupower"  => CpuPower(r) is float power ? $"{power:0}" : "--",
            "auto/gpuhotspot" => OptionalMetric(r, SensorCategory.Gpu, SensorKind.Temperature, "°C", "Hot Spot", "Hotspot") is float n ? $"{Temp(n):0}" : "--",
            "auto/gpuboardpower" => OptionalMetric(r, SensorCategory.Gpu, SensorKind.Power, "W", "Total Board Power", "Board Power") is float n ? $"{n:0}" : "--",
            "auto/gpufan" => GpuFan(r, 0) is float n ? $"{n:0}" : "--",
            "auto/gpufan1" => GpuFan(r, 1) is float n ? $"{n:0}" : "--",
            "auto/gpufan2" => GpuFan(r, 2) is float n ? $"{n:0}" : "--",
            "auto/gpufan3" => GpuFan(r, 3) is float n ? $"{n:0}" : "--",
            "auto/gpuvolt" => OptionalVoltage(r, "gpu") is float n ? $"{n:0.000}" : "--",
            "auto/vramvolt" => OptionalVoltage(r, "vram") is float n ? $"{n:0.000}" : "--",
            "auto/vramusage" => OptionalMetric(r, SensorCategory.Gpu, SensorKind.Load, "%", "GPU Memory", "Memory Usage", "VRAM Usage") is float n ? $"{n:0}" : "--",
            "auto/cpufan"   => OptionalMetric(r, SensorCategory.Fan, SensorKind.FanRpm, "RPM", "CPU Fan", "CPU Optional Fan") is float n ? $"{n:0}" : "--",
            "auto/cpuvolt"  => OptionalVoltage(r, "cpu") is float n ? $"{n:0.000}" : "--",
            "auto/dramvolt" => OptionalVoltage(r, "dram") is float n ? $"{n:0.000}" : "--",
            // Numeric-only fields: emit value without unit hardcoded by the widget.
            "auto/gpupower"  => GpuPower(r) is float gp ? $"{gp:0}" : "--",
            "auto/gpuclock"  => LiveClock(r, gpu: true,  memory: false) is float g ? $"{g:0}" : "--",
            "auto/vramclock" => LiveClock(r, gpu: true,  memory: true) is float m ? $"{m:0}" : "--",
            "auto/cpuclock"  => CpuClock(r) is float k ? $"{k:0}" : "--",
            "auto/refresh"   => r.FirstOrDefault(x => x.Id == "win/refresh")?.Value is float hz ? $"{hz:0}" : "--",
            "auto/time"      => r.FirstOrDefault(x => x.Id == "win/time")?.SensorName ?? "--",
            "auto/time12"    => r.FirstOrDefault(x => x.Id == "win/time12")?.SensorName ?? "--",
            "auto/gpudriver" => r.FirstOrDefault(x => x.Id == "win/gpu/driver")?.SensorName ?? "--",
            _ => r.FirstOrDefault(x => x.Id == sensorId) is not { } reading
                ? "--"
                : reading.Kind == SensorKind.Other && string.IsNullOrEmpty(reading.Unit)
                    ? reading.SensorName
                    : reading.Kind == SensorKind.Temperature
                        ? $"{(UseFahrenheit ? reading.Value * 9f / 5f + 32f : reading.Value):0}"
                        : IsMemoryReading(reading)
                            ? $"{(UseMemoryMegabytes && reading.Unit.Equals("GB", StringComparison.OrdinalIgnoreCase) ? reading.Value * 1024f
                                : !UseMemoryMegabytes && reading.Unit.Equals("MB", StringComparison.OrdinalIgnoreCase) ? reading.Value / 1024f
                                : reading.Value):0}"
                            : reading.Display,
        };
    }

    /// <summary>
    /// Must stay in step with ResolveValue. auto/resolutionp is empty because the value already
    /// ends in "p". auto/time, auto/time12 and auto/gpudriver reach the default arm, which finds a
    /// unit only if a reading's Id is literally that auto id, and returns an empty unit otherwise.
    /// </summary>
    private static string UnitFor(string sensorId, IReadOnlyList<SensorReading> r) => sensorId switch
    {
        "auto/gpu" or "auto/cpu" or "auto/ram" => "%",
        "auto/gputemp" or "auto/cputemp"       => UseFahrenheit ? "°F" : "°C",
        "auto/rammb"                          => "MB",
        "auto/ramgb"                          => "GB",
        "auto/ramtotal"                      => "GB",
        "auto/vram"                           => UseMemoryMegabytes ? "MB" : "GB",
        "auto/vrammb"                         => "MB",
        "auto/vramgb"                         => "GB",
        "auto/resolutionp"                    => "",
        "auto/gpuhotspot"                    => UseFahrenheit ? "°F" : "°C",
        "auto/gpuboardpower"                 => "W",
        "auto/gpufan" or "auto/gpufan1" or "auto/gpufan2" or "auto/gpufan3" or "auto/cpufan" => "RPM",
        "auto/gpuvolt" or "auto/vramvolt" or "auto/cpuvolt" or "auto/dramvolt" => "V",
        "auto/vramusage"                    => "%",
        "auto/cpupower" or "auto/gpupower"    => "W",
        "auto/cpuclock" or "auto/gpuclock" or "auto/vramclock" => "MHz",
        "auto/refresh"                        => "Hz",
        _ => NormalizeUnit(r.FirstOrDefault(x => x.Id == sensorId)),
    };

    /// <summary>
    /// Checks run in priority order. Load and usage readings always get "%", whatever their Unit
    /// says. Temperatures follow the preference to match the conversion in ResolveValue. MB and GB
    /// memory readings follow the memory preference, matching the fallback value conversion.
    /// </summary>
    private static string NormalizeUnit(SensorReading? reading)
    {
        if (reading is null) return "";
        if (reading.Kind is SensorKind.Load or SensorKind.Usage) return "%";
        if (reading.Kind == SensorKind.Temperature) return UseFahrenheit ? "°F" : "°C";
        // A null Unit is treated as empty, so the final switch returns "".
        var unit = reading.Unit?.Trim() ?? "";
        if (IsMemoryReading(reading) && (unit.Equals("GB", StringComparison.OrdinalIgnoreCase) || unit.Equals("MB", StringComparison.OrdinalIgnoreCase)))
            return UseMemoryMegabytes ? "MB" : "GB";
        // Maps common spellings to one canonical form, so "watts" becomes "W" and "mhz" becomes
        // "MHz"; an unrecognised unit is returned trimmed but with its casing kept.
        return unit.ToLowerInvariant() switch
        {
            "°c" or "c" => UseFahrenheit ? "°F" : "°C",
            "°f" or "f" => "°F",
            "mhz" => "MHz",
            "ghz" => "GHz",
            "watt" or "watts" or "w" => "W",
            "rpm" => "RPM",
            "volt" or "volts" or "v" => "V",
            "mb" => "MB",
            "gb" => "GB",
            "ms" => "ms",
            "%" => "%",
            _ => unit,
        };
    }

    /// <summary>Numeric live value; no unit suffix in output.</summary>
    public static float? ResolveNumeric(string sensorId, IReadOnlyList<SensorReading> r) =>
        ResolveNumericCore(sensorId, ForAutoId(sensorId, r));

    /// <summary>
    /// Only "auto/" ids are narrowed; an explicit sensor id sees every reading, so a specific
    /// adapter's sensor stays reachable.
    /// </summary>
    private static IReadOnlyList<SensorReading> ForAutoId(string sensorId, IReadOnlyList<SensorReading> r) =>
        !sensorId.StartsWith("auto/", StringComparison.OrdinalIgnoreCase) ? r : PrimaryGpuOnly(r);

    /// <summary>
    /// On multi-GPU systems use one logical GPU for auto/* widgets — never average
    /// across adapters.
    /// </summary>
    private static IReadOnlyList<SensorReading> PrimaryGpuOnly(IReadOnlyList<SensorReading> readings)
    {
        // Each distinct adapter prefix found in the reading ids becomes one key.
        var keys = readings.Select(s => GpuKey(s.Id)).OfType<string>()
                           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With zero or one adapter, the original list is returned unchanged.
        if (keys.Count < 2) return readings;

        // The initial choice is the lowest GpuRank, then the most dedicated memory, then key order
        // so the result is the same on every call.
        string primary = keys.OrderBy(key => GpuRank(key, readings))
                             .ThenByDescending(key => DedicatedMemoryMb(key, readings))
                             .ThenBy(key => key, StringComparer.OrdinalIgnoreCase)
                             .First();

        // Rank says discrete should win; only switch to another adapter when the ranked
        // one has no load and the other is clearly working.
        string busiest = keys.OrderByDescending(key => GpuLoad(key, readings)).First();
        // Overrides the ranked choice only when it is nearly idle and another adapter is busy.
        // Example: ranked at 2% and other at 45% switches; ranked at 6% stays.
        if (!busiest.Equals(primary, StringComparison.OrdinalIgnoreCase) &&
            GpuLoad(primary, readings) < 5f &&
            GpuLoad(busiest, readings) >= 20f)
            primary = busiest;

        // Readings without a GPU key, such as CPU, memory or system values, are always kept, along
        // with the chosen adapter's readings.
        return readings.Where(s => GpuKey(s.Id) is not string key ||
                                   key.Equals(primary, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>LHM hardware identifier, e.g. /gpu-amd/0, /gpu-nvidia/0.</summary>
    private static string? GpuKey(string id)
    {
        // Example: "/gpu-nvidia/0/load/0" yields "/gpu-nvidia/0"; non-GPU ids return null.
        if (!id.StartsWith("/gpu-", StringComparison.OrdinalIgnoreCase))
            return null;
        // Searching from index 1 skips the leading slash and finds the slash after the vendor
        // segment; an id with no second slash has no adapter part and returns null.
        int afterRoot = id.IndexOf('/', 1);
        if (afterRoot < 0) return null;
        int adapter = id.IndexOf('/', afterRoot + 1);
        // When no slash follows the adapter index, the whole id, e.g. "/gpu-amd/0", is the key.
        return adapter >= 0 ? id[..adapter] : id;
    }

    /// <summary>NVIDIA first; integrated GPUs last.</summary>
    private static int GpuRank(string key, IReadOnlyList<SensorReading> readings)
    {
        // Lower ranks win in PrimaryGpuOnly: 0 first, then discrete cards at 1, other "/gpu-amd"
        // adapters at 2 and integrated adapters at 3.
        if (key.StartsWith("/gpu-nvidia", StringComparison.OrdinalIgnoreCase)) return 0;
        // Checked before the vendor test so that an integrated adapter of any vendor ranks last.
        if (key.Contains("integrated", StringComparison.OrdinalIgnoreCase)) return 3;
        if (key.StartsWith("/gpu-amd", StringComparison.OrdinalIgnoreCase))
        {
            // The hardware name of the first reading under this key decides; an adapter with no
            // readings gets an empty name and falls to rank 2.
            var name = readings.FirstOrDefault(s => s.Id.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase))?.HardwareName ?? "";
            // Vega, Radeon VII, RX = discrete AMD card
            if (Regex.IsMatch(name, @"\b(RX|PRO|Vega\s*(56|64)|Radeon\s*VII)\b",
                              RegexOptions.IgnoreCase))
                return 1;
            // An adapter under "/gpu-amd" whose name does not match the pattern ranks below
            // discrete cards but above integrated ones.
            return 2;
        }
        // Adapters from any other vendor prefix rank equal to discrete cards.
        return 1;
    }

    /// <summary>
    /// Returns the highest "GPU Core" load under the key, or 0 when there is none, which counts as
    /// idle in the switch rule.
    /// </summary>
    private static float GpuLoad(string key, IReadOnlyList<SensorReading> readings) =>
        readings.Where(s => s.Id.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase) &&
                            s.Kind == SensorKind.Load &&
                            s.SensorName.Equals("GPU Core", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Value)
                .DefaultIfEmpty(0f).Max();

    /// <summary>
    /// Returns the largest dedicated memory total in megabytes, ignoring shared memory, or 0 when
    /// there is none; used only as a tie-break.
    /// </summary>
    private static float DedicatedMemoryMb(string key, IReadOnlyList<SensorReading> readings) =>
        readings.Where(s => s.Id.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase) &&
                            s.Kind == SensorKind.Data &&
                            s.SensorName.Contains("Memory Total", StringComparison.OrdinalIgnoreCase) &&
                            !s.SensorName.Contains("Shared", StringComparison.OrdinalIgnoreCase))
                .Select(MemoryMb)
                .DefaultIfEmpty(0f).Max();

    /// <summary>
    /// Numeric counterpart of ResolveValue; callers apply their own units and formatting.
    /// </summary>
    private static float? ResolveNumericCore(string sensorId, IReadOnlyList<SensorReading> r)
    {
        // Temperatures from the AbAuto path are converted by Temp; every other value from that
        // path is returned as is.
        if (PreferAfterburner && AbAuto(sensorId, r) is float ab)
            return sensorId is "auto/gputemp" or "auto/cputemp" ? Temp(ab) : ab;

        return ResolveNumericBuiltin(sensorId, r);
    }

    /// <summary>
    /// Mirrors ResolveValue but returns unrounded floats. auto/vram follows the memory preference,
    /// so 6144 MB reads as 6 when gigabytes are selected. Text-only ids such as auto/time fall to
    /// the default and give null unless a reading has that exact Id.
    /// </summary>
    private static float? ResolveNumericBuiltin(string sensorId, IReadOnlyList<SensorReading> r) => sensorId switch
    {
        "auto/gpu"     => Pick(r, SensorCategory.Gpu, SensorKind.Load, "GPU Core"),
        "auto/gputemp" => Temp(Pick(r, SensorCategory.Gpu, SensorKind.Temperature, "GPU Core")),
        "auto/cpu"     => Pick(r, SensorCategory.Cpu, SensorKind.Load, "CPU Total"),
        "auto/cputemp" => Temp(CpuTemperature(r)),
        "auto/ram"     => Pick(r, SensorCategory.Memory, SensorKind.Load, "Memory"),
        "auto/rammb"   => RamUsedGb(r) is float ramMb ? ramMb * 1024f : null,
        "auto/ramgb"   => RamUsedGb(r),
        "auto/ramtotal" => RamTotalGb(r),
        "auto/vram"    => VramUsedMb(r) is float vramMb ? vramMb / (UseMemoryMegabytes ? 1f : 1024f) : null,
        "auto/vrammb"  => VramUsedMb(r),
        "auto/vramgb"  => VramUsedMb(r) is float vramGb ? vramGb / 1024f : null,
        "auto/resolutionp" => ResolutionHeight(r),
        "auto/cpupower"  => CpuPower(r),
        "auto/gpuhotspot" => Temp(OptionalMetric(r, SensorCategory.Gpu, SensorKind.Temperature, "°C", "Hot Spot", "Hotspot")),
        "auto/gpuboardpower" => OptionalMetric(r, SensorCategory.Gpu, SensorKind.Power, "W", "Total Board Power", "Board Power"),
        "auto/gpufan"  => GpuFan(r, 0),
        "auto/gpufan1" => GpuFan(r, 1),
        "auto/gpufan2" => GpuFan(r, 2),
        "auto/gpufan3" => GpuFan(r, 3),
        "auto/gpuvolt" => OptionalVoltage(r, "gpu"),
        "auto/vramvolt" => OptionalVoltage(r, "vram"),
        "auto/vramusage" => OptionalMetric(r, SensorCategory.Gpu, SensorKind.Load, "%", "GPU Memory", "Memory Usage", "VRAM Usage"),
        "auto/cpufan" => OptionalMetric(r, SensorCategory.Fan, SensorKind.FanRpm, "RPM", "CPU Fan", "CPU Optional Fan"),
        "auto/cpuvolt" => OptionalVoltage(r, "cpu"),
        "auto/dramvolt" => OptionalVoltage(r, "dram"),
        "auto/gpupower"  => GpuPower(r),
        "auto/gpuclock"  => LiveClock(r, gpu: true,  memory: false),
        "auto/vramclock" => LiveClock(r, gpu: true,  memory: true),
        "auto/cpuclock"  => CpuClock(r),
        "auto/refresh"   => r.FirstOrDefault(x => x.Id == "win/refresh")?.Value,
        _ => r.FirstOrDefault(x => x.Id == sensorId)?.Value,
    };

    /// <summary>
    /// Memory-type readings (RAM used, VRAM used): LHM reports some in MB and
    /// others in GB, so they follow the user's memory unit preference.
    /// </summary>
    private static bool IsMemoryReading(SensorReading reading) =>
        reading.Category == SensorCategory.Memory ||
        reading.SensorName.Contains("memory", StringComparison.OrdinalIgnoreCase) ||
        reading.SensorName.Contains("vram", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first reading in list order with matching category and kind. The name uses
    /// case-sensitive ordinal equality, and a null name accepts any reading, although every call
    /// here passes a name.
    /// </summary>
    private static float? Pick(IReadOnlyList<SensorReading> r, SensorCategory cat, SensorKind kind, string? name)
        => r.FirstOrDefault(x => x.Category == cat && x.Kind == kind && (name is null || x.SensorName == name))?.Value;

    /// <summary>
    /// Rounds to a whole number. A null becomes "--", so auto/cpu first gets "--%", and
    /// ResolveParts trims this to "--" before pairing it with the "%" unit.
    /// </summary>
    private static string FormatWhole(float? v) => v is { } x ? $"{x:0}" : "--";

    /// <summary>
    /// Readings are recognised only by an exact hardware name, in any case.
    /// </summary>
    private static bool IsAb(SensorReading s) => s.HardwareName.Equals("MSI Afterburner", StringComparison.OrdinalIgnoreCase);

    /// <summary>For auto/ OSD values prefer Afterburner live sensors over LHM.</summary>
    private static float? AbAuto(string sensorId, IReadOnlyList<SensorReading> r)
    {
        // The pool holds only the finite readings from IsAb in the requested category and kind. An
        // empty pool returns null, letting ResolveValue fall back to the built-in lookup.
        float? Val(SensorCategory cat, SensorKind kind, string[] keys)
        {
            var pool = r.Where(s => IsAb(s) && s.Category == cat && s.Kind == kind && float.IsFinite(s.Value)).ToList();
            if (pool.Count == 0) return null;
            // Every key gets an exact-name pass before any substring pass, so an exact match on a
            // later key beats a partial match on an earlier one. Example: keys "GPU usage",
            // "usage", "core" with pool names "GPU1 usage" and "Usage" return the "Usage" reading.
            foreach (var key in keys)
            {
                var exact = pool.FirstOrDefault(s => s.SensorName.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (exact is not null) return exact.Value;
            }
            foreach (var key in keys)
            {
                var partial = pool.FirstOrDefault(s => s.SensorName.Contains(key, StringComparison.OrdinalIgnoreCase));
                if (partial is not null) return partial.Value;
            }
            // With an empty key array the first pool value is used; every call below passes keys,
            // so a failed search returns null.
            return keys.Length == 0 ? pool[0].Value : null;
        }

        // Ids not listed here, such as the RAM, VRAM and voltage ids, return null and always use
        // the built-in lookup.
        return sensorId switch
        {
            "auto/gpu"     => Val(SensorCategory.Gpu, SensorKind.Load, ["GPU usage", "usage", "core"]),
            "auto/gputemp" => Val(SensorCategory.Gpu, SensorKind.Temperature, ["GPU temperature", "temp"]),
            "auto/gpuclock" => Val(SensorCategory.Gpu, SensorKind.Clock, ["Core clock", "GPU clock", "core"]),
            "auto/vramclock" => Val(SensorCategory.Gpu, SensorKind.Clock, ["Memory clock", "memory"]),
            "auto/gpupower"  => Val(SensorCategory.Gpu, SensorKind.Power, ["Power", "GPU power", "power"]),
            "auto/gpuboardpower" => Val(SensorCategory.Gpu, SensorKind.Power, new[] { "Board power", "Power", "board", "power" }),
            "auto/gpufan"     => Val(SensorCategory.Fan, SensorKind.FanRpm, new[] { "Fan tachometer", "fan" }),
            "auto/cpu"     => Val(SensorCategory.Cpu, SensorKind.Load, ["CPU usage", "usage"]),
            "auto/cputemp" => Val(SensorCategory.Cpu, SensorKind.Temperature, ["CPU temperature", "temp"]),
            "auto/cpuclock" => Val(SensorCategory.Cpu, SensorKind.Clock, ["CPU clock", "clock"]),
            "auto/cpupower" => Val(SensorCategory.Cpu, SensorKind.Power, ["CPU power", "Package", "power"]),
            _ => null,
        };
    }

    /// <summary>Formats Afterburner values as whole numbers.</summary>
    private static string FormatAuto(string sensorId, float v) => sensorId switch
    {
        "auto/gpu" or "auto/cpu" or "auto/ram" or "auto/vramusage" => $"{v:0}%",
        "auto/gputemp" or "auto/cputemp" => $"{(UseFahrenheit ? v * 9f / 5f + 32f : v):0}",
        _ => $"{v:0}",
    };
}
