using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Thickness = System.Windows.Thickness;

namespace Caldaren.App;

/// <summary>
/// Painike, joka näyttää värinsä ja avaa paletin, josta käyttäjä valitsee uuden värin.
/// Värit ovat ARGB-muodossa.
/// </summary>
public sealed class ColorButton : Button
{
    /// <summary>
    /// Greys first, then full, light and dark tones of the common hues, one row each.
    /// </summary>
    private static readonly uint[] Palette =
    [
        0xFFFFFFFF, 0xFFF2F2F2, 0xFFD9D9D9, 0xFFBFBFBF, 0xFFA6A6A6, 0xFF808080, 0xFF404040, 0xFF000000,
        0xFFE53935, 0xFFFB8C00, 0xFFFDD835, 0xFF43A047, 0xFF00ACC1, 0xFF1E88E5, 0xFF8E24AA, 0xFFD81B60,
        0xFFFFCDD2, 0xFFFFE0B2, 0xFFFFF9C4, 0xFFC8E6C9, 0xFFB2EBF2, 0xFFBBDEFB, 0xFFE1BEE7, 0xFFF8BBD0,
        0xFFB71C1C, 0xFFE65100, 0xFFF57F17, 0xFF1B5E20, 0xFF006064, 0xFF0D47A1, 0xFF4A148C, 0xFF880E4F,
        0xFF5D4037, 0xFF8D6E63, 0xFFD7CCC8, 0xFFF5E6C8, 0xFFC9A227, 0xFF9E9D24, 0xFF37474F, 0xFF1A237E,
    ];

    private readonly Border _swatch;
    private readonly Popup _popup;
    private uint _color = 0xFF000000;

    /// <summary>Raised when the user picks a colour; setting <see cref="Color"/> does not raise it.</summary>
    public event Action<uint>? Picked;

    /// <summary>Raised whenever the palette closes, picked or not.</summary>
    public event Action? Closed;

    public ColorButton()
    {
        _swatch = new Border
        {
            Width = 36,
            Height = 16,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
        };
        Content = _swatch;
        Padding = new Thickness(3);

        // StaysOpen false closes the palette on any click outside it.
        _popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
        var grid = new UniformGrid { Columns = 8 };
        foreach (uint color in Palette)
        {
            var choice = new Button
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                Background = PageRenderer.Frozen(color),
                BorderBrush = Brushes.Gray,
                ToolTip = $"#{color & 0xFFFFFF:X6}",
                Focusable = false,
            };
            choice.Click += (_, _) =>
            {
                Color = color;
                Picked?.Invoke(color);
                _popup.IsOpen = false;
            };
            grid.Children.Add(choice);
        }
        _popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            Child = grid,
        };
        _popup.Closed += (_, _) => Closed?.Invoke();
        Click += (_, _) => _popup.IsOpen = true;
        Show();
    }

    public uint Color
    {
        get => _color;
        set
        {
            _color = value;
            Show();
        }
    }

    private void Show()
    {
        _swatch.Background = PageRenderer.Frozen(_color);
        // The low 24 bits name the colour; alpha is left out as in the background text.
        ToolTip = $"Valitse väri (nyt #{_color & 0xFFFFFF:X6})";
    }
}
