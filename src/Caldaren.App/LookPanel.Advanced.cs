/*
 * Builds the folded-away advanced section of the look panel: per-channel tone curves, levels,
 * white balance, shadows and highlights, per-colour bands and effects, each group under a heading
 * with its own reset button. Every control edits through ChangeAdvanced, which rebuilds the
 * frame's AdvancedLook inside Change, and registers a sync action that Show runs to read current
 * values back into the control. The selected curve channel and colour band are kept in _channel
 * and _band, and they decide which values the shared curve editor and colour sliders read and
 * write. The curve editor's backdrop histogram is sampled only while the expander is open, and is
 * cached by image, rotation and crop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>The advanced adjustments, folded away.</summary>
public sealed partial class LookPanel
{
    /// <summary>A section heading with its own reset button, disabled while unchanged.</summary>
    void Section(Panel parent, string title, Func<AdvancedLook, AdvancedLook> reset, string resetTip,
        Func<AdvancedLook, bool> changed)
    {
        // Puts a heading row and a thin rule into the parent. The reset button applies the given
        // reset function to the whole AdvancedLook, and the changed predicate decides on each Show
        // whether there is anything to reset.
        var head = new DockPanel { Margin = new Thickness(0, 10, 0, 2) };
        var resetButton = new Button
        {
            Content = "Nollaa",
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 11,
            ToolTip = resetTip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Because this goes through ChangeAdvanced and then Change, a click does nothing while no
        // frame is shown or while controls are being synced.
        resetButton.Click += (_, _) => ChangeAdvanced(reset);
        // A DockPanel lets its last child fill the remaining space. The button is docked right and
        // added before the title, so the title takes the rest of the row.
        DockPanel.SetDock(resetButton, Dock.Right);
        head.Children.Add(resetButton);
        head.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        parent.Children.Add(head);
        parent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
            Margin = new Thickness(0, 0, 0, 3),
        });
        // This runs on every Show. For example, with all curves straight HasCurves is false and
        // the button stays disabled until a point is moved.
        _sync.Add(() => resetButton.IsEnabled = changed(_frame!.Look.Advanced));
    }

    void BuildAdvanced(Panel content)
    {
        // All advanced controls go into this body, so collapsing the expander hides them as one
        // group.
        var advBody = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
        _advanced = new Expander
        {
            Header = new TextBlock
            {
                Text = "Lisäsäädöt (käyrät, tasot, värikanavat…)",
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Ammattimaisemmat säädöt: sävykäyrät, tasot, valkotasapaino, värikanavakohtainen säätö, vinjetointi ja rakeisuus",
            },
            Content = advBody,
            Margin = new Thickness(0, 8, 0, 4),
        };
        // UpdateHistogram skips its work while the expander is collapsed, so opening it is the
        // moment the histogram gets computed for the current frame.
        _advanced.Expanded += (_, _) => { if (_frame != null) UpdateHistogram(); };
        content.Children.Add(_advanced);

        // Tone curves first: the most powerful, and the one worth finding
        Section(advBody, "Sävykäyrät",
            a => a with { CurveMaster = new ToneCurve(), CurveRed = new ToneCurve(),
                CurveGreen = new ToneCurve(), CurveBlue = new ToneCurve() },
            "Palauttaa kaikki käyrät suoriksi", a => a.HasCurves);
        var channels = new WrapPanel();
        var names = new[] { "RGB", "Punainen", "Vihreä", "Sininen" };
        var radios = new RadioButton[4];
        for (int i = 0; i < 4; i++)
        {
            // The loop variable is copied because a for-loop has one shared variable. Without the
            // copy, every handler would see the value 4.
            int channel = i;
            var radio = new RadioButton
            {
                Content = names[i],
                GroupName = "Kayrakanava",
                Margin = new Thickness(0, 0, 8, 0),
                IsChecked = i == 0,
                Foreground = new SolidColorBrush(ChannelColors[i]),
            };
            // Switching channel only redraws the editor with that channel's curve, histogram and
            // colour. The look is not changed.
            radio.Click += (_, _) => { _channel = channel; ShowCurve(); };
            radios[i] = radio;
            channels.Children.Add(radio);
        }
        advBody.Children.Add(channels);
        // The editor's width comes from the layout, and its height follows that width, limited to
        // 120–260. For example, a 300 px wide panel gives a height of 260. The 1 px tolerance
        // avoids re-setting the height for tiny width changes.
        _curveEditor.SizeChanged += (_, e) =>
        {
            // Square, however wide the panel
            double side = Math.Clamp(e.NewSize.Width, 120, 260);
            if (Math.Abs(_curveEditor.Height - side) > 1) _curveEditor.Height = side;
        };
        _curveEditor.Edited += points =>
        {
            // Points set into the editor during a sync are not treated as a user edit.
            if (_syncing) return;
            // Only the curve of the selected channel is replaced. The other three curves are kept
            // as they are.
            ChangeAdvanced(a => WithCurve(a, _channel, new ToneCurve { Points = points }));
        };
        advBody.Children.Add(_curveEditor);
        var curvePresets = new WrapPanel();
        // The presets use coordinates from 0 to 1. The S-curve pulls the quarter point down to
        // 0.19 and lifts the three-quarter point to 0.81, which deepens shadows and brightens
        // highlights.
        curvePresets.Children.Add(Small("S-käyrä", () => SetCurve(new[]
        {
            new CurvePoint(0, 0), new CurvePoint(0.25, 0.19),
            new CurvePoint(0.75, 0.81), new CurvePoint(1, 1),
        }), "Lisää kontrastia"));
        curvePresets.Children.Add(Small("Haalistunut", () => SetCurve(new[]
        {
            new CurvePoint(0, 0.08), new CurvePoint(1, 0.92),
        }), "Nostaa mustat ja laskee valkoiset"));
        curvePresets.Children.Add(Small("Käänteinen", () => SetCurve(new[]
        {
            new CurvePoint(0, 1), new CurvePoint(1, 0),
        }), "Kääntää sävyt"));
        curvePresets.Children.Add(Small("Suora", () => SetCurve(new[]
        {
            new CurvePoint(0, 0), new CurvePoint(1, 1),
        }), "Palauttaa valitun käyrän suoraksi"));
        advBody.Children.Add(curvePresets);
        // Runs after each Show, so after a new frame or an edit the editor shows the stored curve
        // and the radio buttons match _channel.
        _sync.Add(() =>
        {
            ShowCurve();
            for (int i = 0; i < 4; i++) radios[i].IsChecked = i == _channel;
        });

        // Levels
        Section(advBody, "Tasot",
            a => a with { LevelsBlack = 0, LevelsWhite = 1, Gamma = 1 }, "Palauttaa mustapisteen, valkopisteen ja keskisävyn", a => a.HasLevels);
        // Levels are stored from 0 to 1 but shown on a 0–255 scale. For example, a black point of
        // 0.2 reads as "51". The upper limits (0.9 here, and 0.1 as the white point's lower limit)
        // keep the two points apart.
        AdvancedSlider(advBody, "Mustapiste", 0, 0.9, a => a.LevelsBlack,
            (a, v) => a with { LevelsBlack = Math.Round(v * 100) / 100 },
            v => $"{v * 255:0}", rest: 0);
        AdvancedSlider(advBody, "Valkopiste", 0.1, 1, a => a.LevelsWhite,
            (a, v) => a with { LevelsWhite = Math.Round(v * 100) / 100 },
            v => $"{v * 255:0}", rest: 1);
        // Gamma is rounded to two decimals and snaps back to 1 near the middle, because rest is 1.
        AdvancedSlider(advBody, "Keskisävy", 0.2, 3, a => a.Gamma,
            (a, v) => a with { Gamma = Math.Round(v * 100) / 100 },
            v => $"{v:0.00}", rest: 1);

        // White balance
        Section(advBody, "Valkotasapaino",
            a => a with { Temperature = 0, Tint = 0 }, "Palauttaa lämpötilan ja sävyn", a => a.HasBalance);
        // Both balance sliders run from -1 to 1, are stored to two decimals, and are shown as
        // signed percentages, for example 0.25 → "+25 %".
        AdvancedSlider(advBody, "Lämpötila", -1, 1, a => a.Temperature,
            (a, v) => a with { Temperature = Math.Round(v * 100) / 100 }, Percent, rest: 0);
        AdvancedSlider(advBody, "Sävy", -1, 1, a => a.Tint,
            (a, v) => a with { Tint = Math.Round(v * 100) / 100 }, Percent, rest: 0);

        // Tone bands
        Section(advBody, "Varjot ja kirkkaat kohdat",
            a => a with { Shadows = 0, Highlights = 0 }, "Palauttaa varjot ja kirkkaat kohdat", a => a.HasToneBands);
        AdvancedSlider(advBody, "Varjot", -1, 1, a => a.Shadows,
            (a, v) => a with { Shadows = Math.Round(v * 100) / 100 }, Percent, rest: 0);
        AdvancedSlider(advBody, "Kirkkaat", -1, 1, a => a.Highlights,
            (a, v) => a with { Highlights = Math.Round(v * 100) / 100 }, Percent, rest: 0);

        // Per-colour adjustment
        Section(advBody, "Värikanavat",
            a => a with { Hsl = new double[24] }, "Palauttaa kaikkien värikanavien säädöt", a => a.HasHsl);
        // The reset for this group swaps in a zeroed array of 24 values. The sliders read and
        // write three values for each of the eight bands.
        var swatches = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        var swatchButtons = new Button[8];
        for (int b = 0; b < 8; b++)
        {
            // This per-iteration copy is for the click handler, for the same reason as the curve
            // channel loop.
            int band = b;
            var color = TextRenderer.ToColor(HslBands.Swatches[band]);
            var swatch = new Button
            {
                Width = 30,
                Height = 20,
                Margin = new Thickness(0, 0, 4, 4),
                Background = new SolidColorBrush(color),
                ToolTip = HslBands.Names[band],
                Padding = new Thickness(0),
            };
            // Show reruns every sync action, so the three sliders below reload with the newly
            // chosen band's values.
            swatch.Click += (_, _) => { _band = band; Show(_frame!); };
            swatchButtons[b] = swatch;
            swatches.Children.Add(swatch);
        }
        advBody.Children.Add(swatches);
        var bandName = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };
        advBody.Children.Add(bandName);
        // Every slider reads and writes through _band at call time, so one set of three sliders
        // serves all eight bands. Hue is stored from -1 to 1 and shown as up to ±30°, for example
        // -0.5 → "-15°".
        AdvancedSlider(advBody, "Sävy", -1, 1, a => a.HslValue(_band, 0),
            (a, v) => a.WithHsl(_band, 0, Math.Round(v * 100) / 100), v => $"{v * 30:+0;-0;0}°");
        AdvancedSlider(advBody, "Kylläisyys", -1, 1, a => a.HslValue(_band, 1),
            (a, v) => a.WithHsl(_band, 1, Math.Round(v * 100) / 100), Percent);
        AdvancedSlider(advBody, "Vaaleus", -1, 1, a => a.HslValue(_band, 2),
            (a, v) => a.WithHsl(_band, 2, Math.Round(v * 100) / 100), Percent);
        _sync.Add(() =>
        {
            bandName.Text = HslBands.Names[_band];
            var a = _frame!.Look.Advanced;
            for (int b = 0; b < 8; b++)
            {
                // Changed bands are marked, so it's clear where edits are
                bool touched = a.HslValue(b, 0) != 0 || a.HslValue(b, 1) != 0 || a.HslValue(b, 2) != 0;
                // The selected band gets a 3 px black border. Any band with a non-zero hue,
                // saturation or lightness gets 2 px dim grey. Untouched bands get 1 px grey.
                swatchButtons[b].BorderThickness = new Thickness(b == _band ? 3 : touched ? 2 : 1);
                swatchButtons[b].BorderBrush = b == _band ? Brushes.Black
                    : touched ? Brushes.DimGray : Brushes.Gray;
            }
        });

        // Effects
        Section(advBody, "Tehosteet",
            a => a with { Vignette = 0, Grain = 0 }, "Poistaa vinjetoinnin ja rakeisuuden",
            a => a.Vignette != 0 || a.Grain != 0);
        // Vignette goes from -1 to 1 and grain from 0 to 1. Both snap to 0 when dragged close to
        // it.
        AdvancedSlider(advBody, "Vinjetointi", -1, 1, a => a.Vignette,
            (a, v) => a with { Vignette = Math.Round(v * 100) / 100 }, Percent, rest: 0);
        AdvancedSlider(advBody, "Rakeisuus", 0, 1, a => a.Grain,
            (a, v) => a with { Grain = Math.Round(v * 100) / 100 }, v => $"{v * 100:0} %", rest: 0);
    }

    /// <summary>
    /// Replaces only the selected channel's curve, just as a hand edit in the editor does.
    /// </summary>
    void SetCurve(CurvePoint[] points) =>
        ChangeAdvanced(a => WithCurve(a, _channel, new ToneCurve { Points = points }));

    void ShowCurve()
    {
        // Nothing is shown until Show has supplied a frame.
        if (_frame == null) return;
        _curveEditor.Points = CurveOf(_frame.Look.Advanced, _channel).Points;
        _curveEditor.CurveColor = ChannelColors[_channel];
        // If there are no histograms yet, or loading failed, the editor gets null and draws no
        // backdrop.
        _curveEditor.Histogram = _histograms?[_channel];
    }

    /// <summary>
    /// A backdrop histogram for the curve editor. Sampled from the rotated,
    /// cropped preview and cached, since it only changes when the image does.
    /// </summary>
    void UpdateHistogram()
    {
        var asset = _frame?.Image;
        // Sampling is skipped while the advanced section is closed. Expanding it calls this method
        // again.
        if (asset == null || _advanced is not { IsExpanded: true }) return;
        var key = (asset, _frame!.QuarterTurns, _frame.Crop);
        // The cache key is the same image, rotation and crop. Colour edits do not change the key,
        // so they never trigger a new sample.
        if (key == _histogramKey && _histograms != null) return;
        try
        {
            // The rotated, cropped source, sampled at a fixed budget
            var converted = new FormatConvertedBitmap(
                asset.Preview(_frame.QuarterTurns, _frame.Crop),
                PixelFormats.Bgra32, null, 0);
            // Bgra32 uses 4 bytes per pixel in blue, green, red, alpha order. This is why the loop
            // reads offsets 0, 1, 2 and 3.
            int stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            // Slot 0 holds luminance and slots 1–3 hold red, green and blue, matching the channel
            // indices of the radio buttons and ChannelColors.
            var bins = new double[4][];
            for (int c = 0; c < 4; c++) bins[c] = new double[256];
            // Roughly 200000 samples, whatever the size
            int every = Math.Max(1, pixels.Length / 4 / 200000);
            for (int i = 0; i + 3 < pixels.Length; i += 4 * every)
            {
                // Transparent parts (rotations, crops) are nothing
                if (pixels[i + 3] < 128) continue;
                int b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                // Luminance is a weighted sum with weights 0.299, 0.587 and 0.114, which add up to
                // 1, so the rounded index stays within 0–255.
                bins[0][(int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b)]++;
                bins[1][r]++;
                bins[2][g]++;
                bins[3][b]++;
            }
            // Shadows and highlights stay off scale, so the mids are readable
            foreach (var bin in bins)
            {
                double max = 0;
                // The scale comes from levels 2–253 only. A large spike at pure black or white
                // therefore does not flatten the rest of the graph, and the spike is capped at 1.
                for (int v = 2; v < 254; v++) max = Math.Max(max, bin[v]);
                // If nothing was counted, for example an entirely transparent preview, a divisor
                // of 1 keeps every bin at 0 instead of dividing by zero.
                if (max <= 0) max = 1;
                for (int v = 0; v < 256; v++) bin[v] = Math.Min(1, bin[v] / max);
            }
            _histograms = bins;
            _histogramKey = key;
        }
        catch (Exception ex) when (ImageAsset.IsLoadError(ex))
        {
            // Only load errors are caught here. Clearing the key makes the next call try again
            // instead of reusing the failure.
            _histograms = null;
            _histogramKey = null;
        }
        // The editor is redrawn after sampling and after a failure, but not after either early
        // return above.
        ShowCurve();
    }
}
