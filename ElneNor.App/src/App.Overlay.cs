using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ElneNor.App.Overlay;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App;

/// <summary>The in-game overlay: its window, the active layout file, the session log and the global hotkeys.</summary>
public partial class App
{
    private const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    private readonly Dictionary<int, Action> _hotkeys = new();
    private SessionLogger? _sessionLog;

    public OverlayWindow? OverlayRef { get; private set; }

    /// <summary>The *.fpsv.json the overlay shows; null for a layout that has no file.</summary>
    public string? CurrentDownloadedOverlayFile { get; private set; }

    /// <summary>Runs after the licence gate: the overlay with the last active overlay file, the Vulkan layer and the hotkeys.</summary>
    private void StartOverlay()
    {
        var settings = Services.GetRequiredService<SettingsService>().Current;
        _sessionLog = new SessionLogger(Services.GetRequiredService<SensorEngine>());
        OverlayRef = new OverlayWindow();
        OverlayRef.Show();
        if (!ActivateOverlayFile(settings.LastActiveOverlayFile))
            OverlayRef.ShowLayout(Services.GetRequiredService<ProfileService>().Get("Global").Layout);

        var vulkan = new VulkanLayerService();
        vulkan.Status += text => Services.GetRequiredService<NotificationService>().Add(new AppNotification { Title = "Vulkan layer", Subtitle = text });
        if (settings.AutoInjectOverlay) vulkan.Sync(); else vulkan.Unregister();

        Hotkey(settings.OverlayKey, () => OverlayRef?.Writer.SetVisible(OverlayShown(OverlayVisibilityController.Toggle())));
        Hotkey(settings.LoggingKey, ToggleSessionLog);
        Hotkey(settings.BenchmarkKey, ToggleSessionLog);
        Hotkey(settings.PrevOverlayKey, () => StepOverlayFile(-1));
        Hotkey(settings.NextOverlayKey, () => StepOverlayFile(1));
        Hotkey(settings.MoveOverlayUpKey, () => MoveOverlay(0, -10));
        Hotkey(settings.MoveOverlayDownKey, () => MoveOverlay(0, 10));
        Hotkey(settings.MoveOverlayLeftKey, () => MoveOverlay(-10, 0));
        Hotkey(settings.MoveOverlayRightKey, () => MoveOverlay(10, 0));
        Hotkey(settings.OverlayGrowKey, () => ScaleOverlay(0.1));
        Hotkey(settings.OverlayShrinkKey, () => ScaleOverlay(-0.1));
        ComponentDispatcher.ThreadFilterMessage += OnThreadMessage;
    }

