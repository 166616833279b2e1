/*
 * Models the overlay settings. A GameProfile ties a process name to an overlay position, corner,
 * visibility and an OverlayLayout. The layout carries the widget list, required fonts and
 * layout-wide look. No class here has logic besides CreateDefault, which builds the starter widget
 * set. Defaults come from property initialisers, so a fresh GameProfile gets its own default
 * layout and each WidgetConfig its own Id.
 */
using System;
using System.Collections.Generic;

namespace ElneNor.Core.Models;

public sealed class GameProfile
{
    public string ProcessName { get; set; } = "default";
    public double OverlayX { get; set; } = 40;
    public double OverlayY { get; set; } = 40;
    public int OverlayCorner { get; set; }
    public bool OverlayVisible { get; set; } = true;
    /// <summary>
    /// Each new GameProfile calls CreateDefault, so profiles share a layout or widget list only if
    /// a caller assigns the same object to both.
    /// </summary>
    public OverlayLayout Layout { get; set; } = OverlayLayout.CreateDefault();
}

/// <summary>A font source that must match exactly before a profile can auto-apply on another PC.</summary>
public sealed class OverlayFontRequirement
{
    public string Family { get; set; } = "";
    public string Weight { get; set; } = "Normal";
    public string Style { get; set; } = "Normal";
    public string Sha256 { get; set; } = "";
}

public sealed class WidgetConfig
{
    // `Id` is the stable identity for a widget.
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Type { get; set; } = "stat";
    public string SensorId { get; set; } = "";
    public string Label { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double FontSize { get; set; } = 15;
    public double Size { get; set; } = 90;
    public string ExtentHorizontal { get; set; } = "Center";
    public string ExtentVertical { get; set; } = "Center";
    public double Height { get; set; }
    public bool UseExtent { get; set; }
    public double ExtentWidth { get; set; }
    public double ExtentHeight { get; set; }
    public double Max { get; set; } = 100;
    public bool Rotate { get; set; }
    public bool Locked { get; set; }
    public bool Rainbow { get; set; }
    public string Color { get; set; } = "#E6EDF3";
    public string ImagePath { get; set; } = "";
    public double FanSpeed { get; set; } = 1;
    public double FanRpm { get; set; } = 300;
    public int Style { get; set; } = 1;
    public double Rotation { get; set; }
    public bool Visible { get; set; } = true;

    public string Name { get; set; } = "";
    public bool ShowUnit { get; set; }
    public string UnitPosition { get; set; } = "Right";
    public double UnitSize { get; set; } = 10;
    public string UnitColor { get; set; } = "";
    public string FontFamily { get; set; } = "";
    public string FontWeight { get; set; } = "";
    public string FontStyle { get; set; } = "";
    public string FontAsset { get; set; } = "";
    public string FontAssetHash { get; set; } = "";
    public string LightShape { get; set; } = "line";
    public int LightEffect { get; set; } = 2;
    public double Thickness { get; set; } = 3;
    public double LightSpeed { get; set; } = 1;
}

public sealed class OverlayLayout
{
    /// <summary>
    /// Widgets = { ... } is a collection initialiser. It adds the five widgets to the list already
    /// created by the Widgets property initialiser rather than assigning a new list. The fps widget
    /// sits at Y 0. The four stat widgets follow in 24-unit steps from 64 to 136, each bound to an
    /// auto/ sensor id.
    /// </summary>
    public static OverlayLayout CreateDefault() => new()
    {
        Widgets =
        {
            new WidgetConfig { Type = "fps", X = 0, Y = 0, FontSize = 30, Color = "#00E5A0" },
            new WidgetConfig { Type = "stat", X = 0, Y = 64, Label = "GPU", SensorId = "auto/gpu", Color = "#00E5A0" },
            new WidgetConfig { Type = "stat", X = 0, Y = 88, Label = "CPU", SensorId = "auto/cpu", Color = "#3B9EFF" },
            new WidgetConfig { Type = "stat", X = 0, Y = 112, Label = "RAM", SensorId = "auto/ram", Color = "#E6EDF3" },
            new WidgetConfig { Type = "stat", X = 0, Y = 136, Label = "VRAM", SensorId = "auto/vram", Color = "#FFB347" }
        }
    };
    public List<WidgetConfig> Widgets { get; set; } = new();
    public List<OverlayFontRequirement> RequiredFonts { get; set; } = new();
    public string FontFamily { get; set; } = "Consolas";
    public string FontAsset { get; set; } = "";
    public string FontAssetHash { get; set; } = "";
    public double Opacity { get; set; } = 0.75;
    public string BackgroundColor { get; set; } = "#0D1117";
    public string BackgroundImage { get; set; } = "";
    public bool ShowBackground { get; set; }
    public bool RgbMode { get; set; }
    public bool Fahrenheit { get; set; }
    public double Scale { get; set; } = 1;
}
