using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElneNor.App.Controls;

/// <summary>
/// Ring gauge for a 0-100 value: a full track ring and an arc from the top, clockwise.
/// </summary>
public sealed class RadialGauge : FrameworkElement
{
    private const double Thickness = 9;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(RadialGauge), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public void SetValueAnimated(double value)
        => BeginAnimation(ValueProperty, new DoubleAnimation(Math.Clamp(value, 0, 100), TimeSpan.FromMilliseconds(400))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });

    protected override void OnRender(DrawingContext dc)
    {
        var r = (Math.Min(ActualWidth, ActualHeight) - Thickness) / 2;
        if (r <= 0) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawEllipse(null, new Pen(TryFindResource("ShField") as Brush ?? Brushes.DimGray, Thickness), c, r, r);

        var frac = Math.Clamp(Value / 100, 0, 1);
        if (frac <= 0) return;
        var pen = new Pen(TryFindResource("ShAccent") as Brush ?? Brushes.DodgerBlue, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (frac >= 1) { dc.DrawEllipse(null, pen, c, r, r); return; }
        var a = frac * 2 * Math.PI;
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(new Point(c.X, c.Y - r), false, false);
            g.ArcTo(new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a)), new Size(r, r), 0, frac > 0.5, SweepDirection.Clockwise, true, false);
        }
        arc.Freeze();
        dc.DrawGeometry(null, pen, arc);
    }
}
