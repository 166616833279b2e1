/*
 * Loads and saves per-game settings as indented JSON in an ElneNor profiles folder under
 * application data. A case-insensitive cache makes repeated Get calls for one name return the same
 * object.
 */
using System.IO;
using System.Text.Json;
using ElneNor.Core.Models;
namespace ElneNor.Core.Services
{
    public sealed class ProfileService
    {
        private readonly string _dir;
        private readonly Dictionary<string, GameProfile> _cache = new(StringComparer.OrdinalIgnoreCase);
        public ProfileService()
        {
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ElneNor", "profiles");
            Directory.CreateDirectory(_dir);
        }
        public GameProfile Get(string processName)
        {
            var key = Sanitize(processName);
            if (_cache.TryGetValue(key, out var cached)) return cached;
            var file = Path.Combine(_dir, key + ".json");
            GameProfile loaded;
            // A missing or unreadable file, invalid JSON, or a JSON null all give a new default
            // profile.
            try
            {
                if (File.Exists(file))
                    loaded = JsonSerializer.Deserialize<GameProfile>(File.ReadAllText(file)!) ?? new GameProfile();
                else
                    loaded = new GameProfile();
            }
            catch { loaded = new GameProfile(); }
            // ProcessName is overwritten with the sanitized key, which Save then uses as the file
            // name.
            loaded.ProcessName = key;
            _cache[key] = loaded;
            return loaded;
        }
        static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
        public void Save(GameProfile profile)
        {
            try
            {
                // Save uses ProcessName as the key and file name without sanitizing it. The cache
                // is updated before the write, so a failed write still keeps the change in memory.
                _cache[profile.ProcessName] = profile;
                var file = Path.Combine(_dir, profile.ProcessName + ".json");
                File.WriteAllText(file, JsonSerializer.Serialize(profile, JsonOpts));
            }
            catch { }
        }
        private static string Sanitize(string name)
        {
            // Blank names map to "default"; otherwise invalid file-name characters are dropped and
            // the rest is lowercased, so "Game.EXE" becomes "game.exe".
            if (string.IsNullOrWhiteSpace(name)) return "default";
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Where(c => !invalid.Contains(c)).ToArray()).ToLowerInvariant();
        }
    }
}
