using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Valitun muodon täyttö, ääriviiva ja kulmien pyöristys. Näkyy vain, kun valittuna on muoto.
/// </summary>
public sealed class ShapePanel : StackPanel
{
    /// <summary>
    /// The unit is read through this delegate at format time, so a changed unit shows on the next
    /// Show.
    /// </summary>
    public Func<LengthUnit> Unit { get; set; } = () => LengthUnit.Millimetres;

    public event Action? Changed;

    private Frame? _frame;
    /// <summary>True while Show fills the controls, so showing a shape never writes it back.</summary>
    private bool _syncing;
    private readonly List<Action> _sync = new();

    public ShapePanel()
    {
        Margin = new Thickness(0, 10, 0, 0);
        Visibility = Visibility.Collapsed;
        Children.Add(new TextBlock
        {
            Text = "MUOTO",
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            Margin = new Thickness(0, 0, 0, 2),
        });
        ColorRow("Täyttö", s => s.HasFill, (s, on) => s with { HasFill = on },
            s => s.Fill, (s, c) => s with { Fill = c, HasFill = true });
        ColorRow("Ääriviiva", s => s.HasStroke, (s, on) => s with { HasStroke = on },
            s => s.Stroke, (s, c) => s with { Stroke = c, HasStroke = true });
        // Quarter-millimetre steps for the outline, half-millimetre steps for the corners, as the
        // image border and corners in LookPanel.
        var width = Slider("Viivan leveys", 0.25, 10, s => s.StrokeMm,
            (s, v) => s with { StrokeMm = Math.Max(0.25, Math.Round(v * 4) / 4) });
        var corner = Slider("Pyöristys", 0, 50, s => s.CornerMm,
            (s, v) => s with { CornerMm = Math.Round(v * 2) / 2 });
        _sync.Add(() =>
        {
            width.IsEnabled = _frame!.Shape!.HasStroke;
            // An ellipse has no corners to round.
            corner.Visibility = _frame.Shape.Kind == ShapeKind.Rectangle ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    /// <summary>Shows the frame's shape for editing; a frame without a shape hides the panel.</summary>
    public void Show(Frame frame)
    {
        _frame = frame.Shape != null ? frame : null;
        Visibility = _frame != null ? Visibility.Visible : Visibility.Collapsed;
        if (_frame == null) return;
        _syncing = true;
        foreach (var sync in _sync) sync();
        _syncing = false;
    }

    private void Change(Func<ShapeStyle, ShapeStyle> change)
    {
        if (_syncing || _frame?.Shape is not { } shape) return;
        _frame.Shape = change(shape);
        Show(_frame);
        Changed?.Invoke();
    }

    /// <summary>A check box that turns the part on or off, and its colour.</summary>
    private void ColorRow(string label, Func<ShapeStyle, bool> isOn, Func<ShapeStyle, bool, ShapeStyle> setOn,
        Func<ShapeStyle, uint> get, Func<ShapeStyle, uint, ShapeStyle> set)
    {
        var check = new CheckBox { Content = label, Width = 92, VerticalAlignment = VerticalAlignment.Center };
        // Click is raised only by the user, not when Show sets IsChecked.
        check.Click += (_, _) => Change(s => setOn(s, check.IsChecked == true));
        var color = new ColorButton { HorizontalAlignment = HorizontalAlignment.Left };
        // Picking a colour also turns the part on, since a colour for a hidden part shows nothing.
        color.Picked += c => Change(s => set(s, c));
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(check);
        row.Children.Add(color);
        Children.Add(row);
        _sync.Add(() =>
        {
            check.IsChecked = isOn(_frame!.Shape!);
            color.Color = get(_frame.Shape!);
        });
    }

    /// <summary>A labelled slider in millimetres with its value in the current unit on the right.</summary>
    private DockPanel Slider(string label, double min, double max,
        Func<ShapeStyle, double> get, Func<ShapeStyle, double, ShapeStyle> set)
    {
        var value = new TextBlock { Width = 48, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var slider = new System.Windows.Controls.Slider
        {
            Minimum = min,
            Maximum = max,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
        };
        slider.ValueChanged += (_, e) => Change(s => set(s, e.NewValue));
        var caption = new TextBlock { Text = label, Width = 92, VerticalAlignment = VerticalAlignment.Center };
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(caption, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(caption);
        row.Children.Add(value);
        row.Children.Add(slider);
        Children.Add(row);
        _sync.Add(() =>
        {
            // The readout shows the stored, rounded value rather than the raw slider position.
            double current = get(_frame!.Shape!);
            slider.Value = current;
            value.Text = Units.Format(current, Unit());
        });
        return row;
    }
}
