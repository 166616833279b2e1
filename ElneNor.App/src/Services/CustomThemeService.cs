/*
 * Manages theme packs kept as folders, each holding a theme.json manifest plus SVG or PNG files.
 * ListInstalled scans the built-in folder, then the legacy roaming folder, then the local user
 * folder, and caches the merged list under CacheGate. Import and Delete change the disk and then
 * clear that cache so the next read rescans. Import unpacks a .fpsvtheme zip into a temporary
 * ".import-" folder, validates the manifest, artwork and icons there, and only then moves the
 * folder into place, so a failed import leaves no theme folder behind. Themes are addressed by
 * codes made of "pack:" followed by the manifest id.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace ElneNor.App.Services;

/// <summary>
/// A theme found on disk. Code is "pack:" plus the manifest id, Folder is the directory its files
/// were read from, and BuiltIn marks themes from the application folder, which Delete refuses to
/// remove. PreviewBrush loads the preview artwork from Folder again on every access.
/// </summary>
public sealed record InstalledAppTheme(string Code, AppThemeManifest Manifest, string Folder, bool BuiltIn)
{
    public string Name => Manifest.Name;
    public Brush PreviewBrush => ShellThemeService.LoadThemeArtwork(Folder, Manifest.PreviewSvg, string.Empty);
    private static string SafeFile(string? value)
        => Path.GetFileName(value ?? string.Empty);
}

public static class CustomThemeService
{
    /// <summary>
    /// Per-user local folder that Import writes into and OpenFolder shows.
    /// </summary>
    public static string UserRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElneNor", "Themes");
    /// <summary>
    /// Older per-user roaming location, still read and deletable but never written by Import.
    /// </summary>
    private static string LegacyUserRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ElneNor", "Themes");
    /// <summary>
    /// Themes shipped next to the executable, listed with BuiltIn set.
    /// </summary>
    public static string BuiltInRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Themes");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Guards only the reads and writes of _installedCache. The disk scan in ListInstalled runs
    /// outside the lock, so two callers may both scan, and the later one stores its result.
    /// </summary>
    private static readonly object CacheGate = new();
    private static IReadOnlyList<InstalledAppTheme>? _installedCache;
    /// <summary>
    /// Caps both the package file size and the running sum of declared entry sizes during
    /// extraction.
    /// </summary>
    private const long MaxPackageBytes = 12L * 1024L * 1024L;
    /// <summary>
    /// Per-file cap, applied to zip entries and again to PNG files on disk.
    /// </summary>
    private const long MaxEntryBytes = 4L * 1024L * 1024L;
    private const int MaxEntries = 32;

    public static IReadOnlyList<InstalledAppTheme> ListInstalled()
    {
        lock (CacheGate)
        {
            if (_installedCache != null)
                return _installedCache;
        }
        var items = new List<InstalledAppTheme>();
        ReadRoot(BuiltInRoot, builtIn: true, items);
        ReadRoot(LegacyUserRoot, builtIn: false, items);
        ReadRoot(UserRoot, builtIn: false, items);
        // GroupBy keeps source order within each group, so Last picks the copy from the root read
        // last. A user pack with id "ocean" therefore hides a built-in "ocean", and a local copy
        // hides a legacy one. The merged list is sorted by display name.
        var result = items.GroupBy(x => x.Manifest.Id, StringComparer.OrdinalIgnoreCase)
                          .Select(g => g.Last())
                          .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                          .ToArray();
        lock (CacheGate)
            _installedCache = result;
        return result;
    }

    /// <summary>
    /// Resolves a code such as "pack:ocean" to the id "ocean" by cutting off the five characters of
    /// "pack:", then matches ids without regard to case. Assets and PNG icons are validated again
    /// on every call, so a theme whose files changed after listing yields false instead of
    /// throwing.
    /// </summary>
    public static bool TryGet(string? code, out InstalledAppTheme? theme)
    {
        theme = null;
        if (string.IsNullOrWhiteSpace(code) || !code.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
            return false;
        string id = code[5..];
        var candidate = ListInstalled().FirstOrDefault(x =>
            x.Manifest.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (candidate == null)
            return false;
        try { ValidateAssets(candidate.Folder, candidate.Manifest); ValidatePngIcons(candidate.Folder); }
        catch { return false; }
        theme = candidate;
        return true;
    }

    /// <summary>
    /// Checks the file's existence, extension and size, then reads and validates the manifest
    /// inside the zip. It extracts the allowed files flat into a temporary folder, validates them
    /// on disk, and moves the folder to UserRoot under the manifest id.
    /// </summary>
    public static InstalledAppTheme Import(string packagePath)
    {
        var fileInfo = new FileInfo(packagePath);
        if (!fileInfo.Exists) throw new FileNotFoundException("Theme package was not found.", packagePath);
        if (!fileInfo.Extension.Equals(".fpsvtheme", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Select a .fpsvtheme package.");
        if (fileInfo.Length <= 0 || fileInfo.Length > MaxPackageBytes)
            throw new InvalidDataException("Theme package is empty or larger than 12 MB.");
        Directory.CreateDirectory(UserRoot);
        using var archive = ZipFile.OpenRead(fileInfo.FullName);
        // A package with no entries or more than 32 entries is rejected before anything is read.
        if (archive.Entries.Count > MaxEntries || archive.Entries.Count == 0)
            throw new InvalidDataException("Theme package has an invalid file count.");
        // The manifest may sit at the zip root or exactly one folder deep, as in
        // "ocean/theme.json". Deeper paths do not match, and a manifest over 64 KB is rejected.
        var manifestEntry = archive.Entries.FirstOrDefault(x =>
            x.FullName.Equals("theme.json", StringComparison.OrdinalIgnoreCase)
            || (x.FullName.EndsWith("/theme.json", StringComparison.OrdinalIgnoreCase)
                && x.FullName.Count(c => c == '/') == 1));
        if (manifestEntry == null || manifestEntry.Length > 64 * 1024)
            throw new InvalidDataException("theme.json is missing or invalid.");
        AppThemeManifest manifest;
        using (var stream = manifestEntry.Open())
            manifest = JsonSerializer.Deserialize<AppThemeManifest>(stream, JsonOptions)
                       ?? throw new InvalidDataException("theme.json could not be read.");
        ValidateManifest(manifest);

        // The prefix is empty or a single folder such as "ocean/". Every extracted entry must
        // start with it.
        string prefix = manifestEntry.FullName[..^"theme.json".Length];
        string finalFolder = Path.Combine(UserRoot, manifest.Id);
        // A unique temporary folder name. ReadRoot skips ".import-" folders, so a leftover one is
        // never listed.
        string incomingFolder = Path.Combine(UserRoot, ".import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(incomingFolder);
        try
        {
            long total = 0;
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue; // directory entry
                if (!entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Theme package contains an unexpected folder.");
                // With prefix "ocean/", the entry "ocean/icons/home.png" gives raw
                // "icons/home.png" and fileName "home.png", so the icons subfolder is flattened
                // into the theme folder. Any other nesting leaves a slash and fails the next
                // check.
                string raw = entry.FullName[prefix.Length..];
                string fileName = raw.StartsWith("icons/", StringComparison.OrdinalIgnoreCase)
                    ? raw["icons/".Length..] : raw;
                if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('/') || fileName.Contains('\\')
                    || fileName is "." or ".." || Path.GetFileName(fileName) != fileName)
                    throw new InvalidDataException("Theme package contains an unsafe path.");
                // Because of flattening, "home.png" and "icons/home.png" collide here. The set
                // ignores case, so names differing only in case are also rejected.
                if (!fileNames.Add(fileName))
                    throw new InvalidDataException("Theme contains a duplicate filename: " + fileName);
                string extension = Path.GetExtension(fileName).ToLowerInvariant();
                if (extension is not ".json" and not ".svg" and not ".png")
                    throw new InvalidDataException("Theme contains a blocked file type: " + extension);
                // theme.json is the only JSON file allowed.
                if (extension == ".json" && fileName != "theme.json")
                    throw new InvalidDataException("Theme contains a blocked file type: " + extension);
                // Length is the uncompressed size declared in the zip entry.
                if (entry.Length < 0 || entry.Length > MaxEntryBytes)
                    throw new InvalidDataException("Theme file is too large: " + fileName);
                total += entry.Length;
                if (total > MaxPackageBytes)
                    throw new InvalidDataException("Theme content is too large.");
                entry.ExtractToFile(Path.Combine(incomingFolder, fileName), overwrite: true);
            }
            // Validation runs on the extracted copies, before anything is placed under the final
            // name.
            ValidateAssets(incomingFolder, manifest);
            ValidatePngIcons(incomingFolder);
            if (Directory.Exists(finalFolder))
            {
                // Do not replace an installed pack with the same ID: give the incoming pack
                // a fresh ID so the existing folder stays untouched.
                string baseId = manifest.Id.Length > 31 ? manifest.Id[..31].TrimEnd('-') : manifest.Id;
                string suffix = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                manifest.Id = baseId + "-" + suffix;
                finalFolder = Path.Combine(UserRoot, manifest.Id);
                // The manifest is rewritten so the stored id matches the new folder name when
                // ReadRoot reads it later.
                File.WriteAllText(Path.Combine(incomingFolder, "theme.json"),
                    JsonSerializer.Serialize(manifest, JsonOptions));
            }
            Directory.Move(incomingFolder, finalFolder);
            InvalidateCache();
            return new InstalledAppTheme("pack:" + manifest.Id, manifest, finalFolder, false);
        }
        catch
        {
            // Cleanup is best effort. Any failure in it is swallowed, and the original exception
            // is rethrown.
            try { if (Directory.Exists(incomingFolder)) Directory.Delete(incomingFolder, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Removes a user theme only when its folder is exactly UserRoot or LegacyUserRoot joined with
    /// the manifest id. Any other folder throws, and built-in themes are refused.
    /// </summary>
    public static void Delete(InstalledAppTheme theme)
    {
        if (theme.BuiltIn) throw new InvalidOperationException("A built-in theme cannot be deleted.");
        string expected = Path.GetFullPath(Path.Combine(UserRoot, theme.Manifest.Id));
        if (!Path.GetFullPath(theme.Folder).Equals(expected, StringComparison.OrdinalIgnoreCase)
            && !Path.GetFullPath(theme.Folder).Equals(Path.GetFullPath(Path.Combine(LegacyUserRoot, theme.Manifest.Id)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid theme folder.");
        Directory.Delete(theme.Folder, recursive: true);
        InvalidateCache();
    }

    /// <summary>Drops the installed-themes cache so the next access re-reads disk.</summary>
    private static void InvalidateCache()
    {
        lock (CacheGate)
            _installedCache = null;
    }

    public static void OpenFolder()
    {
        Directory.CreateDirectory(UserRoot);
        Process.Start(new ProcessStartInfo("explorer.exe", UserRoot) { UseShellExecute = true });
    }

    /// <summary>
    /// A folder without theme.json, or one whose manifest fails to parse or validate, is skipped
    /// silently, so one bad folder does not hide the others.
    /// </summary>
    private static void ReadRoot(string root, bool builtIn, List<InstalledAppTheme> result)
    {
        if (!Directory.Exists(root)) return;
        foreach (string folder in Directory.GetDirectories(root))
        {
            // Half-finished import from a previous run — never offer it as a theme.
            if (Path.GetFileName(folder).StartsWith(".import-", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                string manifestPath = Path.Combine(folder, "theme.json");
                if (!File.Exists(manifestPath)) continue;
                var manifest = JsonSerializer.Deserialize<AppThemeManifest>(File.ReadAllText(manifestPath), JsonOptions);
                if (manifest == null) continue;
                ValidateManifest(manifest);
                result.Add(new InstalledAppTheme("pack:" + manifest.Id, manifest, folder, builtIn));
            }
            catch { }
        }
    }

    /// <summary>
    /// The id must be 2 to 48 characters: a lowercase letter or digit, then lowercase letters,
    /// digits or hyphens. All four artwork names must be present, flat filenames ending in .svg or
    /// .png. Only the names are checked here; ValidateAssets checks the files themselves.
    /// </summary>
    private static void ValidateManifest(AppThemeManifest manifest)
    {
        if (!Regex.IsMatch(manifest.Id ?? string.Empty, "^[a-z0-9][a-z0-9-]{1,47}$"))
            throw new InvalidDataException("Theme id must use lowercase letters, numbers and hyphens.");
        if (string.IsNullOrWhiteSpace(manifest.Name) || manifest.Name.Length > 64)
            throw new InvalidDataException("Theme name is missing or too long.");
        foreach (string color in PaletteColors(manifest))
            if (!ShellThemeService.IsValidColor(color))
                throw new InvalidDataException("Theme contains an invalid colour.");
        foreach (string asset in new[] { manifest.BackgroundSvg, manifest.SidebarSvg, manifest.HeaderSvg, manifest.PreviewSvg })
        {
            if (string.IsNullOrWhiteSpace(asset) || Path.GetFileName(asset) != asset)
                throw new InvalidDataException("Theme asset names must be flat image filenames.");
            string ext = Path.GetExtension(asset).ToLowerInvariant();
            if (ext != ".svg" && ext != ".png")
                throw new InvalidDataException("Theme artwork must use PNG or SVG files.");
        }
    }

    /// <summary>
    /// Each named asset must exist in the folder. SVGs are passed to SafeSvgThemeLoader.Load and
    /// PNGs to ValidatePngImage, and any exception either raises reaches the caller.
    /// </summary>
    private static void ValidateAssets(string folder, AppThemeManifest manifest)
    {
        foreach (string asset in new[] { manifest.BackgroundSvg, manifest.SidebarSvg, manifest.HeaderSvg, manifest.PreviewSvg })
        {
            if (string.IsNullOrWhiteSpace(asset)) continue;
            string path = Path.Combine(folder, Path.GetFileName(asset));
            if (!File.Exists(path))
                throw new InvalidDataException("Theme asset is missing: " + asset);
            if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
                SafeSvgThemeLoader.Load(path);
            else if (Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase))
                ValidatePngImage(path);
        }
    }

    /// <summary>
    /// Checks every PNG at the top of the folder, including icons the manifest does not name. After
    /// flattening, that covers all extracted images.
    /// </summary>
    private static void ValidatePngIcons(string folder)
    {
        foreach (string path in Directory.GetFiles(folder, "*.png"))
        {
            var info = new FileInfo(path);
            if (info.Length <= 0 || info.Length > MaxEntryBytes)
                throw new InvalidDataException("Theme icon exceeds size limit: " + info.Name);
            ValidatePngImage(path);
        }
    }

    /// <summary>
    /// Decodes the whole image. OnLoad makes decoding finish before the stream is disposed. The
    /// image must have exactly one frame and be 16 to 4096 pixels on each side.
    /// </summary>
    private static void ValidatePngImage(string path)
    {
        using var stream = File.OpenRead(path);
        var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1 ||
            decoder.Frames[0].PixelWidth < 16 || decoder.Frames[0].PixelWidth > 4096 ||
            decoder.Frames[0].PixelHeight < 16 || decoder.Frames[0].PixelHeight > 4096)
            throw new InvalidDataException("Theme PNG dimensions are invalid: " + Path.GetFileName(path));
    }

    /// <summary>
    /// The nineteen palette entries that ValidateManifest checks one by one with
    /// ShellThemeService.IsValidColor.
    /// </summary>
    internal static IEnumerable<string> PaletteColors(AppThemeManifest m) => new[]
    {
        m.Background, m.Sidebar, m.Card, m.Card2, m.Field, m.Hover, m.Border, m.BorderSoft,
        m.Text, m.TextDim, m.TextFaint, m.TextOnAccent, m.Accent, m.AccentHigh, m.AccentDim,
        m.TitleBar, m.ButtonHover, m.ScrollThumb, m.IconSlot
    };
}
