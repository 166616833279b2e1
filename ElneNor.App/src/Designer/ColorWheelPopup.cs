/*
 * Shows an HSV color picker in a popup that opens at the mouse: a drawn hue/saturation disc plus
 * brightness and transparency sliders. Clicks and drags on the disc set the shared _hue and _sat
 * fields. Every change ends in Fire, which adds the slider values, repaints the preview swatch and
 * raises ColorPicked. Moving brightness also redraws the disc to match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElneNor.App.Designer;

/// <summary>
/// Lightweight color wheel popup.
/// Fires ColorPicked with the chosen color.
/// </summary>
public sealed class ColorWheelPopup : Popup
{
    /// <summary>
    /// Raised on every click, drag step and slider move, not only on release, so handlers may
    /// receive many colors in a row.
    /// </summary>
    public event Action<Color>? ColorPicked;

    /// <summary>
    /// PickAt and RenderWheel both use half of this as the disc radius, which keeps picks aligned
    /// with the drawn pixels.
    /// </summary>
    private const int WheelSize = 180;
    private readonly Image _wheelImage;
    private readonly Slider _brightness;
    private readonly Slider _alpha;
    private readonly Border _preview;
    /// <summary>
    /// Hue and saturation used if a slider moves before the disc has been clicked.
    /// </summary>
    private double _hue = 120, _sat = 1.0;

    public ColorWheelPopup()
    {
        _wheelImage = new Image { Width = WheelSize, Height = WheelSize, Cursor = Cursors.Cross };
        _brightness = new Slider { Minimum = 0.1, Maximum = 1.0, Value = 1.0 };
        _alpha = new Slider { Minimum = 0.05, Maximum = 1.0, Value = 1.0 };
        _preview = new Border { Height = 22, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 6, 0, 0) };
        StaysOpen = false;
        AllowsTransparency = true;
        Placement = PlacementMode.Mouse;

        // Must run after _brightness and _wheelImage exist, since it reads the slider value and
        // sets the image source; handlers are attached afterward, so construction raises no
        // ColorPicked.
        RenderWheel();
        // Capturing the mouse keeps MouseMove arriving while dragging past the image edge, where
        // PickAt clamps to the rim.
        _wheelImage.MouseLeftButtonDown += (_, e) => { PickAt(e.GetPosition(_wheelImage)); _wheelImage.CaptureMouse(); };
        _wheelImage.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) PickAt(e.GetPosition(_wheelImage)); };
        _wheelImage.MouseLeftButtonUp += (_, _) => _wheelImage.ReleaseMouseCapture();
        _brightness.ValueChanged += (_, _) => { RenderWheel(); Fire(); };
        _alpha.ValueChanged += (_, _) => Fire();

        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(_wheelImage);
        panel.Children.Add(new TextBlock { Text = "Brightness", Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E)), FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(_brightness);
        panel.Children.Add(new TextBlock { Text = "Transparency", Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E)), FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(_alpha);
        panel.Children.Add(_preview);

        Child = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2C, 0x36, 0x44)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = panel,
        };
    }

    private void PickAt(Point p)
    {
        // Example: a click at (180, 90) gives dx 90, dy 0, dist 1 and hue 0, full red; the center
        // (90, 90) gives saturation 0, a gray at the current brightness.
        double dx = p.X - WheelSize / 2.0;
        double dy = p.Y - WheelSize / 2.0;
        double dist = Math.Sqrt(dx * dx + dy * dy) / (WheelSize / 2.0);
        if (dist > 1)
        {
            dist = 1;
        }
        _sat = dist;
        // Atan2 yields -180 to 180 degrees; adding 360 and taking the remainder maps it into 0 to
        // 360, and since screen y grows downward, hue runs clockwise.
        _hue = (Math.Atan2(dy, dx) * 180.0 / Math.PI + 360.0) % 360.0;
        Fire();
    }

    private void Fire()
    {
        var c = HsvToRgb(_hue, _sat, _brightness.Value);
        // The slider range 0.05 to 1.0 becomes alpha 12 to 255 after truncation.
        c.A = (byte)(_alpha.Value * 255);
        _preview.Background = new SolidColorBrush(c);
        ColorPicked?.Invoke(c);
    }

    private void RenderWheel()
    {
        double value = _brightness.Value;
        // A new bitmap is built on each call; Bgra32 stores blue, green, red, alpha, the order the
        // writes below follow.
        var wb = new WriteableBitmap(WheelSize, WheelSize, 96, 96, PixelFormats.Bgra32, null);
        var pixels = new byte[WheelSize * WheelSize * 4];
        double center = WheelSize / 2.0;

        for (int y = 0; y < WheelSize; y++)
        {
            for (int x = 0; x < WheelSize; x++)
            {
                double dx = x - center;
                double dy = y - center;
                double dist = Math.Sqrt(dx * dx + dy * dy) / center;
                int i = (y * WheelSize + x) * 4;
                if (dist > 1)
                {
                    // Pixels outside the disc stay fully transparent; their color bytes stay zero
                    // from the new array.
                    pixels[i + 3] = 0;
                    continue;
                }
                double hue = (Math.Atan2(dy, dx) * 180.0 / Math.PI + 360.0) % 360.0;
                var c = HsvToRgb(hue, dist, value);
                pixels[i] = c.B;
                pixels[i + 1] = c.G;
                pixels[i + 2] = c.R;
                pixels[i + 3] = 255;
            }
        }

        wb.WritePixels(new Int32Rect(0, 0, WheelSize, WheelSize), pixels, WheelSize * 4, 0);
        _wheelImage.Source = wb;
    }

    private static Color HsvToRgb(double h, double s, double v)
    {
        // For h 90, s 1, v 1: c is 1, x is 0.5, m is 0, and the second sector gives (127, 255, 0)
        // after truncation.
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = v - c;
        double r, g, b;

        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }

        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
