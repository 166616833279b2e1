/*
 * Publishes frame statistics for the process currently in the foreground, read from an 84-byte
 * mapping named after that process's pid. Poll asks GameDetector for the pid, and EnsureOpen keeps
 * one mapping open across polls until the pid changes. TryReadConsistent copies the record under a
 * sequence-number check. The copy is rejected if its magic or pid differ or its heartbeat is
 * stale; otherwise it becomes six readings.
 */
using System.IO.MemoryMappedFiles;
using ElneNor.Core.Models;
using ElneNor.Core.Services;

namespace ElneNor.Core.Sensors;

// Overlay ka per-process published stats section padho.
public sealed class InGameFpsProvider : ISensorProvider
{
    private const uint Magic = 0x54465046;
    /// <summary>
    /// The record holds four uint fields in bytes 0–15, seven doubles in bytes 16–71, the heartbeat
    /// ulong at 72 and the sequence uint at 80, ending at byte 84.
    /// </summary>
    private const int Size = 84;
    private const long FreshWindowMs = 2000;

    private readonly GameDetector _detector;
    private int _openPid;
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;

    public string Name => "InGameFps";
    public InGameFpsProvider(GameDetector detector) => _detector = detector;

    public void Initialize() { }

    public IReadOnlyList<SensorReading> Poll()
    {
        var pid = _detector.CurrentForegroundPid();
        // With no foreground pid, any open mapping is released.
        if (pid == 0) { Close(); return Array.Empty<SensorReading>(); }
        if (!EnsureOpen(pid)) return Array.Empty<SensorReading>();
        if (!TryReadConsistent(out var s)) return Array.Empty<SensorReading>();

        if (s.Magic != Magic || (int)s.Pid != pid) return Array.Empty<SensorReading>();
        // The heartbeat must come from the same millisecond tick clock as Environment.TickCount64.
        // A heartbeat of 10000 read at 12500 is 2500 ms old, which is beyond the 2000 ms window,
        // so nothing is published.
        if (Environment.TickCount64 - (long)s.HeartbeatMs > FreshWindowMs) return Array.Empty<SensorReading>();
        if (s.FpsCurrent <= 0) return Array.Empty<SensorReading>();

        var name = _detector.CurrentForegroundProcess() ?? "Game";
        // All readings share the process name as their source, and use Other for both category and
        // kind.
        SensorReading R(string id, string label, float v, string unit) =>
            new(id, name, label, SensorCategory.Other, SensorKind.Other, v, unit);

        return new[]
        {
            R("fps/current", "FPS", (float)s.FpsCurrent, "FPS"),
            R("fps/average", "Average FPS", (float)s.FpsAvg, "FPS"),
            R("fps/max", "Max FPS", (float)s.FpsMax, "FPS"),
            R("fps/frametime", "Frametime", (float)s.FrameTimeMs, "ms"),
            R("fps/low1", "1% Low", (float)s.Low1Fps, "FPS"),
            R("fps/low01", "0.1% Low", (float)s.Low01Fps, "FPS"),
        };
    }

    private bool EnsureOpen(int pid)
    {
        // The open view is reused while the pid is unchanged. Otherwise the old view is closed
        // first, so a failed open leaves no stale view and _openPid at 0, and the next poll tries
        // again.
        if (_acc is not null && _openPid == pid) return true;
        Close();
        try
        {
            _mmf = MemoryMappedFile.OpenExisting($@"Local\ElneNorFrameStats_{pid}", MemoryMappedFileRights.Read);
            _acc = _mmf.CreateViewAccessor(0, Size, MemoryMappedFileAccess.Read);
            _openPid = pid;
            return true;
        }
        catch { Close(); return false; }
    }

    // Seqlock: seq even aur pehle/baad same ho to hi valid
    private bool TryReadConsistent(out Stats s)
    {
        s = default;
        if (_acc is null) return false;
        try
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var seq0 = _acc.ReadUInt32(80);
                // An odd sequence value means a write is in progress, so that attempt is skipped.
                // An unchanged even value after all fields are read means no write overlapped the
                // copy. After eight failed attempts this poll gives up.
                if ((seq0 & 1) != 0) continue;
                s.Magic = _acc.ReadUInt32(0);
                s.Version = _acc.ReadUInt32(4);
                s.Pid = _acc.ReadUInt32(8);
                s.Api = _acc.ReadUInt32(12);
                s.FpsCurrent = _acc.ReadDouble(16);
                s.FrameTimeMs = _acc.ReadDouble(24);
                s.FpsAvg = _acc.ReadDouble(32);
                s.FpsMin = _acc.ReadDouble(40);
                s.FpsMax = _acc.ReadDouble(48);
                s.Low1Fps = _acc.ReadDouble(56);
                s.Low01Fps = _acc.ReadDouble(64);
                s.HeartbeatMs = _acc.ReadUInt64(72);
                var seq1 = _acc.ReadUInt32(80);
                if (seq0 == seq1) return true;
            }
        }
        catch { return false; }
        return false;
    }

    private void Close()
    {
        _acc?.Dispose();
        _mmf?.Dispose();
        _acc = null; _mmf = null; _openPid = 0;
    }

    public void Dispose() => Close();

    /// <summary>
    /// The fields mirror the record layout in order; the sequence word is read separately and is
    /// not kept.
    /// </summary>
    private struct Stats
    {
        public uint Magic;
        public uint Version;
        public uint Pid;
        public uint Api;
        public double FpsCurrent;
        public double FrameTimeMs;
        public double FpsAvg;
        public double FpsMin;
        public double FpsMax;
        public double Low1Fps;
        public double Low01Fps;
        public ulong HeartbeatMs;
    }
}