    /// <summary>Loads a *.fpsv.json layout, shows it and keeps it as the last active overlay file.</summary>
    public bool ActivateOverlayFile(string layoutPath)
    {
        if (OverlayRef is null || !File.Exists(layoutPath)) return false;
        try
        {
            var layout = JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(layoutPath));
            if (layout is null) return false;
            // Images and fonts named relative to the layout file.
            var dir = Path.GetDirectoryName(Path.GetFullPath(layoutPath))!;
            string Fix(string p) => string.IsNullOrWhiteSpace(p) || Path.IsPathRooted(p) ? p : Path.Combine(dir, p);
            foreach (var w in layout.Widgets) { w.ImagePath = Fix(w.ImagePath); w.FontAsset = Fix(w.FontAsset); }
            layout.BackgroundImage = Fix(layout.BackgroundImage);
            layout.FontAsset = Fix(layout.FontAsset);

            OverlayRef.ShowLayout(layout);
            CurrentDownloadedOverlayFile = Path.GetFullPath(layoutPath);
            var settings = Services.GetRequiredService<SettingsService>();
            settings.Current.LastActiveOverlayFile = CurrentDownloadedOverlayFile;
            settings.Save();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Shows the designer's layout. updateProfile stores it in the current game's profile and keeps
    /// its file as the active overlay; without it the layout is a live preview.
    /// </summary>
    public void ApplyEditorLayout(OverlayLayout layout, string? overlayFile, bool updateProfile)
    {
        OverlayRef?.ShowLayout(layout);
        CurrentDownloadedOverlayFile = overlayFile;
        if (!updateProfile) return;
        var profiles = Services.GetRequiredService<ProfileService>();
        var profile = profiles.Get(OverlayRef?.CurrentGame ?? "Global");
        profile.Layout = layout;
        profiles.Save(profile);
        // A layout without a file is started from the profile next time.
        var settings = Services.GetRequiredService<SettingsService>();
        settings.Current.LastActiveOverlayFile = overlayFile ?? "";
        settings.Save();
    }

    /// <summary>The user's overlay toggle together with the App Profiles rule for the current game.</summary>
    public bool OverlayShown(bool toggle) => toggle && (OverlayProfiles?.ShouldShowOverlay(OverlayRef?.CurrentGame ?? "") ?? true);

    private void ToggleSessionLog()
    {
        if (_sessionLog is null) return;
        if (!_sessionLog.IsLogging) { _sessionLog.Start(); return; }
        var result = _sessionLog.Stop(out var csvPath, out _);
        if (result is null) return;
        Services.GetRequiredService<NotificationService>().Add(new AppNotification
        {
            Title = $"Session log: {result.Game}",
            Subtitle = $"{result.DurationSeconds:0}s · avg {result.AvgFps:0} FPS · 1% low {result.Low1Fps:0} · {Path.GetFileName(csvPath)}",
        });
    }

    /// <summary>Next or previous *.fpsv.json under the overlays folder, by path.</summary>
    private void StepOverlayFile(int step)
    {
        try
        {
            var files = Directory.GetFiles(OverlayDownloadManager.OverlaysRoot, "*.fpsv.json", SearchOption.AllDirectories)
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0) return;
            int i = files.FindIndex(f => string.Equals(Path.GetFullPath(f), CurrentDownloadedOverlayFile, StringComparison.OrdinalIgnoreCase));
            ActivateOverlayFile(files[i < 0 ? (step > 0 ? 0 : files.Count - 1) : (i + step + files.Count) % files.Count]);
        }
        catch { }
    }

    private void MoveOverlay(int dx, int dy)
    {
        var settings = Services.GetRequiredService<SettingsService>();
        var s = settings.Current;
        // The writer clamps offsets to ±500.
        s.OverlayOffsetX = Math.Clamp(s.OverlayOffsetX + dx, -500, 500);
        s.OverlayOffsetY = Math.Clamp(s.OverlayOffsetY + dy, -500, 500);
        settings.Save();
        if (OverlayRef is null) return;
        OverlayRef.Writer.OffsetX = s.OverlayOffsetX;
        OverlayRef.Writer.OffsetY = s.OverlayOffsetY;
    }

    private void ScaleOverlay(double step)
    {
        var settings = Services.GetRequiredService<SettingsService>();
        settings.Current.OverlayScale = Math.Clamp(Math.Round(settings.Current.OverlayScale + step, 2), 0.25, 3);
        settings.Save();
        OverlayRef?.ApplyScale();
    }

    /// <summary>
    /// Registers a key from the settings ("F", "OemOpenBrackets", "Ctrl+Up", "Ctrl+="). A key set
    /// without a modifier is registered with Ctrl+Shift, so it does not take the bare key from
    /// every other program. Fails quietly where user32 is not available.
    /// </summary>
    private void Hotkey(string text, Action action)
    {
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        uint mods = 0;
        foreach (var m in parts[..^1])
            mods |= m.ToLowerInvariant() switch { "alt" => 1u, "ctrl" or "control" => 2u, "shift" => 4u, "win" => 8u, _ => 0u };
        var name = parts[^1] switch { "=" => "OemPlus", "-" => "OemMinus", var k => k };
        if (!Enum.TryParse<Key>(name, true, out var key)) return;
        int id = _hotkeys.Count + 1;
        try
        {
            if (RegisterHotKey(IntPtr.Zero, id, mods == 0 ? 6u : mods, (uint)KeyInterop.VirtualKeyFromKey(key)))
                _hotkeys[id] = action;
        }
        catch { }
    }

    // RegisterHotKey without a window posts WM_HOTKEY to this thread's queue.
    private void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message == WM_HOTKEY && _hotkeys.TryGetValue((int)msg.wParam, out var action))
        {
            action();
            handled = true;
        }
    }
}
