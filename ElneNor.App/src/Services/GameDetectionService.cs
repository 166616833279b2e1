/*
 * Finds installed PC games and keeps a list of them on disk. It reads Steam library manifests,
 * Epic manifest files, GOG, Ubisoft and Windows uninstall registry keys, and XboxGames folders on
 * fixed drives, and re-adds manually added games from the saved list. Each source yields
 * candidates, and PickExecutable chooses the main exe for each. ScanAsync merges the candidates
 * and removes duplicates by full exe path. Each game is matched against a compatibility catalog
 * that is fetched over HTTP, with a local file used when the fetch fails. It then extracts icons,
 * resolves artwork and saves the list as JSON under LocalApplicationData\ElneNor\Games.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElneNor.App.Models;
using Microsoft.Win32;

namespace ElneNor.App.Services;

public sealed class GameDetectionService
{
    /// <summary>
    /// One client is shared by every instance, and catalog requests give up after 12 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// The same options are used to read and write both cache files, so property names match
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// These are matched as substrings of the exe file name, ignoring case, so "config" also
    /// excludes names like "GameConfigTool.exe".
    /// </summary>
    private static readonly string[] ExcludedExeParts =
    {
        "unins", "uninstall", "crash", "report", "redist", "setup", "install", "launcher", "bootstrap",
        "helper", "service", "benchmark", "config", "unitycrashhandler", "easyanticheat", "beservice",
        "vc_redist"
    };
    /// <summary>
    /// The ELNENOR_CATALOG_URL environment variable, when set, replaces the built-in address. The
    /// value is read once per process.
    /// </summary>
    private static readonly string CatalogUrl =
        Environment.GetEnvironmentVariable("ELNENOR_CATALOG_URL") ?? "https://catalog.example/api/supported-games.php";
    private readonly string _root;
    private readonly string _catalogCache;
    private readonly string _gamesCache;
    private readonly string _iconDirectory;
    private readonly GameArtworkService _artwork;

    /// <summary>
    /// Creates the data and icon folders up front, because ExtractIcon and the cache writers assume
    /// they exist.
    /// </summary>
    public GameDetectionService()
    {
        _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneNor", "Games");
        _catalogCache = Path.Combine(_root, "compatibility-catalog.json");
        _gamesCache = Path.Combine(_root, "detected-games.json");
        _iconDirectory = Path.Combine(_root, "Icons");
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(_iconDirectory);
        _artwork = new GameArtworkService(_root);
    }

    /// <summary>
    /// Returns an empty list when the file is missing, unreadable or not valid JSON. The first run
    /// and a corrupt cache therefore look the same.
    /// </summary>
    public IReadOnlyList<DetectedGame> LoadCachedGames()
    {
        try
        {
            return JsonSerializer.Deserialize<List<DetectedGame>>(File.ReadAllText(_gamesCache), JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The order of sources below sets priority: when two candidates share an exe path, GroupBy
    /// keeps the first one. So Steam wins over later sources, and saved manual entries come last.
    /// </summary>
    public async Task<IReadOnlyList<DetectedGame>> ScanAsync(CancellationToken cancellationToken = default)
    {
        var catalog = await LoadCatalogAsync(cancellationToken).ConfigureAwait(false);
        List<GameCandidate> candidates =
        [
            .. ScanSteam(),
            .. ScanEpic(),
            .. ScanGog(),
            .. ScanUbisoft(),
            .. ScanXboxGames(),
            .. ScanUninstallRegistry(),
            .. LoadCachedGames().Where(x => x.IsManual && File.Exists(x.ExecutablePath)).Select(x => new GameCandidate(x.Name, x.ExecutablePath, x.Launcher, true))
        ];

        // Paths are compared after GetFullPath and ignoring case. Supported games are listed
        // first, then Limited, Unknown and NotSupported, with names sorted alphabetically within
        // each group.
        var result = candidates
            .Where(x => File.Exists(x.ExecutablePath))
            .GroupBy(x => Path.GetFullPath(x.ExecutablePath), StringComparer.OrdinalIgnoreCase)
            .Select(x => BuildDetectedGame(x.First(), catalog))
            .OrderBy(x => StatusOrder(x.Status))
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Artwork is resolved before saving, so the JSON holds the final IconPath and
        // ArtworkProvider.
        await ResolveArtworkAsync(result, cancellationToken).ConfigureAwait(false);
        await SaveGamesAsync(result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Returns null for a missing file or anything not ending in ".exe". The name is taken from
    /// ProductName, then FileDescription, then the file name.
    /// </summary>
    public async Task<DetectedGame?> AddManualAsync(string executablePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(executablePath) || !executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        var info = FileVersionInfo.GetVersionInfo(executablePath);
        var name = FirstMeaningful(info.ProductName, info.FileDescription, Path.GetFileNameWithoutExtension(executablePath));
        var catalog = await LoadCatalogAsync(cancellationToken).ConfigureAwait(false);
        var game = BuildDetectedGame(new GameCandidate(name, executablePath, "Manual", true), catalog);
        var fallback = game.IconPath;
        game.IconPath = await _artwork.ResolveAsync(game.Name, game.ExecutableName, fallback, cancellationToken).ConfigureAwait(false);
        // ResolveAsync hands back the fallback when it has nothing better. An unchanged path
        // therefore means the executable's own icon is used.
        game.ArtworkProvider = string.Equals(game.IconPath, fallback, StringComparison.OrdinalIgnoreCase) ? "Executable" : "SteamGridDB";
        // Any earlier entry with the same path string (ignoring case) is replaced, and the whole
        // list is rewritten instead of rescanning.
        var all = LoadCachedGames().Where(x => !x.ExecutablePath.Equals(executablePath, StringComparison.OrdinalIgnoreCase)).ToList();
        all.Add(game);
        await SaveGamesAsync(all, cancellationToken).ConfigureAwait(false);
        return game;
    }

    /// <summary>
    /// Tries the network first, then the last saved copy, then an empty catalog. With an empty
    /// catalog every game gets Unknown status and "Auto" graphics API.
    /// </summary>
    private async Task<List<GameCatalogEntry>> LoadCatalogAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Http.GetAsync(CatalogUrl, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var envelope = JsonSerializer.Deserialize<GameCatalogEnvelope>(json, JsonOptions);
            if (envelope?.Games is not null)
            {
                // The raw JSON is saved only after it parses into a non-null Games list, so a bad
                // response never overwrites a good cache.
                await File.WriteAllTextAsync(_catalogCache, json, cancellationToken).ConfigureAwait(false);
                return envelope.Games;
            }
        }
        catch
        {
            // Detection must never fail because of network issues.
        }

        try
        {
            var cached = await File.ReadAllTextAsync(_catalogCache, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<GameCatalogEnvelope>(cached, JsonOptions)?.Games ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Looks for a catalog entry whose executable list contains this exact file name. Only if none
    /// matches does it fall back to the looser name match in ProductMatches. Blank catalog launcher
    /// or API values fall back to the scanner's launcher and "Auto".
    /// </summary>
    private DetectedGame BuildDetectedGame(GameCandidate candidate, IReadOnlyList<GameCatalogEntry> catalog)
    {
        var exe = Path.GetFileName(candidate.ExecutablePath);
        var version = SafeVersionInfo(candidate.ExecutablePath);
        var match = catalog.FirstOrDefault(x => x.Executables.Any(e => e.Equals(exe, StringComparison.OrdinalIgnoreCase)))
                    ?? catalog.FirstOrDefault(x => ProductMatches(x.Name, candidate.Name, version));
        return new DetectedGame
        {
            Name = match?.Name ?? candidate.Name,
            ExecutableName = exe,
            ExecutablePath = candidate.ExecutablePath,
            InstallDirectory = Path.GetDirectoryName(candidate.ExecutablePath) ?? string.Empty,
            Launcher = string.IsNullOrWhiteSpace(match?.Launcher) ? candidate.Launcher : match!.Launcher,
            GraphicsApi = string.IsNullOrWhiteSpace(match?.GraphicsApi) ? "Auto" : match!.GraphicsApi,
            Status = ParseStatus(match?.Status),
            IconPath = ExtractIcon(candidate.ExecutablePath),
            IsManual = candidate.IsManual,
            LastSeenUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Changes each game in place. The semaphore lets at most four ResolveAsync calls run at once.
    /// Release is in finally so a failed lookup cannot leave slots taken.
    /// </summary>
    private async Task ResolveArtworkAsync(List<DetectedGame> games, CancellationToken cancellationToken)
    {
        using var concurrency = new SemaphoreSlim(4, 4);
        await Task.WhenAll(games.Select(async game =>
        {
            await concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var fallback = game.IconPath;
                game.IconPath = await _artwork.ResolveAsync(game.Name, game.ExecutableName, fallback, cancellationToken).ConfigureAwait(false);
                game.ArtworkProvider = string.Equals(game.IconPath, fallback, StringComparison.OrdinalIgnoreCase) ? "Executable" : "SteamGridDB";
            }
            finally
            {
                concurrency.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Each Steam root is checked for every library it lists. A game is yielded only when its
    /// manifest has both a name and an installdir and an exe is found under steamapps\common.
    /// </summary>
    private IEnumerable<GameCandidate> ScanSteam()
    {
        foreach (var root in SteamRoots())
        foreach (var library in SteamLibraries(root))
        {
            var steamApps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(steamApps)) continue;
            foreach (var manifest in SafeFiles(steamApps, "appmanifest_*.acf", SearchOption.TopDirectoryOnly))
            {
                var text = SafeRead(manifest);
                var name = VdfValue(text, "name");
                var dir = VdfValue(text, "installdir");
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(dir)) continue;
                var exe = PickExecutable(Path.Combine(steamApps, "common", dir), name);
                if (exe is not null) yield return new GameCandidate(name, exe, "Steam", false);
            }
        }
    }

    /// <summary>
    /// Uses LaunchExecutable relative to InstallLocation when present, with forward slashes
    /// converted. Otherwise it falls back to the exe picker. A bad manifest is skipped silently.
    /// </summary>
    private IEnumerable<GameCandidate> ScanEpic()
    {
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        foreach (var item in SafeFiles(manifests, "*.item", SearchOption.TopDirectoryOnly))
        {
            // The result is set inside the try and yielded after it, because C# does not allow
            // yield return inside a try block that has a catch.
            GameCandidate? candidate = null;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(item));
                var root = document.RootElement;
                var name = JsonString(root, "DisplayName");
                var installLocation = JsonString(root, "InstallLocation");
                var launchExecutable = JsonString(root, "LaunchExecutable");
                var exe = !string.IsNullOrWhiteSpace(launchExecutable) ? Path.Combine(installLocation, launchExecutable.Replace('/', Path.DirectorySeparatorChar)) : PickExecutable(installLocation, name);
                if (!string.IsNullOrWhiteSpace(name) && exe is not null && File.Exists(exe)) candidate = new GameCandidate(name, exe, "Epic Games", false);
            }
            catch
            {
            }
            if (candidate is not null) yield return candidate;
        }
    }

    private IEnumerable<GameCandidate> ScanGog()
    {
        // Opens the WOW6432Node path through the default registry view. If the key is missing, GOG
        // contributes nothing.
        using var games = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (games is null) yield break;
        foreach (var subKeyName in games.GetSubKeyNames())
        {
            using var game = games.OpenSubKey(subKeyName);
            // A missing gameName gives an empty name. PickExecutable then ranks candidates by size
            // alone, since every name contains the empty string.
            var name = game?.GetValue("gameName") as string ?? string.Empty;
            var exe = PickExecutable(game?.GetValue("path") as string ?? string.Empty, name);
            if (exe is not null) yield return new GameCandidate(name, exe, "GOG", false);
        }
    }

    private IEnumerable<GameCandidate> ScanUbisoft()
    {
        // Both registry views are read, so a game registered in both may be yielded twice.
        // ScanAsync removes the duplicate by path.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var installs = hklm.OpenSubKey(@"SOFTWARE\Ubisoft\Launcher\Installs");
            if (installs is null) continue;
            foreach (var sub in installs.GetSubKeyNames())
            {
                using var game = installs.OpenSubKey(sub);
                var dir = game?.GetValue("InstallDir") as string ?? string.Empty;
                // The trailing separator is trimmed so GetFileName returns the last folder name.
                // For example, "D:\Games\Far Cry 5\" gives "Far Cry 5", which is used as the name
                // hint.
                var exe = PickExecutable(dir, Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)));
                if (exe is not null)
                {
                    var info = SafeVersionInfo(exe);
                    var name = FirstMeaningful(info?.ProductName, info?.FileDescription, Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)));
                    yield return new GameCandidate(name, exe, "Ubisoft Connect", false);
                }
            }
        }
    }

    private IEnumerable<GameCandidate> ScanXboxGames()
    {
        // Only ready, fixed drives are checked, so removable and network drives are never walked.
        foreach (var drive in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
        {
            var xboxRoot = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
            string[] children;
            try { children = Directory.Exists(xboxRoot) ? Directory.GetDirectories(xboxRoot) : []; }
            catch { continue; }
            foreach (var child in children)
            {
                var content = Path.Combine(child, "Content");
                // Uses the Content subfolder when it exists, otherwise the game folder itself. The
                // folder name serves as the game name.
                var root = Directory.Exists(content) ? content : child;
                var name = Path.GetFileName(child);
                var exe = PickExecutable(root, name);
                if (exe is not null) yield return new GameCandidate(name, exe, "Xbox", false);
            }
        }
    }

    /// <summary>
    /// Searches all four hive and view pairs. An entry counts only with a display name, an install
    /// location and a publisher accepted by LooksLikeGamePublisher.
    /// </summary>
    private IEnumerable<GameCandidate> ScanUninstallRegistry()
    {
        (RegistryHive hive, RegistryView view)[] keys =
        [
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Registry32)
        ];

        foreach (var (hive, view) in keys)
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null) continue;
            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(sub);
                var publisher = key?.GetValue("Publisher") as string ?? string.Empty;
                var name = key?.GetValue("DisplayName") as string ?? string.Empty;
                var install = key?.GetValue("InstallLocation") as string ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(install) || !LooksLikeGamePublisher(publisher)) continue;
                var exe = PickExecutable(install, name);
                if (exe is not null) yield return new GameCandidate(name, exe, PublisherLauncher(publisher), false);
            }
        }
    }

    /// <summary>
    /// Registry paths use forward slashes and are converted. The HashSet drops duplicates across
    /// views and the Program Files (x86) fallback, ignoring case.
    /// </summary>
    private static IEnumerable<string> SteamRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var steam = hkcu.OpenSubKey(@"Software\Valve\Steam");
            if (steam?.GetValue("SteamPath") is string path) roots.Add(path.Replace('/', Path.DirectorySeparatorChar));
        }
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        if (Directory.Exists(fallback)) roots.Add(fallback);
        return roots;
    }

    /// <summary>
    /// The root is always included. Each "path" value in libraryfolders.vdf is added with doubled
    /// backslashes collapsed, so "D:\\\\SteamLibrary" becomes "D:\SteamLibrary". A missing file
    /// gives just the root.
    /// </summary>
    private static IEnumerable<string> SteamLibraries(string root)
    {
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        var vdf = SafeRead(Path.Combine(root, "steamapps", "libraryfolders.vdf"));
        foreach (Match match in Regex.Matches(vdf, "\\\"path\\\"\\s*\\\"(?<v>[^\\\"]+)\\\"", RegexOptions.IgnoreCase))
            libraries.Add(match.Groups["v"].Value.Replace("\\\\", @"\"));
        return libraries;
    }

    /// <summary>
    /// Walks all subfolders for exes that are not excluded and are over 512 KB. Names containing
    /// the normalized game name rank first, then larger files. For example, with name "Hollow
    /// Knight" → "hollowknight", a 20 MB "hollow_knight.exe" beats a 90 MB "tool.exe". Returns null
    /// if nothing qualifies.
    /// </summary>
    private static string? PickExecutable(string root, string name)
    {
        if (!Directory.Exists(root)) return null;
        var normalizedName = Normalize(name);
        return SafeFiles(root, "*.exe", SearchOption.AllDirectories)
            .Where(path => !ExcludedExeParts.Any(p => Path.GetFileName(path).Contains(p, StringComparison.OrdinalIgnoreCase)))
            .Select(path => new FileInfo(path))
            .Where(info => info.Exists && info.Length > 512 * 1024)
            .OrderByDescending(info => Normalize(Path.GetFileNameWithoutExtension(info.Name)).Contains(normalizedName, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(info => info.Length)
            .Select(info => info.FullName)
            .FirstOrDefault();
    }

    /// <summary>
    /// The PNG name is the first 24 hex characters of a SHA-256 hash of the lowercased path, so the
    /// same exe always maps to the same file. A cached PNG is reused while it is at least as new as
    /// the exe. Empty string means no icon.
    /// </summary>
    private string ExtractIcon(string executablePath)
    {
        var target = Path.Combine(_iconDirectory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(executablePath.ToLowerInvariant()))).Substring(0, 24) + ".png");
        try
        {
            if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(executablePath)) return target;
            using var icon = Icon.ExtractAssociatedIcon(executablePath);
            if (icon is null) return string.Empty;
            using var bitmap = icon.ToBitmap();
            bitmap.Save(target, ImageFormat.Png);
            File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            return target;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the cache with overwrite. Readers therefore see
    /// either the old file or the complete new one.
    /// </summary>
    private async Task SaveGamesAsync(List<DetectedGame> games, CancellationToken cancellationToken)
    {
        var temp = _gamesCache + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(games, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temp, _gamesCache, true);
    }

    /// <summary>
    /// Trims and ignores case, and accepts three spellings of not supported. Null or any other
    /// value gives Unknown.
    /// </summary>
    private static GameCompatibilityStatus ParseStatus(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "supported" => GameCompatibilityStatus.Supported,
        "limited" => GameCompatibilityStatus.Limited,
        "not_supported" or "not-supported" or "unsupported" => GameCompatibilityStatus.NotSupported,
        _ => GameCompatibilityStatus.Unknown
    };

    private static int StatusOrder(GameCompatibilityStatus status) => status switch
    {
        GameCompatibilityStatus.Supported => 0,
        GameCompatibilityStatus.Limited => 1,
        GameCompatibilityStatus.Unknown => 2,
        GameCompatibilityStatus.NotSupported => 3,
        _ => 3
    };

    /// <summary>
    /// Returns the first quoted value after the quoted key anywhere in the text, ignoring case. For
    /// example, "name"  "Portal 2" gives "Portal 2". Nested keys with the same name can match
    /// first. No match gives an empty string.
    /// </summary>
    private static string VdfValue(string text, string key)
    {
        var match = Regex.Match(text, "\\\"" + Regex.Escape(key) + "\\\"\\s*\\\"(?<v>[^\\\"]*)\\\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["v"].Value : string.Empty;
    }

    /// <summary>
    /// Missing or non-string properties give an empty string, so callers never deal with null.
    /// </summary>
    private static string JsonString(JsonElement root, string property)
    {
        return root.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// The listing is copied into an array inside the try. Access errors during enumeration then
    /// come out as an empty result instead of failing later in the caller's loop.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string path, string pattern, SearchOption option)
    {
        try { return Directory.Exists(path) ? Directory.EnumerateFiles(path, pattern, option).ToArray() : []; }
        catch { return []; }
    }

    private static string SafeRead(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return string.Empty; }
    }

    private static FileVersionInfo? SafeVersionInfo(string path)
    {
        try { return FileVersionInfo.GetVersionInfo(path); }
        catch { return null; }
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, lowercased. For example, "ELDEN RING™" becomes
    /// "eldenring".
    /// </summary>
    private static string Normalize(string? value) => Regex.Replace(value ?? string.Empty, "[^a-z0-9]", string.Empty, RegexOptions.IgnoreCase).ToLowerInvariant();

    /// <summary>
    /// Catalog names shorter than four characters after normalizing never match, to avoid
    /// accidental hits. A match needs one string to contain the other, in either direction, checked
    /// against the candidate name and three version fields.
    /// </summary>
    private static bool ProductMatches(string catalogName, string candidateName, FileVersionInfo? info)
    {
        var expected = Normalize(catalogName);
        if (expected.Length < 4) return false;
        return new[] { candidateName, info?.ProductName, info?.FileDescription, info?.OriginalFilename }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(Normalize)
            .Any(x => x.Length >= 4 && (x.Contains(expected, StringComparison.OrdinalIgnoreCase) || expected.Contains(x, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or "Unknown Game" when all are blank or null.
    /// </summary>
    private static string FirstMeaningful(params string?[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "Unknown Game";

    /// <summary>
    /// Matches publisher names by substring, ignoring case. Short keys like "2k" or "gog" also
    /// match longer names that contain them.
    /// </summary>
    private static bool LooksLikeGamePublisher(string value) => Regex.IsMatch(value, "valve|electronic arts|ea games|ubisoft|gog|cd projekt|rockstar|bethesda|2k|capcom|bandai|sega|square enix|warner|xbox|microsoft studios|playstation|sony|take-two|activision|blizzard|konami|koei|paradox|devolver|focus entertainment", RegexOptions.IgnoreCase);

    /// <summary>
    /// Only Ubisoft and Electronic Arts publishers get a named launcher. Everything else accepted
    /// by the filter is labeled "PC".
    /// </summary>
    private static string PublisherLauncher(string publisher) => publisher switch
    {
        var p when p.Contains("Ubisoft", StringComparison.OrdinalIgnoreCase) => "Ubisoft Connect",
        var p when p.Contains("Electronic", StringComparison.OrdinalIgnoreCase) => "EA app",
        _ => "PC"
    };

    /// <summary>
    /// The intermediate result from a scanner, before catalog lookup and icon extraction turn it
    /// into a DetectedGame.
    /// </summary>
    private sealed record GameCandidate(string Name, string ExecutablePath, string Launcher, bool IsManual);
}
