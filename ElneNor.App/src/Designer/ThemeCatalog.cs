using ElneNor.Core.Models;

namespace ElneNor.App.Designer;

/// <summary>Built-in layouts for the Templates menu (when no bundled DefaultOverlays exist)
/// and colour themes for the Themes menu.</summary>
public static class ThemeCatalog
{
    public sealed record Theme(string Name, string Background, string Accent, string Text);

    public static IReadOnlyList<Theme> Themes { get; } =
    [
        new("Mint", "#0D1117", "#00E5A0", "#E6EDF3"),
        new("Ocean", "#0A1626", "#3B9EFF", "#E6F1FF"),
        new("Sunset", "#1A0F0A", "#FFB347", "#FFF4E6"),
        new("Neon", "#0B0616", "#FF2D95", "#F5E6FF"),
        new("Mono", "#000000", "#FFFFFF", "#C9D1D9"),
    ];

    public static IReadOnlyList<string> TemplateNames { get; } = ["Classic", "Compact", "Graphs"];

    public static OverlayLayout BuildTemplate(string name) => name switch
    {
        // One row: FPS, then GPU, CPU and RAM side by side.
        "Compact" => new OverlayLayout
        {
            Widgets =
            {
                new WidgetConfig { Type = "fps", X = 0, Y = 0, FontSize = 18, Color = "#00E5A0" },
                new WidgetConfig { Type = "stat", X = 90, Y = 2, Label = "GPU", SensorId = "auto/gpu", Color = "#E6EDF3" },
                new WidgetConfig { Type = "stat", X = 190, Y = 2, Label = "CPU", SensorId = "auto/cpu", Color = "#E6EDF3" },
                new WidgetConfig { Type = "stat", X = 290, Y = 2, Label = "RAM", SensorId = "auto/ram", Color = "#E6EDF3" },
            }
        },
        // FPS over two load graphs and the temperatures.
        "Graphs" => new OverlayLayout
        {
            Widgets =
            {
                new WidgetConfig { Type = "fps", X = 0, Y = 0, FontSize = 30, Color = "#00E5A0" },
                new WidgetConfig { Type = "graph", X = 0, Y = 50, Label = "GPU", SensorId = "auto/gpu", Size = 180, Height = 46, Style = 2, Color = "#00E5A0" },
                new WidgetConfig { Type = "graph", X = 0, Y = 106, Label = "CPU", SensorId = "auto/cpu", Size = 180, Height = 46, Style = 2, Color = "#3B9EFF" },
                new WidgetConfig { Type = "stat", X = 0, Y = 162, Label = "GPU", SensorId = "auto/gputemp", Color = "#E6EDF3", ShowUnit = true },
                new WidgetConfig { Type = "stat", X = 90, Y = 162, Label = "CPU", SensorId = "auto/cputemp", Color = "#E6EDF3", ShowUnit = true },
            }
        },
        _ => OverlayLayout.CreateDefault(),
    };

    /// <summary>Recolours a layout: values and shapes take the accent, text takes the text colour,
    /// rectangles the background. Images keep theirs.</summary>
    public static void Apply(Theme theme, OverlayLayout layout)
    {
        layout.BackgroundColor = theme.Background;
        foreach (var w in layout.Widgets)
            w.Color = w.Type switch
            {
                "image" => w.Color,
                "rect" => theme.Background,
                "stat" or "text" => theme.Text,
                _ => theme.Accent,
            };
    }
}
