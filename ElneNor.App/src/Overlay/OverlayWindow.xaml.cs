/*
 * Hosts the in-game overlay: it turns an OverlayLayout into widget visuals inside WidgetHost,
 * feeds them every sensor snapshot, and hands Root to OverlayBitmapWriter for publishing. Services
 * are pulled from App.Services as fields initialize, so the container must exist before the window
 * is created. Engine, license and font events are subscribed in the constructor and released in
 * Closed, with engine and license callbacks posted to the Dispatcher before touching visuals. A
 * two-second timer follows the foreground process and loads that game's profile layout when no
 * overlay file is active.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App.Overlay;

/// <summary>The in-game overlay window; the localizer leaves it untranslated.</summary>
public partial class OverlayWindow : Window
{
    private readonly SensorEngine _engine = App.Services.GetRequiredService<SensorEngine>();
    private readonly SettingsService _settings = App.Services.GetRequiredService<SettingsService>();
    private readonly LicenseService _license = App.Services.GetRequiredService<LicenseService>();
    private readonly GameDetector _games = App.Services.GetRequiredService<GameDetector>();
    /// <summary>
    /// Widgets now shown; each gets every snapshot and is stopped in ClearWidgets before a rebuild
    /// or on close.
    /// </summary>
    private readonly List<WidgetFactory.BuiltWidget> _built = new();
    private readonly DispatcherTimer _gameTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>Publishes Root to the native hook; corner and offsets come from the settings.</summary>
    public OverlayBitmapWriter Writer { get; }
    public OverlayLayout CurrentLayout { get; private set; } = new();
    /// <summary>The last game seen in the foreground (process name), whose profile layout the overlay shows unless an overlay file is active; null until one is seen.</summary>
    public string? CurrentGame { get; private set; }

    public OverlayWindow()
    {
        InitializeComponent();
        var s = _settings.Current;
        // Created after InitializeComponent because it needs Root; corner and offsets are read
        // once from the settings at construction.
        Writer = new OverlayBitmapWriter(Root) { Corner = s.OverlayPosition, OffsetX = s.OverlayOffsetX, OffsetY = s.OverlayOffsetY };
        Writer.SetDemoWatermark(_license.IsDemoLicense);
        _license.StateChanged += OnLicenseChanged;
        _engine.SnapshotUpdated += OnSnapshot;
        FontSyncService.FontsAvailable += OnFontsAvailable;
        _gameTimer.Tick += (_, _) => TrackGame();
        _gameTimer.Start();
        Writer.Start();
        // Unsubscribing here matters most for the static FontsAvailable event, which would
        // otherwise keep the closed window reachable and keep rebuilding it.
        Closed += (_, _) =>
        {
            _license.StateChanged -= OnLicenseChanged;
            _engine.SnapshotUpdated -= OnSnapshot;
            FontSyncService.FontsAvailable -= OnFontsAvailable;
            _gameTimer.Stop();
            ClearWidgets();
            Writer.Stop();
            Writer.Dispose();
        };
    }

    public void ShowLayout(OverlayLayout layout)
    {
        // Old widgets are stopped before removal so their timers don't keep running against
        // detached visuals.
        ClearWidgets();
        CurrentLayout = layout;
        // Requests the layout's fonts; when FontsAvailable fires, OnFontsAvailable calls this
        // method again with the same layout.
        FontSyncService.Request(layout);
        Brush? background = null;
        if (layout.ShowBackground)
        {
            try
            {
                // An existing BackgroundImage file wins over BackgroundColor; a bad color string
                // or unreadable image lands in the catch and leaves no background instead of
                // failing the layout.
                background = File.Exists(layout.BackgroundImage)
                    ? new ImageBrush(new BitmapImage(new Uri(System.IO.Path.GetFullPath(layout.BackgroundImage))))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString(layout.BackgroundColor));
                background.Opacity = layout.Opacity;
            }
            catch { background = null; }
        }
        Root.Background = background;
        ApplyScale();
        // Each new widget is filled from the latest snapshot at once so it doesn't show
        // placeholders until the next engine update.
        var snapshot = _engine.LatestSnapshot();
        foreach (var w in layout.Widgets.Where(w => w.Visible))
        {
            var built = WidgetFactory.Build(w, layout.FontFamily, layout.FontAsset);
            // X and Y become a top-left margin inside WidgetHost, so they are in unscaled layout
            // units and the transform from ApplyScale scales them along with the content.
            WidgetHost.Children.Add(new Border
            {
                Child = built.Root,
                Margin = new Thickness(w.X, w.Y, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            });
            built.Update(snapshot);
            _built.Add(built);
        }
    }

    /// <summary>The layout's own scale times the user's overlay scale.</summary>
    public void ApplyScale()
    {
        // A layout Scale of 1.5 and a user OverlayScale of 0.8 give 1.2; a LayoutTransform also
        // grows the measured size, not just the drawing.
        var scale = CurrentLayout.Scale * _settings.Current.OverlayScale;
        WidgetHost.LayoutTransform = new ScaleTransform(scale, scale);
    }

    private void ClearWidgets()
    {
        // Stop is null for widgets without timers, hence the conditional call.
        foreach (var b in _built) b.Stop?.Invoke();
        _built.Clear();
        WidgetHost.Children.Clear();
    }

    // Raised on the engine's polling thread.
    private void OnSnapshot(IReadOnlyList<SensorReading> readings) =>
        Dispatcher.BeginInvoke(() => { foreach (var b in _built) b.Update(readings); });

    // Fonts the layout needs arrived in the cache: build it again with them.
    private void OnFontsAvailable() => ShowLayout(CurrentLayout);

    /// <summary>
    /// Posted to the Dispatcher so the watermark changes on the UI thread whichever thread raises
    /// StateChanged.
    /// </summary>
    private void OnLicenseChanged() =>
        Dispatcher.BeginInvoke(() => Writer.SetDemoWatermark(_license.IsDemoLicense));

    private void TrackGame()
    {
        // A pid of 0 or this app's own pid leaves CurrentGame as it is, so bringing the app to the
        // front doesn't switch away from the game's layout.
        var pid = _games.CurrentForegroundPid();
        if (pid == 0 || pid == Environment.ProcessId) return;
        var name = _games.CurrentForegroundProcess();
        // Ignored names and the game already tracked return early, so the layout is rebuilt only
        // when the foreground game changes.
        if (name is null || GameDetector.Ignored.Contains(name) || name == CurrentGame) return;
        CurrentGame = name;
        // An active overlay file keeps precedence over the game's profile layout.
        if (Application.Current is not App app) return;
        // The game's profile layout replaces the shown one only when no downloaded overlay file is
        // active; the visibility below is re-applied in both cases.
        if (app.CurrentDownloadedOverlayFile is null) ShowLayout(App.Services.GetRequiredService<ProfileService>().Get(name).Layout);
        Writer.SetVisible(app.OverlayShown(OverlayVisibilityController.Visible));
    }
}
