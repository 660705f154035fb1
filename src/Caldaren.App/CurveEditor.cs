using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Sävykäyrän muokkain: histogrammi taustalla ja käyrä pisteidensä kautta. Napsautus lisää
/// pisteen, vetäminen siirtää sitä ja oikea napsautus poistaa sen.
/// </summary>
public sealed class CurveEditor : FrameworkElement
{
    private const double Pad = 6;
    private const double HitRadius = 8;
    /// <summary>Smallest X distance between neighbours, so a dragged point never passes another.</summary>
    private const double MinGap = 0.01;

    private List<CurvePoint> _points = [new(0, 0), new(1, 1)];
    private Color _curveColor = Colors.Black;
    private double[]? _histogram;
    private int _dragged = -1;

    /// <summary>Raised on every change the user makes, with the points ordered by X.</summary>
    public event Action<CurvePoint[]>? Edited;

    public CurveEditor()
    {
        ToolTip = "Napsauta lisätäksesi pisteen, vedä siirtääksesi sitä. Oikea napsautus poistaa pisteen.";
    }

    public IReadOnlyList<CurvePoint> Points
    {
        get => _points;
        set
        {
            _points = value.OrderBy(p => p.X).ToList();
            // The stored curve comes back during a drag after each edit. The point keeps being
            // dragged as long as it is still there.
            if (_dragged >= _points.Count) _dragged = -1;
            InvalidateVisual();
        }
    }

    public Color CurveColor
    {
        get => _curveColor;
        set
        {
            _curveColor = value;
            InvalidateVisual();
        }
    }

    /// <summary>256 bins scaled to 0–1, drawn behind the curve; null draws none.</summary>
    public double[]? Histogram
    {
        get => _histogram;
        set
        {
            _histogram = value;
            InvalidateVisual();
        }
    }

    /// <summary>The square the curve is drawn in, inside the padding.</summary>
    private Rect Area => new(Pad, Pad, Math.Max(1, ActualWidth - 2 * Pad), Math.Max(1, ActualHeight - 2 * Pad));

    private Point ToScreen(CurvePoint p)
    {
        var a = Area;
        return new Point(a.X + p.X * a.Width, a.Bottom - p.Y * a.Height);
    }

    private CurvePoint ToCurve(Point p)
    {
        var a = Area;
        return new CurvePoint(Math.Clamp((p.X - a.X) / a.Width, 0, 1), Math.Clamp((a.Bottom - p.Y) / a.Height, 0, 1));
    }

    private int HitPoint(Point p)
    {
        for (int i = 0; i < _points.Count; i++)
        {
            var s = ToScreen(_points[i]);
            if (Math.Abs(s.X - p.X) <= HitRadius && Math.Abs(s.Y - p.Y) <= HitRadius) return i;
        }
        return -1;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var area = Area;
        dc.DrawRectangle(Brushes.White, new Pen(Brushes.Silver, 1), area);
        if (_histogram is { Length: > 0 } bins)
        {
            // The histogram is a filled outline along the bottom, in a pale tone of the channel.
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(area.X, area.Bottom), true, true);
                for (int i = 0; i < bins.Length; i++)
                    g.LineTo(new Point(area.X + (i + 0.5) / bins.Length * area.Width,
                        area.Bottom - Math.Clamp(bins[i], 0, 1) * area.Height), true, false);
                g.LineTo(new Point(area.Right, area.Bottom), true, false);
            }
            geometry.Freeze();
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(45, _curveColor.R, _curveColor.G, _curveColor.B)), null, geometry);
        }
        var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(229, 231, 235)), 1);
        for (int i = 1; i < 4; i++)
        {
            dc.DrawLine(gridPen, new Point(area.X + area.Width * i / 4, area.Y), new Point(area.X + area.Width * i / 4, area.Bottom));
            dc.DrawLine(gridPen, new Point(area.X, area.Y + area.Height * i / 4), new Point(area.Right, area.Y + area.Height * i / 4));
        }
        // The diagonal is the unchanged curve, for reference.
        dc.DrawLine(new Pen(Brushes.LightGray, 1) { DashStyle = DashStyles.Dash }, area.BottomLeft, area.TopRight);

        // The curve is drawn through the Core's own evaluation, so it shows exactly what the
        // pixels get.
        var curve = new ToneCurve { Points = _points };
        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            int steps = Math.Max(2, (int)(area.Width / 2));
            for (int i = 0; i <= steps; i++)
            {
                double x = (double)i / steps;
                var p = ToScreen(new CurvePoint(x, Math.Clamp(curve.Evaluate(x), 0, 1)));
                if (i == 0) g.BeginFigure(p, false, false);
                else g.LineTo(p, true, true);
            }
        }
        line.Freeze();
        var brush = new SolidColorBrush(_curveColor);
        dc.DrawGeometry(null, new Pen(brush, 2), line);
        for (int i = 0; i < _points.Count; i++)
            dc.DrawEllipse(i == _dragged ? brush : Brushes.White, new Pen(brush, 1.5), ToScreen(_points[i]), 4, 4);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var position = e.GetPosition(this);
        _dragged = HitPoint(position);
        if (_dragged < 0)
        {
            // A press away from the points adds one there, unless it would sit on a neighbour.
            var added = ToCurve(position);
            if (_points.Any(p => Math.Abs(p.X - added.X) < MinGap)) return;
            _points.Add(added);
            _points = _points.OrderBy(p => p.X).ToList();
            _dragged = _points.IndexOf(added);
            Raise();
        }
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        if (_dragged < 0 || !IsMouseCaptured)
        {
            Cursor = HitPoint(position) >= 0 ? Cursors.SizeAll : Cursors.Cross;
            return;
        }
        var moved = ToCurve(position);
        // The point stays between its neighbours, so the order of the points never changes.
        double min = _dragged > 0 ? _points[_dragged - 1].X + MinGap : 0;
        double max = _dragged < _points.Count - 1 ? _points[_dragged + 1].X - MinGap : 1;
        _points[_dragged] = new CurvePoint(Math.Clamp(moved.X, min, Math.Max(min, max)), moved.Y);
        Raise();
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _dragged = -1;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        // Two points are the least a curve needs.
        int hit = HitPoint(e.GetPosition(this));
        if (hit < 0 || _points.Count <= 2) return;
        _points.RemoveAt(hit);
        _dragged = -1;
        Raise();
        InvalidateVisual();
        e.Handled = true;
    }

    private void Raise() => Edited?.Invoke(_points.ToArray());
}
