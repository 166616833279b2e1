/*
 * Ranks running processes by CPU use between two samples. Each Sample records every process's
 * total processor time and the tick count, and returns rows only for processes that were also in
 * the previous sample. On its first call GetTopAsync takes an extra baseline sample one second
 * earlier. It then sorts, keeps the top count rows and looks up executable paths only for those.
 * ProcessRow formats the figures and makes icons lazily through a per-path cache.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElneNor.App.Services;

/// <summary>
/// Ranks the running processes by the share of all cores they used since the previous call
/// (the first call takes its baseline one second earlier). Sampling touches no WPF type;
/// a row's icon is made when it is first read.
/// </summary>
public sealed class ProcessMonitor
{
    private Dictionary<int, TimeSpan> _cpu = [];
    private long _sampledAt;

    public async Task<IReadOnlyList<ProcessRow>> GetTopAsync(int count)
    {
        if (_sampledAt == 0)
        {
            await Task.Run(Sample).ConfigureAwait(false);
            await Task.Delay(1000).ConfigureAwait(false);
        }
        return await Task.Run(() => Sample()
            .OrderByDescending(x => x.CpuPercent)
            .Take(count)
            .Select(x => x with { ExePath = ExePath(x.Id) })
            .ToList()).ConfigureAwait(false);
    }

    private List<ProcessRow> Sample()
    {
        var now = Environment.TickCount64;
        // Elapsed milliseconds times the core count is the CPU time available in the interval. For
        // example, 4 cores over 1000 ms gives 4000, so a process that used 1000 ms of CPU scores
        // 25%. Math.Max keeps the elapsed time at least 1 ms.
        var span = Math.Max(1, now - _sampledAt) * (double)Environment.ProcessorCount;
        var seen = new Dictionary<int, TimeSpan>();
        var rows = new List<ProcessRow>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // A process that exits or denies access is skipped. It also drops out of the next
                // baseline, because the exception comes before seen is updated.
                try
                {
                    if (p.Id == 0) continue; // the idle process
                    var cpu = p.TotalProcessorTime;
                    seen[p.Id] = cpu;
                    if (_cpu.TryGetValue(p.Id, out var before))
                        rows.Add(new ProcessRow(p.Id, p.ProcessName, Math.Clamp((cpu - before).TotalMilliseconds * 100 / span, 0, 100), p.WorkingSet64));
                }
                catch { }
            }
        }
        // Replacing the baseline, rather than merging into it, drops processes that have exited.
        _cpu = seen;
        _sampledAt = now;
        return rows;
    }

    private static string? ExePath(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }
}

public sealed record ProcessRow(int Id, string Name, double CpuPercent, long MemoryBytes)
{
    public string? ExePath { get; init; }
    public string CpuText => $"{CpuPercent:0.0}%";
    /// <summary>
    /// 1L &lt;&lt; 30 is 1 GiB. For example, 1610612736 bytes shows as "1.5 GB" and 524288000 bytes
    /// as "500 MB".
    /// </summary>
    public string MemText => MemoryBytes >= 1L << 30 ? $"{MemoryBytes / 1073741824d:0.0} GB" : $"{MemoryBytes / 1048576d:0} MB";
    public ImageSource? Icon => ExePath is null ? null : Icons.For(ExePath);

    private static class Icons
    {
        /// <summary>
        /// Paths are compared case-insensitively. A null icon is cached too, so a file whose icon
        /// fails is tried only once.
        /// </summary>
        private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

        public static ImageSource? For(string path)
        {
            if (Cache.TryGetValue(path, out var icon)) return icon;
            try
            {
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (ico is not null)
                {
                    icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing lets WPF use the bitmap on threads other than the one that created
                    // it.
                    icon.Freeze();
                }
            }
            catch { }
            return Cache[path] = icon;
        }
    }
}
