/*
 * Keeps the fonts an overlay layout needs available on this machine. It first records each text
 * widget's family, weight, style and pinned hash in the layout. It then loads matching faces from
 * a hash-named local cache or accepts installed system fonts, and downloads the rest from a JSON
 * catalog over HTTPS when the setting is on. Files live in one directory per family, with a JSON
 * metadata file for each face key. The Ready map is shared between lookup and sync under locks, a
 * one-slot semaphore runs one sync at a time, and results reach the UI only through
 * Dispatcher-posted events and Status.
 */
using ElneNor.Core.Models;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ElneNor.App.Services;

public static class FontSyncService
{
    /// <summary>
    /// A 25 MiB cap that applies to bundled files, catalog sizes, cached reads and download streams
    /// alike.
    /// </summary>
    private const int MaxFontBytes = 25 * 1024 * 1024;
    /// <summary>
    /// Case-insensitive property matching lets catalog, configuration and metadata JSON use any
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// One permit, so a second Request waits for the running sync instead of overlapping it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Maps a family name to its last verified font file, ignoring case; it is read and written
    /// from pool threads, so every access holds lock(Ready).
    /// </summary>
    private static readonly Dictionary<string, string> Ready = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an attempt key to the UTC time of its last run; SyncAsync uses it to skip an identical
    /// sync within five minutes.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Attempts = new(StringComparer.OrdinalIgnoreCase);
    public static event Action? FontsAvailable;
    public static event Action? StatusChanged;
    public static string Status { get; private set; } = "";
    /// <summary>
    /// Optional file; when it is absent, SyncAsync builds a default configuration. Its write time
    /// is part of the attempt key, so editing it bypasses the throttle.
    /// </summary>
    public static string ConfigurationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneNor", "font-sync.json");
    public static bool Enabled => App.Services.GetRequiredService<SettingsService>().Current.AutoFontSync;

