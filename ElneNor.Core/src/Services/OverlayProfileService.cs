/*
 * Keeps a case-insensitive table of which executable names should show an overlay, filled from the
 * *.cfg files in one folder. The constructor loads every file and then starts a watcher whose
 * events rerun the full load. SetRule writes a file and updates the table at once. Loads, lookups
 * and writes all share one lock, because watcher events arrive on other threads. Names without a
 * rule fall back to DefaultShow.
 */
using System.IO;
namespace ElneNor.Core.Services
{
    public sealed class OverlayProfileService : IDisposable
    {
        private readonly string _dir;
        private FileSystemWatcher? _watcher;
        public string FolderPath => _dir;
        public bool DefaultShow { get; set; } = true;
        private readonly Dictionary<string, bool> _rules = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();
        public OverlayProfileService(string? folder = null)
        {
            // With no folder given, rules live in a Profiles folder beside the app.
            _dir = folder ?? Path.Combine(AppContext.BaseDirectory, "Profiles");
            Directory.CreateDirectory(_dir);
            LoadAll();
            StartWatching();
        }
        public bool ShouldShowOverlay(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return DefaultShow;
            // Lookups add ".exe" when it is missing, so "game" and "Game.EXE" both match a rule
            // loaded from game.exe.cfg.
            var key = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe";
            lock (_lock) return _rules.TryGetValue(key, out var v) ? v : DefaultShow;
        }
        public bool HasRule(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            var key = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe";
            lock (_lock) return _rules.ContainsKey(key);
        }
        private void LoadAll()
        {
            lock (_lock)
            {
                // The copy keeps the rules from before this pass, so a file that fails to read can
                // get its rule back after the table is cleared.
                var previous = new Dictionary<string, bool>(_rules, StringComparer.OrdinalIgnoreCase);
                _rules.Clear();
                foreach (var file in Directory.EnumerateFiles(_dir, "*.cfg"))
                {
                    // The rule key is the file name without .cfg, so game.exe.cfg gives the key
                    // game.exe.
                    var proc = Path.GetFileNameWithoutExtension(file);
                    try
                    {
                        var lines = File.ReadAllLines(file);
                        bool? enabled = ParseEnabled(lines);
                        // Files with no Enabled or EnableHooking key add no rule; files that fail
                        // to read, such as one still open for writing, keep their earlier rule.
                        if (enabled.HasValue) _rules[proc] = enabled.Value;
                    }
                    catch { if (previous.TryGetValue(proc, out var kept)) _rules[proc] = kept; }
                }
            }
        }
        private static bool? ParseEnabled(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                var l = line.Trim();
                // Lines starting with ; or # are skipped, as are lines with no = or with = as
                // their first character.
                if (l.StartsWith(";") || l.StartsWith("#")) continue;
                var eq = l.IndexOf('=');
                if (eq <= 0) continue;
                var key = l[..eq].Trim();
                var val = l[(eq + 1)..].Trim();
                if (!key.Equals("Enabled", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("EnableHooking", StringComparison.OrdinalIgnoreCase)) continue;
                // The first Enabled or EnableHooking line decides; only 1, true or True turn the
                // overlay on, and any other value turns it off.
                return val == "1" || val == "true" || val == "True";
            }
            return null;
        }
        private void StartWatching()
        {
            // If the watcher can't be created, the error is swallowed, and the table then changes
            // only through SetRule.
            try
            {
                _watcher = new FileSystemWatcher(_dir, "*.cfg")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // Each event reloads the whole folder, including events caused by SetRule's own
                // writes.
                _watcher.Changed += (_, _) => LoadAll();
                _watcher.Created += (_, _) => LoadAll();
                _watcher.Deleted += (_, _) => LoadAll();
                _watcher.Renamed += (_, _) => LoadAll();
            }
            catch { }
        }
        public void SetRule(string processName, bool enabled)
        {
            var key = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe";
            var path = Path.Combine(_dir, key + ".cfg");
            // The file is named with the same key plus .cfg, so a reload reads back the same rule.
            // The table is also set directly, so the rule holds before any watcher event arrives.
            File.WriteAllText(path, $"[Overlay]\r\nEnabled = {(enabled ? 1 : 0)}\r\n");
            lock (_lock) _rules[key] = enabled;
        }
        public void Dispose()
        {
            // Events are switched off before disposal, and any error here is ignored.
            try { if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); } } catch { }
        }
    }
}
