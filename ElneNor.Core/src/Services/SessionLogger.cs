/*
 * Records sensor snapshots between Start and Stop and saves them as a CSV file and an indented
 * JSON file. Start clears the buffer and subscribes OnSnapshot to the engine's SnapshotUpdated
 * event, and OnSnapshot turns each reading list into one Row. Stop unsubscribes, copies the
 * buffer, summarises it into a BenchmarkResult and names both files after the dominant game and
 * the start time. The row list is shared with the event handler, so every access to it goes
 * through _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ElneNor.Core.Models;

namespace ElneNor.Core.Services;

public sealed class SessionLogger
{
    private readonly SensorEngine _engine;
    private readonly List<Row> _rows = new();
    private readonly object _lock = new();
    /// <summary>
    /// Set by Start; it feeds both StartedAt and the file name stamp.
    /// </summary>
    private DateTime _startedAt;

    public bool IsLogging { get; private set; }
    public int SampleCount { get { lock (_lock) return _rows.Count; } }
    public string LogDirectory { get; }

    public SessionLogger(SensorEngine engine)
    {
        _engine = engine;
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElneNor", "logs");
        Directory.CreateDirectory(LogDirectory);
    }

    public void Start()
    {
        lock (_lock) _rows.Clear();
        _startedAt = DateTime.Now;
        IsLogging = true;
        _engine.SnapshotUpdated += OnSnapshot;
    }

    /// <summary>Stops the session and returns a summary + file paths.</summary>
    public BenchmarkResult? Stop(out string? csvPath, out string? jsonPath)
    {
        csvPath = jsonPath = null;
        // Unsubscribing before the copy stops rows from arriving after it is taken.
        _engine.SnapshotUpdated -= OnSnapshot;
        IsLogging = false;
        Row[] rows;
        // Copying lets summarising and file writing run without holding the lock.
        lock (_lock) rows = _rows.ToArray();
        // This return also guarantees that Summarize gets at least one row for its rows[0] and
        // rows[^1] indexing.
        if (rows.Length == 0) return null;

        var result = Summarize(rows);
        var stamp = _startedAt.ToString("yyyyMMdd-HHmmss");
        // Invalid file-name characters are stripped from the game name, and the stamp contains no
        // colons.
        var name = $"{Sanitize(result.Game)}-{stamp}";

        csvPath = Path.Combine(LogDirectory, name + ".csv");
        File.WriteAllText(csvPath, ToCsv(rows), Encoding.UTF8);

        jsonPath = Path.Combine(LogDirectory, name + ".json");
        File.WriteAllText(jsonPath, System.Text.Json.JsonSerializer.Serialize(
            new { summary = result, samples = rows },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return result;
    }

    public sealed record Row(
        DateTime Time, string Game,
        float? Fps, float? FrametimeMs, float? Low1, float? Low01,
        float? GpuLoad, float? GpuTemp, float? CpuLoad, float? CpuTemp,
        float? RamLoad, float? VramGb);

    private void OnSnapshot(IReadOnlyList<SensorReading> r)
    {
        // Missing sensors become null, and without an fps/current reading the game is recorded as
        // "desktop".
        var fps = r.FirstOrDefault(x => x.Id == "fps/current");
        var row = new Row(
            DateTime.Now,
            fps?.HardwareName ?? "desktop",
            fps?.Value,
            r.FirstOrDefault(x => x.Id == "fps/frametime")?.Value,
            r.FirstOrDefault(x => x.Id == "fps/low1")?.Value,
            r.FirstOrDefault(x => x.Id == "fps/low01")?.Value,
            SensorResolver.ResolveNumeric("auto/gpu", r),
            SensorResolver.ResolveNumeric("auto/gputemp", r),
            SensorResolver.ResolveNumeric("auto/cpu", r),
            SensorResolver.ResolveNumeric("auto/cputemp", r),
            SensorResolver.ResolveNumeric("auto/ram", r),
            SensorResolver.ResolveNumeric("auto/vram", r));
        lock (_lock) _rows.Add(row);
    }

    private BenchmarkResult Summarize(Row[] rows)
    {
        var fpsVals = rows.Where(x => x.Fps.HasValue).Select(x => x.Fps!.Value).ToArray();
        // The most frequent non-desktop name wins. GroupBy keeps first-seen order and the sort is
        // stable, so a tie such as A,B,B,A picks A.
        var game = rows.Select(x => x.Game).Where(g => g != "desktop")
                       .GroupBy(g => g).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "desktop";
        // Duration runs from the first sample to the last, so a single row gives zero, and the FPS
        // figures default to 0 when no row had FPS.
        return new BenchmarkResult
        {
            Game = game,
            StartedAt = _startedAt,
            DurationSeconds = (rows[^1].Time - rows[0].Time).TotalSeconds,
            Samples = rows.Length,
            AvgFps = fpsVals.Length > 0 ? fpsVals.Average() : 0,
            MinFps = fpsVals.Length > 0 ? fpsVals.Min() : 0,
            MaxFps = fpsVals.Length > 0 ? fpsVals.Max() : 0,
            Low1Fps    = Avg(rows, x => x.Low1),
            Low01Fps   = Avg(rows, x => x.Low01),
            AvgFrametimeMs = Avg(rows, x => x.FrametimeMs),
            AvgGpuLoad = Avg(rows, x => x.GpuLoad),
            MaxGpuTemp = Max(rows, x => x.GpuTemp),
            AvgCpuLoad = Avg(rows, x => x.CpuLoad),
            MaxCpuTemp = Max(rows, x => x.CpuTemp),
            MaxVramGb  = Max(rows, x => x.VramGb),
        };
    }

    /// <summary>
    /// Skips nulls, so 40, null, 60 averages to 50, and it returns 0 when there are no values.
    /// </summary>
    private static float Avg(Row[] rows, Func<Row, float?> sel)
    {
        var vals = rows.Select(sel).Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        return vals.Length == 0 ? 0 : vals.Average();
    }
    /// <summary>
    /// Uses the same null filtering as Avg and returns 0 when nothing reported.
    /// </summary>
    private static float Max(Row[] rows, Func<Row, float?> sel)
    {
        var vals = rows.Select(sel).Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        return vals.Length == 0 ? 0 : vals.Max();
    }

    private static string ToCsv(Row[] rows)
    {
        var sb = new StringBuilder();
        // The header order must match the field order written below.
        sb.AppendLine("Time,Game,FPS,FrametimeMs,Low1,Low01,GpuLoad,GpuTemp,CpuLoad,CpuTemp,RamLoad,VramGb");
        foreach (var r in rows)
            sb.AppendLine(string.Join(',',
                r.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"), r.Game,
                N(r.Fps), N(r.FrametimeMs), N(r.Low1), N(r.Low01),
                N(r.GpuLoad), N(r.GpuTemp), N(r.CpuLoad), N(r.CpuTemp),
                N(r.RamLoad), N(r.VramGb)));
        return sb.ToString();
    }

    /// <summary>
    /// Null gives an empty field. Invariant culture keeps the dot separator clear of the comma
    /// delimiter, and at most two decimals stay, so 144.5 gives "144.5" and 60 gives "60".
    /// </summary>
    private static string N(float? v) => v.HasValue ? v.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Where(c => !invalid.Contains(c)).ToArray());
    }
}