    /// <summary>
    /// Example: (" Roboto ", "Bold", "Normal") gives "roboto|bold|normal".
    /// </summary>
    private static string FaceKey(string family, string weight, string style) => $"{family.Trim()}|{weight.Trim()}|{style.Trim()}".ToLowerInvariant();
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters, so any family name or face
    /// key becomes a usable file name.
    /// </summary>
    private static string Digest(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    /// <summary>
    /// Checks only length and hex digits, not case, so callers lowercase a hash before building a
    /// path from it.
    /// </summary>
    private static bool ValidHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// The family is trimmed and lowercased before hashing, so "Roboto" and " roboto" share one
    /// directory.
    /// </summary>
    private static string FamilyDirectory(string family) => Path.Combine(FontAssetService.CacheRoot, "families", Digest(family.Trim().ToLowerInvariant()));
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds layout.RequiredFonts from the widgets, keeping a previously known hash for a face
    /// when the widget supplies no valid one.
    /// </summary>
    public static void CaptureRequirements(OverlayLayout layout)
    {
        var old = layout.RequiredFonts ?? [];
        var requirements = new List<OverlayFontRequirement>();
        foreach (var w in layout.Widgets)
        {
            // These widget types draw no text, so they need no font.
            if (w.Type is "image" or "rect" or "light") continue;
            bool usesLayoutFont = string.IsNullOrWhiteSpace(w.FontFamily);
            string family = usesLayoutFont ? layout.FontFamily : w.FontFamily;
            // An unset weight defaults to Bold for these widget types and to Normal for every
            // other type.
            string weight = string.IsNullOrWhiteSpace(w.FontWeight) ? (w.Type is "fps" or "text" or "circle" or "gauge" or "graph" ? "Bold" : "Normal") : w.FontWeight;
            string style = string.IsNullOrWhiteSpace(w.FontStyle) ? "Normal" : w.FontStyle;
            // The layout-level hash applies only when the widget inherits the layout family and
            // has no asset of its own.
            Add(family, weight, style, usesLayoutFont && string.IsNullOrWhiteSpace(w.FontAsset) ? layout.FontAssetHash : w.FontAssetHash);
        }
        // Duplicates by face key keep the first entry, so two widgets with the same face but
        // different hashes keep the first widget's hash.
        layout.RequiredFonts = requirements.GroupBy(f => FaceKey(f.Family, f.Weight, f.Style)).Select(g => g.First()).ToList();

        void Add(string family, string weight, string style, string? hash)
        {
            if (string.IsNullOrWhiteSpace(family)) return;
            var previous = old.FirstOrDefault(f => Same(f.Family, family) && Same(f.Weight, weight) && Same(f.Style, style));
            requirements.Add(new() { Family = family, Weight = weight, Style = style, Sha256 = ValidHash(hash) ? hash! : previous?.Sha256 ?? "" });
        }
    }

    /// <summary>
    /// Returns a font file path or "" when nothing is found. It tries a hash-named file in the
    /// family directory, then the explicit asset, then a legacy directory named by the hash, and
    /// finally any Ready entry.
    /// </summary>
    public static string ResolveCachedAsset(string family, string? asset, string? hash)
    {
        if (ValidHash(hash))
        {
            foreach (var extension in new[] { ".ttf", ".otf" })
            {
                var target = Path.Combine(FamilyDirectory(family), hash!.ToLowerInvariant() + extension);
                if (File.Exists(target)) return target;
            }
        }
        else lock (Ready) if (Ready.TryGetValue(family, out var ready) && File.Exists(ready) && Path.GetDirectoryName(ready) == FamilyDirectory(family)) return ready;
        if (!string.IsNullOrWhiteSpace(asset) && File.Exists(asset)) return asset;
        if (ValidHash(hash))
        {
            // Legacy layout: a directory named by the hash directly under the cache root, from
            // which the first .ttf or .otf file is taken.
            var directory = Path.Combine(FontAssetService.CacheRoot, hash!.ToLowerInvariant());
            if (Directory.Exists(directory))
            {
                var file = Directory.EnumerateFiles(directory).FirstOrDefault(p => p.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".otf", StringComparison.OrdinalIgnoreCase));
                if (file is not null) return file;
            }
        }
        // Last resort, reached whatever the hash: any existing Ready file for the family.
        lock (Ready) return Ready.TryGetValue(family, out var fallback) && File.Exists(fallback) ? fallback : "";
    }
    /// <summary>
    /// Yields one family name per readable metadata file, so a family with several faces appears
    /// several times; unreadable JSON is skipped.
    /// </summary>
    public static IEnumerable<string> CachedFamilies()
    {
        var root = Path.Combine(FontAssetService.CacheRoot, "families");
        if (!Directory.Exists(root)) yield break;
        foreach (var file in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
        {
            FontEntry? entry = null;
            try { entry = JsonSerializer.Deserialize<FontEntry>(File.ReadAllText(file), Json); } catch { }
            if (entry is not null && !string.IsNullOrWhiteSpace(entry.Family)) yield return entry.Family;
        }
    }
    /// <summary>
    /// Copies a shipped font into the cache under each family it declares and writes face metadata.
    /// Any failure silently leaves the font unregistered.
    /// </summary>
    public static void RegisterBundledFont(string file)
    {
        try
        {
            var bytes = File.ReadAllBytes(file);
            if (bytes.Length > MaxFontBytes || !ValidHeader(bytes)) return;
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            // WPF font enumeration needs a base directory URI ending in a separator plus a
            // relative file name.
            foreach (var family in Fonts.GetFontFamilies(new Uri(Path.GetDirectoryName(file)! + Path.DirectorySeparatorChar), "./" + Path.GetFileName(file)))
                foreach (var face in family.GetTypefaces())
                    if (face.TryGetGlyphTypeface(out var glyph))
                    {
                        // Uses the en-us family name when present, otherwise the first name, so
                        // the directory matches what LoadCachedFace computes.
                        string name = family.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out var n) ? n : family.FamilyNames.Values.First();
                        var directory = FamilyDirectory(name);
                        Directory.CreateDirectory(directory);
                        var extension = Path.GetExtension(file).ToLowerInvariant();
                        var target = Path.Combine(directory, hash + extension);
                        File.Copy(file, target, true);
                        var entry = new FontEntry { Family = name, Weight = glyph.Weight.ToString(), Style = glyph.Style.ToString(), Sha256 = hash, FileName = hash + extension, SizeBytes = bytes.Length };
                        // The metadata name is the digest of the face key, the same name
                        // LoadCachedFace and SyncAsync look up.
                        File.WriteAllText(Path.Combine(directory, Digest(FaceKey(name, entry.Weight, entry.Style)) + ".json"), JsonSerializer.Serialize(entry, Json));
                        lock (Ready) Ready[name] = target;
                    }
        }
        catch { }
    }
    /// <summary>
    /// The sync is not awaited; requirements are copied so later edits to the layout do not change
    /// a running sync.
    /// </summary>
    public static void Request(OverlayLayout layout)
    {
        CaptureRequirements(layout);
        _ = SyncAsync(layout.RequiredFonts.Select(f => new OverlayFontRequirement { Family = f.Family, Weight = f.Weight, Style = f.Style, Sha256 = f.Sha256 }).ToList());
    }
    /// <summary>
    /// Clearing Attempts lets the next Request sync at once; listeners are also told to re-resolve
    /// fonts.
    /// </summary>
    public static void RetryActiveFonts() { lock (Attempts) Attempts.Clear(); PublishAvailable(); }

