/*
 * Holds the persisted application settings and reads and writes them as settings.json in an
 * ElneNor folder under the user's application data directory. AppSettings supplies defaults
 * through its initializers, AppProfileEntry pairs a process name with an enabled flag, and
 * SettingsService owns the Current instance. The constructor creates the folder and loads at once,
 * and Load and Save swallow failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ElneNor.Core.Services;

/// <summary>
/// The initializers serve as defaults both for a fresh install and for any property absent from the
/// saved JSON, since deserialization only sets properties the file contains.
/// </summary>
public sealed class AppSettings
{
    public int OverlayPosition { get; set; } = 0;
    public int OverlayOffsetX { get; set; } = 0;
    public int OverlayOffsetY { get; set; } = 0;
    public bool AutoStart { get; set; } = false;
    public bool StartHidden { get; set; } = false;
    public bool PreferAfterburnerForAuto { get; set; } = false;
    public string Language { get; set; } = "auto";
    public bool AutoTranslateOverlayLabels { get; set; } = false;
    public bool AutoFontSync { get; set; } = true;
    /// <summary>Display unit for temperature sensors.</summary>
    public string TemperatureUnit { get; set; } = "C";
    /// <summary>Display unit for memory-size sensors.</summary>
    public string MemoryUnit { get; set; } = "GB";
    /// <summary>UI theme.</summary>
    public string Theme { get; set; } = "light";
    public string CustomThemeAccent { get; set; } = "#01D195";
    public string CustomThemeBackground { get; set; } = "#10131A";
    public string OverlayKey { get; set; } = "F";
    public string ClickThroughKey { get; set; } = "O";
    public string LoggingKey { get; set; } = "L";
    public string BenchmarkKey { get; set; } = "B";
    public string PrevOverlayKey { get; set; } = "OemOpenBrackets";
    public string NextOverlayKey { get; set; } = "OemCloseBrackets";
    public string MoveOverlayUpKey { get; set; } = "Ctrl+Up";
    public string MoveOverlayDownKey { get; set; } = "Ctrl+Down";
    public string MoveOverlayLeftKey { get; set; } = "Ctrl+Left";
    public string MoveOverlayRightKey { get; set; } = "Ctrl+Right";
    public string OverlayGrowKey { get; set; } = "Ctrl+=";
    public string OverlayShrinkKey { get; set; } = "Ctrl+-";
    public double OverlayScale { get; set; } = 1.0;
    public List<string> DataSources { get; set; } = new();
    public bool OnlyInGames { get; set; } = true;
    public bool AutoInjectOverlay { get; set; } = true;
    public string OverlaysView { get; set; } = "list";
    public string LastActiveOverlayFile { get; set; } = "";
    public string InjectionMode { get; set; } = "global";
    public List<AppProfileEntry> AppProfiles { get; set; } = new();
}

public sealed class AppProfileEntry
{
    public string Process { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public sealed class SettingsService
{
    private readonly string _path;
    /// <summary>
    /// Starts as defaults, so it is not null even before Load runs.
    /// </summary>
    public AppSettings Current { get; private set; } = new();

    public SettingsService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneNor");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
        Load();
    }

    public void Load()
    {
        try
        {
            // A missing file leaves Current unchanged, a JSON null literal gives defaults, and
            // malformed JSON or a read error falls back to defaults through the catch.
            if (File.Exists(_path))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch { Current = new AppSettings(); }
    }

    /// <summary>
    /// Load reads without these options, and indentation does not change property names, so saved
    /// files still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public void Save()
    {
        // Errors are swallowed, so callers get no sign that the settings were not written.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(Current, JsonOpts)); }
        catch { }
    }
}
