/*
 * Hosts the overlay layout editor window, which lets widgets be placed on a zoomable, pannable
 * canvas sized to the primary screen. Only one instance is kept in a static field, and
 * OpenOrActivate either reuses it or builds a new one. The constructor gets the app services,
 * fills the template menu, subscribes to engine, font and language events, and removes those
 * subscriptions again on Closed. Layouts come in as a deep copy of the running overlay's layout.
 * They go back out through saving: the downloaded overlay file is written atomically, the profile
 * is saved, and LayoutSaved is raised, which EnsureLiveOverlayWired routes onto the overlay's
 * dispatcher. A one-minute timer auto-saves while _dirty is set.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ElneNor.Core.Models;
using ElneNor.Core.Services;
using ElneNor.App.Overlay;
using ElneNor.App.Services;
using Microsoft.Extensions.DependencyInjection;
namespace ElneNor.App.Designer;

public partial class DesignerWindow : Window
{
    /// <summary>
    /// _workspaceBoundsQueued merges repeated bounds requests into one dispatcher callback,
    /// _syncingZoom marks programmatic writes to the zoom combo, _panTool is the hand tool, and
    /// _workspacePanning is true only during an active pan drag.
    /// </summary>
    private bool _workspaceBoundsQueued, _syncingZoom, _panTool, _workspacePanning;
    /// <summary>
    /// Mouse position in CanvasScroll coordinates and the scroll offsets recorded when a pan
    /// starts, kept as the baseline for the drag.
    /// </summary>
    private Point _panStart, _panOffset;
    /// <summary>
    /// The single live editor, set in the constructor and cleared on Closed only if it still points
    /// at that window.
    /// </summary>
    private static DesignerWindow? _activeWindow;

    private const double GridSnap = 1;
    private readonly ProfileService _profiles;
    private readonly SensorEngine _engine;
    private readonly LocalizationService _localization;
    private readonly SettingsService _settings;
    private readonly GameProfile _profile;
    /// <summary>
    /// Rendered widgets by string key; UpdateWorkspaceBounds measures each Block, and Closed calls
    /// each Built.Stop.
    /// </summary>
    private readonly Dictionary<string, (Border Block, WidgetFactory.BuiltWidget Built)> _blocks = new();
    /// <summary>
    /// Selected widgets; Primary is whichever one this set enumerates last.
    /// </summary>
    private readonly HashSet<WidgetConfig> _selection = new();
    private readonly List<WidgetConfig> _clipboard = new();
    private bool _loadingProps, _draggingWidgets;
    private Point _dragStartMouse;
    private readonly Dictionary<string, Point> _dragStartPos = new();
    private const double GuideTol = 6;
    private System.Windows.Shapes.Line? _vGuide, _hGuide;
    /// <summary>
    /// Cleared by loads and saves; the auto-save tick and OpenOrActivate both check it so unsaved
    /// edits are neither skipped nor overwritten.
    /// </summary>
    private bool _dirty;
    private DispatcherTimer _autoSaveTimer;
    private string? _loadedOverlayFile;
    private bool _liveOverlayWired, _banding;
    private Point _bandStart;
    private System.Windows.Shapes.Rectangle? _bandRect, _grip;
    private bool _resizing;
    private Point _resizeStartMouse;
    private readonly Stack<string> _undo = new(), _redo = new();
    private long _lastPushTick;
    private string _lastPushTag = "";
    private readonly ColorWheelPopup _wheel = new();
    private bool _pickingUnitColor;
    /// <summary>
    /// Zoom is clamped to this range, 25% to 300%.
    /// </summary>
    private const double ZoomMin = 0.25, ZoomMax = 3;
    /// <summary>
    /// The screen sizes here are only defaults; the constructor replaces them with the primary
    /// screen's bounds, and they remain the canvas's minimum extent.
    /// </summary>
    private double _zoom = 1, _screenW = 1920, _screenH = 1080;
    private bool _lightingEnabled;
    private string _layerFilter = "";
    private TextBox? _inlineEditor;
    private readonly Dictionary<string, (double w, double h, double fs)> _resizeStart = new();
    private readonly Dictionary<string, (double w0, double h0)> _extentResizeStart = new();

    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// Many calls before the dispatcher reaches Loaded priority produce a single update; the flag
    /// is cleared before UpdateWorkspaceBounds runs so a later call can queue again.
    /// </summary>
    private void QueueWorkspaceBounds()
    {
        if (_workspaceBoundsQueued || DesignCanvas == null) return;
        _workspaceBoundsQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _workspaceBoundsQueued = false;
            UpdateWorkspaceBounds();
        });
    }

    /// <summary>
    /// Grows the canvas to the larger of the screen size and the farthest widget edge plus a
    /// 12-unit margin, e.g. a 200-wide widget at left 1850 on a 1920 screen gives width 2062.
    /// </summary>
    private void UpdateWorkspaceBounds()
    {
        if (DesignCanvas == null) return;
        double w = _screenW, h = _screenH;
        foreach (var built in _blocks.Values)
        {
            var child = built.Block;
            // Measuring with unlimited space makes DesiredSize valid even for a block not yet
            // arranged, and taking the max with ActualWidth covers blocks already laid out.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double cw = Math.Max(child.ActualWidth, child.DesiredSize.Width);
            double ch = Math.Max(child.ActualHeight, child.DesiredSize.Height);
            double right = Canvas.GetLeft(child) + cw;
            double bottom = Canvas.GetTop(child) + ch;
            // An unset Canvas.Left or Top is NaN, so that edge is non-finite and does not affect
            // the size.
            if (double.IsFinite(right)) w = Math.Max(w, right + 12);
            if (double.IsFinite(bottom)) h = Math.Max(h, bottom + 12);
        }
        // The half-unit tolerance stops sub-pixel differences from resetting Width and starting
        // another layout pass; Ceiling rounds up so the far edge is never clipped.
        if (Math.Abs(DesignCanvas.Width - w) > .5) DesignCanvas.Width = Math.Ceiling(w);
        if (Math.Abs(DesignCanvas.Height - h) > .5) DesignCanvas.Height = Math.Ceiling(h);
    }

    /// <summary>
    /// Clamps into the scrollable range; Max(0, …) covers a negative ScrollableWidth or
    /// ScrollableHeight when content fits the viewport.
    /// </summary>
    private void ScrollWorkspace(double x, double y)
    {
        CanvasScroll.ScrollToHorizontalOffset(Math.Clamp(x, 0, Math.Max(0, CanvasScroll.ScrollableWidth)));
        CanvasScroll.ScrollToVerticalOffset(Math.Clamp(y, 0, Math.Max(0, CanvasScroll.ScrollableHeight)));
    }

    /// <summary>
    /// Keeps canvasPoint at the same viewport position across the zoom: at zoom 1 with offset
    /// (200,100), point (500,300) sits at (300,200), and at zoom 2 the scroll moves to (1000−300,
    /// 600−200) = (700,400).
    /// </summary>
    private void ZoomAt(double zoom, Point canvasPoint)
    {
        zoom = Math.Clamp(zoom, ZoomMin, ZoomMax);
        // A near-equal zoom is treated as no change, which skips a scale and layout pass.
        if (Math.Abs(zoom - _zoom) < .00001) return;
        // Where the canvas point sits in the viewport now; the scroll keeps it there.
        var anchor = new Point(canvasPoint.X * _zoom - CanvasScroll.HorizontalOffset, canvasPoint.Y * _zoom - CanvasScroll.VerticalOffset);
        _zoom = zoom;
        ApplyCanvasScale();
        // The layout is forced first so ScrollableWidth and ScrollableHeight reflect the new scale
        // before ScrollWorkspace clamps against them.
        CanvasScroll.UpdateLayout();
        ScrollWorkspace(canvasPoint.X * _zoom - anchor.X, canvasPoint.Y * _zoom - anchor.Y);
    }

    /// <summary>
    /// Shows the current zoom as a whole percent, e.g. 1.5 becomes "150%", and selects the matching
    /// preset or no item with the text still shown. _syncingZoom is raised throughout and reset in
    /// finally so handlers can ignore this write.
    /// </summary>
    private void SyncZoomControl()
    {
        if (ZoomCombo == null) return;
        _syncingZoom = true;
        try
        {
            ComboBoxItem? item = null;
            var text = $"{_zoom * 100:0}%";
            foreach (var raw in ZoomCombo.Items)
                if (raw is ComboBoxItem candidate && candidate.Content?.ToString() == text)
                    item = candidate;
            ZoomCombo.SelectedItem = item;
            ZoomCombo.Text = text;
        }
        finally { _syncingZoom = false; }
    }

    // The marquee band is drawn on SelectionSurface, so its DesignCanvas-space corners
    // are translated into SelectionSurface coordinates first.
    private void DrawWorkspaceBand(Point end)
    {
        if (_bandRect == null) return;
        var a = DesignCanvas.TranslatePoint(_bandStart, SelectionSurface);
        var b = DesignCanvas.TranslatePoint(end, SelectionSurface);
        Canvas.SetLeft(_bandRect, Math.Min(a.X, b.X));
        Canvas.SetTop(_bandRect, Math.Min(a.Y, b.Y));
        _bandRect.Width = Math.Abs(b.X - a.X);
        _bandRect.Height = Math.Abs(b.Y - a.Y);
    }

    /// <summary>
    /// Walks up from the click target to WorkspaceSurface and returns true if it passes a text box,
    /// button or scrollbar, so those keep their own mouse handling. Non-visual nodes use their
    /// logical parent.
    /// </summary>
    private bool IsWorkspaceControl(DependencyObject? node)
    {
        while (node != null && node != WorkspaceSurface)
        {
            if (node is TextBoxBase or ButtonBase or ScrollBar) return true;
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// The window cursor is reset so only the workspace surface shows the hand.
    /// </summary>
    private void SetWorkspacePanTool(bool active)
    {
        _panTool = active;
        WorkspaceSurface.Cursor = active ? Cursors.Hand : Cursors.Arrow;
        Cursor = Cursors.Arrow;
    }

    private void OnWorkspacePanDown(object sender, MouseButtonEventArgs e)
    {
        // Middle-button drag, or left-button drag while the hand tool is active, pans the workspace.
        if (e.ChangedButton != MouseButton.Middle && (!_panTool || e.ChangedButton != MouseButton.Left)) return;
        // A press that starts in a workspace control is left to that control instead of starting a
        // pan.
        if (e.OriginalSource is DependencyObject source && IsWorkspaceControl(source)) return;
        _workspacePanning = true;
        _panStart = e.GetPosition(CanvasScroll);
        _panOffset = new Point(CanvasScroll.HorizontalOffset, CanvasScroll.VerticalOffset);
        // Capture keeps move and up events arriving at the surface even when the pointer leaves it
        // mid-drag.
        WorkspaceSurface.CaptureMouse();
        e.Handled = true;
    }

    private void OnWorkspacePanUp(object sender, MouseButtonEventArgs e)
    {
        if (!_workspacePanning) return;
        _workspacePanning = false;
        WorkspaceSurface.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// When capture has really left the surface, every drag mode ends together and the marquee
    /// rectangle and guides are removed, so no half-finished gesture stays active.
    /// </summary>
    private void OnWorkspaceLostCapture(object sender, MouseEventArgs e)
    {
        // A nested grip/field can steal capture and raise this event while WorkspaceSurface
        // still owns the drag. Keep the pan alive in that case instead of freezing it.
        if (WorkspaceSurface.IsMouseCaptureWithin) return;
        _workspacePanning = false;
        _banding = false; _draggingWidgets = false; _resizing = false;
        if (_bandRect != null) SelectionSurface.Children.Remove(_bandRect);
        _bandRect = null;
        ClearGuides();
    }

    public event Action<OverlayLayout>? LayoutSaved;
    public event Action<OverlayLayout>? LayoutChangedLive;

    /// <summary>
    /// The selected widget the inspector edits, or null when nothing is selected.
    /// </summary>
    private WidgetConfig? Primary => _selection.Count == 0 ? null : _selection.Last();
    /// <summary>
    /// Reuses the live window when loaded. A downloaded overlay name always reloads and applies it,
    /// while otherwise the running overlay is reloaded only when there are no unsaved edits.
    /// Toggling Topmost brings the window to the front. A blank profile name opens "Global".
    /// </summary>
    public static DesignerWindow OpenOrActivate(string profileName, System.Windows.Window? owner = null, string? downloadedOverlayName = null)
    {
        if (_activeWindow is { IsLoaded: true } existing)
        {
            if (!string.IsNullOrWhiteSpace(downloadedOverlayName))
                existing.LoadDownloadedOverlay(downloadedOverlayName, applyToGame: true);
            else if (!existing._dirty)
                existing.LoadActiveOverlayFromApp();
            existing.EnsureLiveOverlayWired();
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            if (!existing.IsVisible) existing.Show();
            existing.Activate();
            existing.Topmost = true;
            existing.Topmost = false;
            existing.Focus();
            return existing;
        }

        var window = new DesignerWindow(string.IsNullOrWhiteSpace(profileName) ? "Global" : profileName);
        // The owner is set only when it is visible.
        if (owner != null && owner.IsVisible) window.Owner = owner;
        window.EnsureLiveOverlayWired();
        if (!string.IsNullOrWhiteSpace(downloadedOverlayName))
            window.LoadDownloadedOverlay(downloadedOverlayName, applyToGame: true);
        else
            window.LoadActiveOverlayFromApp();
        window.Show();
        window.Activate();
        return window;
    }

    public DesignerWindow(string profileName)
    {
        InitializeComponent();
        ToolbarFanIcon.Data = WidgetFactory.LoadFanGeometry();
        // Registered as the single instance right after the XAML loads, before any service
        // lookups.
        _activeWindow = this;
        _localization = App.Services.GetRequiredService<LocalizationService>();

        Loaded += (_, _) =>
        {
            LeftPanel.Visibility = Visibility.Collapsed;
            LeftHandleGlyph.Text = "›";
            ApplyEditorLocalization();
        };
        ApplyVersionBadge();

        _profiles = App.Services.GetRequiredService<ProfileService>();
        _engine = App.Services.GetRequiredService<SensorEngine>();
        _settings = App.Services.GetRequiredService<SettingsService>();
        _profile = _profiles.Get(profileName);

        // Raised while the font choices and selection are filled so those programmatic changes are
        // not taken as property edits.
        _loadingProps = true;

        // Templates menu → bundled layouts from the DefaultOverlays folder.
        var defaultDir = Path.Combine(AppContext.BaseDirectory, "DefaultOverlays");
        if (Directory.Exists(defaultDir))
        {
            foreach (var file in Directory.GetFiles(defaultDir, "*.fpsv.json")
                         .OrderBy(Path.GetFileNameWithoutExtension))
            {
                var mi = new MenuItem
                {
                    Header = Path.GetFileName(file).Replace(".fpsv.json", "", StringComparison.OrdinalIgnoreCase).Trim(),
                    Tag = file
                };
                mi.Click += OnApplyBundledTemplate;
                TemplateMenu.Items.Add(mi);
            }
        }

        // Fallback when no bundled layout was found keeps at least one editor baseline available.
        if (TemplateMenu.Items.Count == 0)
        {
            foreach (var tpl in ThemeCatalog.TemplateNames)
            {
                var mi = new MenuItem { Header = tpl };
                mi.Click += OnApplyTemplate;
                TemplateMenu.Items.Add(mi);
            }
        }

        RefreshFontChoices();
        PropFont.SelectedItem = _profile.Layout.FontFamily;
        _loadingProps = false;

        _wheel.ColorPicked += OnWheelColor;
        _localization.LanguageChanged += OnLanguageChanged;
        // Size the canvas to the primary screen.
        _screenW = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width ?? 1920;
        _screenH = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Height ?? 1080;
        DesignCanvas.Width = _screenW;
        DesignCanvas.Height = _screenH;

        // Downloaded-layout combo: first item is a prompt.
        DownloadedCombo.Items.Add(L("(Select your downloaded layout)"));
        DownloadedCombo.SelectedIndex = 0;

        PopulateSensorList();
        RebuildCanvas();

        FontSyncService.FontsAvailable += OnSyncedFontsAvailable;

        _engine.SnapshotUpdated += OnSnapshot;
        // Unhooks from the long-lived services so the closed window no longer receives their
        // events, and stops every built widget.
        Closed += (_, _) =>
        {
            if (_activeWindow == this) _activeWindow = null;
            FontSyncService.FontsAvailable -= OnSyncedFontsAvailable;
            _engine.SnapshotUpdated -= OnSnapshot;
            _localization.LanguageChanged -= OnLanguageChanged;
            foreach (var b in _blocks.Values) b.Built.Stop?.Invoke();
        };
        Closing += OnWindowClosing;

        // ----- Auto-save every minute while there are unsaved changes.
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Ticks every 60 seconds but saves only while there are unsaved changes.
        _autoSaveTimer.Tick += (_, _) => { if (_dirty) AutoSave(); };
        _autoSaveTimer.Start();

        // Cleared last so nothing done during construction counts as an edit.
        _dirty = false;
    }

    /// <summary>
    /// Wire LayoutSaved and LayoutChangedLive to the running overlay once, as soon as
    /// the app's overlay window is available.
    /// </summary>
    private void EnsureLiveOverlayWired()
    {
        // The flag is set only after both handlers are attached; if the overlay is not available
        // yet the method returns unflagged, so a later call retries.
        if (_liveOverlayWired) return;
        if (Application.Current is not App app || app.OverlayRef is null) return;
        var overlay = app.OverlayRef;
        // Invoke runs the apply synchronously on the overlay's own dispatcher, and
        // _loadedOverlayFile is read each time the event fires, not when the handler is attached.
        LayoutSaved += layout => overlay.Dispatcher.Invoke(() =>
            app.ApplyEditorLayout(layout, _loadedOverlayFile, updateProfile: true));
        LayoutChangedLive += layout => overlay.Dispatcher.Invoke(() =>
            app.ApplyEditorLayout(layout, _loadedOverlayFile, updateProfile: false));    // live preview, profile untouched
        _liveOverlayWired = true;
    }

    /// <summary>
    /// Load the overlay window's current layout into the editor instead of the
    /// profile's stored layout.
    /// </summary>
    private void LoadActiveOverlayFromApp()
    {
        if (Application.Current is not App app || app.OverlayRef is null) return;
        // A JSON round trip makes a deep copy, so editor changes do not touch the overlay's live
        // layout object until it is saved or previewed.
        var copy = JsonSerializer.Deserialize<OverlayLayout>(JsonSerializer.Serialize(app.OverlayRef.CurrentLayout));
        if (copy is null) return;
        _profile.Layout = copy;
        _loadedOverlayFile = app.CurrentDownloadedOverlayFile;
        _selection.Clear();
        RefreshFontChoices();
        RebuildCanvas();
        SelectActiveDownloadedName();
        _dirty = false;
        SavedText.Text = _loadedOverlayFile is null ? L("Current game overlay loaded") : L("Loaded") + " '" + DownloadedOverlayName(_loadedOverlayFile) + "' ✓";
    }

    private void SelectActiveDownloadedName()
    {
        if (string.IsNullOrWhiteSpace(_loadedOverlayFile)) return;
        var name = DownloadedOverlayName(_loadedOverlayFile);
        // The handler is detached while the selection is set so this programmatic selection does
        // not trigger a load.
        DownloadedCombo.SelectionChanged -= OnDownloadedOverlaySelected;
        if (!DownloadedCombo.Items.Contains(name)) DownloadedCombo.Items.Add(name);
        DownloadedCombo.SelectedItem = name;
        DownloadedCombo.SelectionChanged += OnDownloadedOverlaySelected;
    }

    /// <summary>
    /// Names a downloaded file by its first folder below the overlays root, e.g.
    /// root/Neon/x.fpsv.json gives "Neon"; on any path error it falls back to the file name without
    /// extension.
    /// </summary>
    private static string DownloadedOverlayName(string file)
    {
        try
        {
            var parts = Path.GetRelativePath(OverlayDownloadManager.OverlaysRoot, file)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            return parts.FirstOrDefault() is string category && !string.IsNullOrWhiteSpace(category)
                ? category
                : Path.GetFileNameWithoutExtension(file);
        }
        catch { return Path.GetFileNameWithoutExtension(file); }
    }

    private string L(string english)
    {
        return _localization.T(english);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        ApplyEditorLocalization();
    }

    private void ApplyEditorLocalization()
    {
        _localization.Localize(this);
        _localization.Localize(_wheel);

        // RTL mirrors the whole controls page — for the canvas too, which made ruler coordinates
        // look wrong and let action-safe guides drift out of place. Keep all workspace surfaces LTR.
        foreach (FrameworkElement e in new FrameworkElement[] { CanvasHost, CanvasScroll, DesignCanvas,
                                                                RulerTop, RulerLeft })
            e.FlowDirection = FlowDirection.LeftToRight;

        // Refresh the translated placeholder while only the prompt is in the combo.
        if (DownloadedCombo.Items.Count == 1 && DownloadedCombo.SelectedIndex == 0)
        {
            DownloadedCombo.Items.Clear();
            DownloadedCombo.Items.Add(L("(Select your downloaded layout)"));
            DownloadedCombo.SelectedIndex = 0;
        }

        // Repopulate the sensor picker without treating it as a property edit.
        bool wasLoadingProps = _loadingProps;
        // Remembers the current sensor, from Primary or the picker, so the same entry is
        // reselected after repopulating.
        var before = Primary?.SensorId ?? PropSensor.SelectedValue as string;
        _loadingProps = true;
        try { PopulateSensorList(); PropSensor.SelectedValue = before; }
        finally { _loadingProps = wasLoadingProps; }

        RefreshLayerList();
        RefreshInspectorHeader();
    }
    /// <summary>
    /// The file write comes first: if it fails, the profile is not saved, _dirty stays set and the
    /// next tick retries silently.
    /// </summary>
    private void AutoSave()
    {
        if (!SaveLoadedOverlayFile(showError: false)) return;
        _profiles.Save(_profile);
        LayoutSaved?.Invoke(_profile.Layout);      // push to live workspace (auto-save = real apply)
        _dirty = false;
        if (SavedText != null) SavedText.Text = $"{L("Auto-saved")} {DateTime.Now:HH:mm:ss} ✓";
    }

    /// <summary>
    /// Returns true when no downloaded file is loaded, because only the profile needs saving then;
    /// font requirements are captured in both cases.
    /// </summary>
    private bool SaveLoadedOverlayFile(bool showError)
    {
        FontSyncService.CaptureRequirements(_profile.Layout);
        if (string.IsNullOrWhiteSpace(_loadedOverlayFile)) return true;
        // Only files inside the downloaded overlays folder may be written.
        try
        {
            // A trailing separator is appended so a sibling folder whose name merely starts with
            // the root's name fails the prefix check.
            var root = Path.GetFullPath(OverlayDownloadManager.OverlaysRoot)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(_loadedOverlayFile);
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Overlay file is outside the downloaded overlays folder.");
            WriteOverlayFileAtomically(file, _profile.Layout);
            return true;
        }
        catch (Exception ex)
        {
            // Auto-save passes false so failures never open a dialog.
            if (showError)
                LocalizedMessageBox.Show(this, L("Could not save downloaded overlay") + "\n\n" + ex.Message,
                                "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// The file is written to a .tmp sibling first and then moved over the target with overwrite,
    /// so the target never holds a partly written layout.
    /// </summary>
    private static void WriteOverlayFileAtomically(string file, OverlayLayout layout)
    {
        var target = Path.GetFullPath(file);
        Directory.CreateDirectory(Path.GetDirectoryName(target)
            ?? throw new InvalidOperationException("Overlay file directory is unavailable."));
        var tmp = target + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(layout, IoJson));
        File.Move(tmp, target, true);
    }
}
