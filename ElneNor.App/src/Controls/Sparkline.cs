using System.Windows;
using System.Windows.Media;

namespace ElneNor.App.Controls;

/// <summary>
/// Line chart of the last values pushed, scaled to the highest of them. Peak and Average are
/// taken over the same window.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    private const int Capacity = 60;
    private readonly Queue<double> _values = new();

    public double Peak => _values.Count > 0 ? _values.Max() : 0;
    public double Average => _values.Count > 0 ? _values.Average() : 0;

    public void Push(double value)
    {
        _values.Enqueue(value);
        if (_values.Count > Capacity) _values.Dequeue();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_values.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;
        double max = Math.Max(1, Peak), step = ActualWidth / (Capacity - 1), x = ActualWidth - (_values.Count - 1) * step;
        var points = _values.Select((v, i) => new Point(x + i * step, ActualHeight - Math.Max(0, v) / max * ActualHeight)).ToList();

        var brush = TryFindResource("ShAccent") as Brush ?? Brushes.DodgerBlue;
        var area = new StreamGeometry();
        using (var g = area.Open())
        {
            g.BeginFigure(new Point(points[0].X, ActualHeight), true, true);
            g.PolyLineTo(points, false, true);
            g.LineTo(new Point(points[^1].X, ActualHeight), false, true);
        }
        area.Freeze();
        dc.PushOpacity(0.15);
        dc.DrawGeometry(brush, null, area);
        dc.Pop();

        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            g.BeginFigure(points[0], false, false);
            g.PolyLineTo(points.Skip(1).ToList(), true, true);
        }
        line.Freeze();
        dc.DrawGeometry(null, new Pen(brush, 1.5) { LineJoin = PenLineJoin.Round }, line);
    }
}
