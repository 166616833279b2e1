/*
 * Polls a list of sensor providers on a background loop, keeps the newest reading per sensor id,
 * and publishes the full set after each pass. Start initializes the providers and launches the
 * loop; Dispose cancels the loop and then disposes the providers. On each pass the loop throttles
 * providers that ask for a slower rate, drops hidden readings, stores the rest, and evicts ids
 * that have gone unreported for longer than StaleMs.
 */
using System.Collections.Concurrent;
using ElneNor.Core.Models;
using ElneNor.Core.Sensors;
namespace ElneNor.Core.Services
{
    public sealed class SensorEngine : IDisposable
    {
        private readonly List<ISensorProvider> _providers = new();
        private readonly ConcurrentDictionary<string, SensorReading> _latest = new();
        private readonly ConcurrentDictionary<string, long> _seenAt = new();
        private readonly Dictionary<ISensorProvider, long> _lastPolled = new();
        /// <summary>
        /// A sensor that stops reporting, or whose provider keeps throwing, drops out after about
        /// five seconds.
        /// </summary>
        private const int StaleMs = 5000;
        // Sensors hidden from the snapshot: disks, network, etc.
        private static readonly string[] HiddenNameParts =
        {
            "bluetooth", "ethernet", "local area", "wi-fi", "wifi", "wlan", "network",
            "hard disk", "hdd", "ssd", "nvme", "download speed", "upload speed", "throughput",
        };
        private static readonly string[] HiddenSensorNameParts = { "d3d" };
        /// <summary>
        /// Storage and Network categories are hidden outright; the name parts match either hardware
        /// or sensor name, while d3d matches the sensor name only.
        /// </summary>
        private static bool IsHidden(SensorReading r)
        {
            if (r.Category is SensorCategory.Storage or SensorCategory.Network) return true;
            foreach (var part in HiddenNameParts)
                if (r.HardwareName.Contains(part, StringComparison.OrdinalIgnoreCase) ||
                    r.SensorName.Contains(part, StringComparison.OrdinalIgnoreCase))
                    return true;
            foreach (var part in HiddenSensorNameParts)
                if (r.SensorName.Contains(part, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public int IntervalMs { get; set; } = 250;
        public event Action<IReadOnlyList<SensorReading>>? SnapshotUpdated;
        public void AddProvider(ISensorProvider provider) => _providers.Add(provider);
        public SensorReading? Get(string id) => _latest.TryGetValue(id, out var v) ? v : null;
        public IReadOnlyList<SensorReading> LatestSnapshot() => _latest.Values.ToList();
        private CancellationTokenSource? _cts;
        private Task? _loop;
        public void Start()
        {
            foreach (var p in _providers) p.Initialize();
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => LoopAsync(_cts.Token));
        }
        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var batch = new List<SensorReading>(160);
                var now = Environment.TickCount64;
                foreach (var provider in _providers)
                {
                    var interval = (provider as IIntervalSensorProvider)?.PreferredIntervalMs ?? 0;
                    // A provider with a PreferredIntervalMs above zero is skipped until that many
                    // milliseconds have passed. With IntervalMs at 250 and a preferred 1000, it is
                    // polled about every fourth pass.
                    if (interval > 0 && _lastPolled.TryGetValue(provider, out var last) && now - last < interval) continue;
                    // The time is stored before Poll, so a provider that throws still waits out
                    // its full interval.
                    _lastPolled[provider] = now;
                    try { batch.AddRange(provider.Poll()); } catch { }
                }
                batch.RemoveAll(IsHidden);
                foreach (var r in batch)
                {
                    _latest[r.Id] = r;
                    _seenAt[r.Id] = now;
                }
                // Seen times advance only when a reading arrives, so a throttled provider's
                // readings survive while its interval stays under StaleMs.
                foreach (var (id, seen) in _seenAt)
                {
                    if (now - seen > StaleMs)
                    {
                        _seenAt.TryRemove(id, out _);
                        _latest.TryRemove(id, out _);
                    }
                }
                // Subscribers get a copy of the readings, raised on the loop thread.
                SnapshotUpdated?.Invoke(_latest.Values.ToList());
                // Cancelling during the delay ends the loop through the caught exception.
                try { await Task.Delay(IntervalMs, ct); }
                catch (TaskCanceledException) { break; }
            }
        }
        public void Dispose()
        {
            _cts?.Cancel();
            // Waits at most two seconds for the loop before the providers are disposed.
            try { _loop?.Wait(2000); } catch { }
            foreach (var p in _providers) p.Dispose();
        }
    }
}
