/*
 * Turns a small SVG file into a frozen WPF DrawingBrush and refuses anything outside a narrow
 * subset. Load parses the XML with DTDs and external resolution off, then checks the element
 * count, the element whitelist and the attribute values. It then reads the viewBox and the linear
 * gradients, and AddElement walks the tree adding one GeometryDrawing per shape. Gradients are
 * collected first, so a url(#id) fill resolves wherever its definition sits in the file. Every
 * rejection surfaces as an exception, which LoadOrTransparent turns into a transparent brush.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;

namespace ElneNor.App.Services;

public static class SafeSvgThemeLoader
{
    /// <summary>
    /// Counted over the root's descendants, so the root itself is excluded; the cap also bounds how
    /// deep AddElement can recurse.
    /// </summary>
    private const int MaxElements = 700;
    // A number as SVG writes it: "-1", "2.5", ".5" or "1e-3"; "1.5.5" is 1.5 and .5.
    private const string NumberPattern = "[-+]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)(?:[eE][-+]?\\d+)?";

    /// <summary>
    /// Callers get a transparent brush instead of an exception when the file is missing or any
    /// check or parse step fails.
    /// </summary>
    public static Brush LoadOrTransparent(string path)
    {
        try { return !File.Exists(path) ? Brushes.Transparent : Load(path); }
        catch { return Brushes.Transparent; }
    }

    public static DrawingBrush Load(string path)
    {
        // DTDs are refused outright and no resolver is set, so the reader neither expands declared
        // entities nor fetches outside resources; the document is capped at one million
        // characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 1_000_000,
            MaxCharactersFromEntities = 0
        };
        using var reader = XmlReader.Create(path, settings);
        var doc = XDocument.Load(reader, LoadOptions.None);
        var root = doc.Root ?? throw new InvalidDataException("SVG root is missing.");
        // Only the local name is compared, so the root passes with or without the SVG namespace.
        if (!root.Name.LocalName.Equals("svg", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File is not an SVG.");
        if (doc.Descendants().Count() > MaxElements) throw new InvalidDataException("SVG has too many elements.");

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "svg","defs","lineargradient","stop","title","desc","g","rect","circle","ellipse","line","polygon","polyline","path"
        };

        foreach (var element in root.DescendantsAndSelf())
        {
            var name = element.Name.LocalName.ToLowerInvariant();
            // An element outside the list rejects the whole file rather than being skipped.
            if (!allowed.Contains(name)) throw new InvalidDataException("SVG contains blocked content: " + name);
            foreach (var attr in element.Attributes())
            {
                // Namespace declarations are skipped because the standard SVG namespace URI itself
                // contains http:, which would otherwise reject every namespaced file.
                if (attr.IsNamespaceDeclaration) continue;
                var attrName = attr.Name.LocalName;
                var value = attr.Value;
                // The value test is a plain substring match anywhere in the attribute, so even an
                // id containing data: rejects the file.
                if (attrName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                    || value.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
                    || value.Contains("http:", StringComparison.OrdinalIgnoreCase)
                    || value.Contains("https:", StringComparison.OrdinalIgnoreCase)
                    || value.Contains("data:", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SVG contains external or executable content.");
            }
        }

        var viewBox = ParseViewBox(root.Attribute("viewBox")?.Value);
        var gradients = ParseGradients(root);
        var group = new DrawingGroup();
        // Children start at full opacity and the default black fill.
        foreach (var child in root.Elements()) AddElement(group, child, gradients, 1);
        // Freezing makes the drawing immutable, so the brush can be shared and used from other
        // threads.
        if (group.CanFreeze) group.Freeze();
        // Viewbox is in SVG user units; UniformToFill scales it to cover the target while keeping
        // the aspect ratio, centred, and crops whatever overflows.
        var brush = new DrawingBrush(group)
        {
            Viewbox = viewBox,
            ViewboxUnits = BrushMappingMode.Absolute,
            ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
            Stretch = Stretch.UniformToFill,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds one LinearGradientBrush for each linearGradient with a non-empty id, anywhere in the
    /// tree; a later duplicate id replaces an earlier one, and a gradient with no stops is dropped.
    /// </summary>
    private static Dictionary<string, Brush> ParseGradients(XElement root)
    {
        var gradients = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        foreach (var grad in root.Descendants().Where(x => x.Name.LocalName.Equals("linearGradient", StringComparison.OrdinalIgnoreCase)))
        {
            var id = grad.Attribute("id")?.Value;
            if (string.IsNullOrWhiteSpace(id)) continue;
            // Endpoints are fractions of the painted shape's bounding box and default to (0,0) and
            // (1,1); Percent clamps each to 0..1, so x2="150%" becomes 1.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(Percent(grad.Attribute("x1")?.Value, 0), Percent(grad.Attribute("y1")?.Value, 0)),
                EndPoint = new Point(Percent(grad.Attribute("x2")?.Value, 1), Percent(grad.Attribute("y2")?.Value, 1)),
                MappingMode = BrushMappingMode.RelativeToBoundingBox
            };
            foreach (var stop in grad.Elements().Where(x => x.Name.LocalName.Equals("stop", StringComparison.OrdinalIgnoreCase)))
            {
                var color = ParseColor(stop.Attribute("stop-color")?.Value ?? "#000000");
                var opacity = Number(stop.Attribute("stop-opacity")?.Value, 1);
                // Alpha is replaced, not multiplied: stop-opacity 0.5 gives 0.5 × 255 = 127.5,
                // truncated to 127, whatever alpha the colour had.
                color.A = (byte)Math.Clamp(opacity * 255, 0, 255);
                brush.GradientStops.Add(new GradientStop(color, Percent(stop.Attribute("offset")?.Value, 0)));
            }
            if (brush.GradientStops.Count > 0) gradients[id] = brush;
        }
        return gradients;
    }

    // A shape without its own fill takes its group's, and black at the top, as SVG does.
    private static void AddElement(DrawingGroup target, XElement e, Dictionary<string, Brush> gradients, double inheritedOpacity, string inheritedFill = "#000000")
    {
        var name = e.Name.LocalName.ToLowerInvariant();
        // These hold definitions or text only; nothing nested inside them is drawn, shapes
        // included.
        if (name is "defs" or "lineargradient" or "stop" or "title" or "desc") return;
        // Opacity multiplies down the tree: a group at 0.5 holding a shape at 0.5 draws it at
        // 0.25.
        var opacity = Math.Clamp(inheritedOpacity * Number(e.Attribute("opacity")?.Value, 1), 0, 1);
        // Fill is inherited through groups; stroke is not.
        var fillValue = e.Attribute("fill")?.Value ?? inheritedFill;
        if (name == "g")
        {
            foreach (var child in e.Elements()) AddElement(target, child, gradients, opacity, fillValue);
            return;
        }

        // Unrecognised names, such as a nested svg, give null and are skipped with their children.
        // A rect missing rx takes ry and the reverse; negative sizes and radii become zero.
        Geometry? geometry = name switch
        {
            "rect" => new RectangleGeometry(new Rect(Number(e.Attribute("x")?.Value), Number(e.Attribute("y")?.Value), Positive(e.Attribute("width")?.Value), Positive(e.Attribute("height")?.Value)), Math.Max(0, Number(e.Attribute("rx")?.Value, Number(e.Attribute("ry")?.Value))), Math.Max(0, Number(e.Attribute("ry")?.Value, Number(e.Attribute("rx")?.Value)))),
            "circle" => new EllipseGeometry(new Point(Number(e.Attribute("cx")?.Value), Number(e.Attribute("cy")?.Value)), Positive(e.Attribute("r")?.Value), Positive(e.Attribute("r")?.Value)),
            "ellipse" => new EllipseGeometry(new Point(Number(e.Attribute("cx")?.Value), Number(e.Attribute("cy")?.Value)), Positive(e.Attribute("rx")?.Value), Positive(e.Attribute("ry")?.Value)),
            "line" => new LineGeometry(new Point(Number(e.Attribute("x1")?.Value), Number(e.Attribute("y1")?.Value)), new Point(Number(e.Attribute("x2")?.Value), Number(e.Attribute("y2")?.Value))),
            "polygon" => PointsGeometry(e.Attribute("points")?.Value, true),
            "polyline" => PointsGeometry(e.Attribute("points")?.Value, false),
            "path" => PathGeometry(e.Attribute("d")?.Value),
            _ => null
        };
        if (geometry is null) return;

        var fill = name is "line" or "polyline" ? null : Paint(fillValue, gradients, opacity);
        var stroke = Paint(e.Attribute("stroke")?.Value, gradients, opacity);
        // Stroke width defaults to 1 and is clamped to 0..80; a missing stroke or a zero width
        // leaves the shape without a pen.
        var width = Math.Clamp(Number(e.Attribute("stroke-width")?.Value, 1), 0, 80);
        Pen? pen = stroke is null || width <= 0 ? null : new Pen(stroke, width);
        target.Children.Add(new GeometryDrawing(fill, pen, geometry));
    }

    /// <summary>
    /// Returns null for an empty or "none" paint. A value of the exact form url(#id) naming a known
    /// gradient gets a clone, so this shape's opacity doesn't alter the shared brush. Any other
    /// value, including a url to an unknown id, goes to ParseColor and fails the load if it isn't a
    /// colour.
    /// </summary>
    private static Brush? Paint(string? value, Dictionary<string, Brush> gradients, double opacity)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
        Brush brush;
        var urlMatch = Regex.Match(value, "^url\\(#([A-Za-z0-9_-]+)\\)$");
        if (urlMatch.Success && gradients.TryGetValue(urlMatch.Groups[1].Value, out var g)) brush = g.Clone();
        else brush = new SolidColorBrush(ParseColor(value));
        brush.Opacity *= opacity;
        return brush;
    }

    /// <summary>
    /// Needs an even count of 4 to 400 numbers (2 to 200 points); otherwise the shape is dropped
    /// without an error. "0,0 10,0 10,10" becomes a figure from (0,0) with lines to (10,0) and
    /// (10,10), filled and closed only for a polygon.
    /// </summary>
    private static Geometry? PointsGeometry(string? value, bool close)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var numbers = Regex.Matches(value, NumberPattern).Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        if (numbers.Length < 4 || numbers.Length % 2 != 0 || numbers.Length > 400) return null;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(numbers[0], numbers[1]), close, close);
            for (var i = 2; i < numbers.Length; i += 2) ctx.LineTo(new Point(numbers[i], numbers[i + 1]), true, false);
        }
        return geometry;
    }

    private static Geometry? PathGeometry(string? value)
    {
        // Overlong data drops the shape silently. Characters other than digits, separators and
        // path command letters fail the whole load before WPF's path markup parser sees the
        // string.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 12000) return null;
        if (!Regex.IsMatch(value, "^[0-9eE+\\-.,\\sMmLlHhVvCcSsQqTtAaZz]+$")) throw new InvalidDataException("SVG path uses an unsupported command.");
        try { return Geometry.Parse(value); }
        catch { throw new InvalidDataException("SVG path could not be parsed."); }
    }

    private static Rect ParseViewBox(string? value)
    {
        // A missing viewBox yields no numbers and fails; "0 0 100 50" becomes a rect at the
        // origin, 100 wide and 50 high.
        var numbers = Regex.Matches(value ?? "", NumberPattern).Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        if (numbers.Length != 4 || numbers[2] <= 0 || numbers[3] <= 0 || numbers.Any(x => Math.Abs(x) > 100000)) throw new InvalidDataException("SVG requires a valid viewBox.");
        return new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    private static Color ParseColor(string value)
    {
        // Accepts whatever WPF's ColorConverter does, such as colour names and # hex forms.
        try { return (Color)ColorConverter.ConvertFromString(value); }
        catch { throw new InvalidDataException("SVG contains an invalid colour."); }
    }

    private static double Number(string? value, double fallback = 0)
    {
        // Invariant culture, so the decimal separator is always ".". Unparseable, NaN, infinite or
        // out-of-range values give the fallback: "12px" and "1e6" both do.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || double.IsNaN(n) || double.IsInfinity(n) || Math.Abs(n) > 100000) return fallback;
        return n;
    }
    private static double Positive(string? value) => Math.Max(0, Number(value));
    /// <summary>
    /// "50%" gives 0.5, as does a bare "0.5"; both forms are clamped to 0..1, and a % value that
    /// doesn't parse goes through Number to the fallback.
    /// </summary>
    private static double Percent(string? value, double fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (value.EndsWith('%') && double.TryParse(value[..^1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) return Math.Clamp(p / 100, 0, 1);
        return Math.Clamp(Number(value, fallback), 0, 1);
    }
}
