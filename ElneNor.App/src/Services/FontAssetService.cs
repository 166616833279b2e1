/*
 * Copies the TrueType and OpenType fonts found under a downloaded overlay folder into a per-user
 * cache keyed by content hash, then points the overlay's layout files at the cached copies.
 * PrepareDownloadedOverlay builds a map from each source font path to its cached path and hash.
 * Bind and FindCached use that map to resolve the font of each layout and widget, by relative
 * path, by file name, or by family, weight and style. A layout file is rewritten only when one of
 * its bindings actually changed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ElneNor.Core.Models;

namespace ElneNor.App.Services;

public static class FontAssetService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// IsValidFont rejects fonts larger than 25 MiB (26,214,400 bytes) before they are hashed or
    /// copied.
    /// </summary>
    private const long MaxFontBytes = 25L * 1024 * 1024;

    public static string CacheRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneNor", "FontCache");

    public static void PrepareDownloadedOverlay(string overlayRoot)
    {
        if (!Directory.Exists(overlayRoot)) return;
        Directory.CreateDirectory(CacheRoot);
        // Keys are the original source paths, compared ignoring case; FindCached resolves layout
        // references against these keys, never against the cached copies.
        var cached = new Dictionary<string, (string File, string Hash)>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in Directory.GetFiles(overlayRoot, "*", SearchOption.AllDirectories).Where(IsFontExtension))
        {
            if (!IsValidFont(source)) continue;
            // Lowercase hex SHA-256 of the whole file: it names the cache subfolder and is stored
            // in the layout as FontAssetHash.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).ToLowerInvariant();
            // Each font gets a folder named by its hash, so two fonts with the same file name but
            // different content never overwrite each other.
            var dir = Path.Combine(CacheRoot, hash);
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, Path.GetFileName(source));
            // Overwriting is harmless, because the same hash and file name can only mean the same
            // content, for instance when an overlay is prepared twice.
            File.Copy(source, dest, true);
            cached[source] = (dest, hash);
            FontSyncService.RegisterBundledFont(dest);
        }
        // With no cached font, no binding can change, so layout files are left untouched.
        if (cached.Count == 0) return;
        foreach (var jsonFile in Directory.GetFiles(overlayRoot, "*.fpsv.json", SearchOption.AllDirectories))
        {
            // Any read, parse or write failure skips only this layout; the other layout files are
            // still processed.
            try
            {
                var layout = JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(jsonFile));
                if (layout is null || !Bind(layout, jsonFile, overlayRoot, cached)) continue;
                // Writing to a side file and then moving it over the original means a failed write
                // leaves the existing layout as it was.
                var tmp = jsonFile + ".fontcache.tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(layout, Json));
                File.Move(tmp, jsonFile, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Rebinds the layout's own font and every widget's font, writes the resolved path and hash
    /// back into the model, and reports whether any of them differ from what was stored.
    /// </summary>
    private static bool Bind(OverlayLayout layout, string jsonFile, string root, Dictionary<string, (string File, string Hash)> cached)
    {
        var changed = false;
        (string Asset, string Hash, bool Changed) BindOne(string asset, string hash, string family, string weight, string style)
        {
            var match = FindCached(asset, family, weight, style, jsonFile, root, cached);
            if (match is null) return (asset, hash, false);
            var file = cached[match];
            // The binding counts as changed when the path differs ignoring case or the hash
            // differs, so a layout already bound to the same cached copy is not rewritten.
            var same = asset.Equals(file.File, StringComparison.OrdinalIgnoreCase) && hash == file.Hash;
            return (file.File, file.Hash, !same);
        }
        var rootResult = BindOne(layout.FontAsset, layout.FontAssetHash, layout.FontFamily, "Normal", "Normal");
        layout.FontAsset = rootResult.Asset; layout.FontAssetHash = rootResult.Hash; changed |= rootResult.Changed;
        foreach (var w in layout.Widgets)
        {
            // Empty widget fields fall back: family to the layout's, style to Normal, and weight
            // to Bold for fps, text, circle, gauge and graph widgets, otherwise Normal; so a gauge
            // with no weight needs a Bold face.
            var result = BindOne(w.FontAsset, w.FontAssetHash,
                string.IsNullOrWhiteSpace(w.FontFamily) ? layout.FontFamily : w.FontFamily,
                string.IsNullOrWhiteSpace(w.FontWeight) ? (w.Type is "fps" or "text" or "circle" or "gauge" or "graph" ? "Bold" : "Normal") : w.FontWeight,
                string.IsNullOrWhiteSpace(w.FontStyle) ? "Normal" : w.FontStyle);
            w.FontAsset = result.Asset; w.FontAssetHash = result.Hash; changed |= result.Changed;
        }
        return changed;
    }
    private static string? FindCached(string asset, string family, string weight, string style, string jsonFile, string root, Dictionary<string, (string File, string Hash)> cached)
    {
        if (!string.IsNullOrWhiteSpace(asset))
        {
            // For a named asset, the path is tried relative to the layout file's folder, then
            // relative to the overlay root, with forward slashes turned into the platform
            // separator; an exact key wins.
            foreach (var candidate in new[] { Path.Combine(Path.GetDirectoryName(jsonFile)!, asset.Replace('/', Path.DirectorySeparatorChar)), Path.Combine(root, asset.Replace('/', Path.DirectorySeparatorChar)) })
                if (cached.ContainsKey(candidate)) return candidate;
            // Otherwise any cached font with the same file name is taken, ignoring case; a named
            // asset never falls through to the family search below.
            return cached.Keys.FirstOrDefault(p => Path.GetFileName(p).Equals(Path.GetFileName(asset), StringComparison.OrdinalIgnoreCase));
        }
        // With no asset name, each cached font is opened through WPF and taken when a family name
        // equals the wanted one and one of its glyph typefaces matches the weight and style
        // exactly.
        foreach (var file in cached.Keys)
        {
            try
            {
                var families = System.Windows.Media.Fonts.GetFontFamilies(new Uri(Path.GetDirectoryName(file)! + Path.DirectorySeparatorChar), "./" + Path.GetFileName(file));
                var wantedWeight = (System.Windows.FontWeight)new System.Windows.FontWeightConverter().ConvertFromInvariantString(weight)!;
                var wantedStyle = (System.Windows.FontStyle)new System.Windows.FontStyleConverter().ConvertFromInvariantString(style)!;
                if (families.Any(f => f.FamilyNames.Values.Any(n => n.Equals(family, StringComparison.OrdinalIgnoreCase)) && f.GetTypefaces().Any(t => t.TryGetGlyphTypeface(out var gt) && gt.Weight == wantedWeight && gt.Style == wantedStyle))) return file;
            }
            catch { }
        }
        return null;
    }

    private static bool IsFontExtension(string path) => Path.GetExtension(path).Equals(".ttf", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".otf", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts files from 12 bytes up to MaxFontBytes whose first four bytes equal one of four
    /// fixed signatures; any I/O error counts as invalid.
    /// </summary>
    private static bool IsValidFont(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length < 12 || info.Length > MaxFontBytes) return false;
            Span<byte> magic = stackalloc byte[4];
            using var f = File.OpenRead(path);
            if (f.Read(magic) != magic.Length) return false;
            return magic.SequenceEqual(new byte[] { 0, 1, 0, 0 }) || "OTTO"u8.SequenceEqual(magic) || "ttcf"u8.SequenceEqual(magic) || "true"u8.SequenceEqual(magic);
        }
        catch { return false; }
    }
}
