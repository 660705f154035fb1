/*
 * Builds a modal crop dialog around a CropCanvas, with aspect presets, a button that inverts the
 * chosen ratio, a full-image button, a pixel-size readout and a frame-resize checkbox. Picking a
 * preset or inverting it sets the canvas's locked aspect and reshapes the current crop with
 * CropMath.WithAspect. Each CropChanged from the canvas refreshes the readout. The result holds
 * the final crop and the checkbox state, or is null when the dialog is not confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Ask the user for a crop rectangle, with optional aspect ratios.
/// </summary>
public static class CropDialog
{
    public sealed record Result(ImageCrop Crop, bool ResizeFrame);

    public static Result? Ask(Window owner, BitmapSource preview, double pixelWidth, double pixelHeight,
        ImageCrop current, double frameAspect, bool canResizeFrame, Action<CropCanvas>? prepare = null)
    {
        var canvas = new CropCanvas { Width = 700, Height = 460 };
        canvas.SetImage(preview, pixelWidth, pixelHeight, current);

        // Index 0 is the free preset with a null ratio, and the full-image button relies on that
        // position.
        var aspects = new List<AspectChoice>
        {
            new("Vapaa", null),
            new("Ruudun muoto", frameAspect),
            new("1 : 1 (neliö)", 1),
            new("3 : 2", 3.0 / 2),
            new("4 : 3", 4.0 / 3),
            new("5 : 4", 5.0 / 4),
            new("16 : 9", 16.0 / 9),
            new("Passikuva 36 : 47", PassportPhoto.Aspect),
            new("A-paperi (√2 : 1)", Math.Sqrt(2)),
        };
        var aspectBox = new System.Windows.Controls.ComboBox
        {
            ItemsSource = aspects,
            SelectedIndex = 0,
            Width = 170,
        };
        var swapAspect = new System.Windows.Controls.Button
        {
            Content = "Käännä suhde",
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Vaihtaa vaaka- ja pystysuuntaisen kuvasuhteen",
        };
        var fullButton = new System.Windows.Controls.Button
        {
            Content = "Koko kuva",
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0),
        };
        var info = new System.Windows.Controls.TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.DimGray,
        };
        // When resizing is not allowed, the box starts unchecked and cannot be changed, so
        // ResizeFrame can be true only if canResizeFrame was.
        var resizeFrame = new System.Windows.Controls.CheckBox
        {
            Content = "Muuta ruudun muoto rajauksen mukaiseksi",
            IsChecked = canResizeFrame,
            IsEnabled = canResizeFrame,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = canResizeFrame
                ? "Ruutu saa rajauksen kuvasuhteen, keskipiste ja pinta-ala pysyvät"
                : "Käytettävissä vapaassa sijoittelussa",
        };

        var bar = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
        };
        bar.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Kuvasuhde",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        bar.Children.Add(aspectBox);
        bar.Children.Add(swapAspect);
        bar.Children.Add(fullButton);

        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(canvas);
        panel.Children.Add(bar);
        panel.Children.Add(info);
        panel.Children.Add(resizeFrame);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Vedä kehyksen kulmista ja reunoista tai siirrä kehystä sen sisältä.",
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = Brushes.DimGray, FontSize = 11,
        });

        // Read by SelectedAspect; picking a new preset clears it so every preset starts unswapped.
        bool swapped = false;
        canvas.CropChanged += UpdateInfo;
        aspectBox.SelectionChanged += (_, _) =>
        {
            swapped = false;
            canvas.Aspect = SelectedAspect();
            // A free preset only removes the lock and leaves the crop as it is.
            if (canvas.Aspect.HasValue)
                canvas.SetCrop(CropMath.WithAspect(canvas.Crop, canvas.Aspect.Value, pixelWidth, pixelHeight));
        };
        swapAspect.Click += (_, _) =>
        {
            // For example, 4 : 3 becomes 0.75 when swapped; with the free preset the flag toggles
            // but nothing changes, since there is no ratio to invert.
            swapped = !swapped;
            canvas.Aspect = SelectedAspect();
            if (canvas.Aspect.HasValue)
                canvas.SetCrop(CropMath.WithAspect(canvas.Crop, canvas.Aspect.Value, pixelWidth, pixelHeight));
        };
        fullButton.Click += (_, _) =>
        {
            // Selecting the free preset first removes the aspect lock through SelectionChanged, so
            // later drags of the full crop are not held to the old ratio.
            aspectBox.SelectedIndex = 0;
            canvas.SetCrop(ImageCrop.Full);
        };

        // SetImage raises no CropChanged, so the readout is filled once here.
        UpdateInfo();
        // The hook runs after all wiring and before the dialog shows, so crops it sets through
        // SetCrop or Drag update the readout.
        prepare?.Invoke(canvas);

        // Any result other than true, such as closing the window, yields null.
        if (Dialogs.Create(owner, "Rajaa kuva", panel, out _).ShowDialog() != true) return null;
        return new(canvas.Crop, resizeFrame.IsChecked == true);

        // Combines the selected preset with the swap button.
        double? SelectedAspect() =>
            (aspectBox.SelectedItem as AspectChoice)?.Ratio is { } ratio
            ? (swapped ? 1 / ratio : ratio)
            : null;

        // Rounds the fractional crop to whole pixels; for example, a 0.6 × 0.6 crop of 4000 × 3000
        // shows 2400 × 1800 and 4.3 megapixels.
        void UpdateInfo()
        {
            var crop = canvas.Crop;
            int width = (int)Math.Round(crop.Width * pixelWidth);
            int height = (int)Math.Round(crop.Height * pixelHeight);
            info.Text = crop.IsFull
                ? $"Koko kuva: {width} × {height} pistettä"
                : $"Rajaus: {width} × {height} pistettä ({(double)width * height / 1e6:0.#} megapistettä)";
        }
    }

    /// <summary>A named aspect preset; <paramref name="Ratio"/> is null for a free crop.</summary>
    private sealed record AspectChoice(string Name, double? Ratio, bool Fixed = true)
    {
        /// <summary>
        /// The combo box shows items through ToString, so this is the visible preset label.
        /// </summary>
        public override string ToString() => Name;
    }
}