    private static async Task SyncAsync(List<OverlayFontRequirement> requirements)
    {
        try
        {
            // The setting is read before waiting on the gate and again before each download, so
            // turning it off stops a sync between fonts.
            var configured = Enabled;
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Same requirements, same setting and same configuration write time give the same
                // key, so Request calls repeated within five minutes return early.
                var attemptKey = Digest(JsonSerializer.Serialize(requirements) + configured + (File.Exists(ConfigurationPath) ? File.GetLastWriteTimeUtc(ConfigurationPath).Ticks : 0));
                lock (Attempts)
                {
                    // Returning here still releases the gate through the finally below.
                    if (Attempts.TryGetValue(attemptKey, out var last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(5)) return;
                    // Once the map exceeds 256 entries it is cleared entirely rather than trimmed.
                    if (Attempts.Count > 256) Attempts.Clear();
                    Attempts[attemptKey] = DateTime.UtcNow;
                }
                await Task.Run(async () =>
                {
                var missing = new List<OverlayFontRequirement>();
                var loaded = false;
                foreach (var req in requirements)
                {
                    if (LoadCachedFace(req)) loaded = true;
                    else if (ValidHash(req.Sha256) || !Installed(req)) missing.Add(req);
                }
                // Published before any network work, so cached fonts appear without waiting for
                // downloads.
                if (loaded) PublishAvailable();
                if (!configured) { SetStatus("Auto Font Sync is off. Bundled and cached fonts still work."); return; }
                if (missing.Count == 0) { SetStatus("Required fonts are available."); return; }
                // Without a configuration file, the catalog URL comes from the ELNENOR_FONTS_URL
                // environment variable or the built-in default. A file that deserializes to null
                // stops the sync.
                var config = File.Exists(ConfigurationPath) ? JsonSerializer.Deserialize<Configuration>(File.ReadAllText(ConfigurationPath), Json) : new Configuration { CatalogUrl = Environment.GetEnvironmentVariable("ELNENOR_FONTS_URL") ?? "https://elnenor.example/api/app-fonts.php", AllowedDownloadHosts = ["elnenor.example"] };
                if (config is null || !Https(config.CatalogUrl, out var catalogUri)) { SetStatus("Font server is not connected yet. Bundled and cached fonts still work."); return; }
                // The catalog is limited to 2 MiB and must declare version 1; anything else throws
                // into the outer catch, which sets the failure status.
                var catalog = JsonSerializer.Deserialize<Catalog>(await ReadLimitedAsync(catalogUri, 2 * 1024 * 1024), Json);
                if (catalog?.Version != 1 || catalog.Fonts is null) throw new InvalidDataException();
                var hosts = config.AllowedDownloadHosts ?? [];
                var synced = 0;
                foreach (var req in missing)
                {
                    if (!Enabled) break;
                    // First an exact face match, which must also have the same hash when one is
                    // pinned. Otherwise any font of the family with the same hash, or, when
                    // nothing is pinned, its Normal/Normal face.
                    var entry = catalog.Fonts.FirstOrDefault(f => Same(f.Family, req.Family) && Same(f.Weight, req.Weight) && Same(f.Style, req.Style) && (!ValidHash(req.Sha256) || Same(f.Sha256, req.Sha256)))
                        ?? catalog.Fonts.FirstOrDefault(f => Same(f.Family, req.Family) && (ValidHash(req.Sha256) ? Same(f.Sha256, req.Sha256) : Same(f.Weight, "Normal") && Same(f.Style, "Normal")));
                    // An entry is skipped unless it has a valid hash, a size from 12 bytes to the
                    // cap and an HTTPS URL whose host is the catalog host or in the allowed list.
                    if (entry is null || !ValidHash(entry.Sha256) || entry.SizeBytes is < 12 or > MaxFontBytes || !Https(entry.Url, out var uri) || (!Same(uri.Host, catalogUri.Host) && !hosts.Any(h => Same(h, uri.Host)))) continue;
                    var extension = Path.GetExtension(entry.FileName).ToLowerInvariant();
                    if (extension is not (".ttf" or ".otf")) continue;
                    var dir = FamilyDirectory(entry.Family);
                    var target = Path.Combine(dir, entry.Sha256.ToLowerInvariant() + extension);
                    var info = new FileInfo(target);
                    var bytes = info.Exists && info.Length <= MaxFontBytes ? File.ReadAllBytes(target) : null;
                    // An existing cached file is reused only when its size and SHA-256 match the
                    // catalog; otherwise the font is downloaded.
                    if (bytes is null || bytes.Length != entry.SizeBytes || !Same(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), entry.Sha256)) bytes = await ReadLimitedAsync(uri, MaxFontBytes);
                    // Bytes from either source must match the catalog size and hash and start with
                    // a font signature.
                    if (bytes.Length != entry.SizeBytes || !Same(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), entry.Sha256) || !ValidHeader(bytes)) continue;
                    Directory.CreateDirectory(dir);
                    if (!Enabled) break;
                    // Writing to a unique temporary file and then moving it over the target means
                    // readers never see a partial font; the finally removes the temporary file if
                    // the move failed.
                    var partial = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try { File.WriteAllBytes(partial, bytes); File.Move(partial, target, true); }
                    finally { if (File.Exists(partial)) File.Delete(partial); }
                    // A file whose internal family names do not include the catalog family is
                    // deleted and not recorded.
                    if (!FontMatches(target, entry.Family)) { File.Delete(target); continue; }
                    var cachedEntry = new FontEntry { Family = entry.Family, Weight = entry.Weight, Style = entry.Style, Sha256 = entry.Sha256, FileName = entry.FileName, SizeBytes = entry.SizeBytes };
                    File.WriteAllText(Path.Combine(dir, Digest(FaceKey(entry.Family, entry.Weight, entry.Style)) + ".json"), JsonSerializer.Serialize(cachedEntry, Json));
                    // When a fallback face was chosen, a second metadata file under the requested
                    // face key lets the next LoadCachedFace find it offline.
                    if (FaceKey(req.Family, req.Weight, req.Style) != FaceKey(entry.Family, entry.Weight, entry.Style)) File.WriteAllText(Path.Combine(dir, Digest(FaceKey(req.Family, req.Weight, req.Style)) + ".json"), JsonSerializer.Serialize(cachedEntry, Json));
                    lock (Ready) Ready[entry.Family] = target; synced++;
                }
                if (synced > 0) PublishAvailable();
                SetStatus(synced == missing.Count ? "Required fonts are available." : "Some fonts are unavailable. Available fonts will be used; retry after connecting the font server.");
                }).ConfigureAwait(false);
            }
            finally { Gate.Release(); }
        }
        catch { SetStatus("Font sync could not finish. Cached fonts remain available; you can retry."); }
    }

    /// <summary>
    /// Returns true and records the file in Ready when a verified cached file exists for the face.
    /// A pinned hash is tried first through ResolveCachedAsset, then the face's metadata file; any
    /// exception yields false.
    /// </summary>
    private static bool LoadCachedFace(OverlayFontRequirement req)
    {
        try
        {
            if (ValidHash(req.Sha256))
            {
                var exact = ResolveCachedAsset(req.Family, "", req.Sha256);
                // The content is hashed again, so a file whose name matches the hash but whose
                // bytes do not is rejected.
                if (File.Exists(exact) && Same(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(exact))), req.Sha256)) { lock (Ready) Ready[req.Family] = exact; return true; }
            }
            var dir = FamilyDirectory(req.Family);
            var metadata = Path.Combine(dir, Digest(FaceKey(req.Family, req.Weight, req.Style)) + ".json");
            if (!File.Exists(metadata)) return false;
            var entry = JsonSerializer.Deserialize<FontEntry>(File.ReadAllText(metadata), Json);
            if (entry is null || !ValidHash(entry.Sha256) || (ValidHash(req.Sha256) && !Same(req.Sha256, entry.Sha256))) return false;
            var extension = Path.GetExtension(entry.FileName).ToLowerInvariant();
            if (extension is not (".ttf" or ".otf")) return false;
            var file = Path.Combine(dir, entry.Sha256.ToLowerInvariant() + extension);
            var info = new FileInfo(file);
            // Size is checked against the metadata and the cap before the whole file is read.
            if (!info.Exists || info.Length != entry.SizeBytes || info.Length > MaxFontBytes) return false;
            var bytes = File.ReadAllBytes(file);
            if (!Same(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), entry.Sha256)) return false;
            lock (Ready) Ready[req.Family] = file;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Matches the family by Source ignoring case, then requires a typeface with exactly the parsed
    /// weight and style; unparsable names throw and yield false.
    /// </summary>
    private static bool Installed(OverlayFontRequirement req)
    {
        try
        {
            var family = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => Same(f.Source, req.Family));
            if (family is null) return false;
            var weight = (FontWeight)new FontWeightConverter().ConvertFromInvariantString(req.Weight);
            var style = (FontStyle)new FontStyleConverter().ConvertFromInvariantString(req.Style);
            return family.GetTypefaces().Any(t => t.Weight == weight && t.Style == style);
        }
        catch { return false; }
    }
    /// <summary>
    /// True when any localized family name in the file equals the expected family, ignoring case.
    /// </summary>
    private static bool FontMatches(string path, string family) => Fonts.GetFontFamilies(new Uri(Path.GetDirectoryName(path)! + Path.DirectorySeparatorChar), "./" + Path.GetFileName(path)).Any(f => f.FamilyNames.Values.Any(n => Same(n, family)));
    /// <summary>
    /// Requires at least 12 bytes and a leading four-byte sfnt tag: 0x00010000, "OTTO", "true" or
    /// "ttcf".
    /// </summary>
    private static bool ValidHeader(byte[] b) => b.Length >= 12 && (b[0] == 0 && b[1] == 1 && b[2] == 0 && b[3] == 0 || System.Text.Encoding.ASCII.GetString(b, 0, 4) is "OTTO" or "true" or "ttcf");
    /// <summary>
    /// Accepts only absolute HTTPS URIs with no user info and a non-loopback host.
    /// </summary>
    private static bool Https(string url, out Uri uri) => Uri.TryCreate(url, UriKind.Absolute, out uri!) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) && !uri.IsLoopback;
    private static async Task<byte[]> ReadLimitedAsync(Uri uri, int limit)
    {
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // A declared Content-Length above the limit fails before any body is read; the loop below
        // enforces the limit when the header is absent or wrong.
        response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException();
        await using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[16384];
        // A separate 30-second budget for reading the body.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException();
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Status changes are posted to the UI dispatcher; with no running Application, the status is
    /// not updated.
    /// </summary>
    private static void SetStatus(string value) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { Status = value; StatusChanged?.Invoke(); });
    private static void PublishAvailable() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => FontsAvailable?.Invoke());
    public sealed class Configuration
    {
        public string CatalogUrl { get; set; } = "";
        public List<string> AllowedDownloadHosts { get; set; } = [];
    }
    /// <summary>
    /// A catalog that omits Version deserializes as 1.
    /// </summary>
    public sealed class Catalog
    {
        public int Version { get; set; } = 1;
        public List<FontEntry> Fonts { get; set; } = [];
    }
    /// <summary>
    /// Used both for catalog entries and for the cached metadata files; only catalog entries supply
    /// Url.
    /// </summary>
    public sealed class FontEntry
    {
        public string Family { get; set; } = "";
        public string Weight { get; set; } = "Normal";
        public string Style { get; set; } = "Normal";
        public string Sha256 { get; set; } = "";
        public string Url { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
    }
}
