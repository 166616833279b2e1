/*
 * Runs PresentMon as a child process, reads its per-frame CSV from stdout on a background thread,
 * and keeps a bounded ring of recent frametimes per process. The reader resolves columns from a
 * header line. It then stores each valid row, under _lock, in a FrameStats keyed by pid or by a
 * negative name key. Poll takes the same lock, picks a target process and turns its ring into
 * current, average, max, frametime and low-percentile FPS readings. Initialize must run first;
 * Dispose clears the flags and kills the process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ElneNor.Core.Models;
using ElneNor.Core.Services;

namespace ElneNor.Core.Sensors;

/// <summary>
/// Measures FPS by running PresentMon as a managed child process and reading the per-frame
/// CSV via <c>--output_stdout</c>.
///
/// Binary resolution: the tool directory first, then the per-user install location.
/// </summary>
public sealed class PresentMonProvider : ISensorProvider, IDisposable
{
    /// <summary>
    /// Ring capacity per process. Past 5000 frames the oldest is overwritten, so percentiles and
    /// the current window see only the newest frames, while the session average counts every frame
    /// since the last reset.
    /// </summary>
    const int MaxFramesPerProcess = 5000;

    // Display FPS uses the last 1000ms of measured frame time, which smooths individual
    // frametimes while still reacting within a second.
    const double CurrentWindowMs = 1000;

    // A 10s silence marks a different gameplay session for max-FPS purposes.
    const long SessionGapMs = 10000;

    private readonly GameDetector _detector;
    private Process? _proc;
    private Thread? _reader;
    /// <summary>
    /// Volatile because Dispose and the reader's finally block write it while the reader loop reads
    /// it on another thread.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Pid whose peak Poll last reported. When the pick changes, the new target's SessionMaxFps is
    /// zeroed so a peak stored earlier is not shown.
    /// </summary>
    private int? _maxTarget;

    public string Name => "PresentMon";
    public bool IsAvailable { get; private set; }
    public string? ExePath { get; private set; }

    /// <summary>
    /// Frametimes per game process, keyed by pid.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<int, FrameStats> _frames = new();
    // Keeps the name mapping for rows that lack a ProcessID column (fail-closed: such
    // rows still aggregate by name, isolated from real-pid processes by a synthetic negative key).
    private readonly Dictionary<string, int> _nameKeys = new(StringComparer.OrdinalIgnoreCase);

    // CSV columns resolved from the header row, so column order does not shift parsing.
    private int _colApp = -1, _colPid = -1, _colFrameTime = -1;

    public PresentMonProvider(GameDetector detector)
    {
        _detector = detector;
    }

    /// <summary>
    /// With no executable found it only clears IsAvailable. If starting throws, the provider is
    /// marked unavailable and any started process is killed and dropped.
    /// </summary>
    public void Initialize()
    {
        ExePath = FindExe();
        if (ExePath == null) { IsAvailable = false; return; }
        try
        {
            _proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ExePath,
                    Arguments = "--output_stdout --stop_existing_session",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true
            };
            _proc.Start();
            _proc.BeginErrorReadLine(); // drain stderr without blocking
            _running = true;
            IsAvailable = true;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "PresentMonReader" };
            _reader.Start();
        }
        catch
        {
            IsAvailable = false;
            try { _proc?.Kill(); } catch { }
            _proc = null;
        }
    }

    private static string? FindExe() => new[]
    {
        Path.Combine(AppContext.BaseDirectory, "PresentMon", "PresentMon.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneNor", "PresentMon", "PresentMon.exe")
    }.FirstOrDefault(File.Exists);

    /// <summary>
    /// Ends when stdout returns null as PresentMon exits, when _running is cleared, or when reading
    /// throws. The finally block then marks the provider unavailable so Poll returns nothing.
    /// </summary>
    private void ReadLoop()
    {
        try
        {
            var stream = _proc!.StandardOutput;
            string? line;
            while (_running && (line = stream.ReadLine()) != null)
            {
                if (_colFrameTime < 0) TryParseHeader(line);
                else ParseDataLine(line);
            }
        }
        catch { }
        finally
        {
            _running = false;
            IsAvailable = false;
        }
    }

    /// <summary>
    /// msBetweenPresents wins over FrameTime when both exist. Application and one of those two are
    /// required; ProcessID is optional. Fields are assigned only on success, so a rejected line
    /// leaves _colFrameTime at -1 and the next line is tried as a header.
    /// </summary>
    private void TryParseHeader(string line)
    {
        if (!line.Contains(',')) return;
        var cols = SplitCsv(line);
        int colApp = -1, colPid = -1, colMsPerf = -1, colFT = -1;
        for (int i = 0; i < cols.Count; i++)
        {
            var h = cols[i].Trim();
            if (h.Equals("Application", StringComparison.OrdinalIgnoreCase)) colApp = i;
            else if (h.Equals("ProcessID", StringComparison.OrdinalIgnoreCase)) colPid = i;
            else if (h.Equals("msBetweenPresents", StringComparison.OrdinalIgnoreCase)) colMsPerf = i;
            else if (h.Equals("FrameTime", StringComparison.OrdinalIgnoreCase)) colFT = i;
        }
        int colFrameTime = colMsPerf >= 0 ? colMsPerf : colFT;
        if (colApp < 0 || colFrameTime < 0) return;
        _colApp = colApp; _colPid = colPid; _colFrameTime = colFrameTime;
    }

    /// <summary>Splits a CSV line honouring double-quoted fields (quoted commas and "" escapes).</summary>
    private static List<string> SplitCsv(string line)
    {
        // Example: a,"b,c","d""e" yields a, b,c and d"e. Quotes toggle quoted mode without being
        // copied. At least one field is always returned, so an empty line gives one empty field.
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = !quoted;
                continue;
            }
            if (c == ',' && !quoted) { fields.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields;
    }

    /// <summary>
    /// Rows are dropped when too short, when the frametime is not an invariant-culture number, is
    /// non-finite, is not positive or is over 10000 ms, or when the name is blank. A name such as
    /// game.exe becomes game. A missing or unparsable pid stays 0 and takes the name-key path
    /// below.
    /// </summary>
    private void ParseDataLine(string line)
    {
        if (_colApp < 0 || _colFrameTime < 0) return;
        var cols = SplitCsv(line);
        if (_colApp >= cols.Count || _colFrameTime >= cols.Count) return;
        if (!float.TryParse(cols[_colFrameTime], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)) return;
        if (!float.IsFinite(ms) || ms <= 0f || ms > 10000f) return;

        var name = Path.GetFileNameWithoutExtension(cols[_colApp].Trim());
        if (string.IsNullOrWhiteSpace(name)) return;

        int pid = 0;
        if (_colPid >= 0 && _colPid < cols.Count)
            int.TryParse(cols[_colPid], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);

        lock (_lock)
        {
            // Fail-closed for rows without a ProcessID column: aggregate by process name with a
            // synthetic negative key that cannot collide with a real (positive) pid.
            if (pid <= 0 && !_nameKeys.TryGetValue(name, out pid))
                _nameKeys[name] = pid = -(_nameKeys.Count + 1);
            if (!_frames.TryGetValue(pid, out var stats))
                _frames[pid] = stats = new FrameStats(name, MaxFramesPerProcess);
            // The tick is when the row was read here, so session gaps and recency checks measure
            // when lines arrive.
            stats.Add(ms, Environment.TickCount64);
        }
    }

    /// <summary>
    /// Returns nothing when unavailable, when no process qualifies, or when the target has fewer
    /// than 5 frames. All six values come from one locked state.
    /// </summary>
    public IReadOnlyList<SensorReading> Poll()
    {
        if (!IsAvailable) return Array.Empty<SensorReading>();

        float current, frametime, average, max, low1, low01;
        string gameName;
        int? pid;
        lock (_lock)
        {
            pid = PickTargetProcess();
            if (pid is not { } processId || !_frames.TryGetValue(processId, out var stats))
                return Array.Empty<SensorReading>();
            // A few frames separated by seconds would otherwise look like a multi-second frame
            // and produce an absurdly low FPS reading.
            if (stats.Count < 5) return Array.Empty<SensorReading>();

            if (_maxTarget != pid)
            {
                _maxTarget = pid;
                stats.SessionMaxFps = 0;
            }
            (current, frametime) = stats.CurrentWindow(CurrentWindowMs);
            average = stats.SessionAverageFps;
            // The peak is updated only when Poll runs, and only from the one-second window FPS, so
            // it is not the fastest single frame.
            stats.SessionMaxFps = MathF.Max(stats.SessionMaxFps, current);
            max = stats.SessionMaxFps;
            var ft = stats.SnapshotFrametimes();
            Array.Sort(ft);
            // Low-percentile FPS = inverse of the high-percentile frametime (nearest-rank, ceil).
            low1 = 1000f / Percentile(ft, 0.99f);
            low01 = 1000f / Percentile(ft, 0.999f);
            gameName = stats.Name;
        }

        return new[]
        {
            new SensorReading("fps/current", gameName, "FPS", SensorCategory.Other, SensorKind.Other, current, "FPS"),
            new SensorReading("fps/average", gameName, "Average FPS", SensorCategory.Other, SensorKind.Other, average, "FPS"),
            new SensorReading("fps/max", gameName, "Max FPS", SensorCategory.Other, SensorKind.Other, max, "FPS"),
            new SensorReading("fps/frametime", gameName, "Frametime", SensorCategory.Other, SensorKind.Other, frametime, "ms"),
            new SensorReading("fps/low1", gameName, "1% Low", SensorCategory.Other, SensorKind.Other, low1, "FPS"),
            new SensorReading("fps/low01", gameName, "0.1% Low", SensorCategory.Other, SensorKind.Other, low01, "FPS")
        };
    }

    /// <summary>
    /// Needs _lock held. It first tries the foreground pid, then the foreground name's synthetic
    /// key, each only if it has a frame in the last 3000 ms. Otherwise it takes the non-ignored
    /// process with the most frames in that span, needing at least 5; the first one seen wins ties.
    /// </summary>
    private int? PickTargetProcess()
    {
        long now = Environment.TickCount64;
        int foregroundPid = _detector.CurrentForegroundPid();
        if (foregroundPid > 0 && _frames.TryGetValue(foregroundPid, out var foreground) &&
            foreground.HasRecentFrames(now, 3000))
            return foregroundPid;

        // Name fallback for frames that were aggregated by process name.
        var foregroundName = _detector.CurrentForegroundProcess();
        if (foregroundName != null &&
            _nameKeys.TryGetValue(foregroundName, out int namedPid) &&
            _frames.TryGetValue(namedPid, out var named) && named.HasRecentFrames(now, 3000))
            return namedPid;

        int? best = null;
        int bestRecent = 0;
        foreach (var (pid, stats) in _frames)
        {
            if (GameDetector.Ignored.Contains(stats.Name)) continue;
            int recent = stats.CountRecent(now, 3000);
            if (recent > bestRecent) { bestRecent = recent; best = pid; }
        }
        return bestRecent >= 5 ? best : null;
    }

    private static float Percentile(float[] sortedAsc, float p)
    {
        int idx = (int)MathF.Ceiling(p * sortedAsc.Length) - 1;
        return sortedAsc[Math.Clamp(idx, 0, sortedAsc.Length - 1)];
    }

    /// <summary>
    /// Ring of frametimes and arrival ticks for one process, plus session totals. _next is the next
    /// write slot, and slots 0 to _count − 1 are the filled ones, since a reset also returns _next
    /// to 0. It has no lock of its own and relies on the provider's _lock.
    /// </summary>
    private sealed class FrameStats(string name, int capacity)
    {
        private readonly float[] _ms = new float[capacity];
        private readonly long[] _tick = new long[capacity];
        private int _next;
        private int _count;
        private double _sessionMs;
        private long _sessionFrames;

        public string Name { get; } = name;
        public float SessionMaxFps { get; set; }
        public int Count => _count;

        public void Add(float ms, long tick)
        {
            // A frame arriving more than 10000 ms after the previous one starts a new session. A
            // frame at tick 100000 after one at 85000 clears the ring, the totals and the peak
            // before it is stored.
            if (_count > 0 && tick - LatestTick > SessionGapMs)
            {
                _count = 0;
                _next = 0;
                _sessionMs = 0;
                _sessionFrames = 0;
                SessionMaxFps = 0;
            }
            _ms[_next] = ms; _tick[_next] = tick;
            _next = (_next + 1) % _ms.Length;
            if (_count < _ms.Length) _count++;
            _sessionMs += ms;
            _sessionFrames++;
        }

        /// <summary>
        /// The newest tick is in the slot before _next, wrapping to the last slot when _next is 0.
        /// </summary>
        public long LatestTick => _count == 0 ? 0 : _tick[(_next - 1 + _tick.Length) % _tick.Length];
        /// <summary>
        /// Counts every frame since the last reset, not just the ring: 120 frames totalling 2000 ms
        /// give 60 FPS.
        /// </summary>
        public float SessionAverageFps =>
            _sessionMs > 0 ? (float)(_sessionFrames * 1000.0 / _sessionMs) : 0;

        public bool HasRecentFrames(long now, int windowMs) =>
            _count > 0 && now - LatestTick <= windowMs;

        public int CountRecent(long now, int windowMs)
        {
            int count = 0;
            for (int i = 0; i < _count; i++)
            {
                if (now - _tick[i] <= windowMs) count++;
            }
            return count;
        }

        /// <summary>
        /// Always takes the newest frame, then older ones while the sum stays within windowMs plus
        /// 0.5 ms. At 16.7 ms per frame, 59 frames sum to 985.3 and a 60th would reach 1002, so FPS
        /// is 59 × 1000 / 985.3 ≈ 59.9.
        /// </summary>
        public (float FPS, float FrametimeMs) CurrentWindow(double windowMs)
        {
            double totalMs = 0;
            int frames = 0;
            // Walk backwards from the newest frame until the window is covered.
            for (int i = 0; i < _count; i++)
            {
                int idx = (_next - 1 - i + _ms.Length) % _ms.Length;
                float ms = _ms[idx];
                if (frames > 0 && totalMs + ms > windowMs + 0.5) break;
                totalMs += ms;
                frames++;
            }
            if (frames == 0 || totalMs <= 0) return (0, 0);
            return ((float)(frames * 1000.0 / totalMs), (float)(totalMs / frames));
        }

        /// <summary>
        /// Copies the filled slots in storage order; Poll sorts the copy, leaving the ring
        /// untouched.
        /// </summary>
        public float[] SnapshotFrametimes()
        {
            var result = new float[_count];
            Array.Copy(_ms, result, _count);
            return result;
        }
    }

    /// <summary>
    /// Kills PresentMon with its child processes and ignores errors if it exits meanwhile; the
    /// reader thread is not joined.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        IsAvailable = false;
        try { if (_proc is { HasExited: false }) _proc.Kill(entireProcessTree: true); } catch { }
        _proc?.Dispose();
    }
}
