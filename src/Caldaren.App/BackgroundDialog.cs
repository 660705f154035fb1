using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Taustan poiston esikatselu: leikattu kuva valitun taustan päällä ja reunan säätimet.
/// </summary>
public static class BackgroundDialog
{
    /// <summary>
    /// Shows the cut-out of <paramref name="preview"/> with the mask of the matting model
    /// (1024 × 1024, values 0–1). <paramref name="previewScale"/> is preview pixels per
    /// full-resolution pixel, so the edge sliders move the edge as far as they will in the saved
    /// image.
    /// </summary>
    public static BackgroundChoice? Ask(Window owner, BgraImage preview, float[] mask, double previewScale)
    {
        var options = new MattingOptions();
        uint? background = null;
        byte[]? alpha = null;
        bool pending = false;

        var bitmap = new WriteableBitmap(preview.Width, preview.Height, 96, 96, PixelFormats.Bgra32, null);
        // The squares lie only behind the picture, so they show just where it is transparent.
        var backdrop = new Grid
        {
            Width = 560,
            Height = 420,
            Background = new SolidColorBrush(Color.FromRgb(43, 47, 54)),
        };
        backdrop.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Checkerboard(),
            Child = new Image { Source = bitmap, Stretch = Stretch.Uniform },
        });

        var transparent = Choice("Läpinäkyvä", true);
        var white = Choice("Valkoinen", false);
        var colored = Choice("Väri", false);
        var color = new ColorButton { Color = 0xFFFFFFFF, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var backgrounds = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
        backgrounds.Children.Add(new TextBlock { Text = "Tausta", Width = 110, VerticalAlignment = VerticalAlignment.Center });
        backgrounds.Children.Add(transparent);
        backgrounds.Children.Add(white);
        backgrounds.Children.Add(colored);
        backgrounds.Children.Add(color);

        var sliders = new StackPanel();
        Slider(sliders, "Raja", 0.05, 0.95, options.Threshold, v => options = options with { Threshold = v },
            "Pienempi arvo säilyttää enemmän (hiukset, varjot), suurempi rajaa tiukemmin");
        Slider(sliders, "Pehmeys", MattingOptions.MinSoftness, 1, options.Softness, v => options = options with { Softness = v },
            "Pienempi arvo tekee reunasta terävämmän");
        Slider(sliders, "Laajenna reunaa", -MattingOptions.MaxPx, MattingOptions.MaxPx, options.GrowPx,
            v => options = options with { GrowPx = Math.Round(v) },
            "Positiivinen laajentaa kohdetta, negatiivinen kaventaa sitä");
        Slider(sliders, "Häivytä reunaa", 0, MattingOptions.MaxPx, options.FeatherPx,
            v => options = options with { FeatherPx = Math.Round(v) },
            "Pehmentää reunaa");

        var crop = new CheckBox
        {
            Content = "Rajaa kuva kohteen mukaan",
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "Ruutuun jää kohde ja pieni marginaali sen ympärillä",
        };

        var panel = new StackPanel();
        panel.Children.Add(backdrop);
        panel.Children.Add(backgrounds);
        panel.Children.Add(sliders);
        panel.Children.Add(crop);

        transparent.Checked += (_, _) => SetBackground(null);
        white.Checked += (_, _) => SetBackground(0xFFFFFFFF);
        colored.Checked += (_, _) => SetBackground(color.Color);
        // Picking a colour also chooses it as the background.
        color.Picked += c =>
        {
            if (colored.IsChecked == true) SetBackground(c);
            else colored.IsChecked = true;
        };

        Refresh();
        return Dialogs.Create(owner, "Poista tausta", panel, out _).ShowDialog() == true
            ? new BackgroundChoice(options.Sanitized(), background, crop.IsChecked == true)
            : null;

        void SetBackground(uint? value)
        {
            background = value;
            Draw();
        }

        void Slider(Panel parent, string label, double min, double max, double value, Action<double> set, string tip)
        {
            var slider = new System.Windows.Controls.Slider
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                IsMoveToPointEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip,
            };
            slider.ValueChanged += (_, e) =>
            {
                set(e.NewValue);
                Refresh();
            };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var caption = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(caption, Dock.Left);
            row.Children.Add(caption);
            row.Children.Add(slider);
            parent.Children.Add(row);
        }

        void Refresh()
        {
            // A slider drag sends many changes; the mask is worked out once for the latest of them
            // when the dispatcher is idle.
            if (pending) return;
            pending = true;
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                pending = false;
                alpha = BackgroundRemoval.Alpha(mask, BackgroundRemoval.ModelSize, BackgroundRemoval.ModelSize,
                    preview.Width, preview.Height, options, previewScale);
                Draw();
            });
        }

        void Draw()
        {
            if (alpha == null) return;
            BgraImage result = BackgroundRemoval.Apply(preview, alpha, background);
            bitmap.WritePixels(new Int32Rect(0, 0, result.Width, result.Height), result.Pixels, result.Width * 4, 0);
        }
    }

    /// <summary>
    /// The crop around the subject: its bounds widened by a margin of 5 % of its longer side on
    /// every side, kept inside the image.
    /// </summary>
    public static (int X, int Y, int Width, int Height) SubjectCrop(
        (int X, int Y, int Width, int Height) subject, int fullWidth, int fullHeight)
    {
        int margin = (int)Math.Round(Math.Max(subject.Width, subject.Height) * 0.05);
        int left = Math.Max(0, subject.X - margin);
        int top = Math.Max(0, subject.Y - margin);
        int right = Math.Min(fullWidth, subject.X + subject.Width + margin);
        int bottom = Math.Min(fullHeight, subject.Y + subject.Height + margin);
        return (left, top, right - left, bottom - top);
    }

    private static RadioButton Choice(string text, bool isChecked) => new()
    {
        Content = text,
        GroupName = "Tausta",
        IsChecked = isChecked,
        Margin = new Thickness(0, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Grey and white squares behind a transparent cut-out, as image editors show it.</summary>
    private static Brush Checkerboard()
    {
        var squares = new GeometryGroup();
        squares.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
        squares.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(204, 204, 204)), null, squares));
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }
}
