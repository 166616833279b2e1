/*
 * Turns one WidgetConfig into a WPF element plus an optional per-snapshot update. Build resolves
 * font, weight and style into a Parts object shared by the type-specific builders, switches on
 * Type to pick a builder that returns the element and its update, then adds extent wrapping and
 * rainbow cycling. Timers are only registered through Parts.Every and started once at the end of
 * Build; the BuiltWidget's Stop halts them, so a caller must call it before dropping the widget.
 * Updates write straight into the elements and so must run on the UI thread.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using ElneNor.Core.Services;

namespace ElneNor.App.Overlay;

/// <summary>
/// Builds the visual of one widget for the designer canvas and the overlay window.
/// Types: stat, text, fps, image, graph, fan, circle, gauge, rect, light.
/// Unit positions: Right, Left, Top, Bottom. Graph styles: 1 line, 2 area, 3 bars.
/// Light shapes: line, ring, rect; LightEffect is the glow strength (0 = none).
/// </summary>
public static class WidgetFactory
{
    /// <summary>
    /// Result of Build: the caller places Root and passes every snapshot to Update, which does
    /// nothing for static widgets built without an update.
    /// </summary>
    public sealed class BuiltWidget(UIElement root, Action<IReadOnlyList<SensorReading>>? update, Action? stop)
    {
        public UIElement Root { get; } = root;
        /// <summary>Stops the widget's timers; null when it has none.</summary>
        public Action? Stop { get; } = stop;
        public void Update(IReadOnlyList<SensorReading> readings) => update?.Invoke(readings);
    }

    /// <summary>
    /// State shared by one widget's builders: the config, resolved font settings, one brush that
    /// every part paints with, and the timers started and stopped together. Because the brush is
    /// shared, rainbow cycling recolors every part by changing a single Color.
    /// </summary>
    private sealed class Parts(WidgetConfig w, FontFamily font, FontWeight weight, FontStyle style)
    {
        public readonly WidgetConfig W = w;
        /// <summary>
        /// White is used when Color doesn't parse.
        /// </summary>
        public readonly SolidColorBrush Brush = new(ParseColor(w.Color, Colors.White));
        public readonly List<DispatcherTimer> Timers = new();

        /// <summary>
        /// Size is kept at least 1 because WPF requires a positive font size.
        /// </summary>
        public TextBlock Text(string text, double size, Brush? brush = null) => new()
        {
            Text = text, FontFamily = font, FontWeight = weight, FontStyle = style,
            FontSize = Math.Max(1, size), Foreground = brush ?? Brush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// Only registers the timer; Build starts all of them once the widget is assembled.
        /// </summary>
        public void Every(int ms, Action tick)
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (_, _) => tick();
            Timers.Add(t);
        }
    }

    public static BuiltWidget Build(WidgetConfig w, string fontFamily, string fontAsset)
    {
        // fps, text, circle, gauge and graph default to bold and the rest to normal when
        // FontWeight is empty or unparseable.
        var p = new Parts(w, ResolveFont(w, fontFamily, fontAsset),
            Parse(w.FontWeight, w.Type is "fps" or "text" or "circle" or "gauge" or "graph" ? FontWeights.Bold : FontWeights.Normal, new FontWeightConverter()),
            Parse(w.FontStyle, FontStyles.Normal, new FontStyleConverter()));
        // Unknown types, stat included, fall through to a plain sensor readout; fps with no
        // SensorId reads fps/current, and a rect without a positive Height is a Size square.
        var (root, update) = w.Type switch
        {
            "text" => BuildText(p),
            "fps" => BuildStat(p, string.IsNullOrWhiteSpace(w.SensorId) ? "fps/current" : w.SensorId, fps: true),
            "image" => BuildImage(p),
            "graph" => BuildGraph(p),
            "fan" => BuildFan(p),
            "circle" => BuildDial(p, 90, 360, w.Size),
            "gauge" => BuildDial(p, 180, 180, w.Size * 0.6),
            "rect" => (new Rectangle { Width = w.Size, Height = w.Height > 0 ? w.Height : w.Size, Fill = p.Brush }, null),
            "light" => BuildLight(p),
            _ => BuildStat(p, w.SensorId, fps: false),
        };
        // The or pattern binds to Type, so only stat, text and fps with UseExtent set get an
        // extent box.
        if (w.UseExtent && w.Type is "stat" or "text" or "fps")
            root = Extent(w, root);
        if (w.Rainbow)
        {
            // Hue moves 4 degrees every 50 ms, a full cycle in 4.5 seconds; a light with
            // LightSpeed 2 steps 8 degrees and cycles in about 2.25 seconds. The brush's alpha is
            // kept.
            double hue = 0, step = 4 * (w.Type == "light" ? w.LightSpeed : 1);
            p.Every(50, () => { hue = (hue + step) % 360; p.Brush.Color = FromHue(hue, p.Brush.Color.A); });
        }
        foreach (var t in p.Timers) t.Start();
        // Stop stays null when no timer was registered, letting callers skip it.
        return new BuiltWidget(root, update, p.Timers.Count == 0 ? null : () => p.Timers.ForEach(t => t.Stop()));
    }

    /// <summary>Four curved blades around a hub, in a 100 x 100 box.</summary>
    public static Geometry LoadFanGeometry()
    {
        // The blade is cloned and rotated about the box centre (50,50) at 0, 90, 180 and 270
        // degrees, then a hub of radius 10 is added; Nonzero fill keeps the overlaps solid.
        var blade = Geometry.Parse("M50,38 C52,22 64,8 80,12 C86,14 84,24 76,30 C68,36 60,40 56,44 Z");
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (int a = 0; a < 360; a += 90)
        {
            var g = blade.Clone();
            g.Transform = new RotateTransform(a, 50, 50);
            group.Children.Add(g);
        }
        group.Children.Add(new EllipseGeometry(new Point(50, 50), 10, 10));
        // Freezing makes the geometry immutable and usable from any thread.
        group.Freeze();
        return group;
    }

    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildStat(Parts p, string sensorId, bool fps)
    {
        var w = p.W;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A non-empty Label goes before the value with a trailing space.
        if (!string.IsNullOrWhiteSpace(w.Label)) panel.Children.Add(p.Text(w.Label + " ", w.FontSize));
        var value = p.Text("--", w.FontSize);
        // UnitSize of 0 or less falls back to 10; an empty UnitColor reuses the widget brush so
        // rainbow cycling recolors the unit too, while an unparseable one falls back to the widget
        // color as it was at build time.
        var unit = p.Text("", w.UnitSize > 0 ? w.UnitSize : 10,
            string.IsNullOrWhiteSpace(w.UnitColor) ? p.Brush : new SolidColorBrush(ParseColor(w.UnitColor, p.Brush.Color)));
        if (w.ShowUnit)
        {
            // Top and Bottom stack the unit above or below the value; Left and Top insert it
            // before the value, anything else after.
            var pair = new StackPanel { Orientation = w.UnitPosition is "Top" or "Bottom" ? Orientation.Vertical : Orientation.Horizontal };
            unit.Margin = new Thickness(2, 0, 2, 0);
            unit.HorizontalAlignment = HorizontalAlignment.Center;
            pair.Children.Add(value);
            pair.Children.Insert(w.UnitPosition is "Left" or "Top" ? 0 : 1, unit);
            panel.Children.Add(pair);
        }
        else panel.Children.Add(value);

        return (panel, r =>
        {
            if (fps)
            {
                // Rounds to whole frames, so 143.6 shows as 144; with no unit shown the FPS suffix
                // is appended to the value instead.
                var v = SensorResolver.ResolveNumeric(sensorId, r);
                value.Text = v is float f ? $"{f:0}" + (w.ShowUnit ? "" : " FPS") : "--";
                unit.Text = "FPS";
            }
            else if (w.ShowUnit)
            {
                // With a unit shown, value and unit come from ResolveParts as separate texts;
                // otherwise Resolve gives the combined string in the value block.
                var parts = SensorResolver.ResolveParts(sensorId, r);
                value.Text = parts.Value;
                unit.Text = parts.Unit;
            }
            else value.Text = SensorResolver.Resolve(sensorId, r);
        });
    }

    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildText(Parts p)
    {
        var text = p.Text(p.W.Label, p.W.FontSize);
        // A label with no '<' can hold no tokens, so it gets no update and stays static.
        return (text, p.W.Label.Contains('<') ? r => text.Text = ExpandTokens(p.W.Label, r) : null);
    }

    /// <summary>Replaces the Label tokens the designer's shortcut help lists with live values.</summary>
    private static string ExpandTokens(string label, IReadOnlyList<SensorReading> r)
    {
        // Takes the first reading of the category, so with two GPUs the first one's hardware name
        // is shown.
        string Name(SensorCategory c) => r.FirstOrDefault(s => s.Category == c)?.HardwareName ?? "--";
        string Num(string id, string format) => SensorResolver.ResolveNumeric(id, r) is float f ? f.ToString(format, CultureInfo.CurrentCulture) : "--";
        // Strips vendor and branding words and trademark marks; the whitespace collapse applied
        // afterwards closes the gaps they leave.
        static string Short(string name) => Regex.Replace(name,
            @"\b(NVIDIA|GeForce|AMD|Intel|CPU|Processor|\d+-Core)\b|\((R|TM)\)", "", RegexOptions.IgnoreCase).Trim();
        // Token names match case-insensitively and an unknown one such as <FOO> stays as written.
        // For example "<fps> fps" with a current reading of 59.7 gives "60 fps", and UPTIME after
        // 26.5 hours since system start shows "26h 30m".
        return Regex.Replace(label, "<([A-Za-z0-9]+)>", m => m.Groups[1].Value.ToUpperInvariant() switch
        {
            "GPU" => Name(SensorCategory.Gpu),
            "GPUSHORT" => Regex.Replace(Short(Name(SensorCategory.Gpu)), @"\s+", " "),
            "CPU" => Name(SensorCategory.Cpu),
            "CPUSHORT" => Regex.Replace(Short(Name(SensorCategory.Cpu)), @"\s+", " "),
            "RAM" => SensorResolver.Resolve("auto/ramtotal", r),
            "RES" => r.FirstOrDefault(s => s.Id == "win/resolution")?.SensorName ?? "--",
            "REFRESH" => SensorResolver.Resolve("auto/refresh", r),
            "DRIVER" => SensorResolver.Resolve("auto/gpudriver", r),
            "FPS" => Num("fps/current", "0"),
            "AVGFPS" => Num("fps/average", "0"),
            "MAXFPS" => Num("fps/max", "0"),
            "FRAMETIME" => Num("fps/frametime", "0.0"),
            "LOW1" => Num("fps/low1", "0"),
            "LOW01" => Num("fps/low01", "0"),
            "UPTIME" => TimeSpan.FromMilliseconds(Environment.TickCount64) is var up ? $"{(int)up.TotalHours}h {up.Minutes}m" : "",
            "TIME" => DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture),
            "DATE" => DateTime.Now.ToString("d", CultureInfo.CurrentCulture),
            _ => m.Value,
        });
    }

    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildImage(Parts p)
    {
        var w = p.W;
        // Without a Height the image keeps its aspect ratio within Size width; with one it is
        // stretched to Size x Height.
        var image = new Image { Width = w.Size, Stretch = w.Height > 0 ? Stretch.Fill : Stretch.Uniform };
        if (w.Height > 0) image.Height = w.Height;
        try
        {
            if (File.Exists(w.ImagePath))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit so the file isn't held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(System.IO.Path.GetFullPath(w.ImagePath));
                bmp.EndInit();
                bmp.Freeze();
                image.Source = bmp;
            }
        }
        catch { }
        // A missing or failed image still gets a fixed height so it keeps its space in the layout.
        if (image.Source is null) image.Height = w.Height > 0 ? w.Height : w.Size;
        return (image, null);
    }

    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildGraph(Parts p)
    {
        var w = p.W;
        // Width is at least 10 and height defaults to 46 when unset.
        double width = Math.Max(10, w.Size), height = w.Height > 0 ? w.Height : 46;
        var canvas = new Canvas { Width = width, Height = height, ClipToBounds = true };
        var header = p.Text(w.Label, Math.Max(8, w.FontSize * 0.7));
        canvas.Children.Add(header);
        var history = new List<double>();
        // One sample per 3 pixels, at least 10: a 150-wide graph keeps 50 samples.
        int capacity = Math.Max(10, (int)(width / 3));
        return (canvas, r =>
        {
            // A missing reading counts as 0; values are divided by Max, or 100 when Max isn't
            // positive, and clamped to 0..1, so 45 with Max 90 stores 0.5.
            var v = SensorResolver.ResolveNumeric(w.SensorId, r) ?? 0;
            history.Add(Math.Clamp(v / (w.Max > 0 ? w.Max : 100), 0, 1));
            // The oldest sample is dropped once capacity is exceeded, which scrolls the graph
            // left.
            if (history.Count > capacity) history.RemoveAt(0);
            header.Text = (w.Label + " " + SensorResolver.Resolve(w.SensorId, r)).Trim();
            // The canvas is redrawn from scratch on every snapshot; the header is re-added last so
            // it draws over the plot.
            canvas.Children.Clear();
            // Spacing is based on capacity, not on the samples held, so a partly filled history
            // covers only the left part; width 150 with capacity 50 gives dx of about 3.06.
            double dx = width / (capacity - 1);
            if (w.Style == 3)
                for (int i = 0; i < history.Count; i++)
                {
                    // Style 3 draws one bar per sample, one pixel narrower than dx to leave a gap.
                    var bar = new Rectangle { Width = Math.Max(1, dx - 1), Height = history[i] * height, Fill = p.Brush };
                    Canvas.SetLeft(bar, i * dx);
                    Canvas.SetTop(bar, height - bar.Height);
                    canvas.Children.Add(bar);
                }
            else
            {
                // Scaling by height - 1 keeps a full-scale value one pixel inside the top edge.
                var points = new PointCollection(history.Select((h, i) => new Point(i * dx, height - h * (height - 1))));
                if (w.Style == 2 && points.Count > 1)
                {
                    // Style 2 closes the line down to the bottom corners and fills it at 35%
                    // opacity under the line; it needs at least two points.
                    var area = new PointCollection(points) { new Point(points[^1].X, height), new Point(0, height) };
                    canvas.Children.Add(new Polygon { Points = area, Fill = p.Brush, Opacity = 0.35 });
                }
                canvas.Children.Add(new Polyline { Points = points, Stroke = p.Brush, StrokeThickness = 1.5 });
            }
            canvas.Children.Add(header);
        });
    }

    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildFan(Parts p)
    {
        var w = p.W;
        var spin = new RotateTransform();
        var fan = new System.Windows.Shapes.Path
        {
            Data = LoadFanGeometry(), Fill = p.Brush, Stretch = Stretch.Uniform, Width = w.Size, Height = w.Size,
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = spin,
        };
        // Turns at FanRpm x FanSpeed, scaled by the bound sensor's share of Max when it has a value.
        double load = 1;
        // Each 30 ms tick adds FanRpm x FanSpeed x load x 6 x 0.03 degrees: one RPM is 6 degrees a
        // second, times 0.03 seconds per tick. At 100 RPM, speed 1 and full load that is 18
        // degrees a tick.
        if (w.Rotate)
            p.Every(30, () => spin.Angle = (spin.Angle + w.FanRpm * w.FanSpeed * load * 6 * 0.03) % 360);
        // load is captured by the timer's lambda, so each snapshot changes the speed of later
        // ticks; a missing reading restores full speed, and with no SensorId load stays 1.
        return (fan, string.IsNullOrWhiteSpace(w.SensorId) ? null : r =>
            load = SensorResolver.ResolveNumeric(w.SensorId, r) is float v ? Math.Clamp(v / (w.Max > 0 ? w.Max : 100), 0, 1) : 1);
    }

    /// <summary>A ring (circle) or a half ring (gauge) filled to value / Max, with the value in the middle.</summary>
    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildDial(Parts p, double startDeg, double sweepDeg, double height)
    {
        var w = p.W;
        // Size is at least 20 and stroke a twelfth of it but at least 3; the radius is pulled in
        // by half a stroke so the arc stays inside the box. Size 120 gives stroke 10 and radius
        // 55.
        double size = Math.Max(20, w.Size), stroke = Math.Max(3, size / 12), radius = (size - stroke) / 2;
        var center = new Point(size / 2, size / 2);
        // The gauge passes 0.6 x Size as height, so clipping hides most of the lower half and its
        // text sits at the bottom edge.
        var grid = new Grid { Width = size, Height = Math.Max(20, height), ClipToBounds = true };
        var track = new System.Windows.Shapes.Path { Data = Arc(center, radius, startDeg, sweepDeg), Stroke = p.Brush, StrokeThickness = stroke, Opacity = 0.25 };
        var fill = new System.Windows.Shapes.Path { Stroke = p.Brush, StrokeThickness = stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        var value = p.Text("--", w.FontSize);
        var label = p.Text(w.Label, Math.Max(8, w.FontSize * 0.6));
        var texts = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = sweepDeg < 360 ? VerticalAlignment.Bottom : VerticalAlignment.Center,
        };
        value.HorizontalAlignment = label.HorizontalAlignment = HorizontalAlignment.Center;
        texts.Children.Add(value);
        if (!string.IsNullOrWhiteSpace(w.Label)) texts.Children.Add(label);
        grid.Children.Add(new Canvas { Children = { track, fill } });
        grid.Children.Add(texts);
        return (grid, r =>
        {
            var v = SensorResolver.ResolveNumeric(w.SensorId, r);
            // Share is capped just below 1 so a full circle still takes the single-arc path; 0 or
            // a missing reading leaves the fill empty. On a circle with Max 100, a reading of 75
            // sweeps 270 degrees clockwise from 12 o'clock.
            var share = Math.Clamp((v ?? 0) / (w.Max > 0 ? w.Max : 100), 0, 0.9999);
            fill.Data = share > 0 ? Arc(center, radius, startDeg, sweepDeg * share) : null;
            // ShowUnit picks the fully formatted reading, otherwise only its numeric part.
            value.Text = w.ShowUnit ? SensorResolver.Resolve(w.SensorId, r) : SensorResolver.ResolveParts(w.SensorId, r).Value;
        });
    }

    private static (UIElement, Action<IReadOnlyList<SensorReading>>?) BuildLight(Parts p)
    {
        var w = p.W;
        // Height defaults to Size, making ring and rect round or square.
        double height = w.Height > 0 ? w.Height : w.Size;
        // Unknown shapes, line included, draw a filled bar Size wide and Thickness tall, at least
        // 1.
        Shape shape = w.LightShape switch
        {
            "ring" => new Ellipse { Width = w.Size, Height = height, Stroke = p.Brush, StrokeThickness = w.Thickness },
            "rect" => new Rectangle { Width = w.Size, Height = height, Stroke = p.Brush, StrokeThickness = w.Thickness },
            _ => new Rectangle { Width = w.Size, Height = Math.Max(1, w.Thickness), Fill = p.Brush },
        };
        shape.RenderTransformOrigin = new Point(0.5, 0.5);
        // Rotation turns the shape about its centre.
        shape.RenderTransform = new RotateTransform(w.Rotation);
        // The glow is a centred shadow whose blur grows 6 units per LightEffect step; its Color is
        // copied from the brush at build time, so rainbow cycling leaves the glow color fixed.
        if (w.LightEffect > 0)
            shape.Effect = new DropShadowEffect { Color = p.Brush.Color, ShadowDepth = 0, BlurRadius = w.LightEffect * 6, Opacity = 1 };
        return (shape, null);
    }

    private static UIElement Extent(WidgetConfig w, UIElement content)
    {
        if (content is FrameworkElement fe)
        {
            // Enum names are matched case-insensitively; empty or unknown values centre the
            // content in the box.
            fe.HorizontalAlignment = Enum.TryParse<HorizontalAlignment>(w.ExtentHorizontal, true, out var h) ? h : HorizontalAlignment.Center;
            fe.VerticalAlignment = Enum.TryParse<VerticalAlignment>(w.ExtentVertical, true, out var v) ? v : VerticalAlignment.Center;
        }
        // Width falls back to Size and height to Height or 1.5 x FontSize, and overflow is
        // clipped; FontSize 20 with no Height gives a box 30 high.
        return new Grid
        {
            Width = w.ExtentWidth > 0 ? w.ExtentWidth : Math.Max(1, w.Size),
            Height = w.ExtentHeight > 0 ? w.ExtentHeight : Math.Max(1, w.Height > 0 ? w.Height : w.FontSize * 1.5),
            ClipToBounds = true,
            Children = { content },
        };
    }

    private static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
    {
        // y is subtracted because screen y grows downward, so 90 degrees lies above the centre.
        Point At(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y - r * Math.Sin(deg * Math.PI / 180));
        // Angles run counter-clockwise from 3 o'clock; the arc is drawn clockwise from startDeg.
        var figure = new PathFigure { StartPoint = At(startDeg) };
        // A full ring can't be one ArcSegment because its end would equal its start, so it is
        // drawn as two halves ending just short of closing.
        if (sweepDeg >= 360)
        {
            figure.Segments.Add(new ArcSegment(At(startDeg - 180), new Size(r, r), 0, false, SweepDirection.Clockwise, true));
            figure.Segments.Add(new ArcSegment(At(startDeg - 359.99), new Size(r, r), 0, false, SweepDirection.Clockwise, true));
        }
        else
            figure.Segments.Add(new ArcSegment(At(startDeg - sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true));
        return new PathGeometry { Figures = { figure } };
    }

    /// <summary>
    /// The widget's own family wins; a widget without one uses the layout's family and font file.
    /// The font file comes from the font cache when synced, so bundled and synced fonts need no install.
    /// </summary>
    private static FontFamily ResolveFont(WidgetConfig w, string layoutFamily, string layoutAsset)
    {
        bool own = !string.IsNullOrWhiteSpace(w.FontFamily);
        // With no family named anywhere, Consolas is used.
        var family = own ? w.FontFamily : string.IsNullOrWhiteSpace(layoutFamily) ? "Consolas" : layoutFamily;
        // The layout's font file is used only when the widget names neither its own family nor its
        // own file; otherwise the widget's file and hash go to the cache lookup.
        var asset = !own && string.IsNullOrWhiteSpace(w.FontAsset)
            ? FontSyncService.ResolveCachedAsset(family, layoutAsset, null)
            : FontSyncService.ResolveCachedAsset(family, w.FontAsset, w.FontAssetHash);
        try
        {
            if (!string.IsNullOrWhiteSpace(asset) && File.Exists(asset))
            {
                var full = System.IO.Path.GetFullPath(asset);
                // A file font is addressed as the folder URI plus './file#Family', so the family
                // name picks the face inside that file.
                return new FontFamily(new Uri(System.IO.Path.GetDirectoryName(full)! + System.IO.Path.DirectorySeparatorChar), "./" + System.IO.Path.GetFileName(full) + "#" + family);
            }
            return new FontFamily(family);
        }
        catch { return new FontFamily("Consolas"); }
    }

    /// <summary>
    /// Empty or unparseable text, or a converter result of another type, returns the fallback.
    /// </summary>
    private static T Parse<T>(string text, T fallback, System.ComponentModel.TypeConverter converter)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        try { return converter.ConvertFromInvariantString(text) is T v ? v : fallback; }
        catch { return fallback; }
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        // Accepts any string WPF's ColorConverter reads, such as #AARRGGBB or a named color;
        // anything it rejects returns the fallback.
        try { return (Color)ColorConverter.ConvertFromString(hex)!; }
        catch { return fallback; }
    }

    private static Color FromHue(double hue, byte alpha)
    {
        // Full-saturation, full-value HSV to RGB, with x rising or falling inside each 60-degree
        // sector. Hue 90 is sector 1 with x 0.5, giving (127, 255, 0).
        double x = 1 - Math.Abs(hue / 60 % 2 - 1);
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (1.0, x, 0.0), 1 => (x, 1.0, 0.0), 2 => (0.0, 1.0, x),
            3 => (0.0, x, 1.0), 4 => (x, 0.0, 1.0), _ => (1.0, 0.0, x),
        };
        return Color.FromArgb(alpha, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }
}
