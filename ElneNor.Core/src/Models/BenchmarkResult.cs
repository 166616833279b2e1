/*
 * Plain data record summarising one benchmark run: the game, when it started, its length and
 * sample count, frame-rate statistics, and hardware means and peaks. It holds values only and
 * computes nothing itself.
 */
using System;

namespace ElneNor.Core.Models;

public sealed class BenchmarkResult
{
    public string Game { get; set; } = "unknown";
    public DateTime StartedAt { get; set; }
    public double DurationSeconds { get; set; }
    public int Samples { get; set; }
    // FPS
    public float AvgFps { get; set; }
    public float MinFps { get; set; }
    public float MaxFps { get; set; }
    public float Low1Fps { get; set; }
    public float Low01Fps { get; set; }
    public float AvgFrametimeMs { get; set; }
    // Hardware means/peaks over the run.
    public float AvgGpuLoad { get; set; }
    public float MaxGpuTemp { get; set; }
    public float AvgCpuLoad { get; set; }
    public float MaxCpuTemp { get; set; }
    public float MaxVramGb { get; set; }
}
