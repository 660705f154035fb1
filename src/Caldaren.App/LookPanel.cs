/*
 * Builds the image look panel: a collapsible group of basic colour controls, crop and compare
 * buttons, the advanced section, and frame styling (corners, border, mat, shadow), plus buttons
 * that pass whole-look actions to the host through events. Each edit follows one path: a control
 * calls Change, which applies a function to the shown frame's ImageLook, passes the result through
 * Sanitized, runs Show so every control rereads the stored values, and then raises Changed. Show
 * must be given a frame before any control that edits the look has an effect. While Show pushes
 * values into the controls, _syncing is set, so events raised by those updates are not taken as
 * user edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>Slider panel for editing the selected image's look.</summary>
public sealed partial class LookPanel : StackPanel
{
    /// <summary>
    /// Controls appear in the order they are added to basic. The advanced section therefore sits
    /// between the colour controls and the frame sliders.
    /// </summary>
    public LookPanel()
    {
        // Colour adjustments, above everything else
        var basic = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var adjust = new Expander
        {
            Header = new TextBlock
            {
                Text = "KUVAN SÄÄDÖT",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            },
            Content = basic,
            Margin = new Thickness(0, 10, 0, 0),
        };
        Children.Add(adjust);

        // One-click improvement, and one for all the images on the sheet
        var autoButton = Small("Automaattinen parannus", () =>
        {
            if (_frame == null) return;
            var suggested = ImageLooks.Suggest(_frame);
            // If Suggest returns null, the look is left unchanged. Otherwise the whole look is
            // replaced by the suggestion.
            if (suggested != null) Change(_ => suggested);
        }, "Säätää kirkkauden, kontrastin ja värikylläisyyden kuvan mukaan ja lisää lievän terävöinnin");
        // Unlike the other buttons, this one raises its event even when no frame is shown.
        var autoAll = Small("Kaikille arkin kuville",
            () => AutoEnhanceAll?.Invoke(),
            "Automaattinen parannus jokaiseen tämän arkin kuvaan");
        var autoRow = new WrapPanel();
        autoRow.Children.Add(autoButton);
        autoRow.Children.Add(autoAll);
        basic.Children.Add(autoRow);

        // Crop is in basic edits, since it's what most photos need
        var cropButton = Small("Rajaa kuva…", () =>
        {
            if (_frame != null) CropRequested?.Invoke(_frame);
        }, "Valitse kuvasta osa, joka näkyy ruudussa");
        var uncrop = Small("Poista rajaus", () =>
        {
            if (_frame != null) CropCleared?.Invoke(_frame);
        }, "Näyttää taas koko kuvan");
        // The "remove crop" button is enabled only when the shown frame has a crop other than the
        // full image.
        _sync.Add(() => uncrop.IsEnabled = !_frame!.Crop.IsFull);
        var cropRow = new WrapPanel();
        cropRow.Children.Add(cropButton);
        cropRow.Children.Add(uncrop);
        basic.Children.Add(cropRow);

        // Compare with the original while the button is held down
        var compare = Small("Vertaa alkuperäiseen (pidä pohjassa)", () => { },
            "Pidä hiiren painike pohjassa, niin kuva näkyy ilman värisäätöjä. Kehys ja rajaus pysyvät.");
        // Pressing captures the mouse and starts the comparison. Marking the event handled keeps
        // the press from reaching the button's own click handling, whose action is empty anyway.
        compare.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (_frame == null) return;
            compare.CaptureMouse();
            CompareChanged?.Invoke(_frame, true);
            e.Handled = true;
        };
        // Release only ends capture. Ending the comparison is left to LostMouseCapture.
        compare.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!compare.IsMouseCaptured) return;
            compare.ReleaseMouseCapture();
            e.Handled = true;
        };
        // This fires for a normal release and also when capture is lost in any other way. The
        // comparison therefore always ends with a false event after it started with true.
        compare.LostMouseCapture += (_, _) =>
        {
            if (_frame != null) CompareChanged?.Invoke(_frame, false);
        };
        basic.Children.Add(compare);

        // These basic sliders take the value as dragged, without rounding. They snap to 0 within
        // 1.5 % of their range.
        Slider(basic, "Kirkkaus", -1, 1,
            l => l.Brightness, (l, v) => l with { Brightness = v }, v => $"{v * 100:+0;-0;0} %");
        Slider(basic, "Kontrasti", -0.9, 0.9,
            l => l.Contrast, (l, v) => l with { Contrast = v }, v => $"{v * 100:+0;-0;0} %");
        // No rest value is given here, so Slider matches this label and snaps to 1 instead of 0.
        // For example, on the 0–2 range a drag to 1.02 stores 1.
        Slider(basic, "Värikylläisyys", 0, 2,
            l => l.Saturation, (l, v) => l with { Saturation = v }, v => $"{v * 100:0} %");
        // Sharpen is stored in steps of 0.05. For example, 0.37 is stored as 0.35.
        Slider(basic, "Terävöinti", 0, ImageLook.MaxSharpen,
            l => l.Sharpen, (l, v) => l with { Sharpen = Math.Round(v * 20) / 20 }, v => $"{v * 100:0} %");

        var redEye = new CheckBox
        {
            Content = "Korjaa punasilmäisyys",
            Margin = new Thickness(0, 4, 0, 2),
            ToolTip = "Harmaannuttaa pienet pyöreät punaiset alueet (silmien pupillit). Isot punaiset alueet, kuten vaatteet, jäävät ennalleen.",
        };
        // Reads IsChecked after the click has toggled it. The sync action below writes it back
        // from the stored look on each Show.
        redEye.Click += (_, _) => Change(l => l with { RedEye = redEye.IsChecked == true });
        _sync.Add(() => redEye.IsChecked = _frame!.Look.RedEye);
        basic.Children.Add(redEye);

        var effects = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        // Black and white sets saturation to 0 and also turns sepia off.
        effects.Children.Add(Small("Mustavalko", () => Change(l =>
            l with { Saturation = 0, Sepia = false }), "Poistaa värit"));
        var sepia = new CheckBox
        {
            Content = "Seepia",
            Margin = new Thickness(6, 4, 0, 0),
            ToolTip = "Lämmin ruskeasävyinen väritys",
        };
        sepia.Click += (_, _) => Change(l => l with { Sepia = sepia.IsChecked == true });
        _sync.Add(() => sepia.IsChecked = _frame!.Look.Sepia);
        effects.Children.Add(sepia);
        var negative = new CheckBox
        {
            Content = "Negatiivi",
            Margin = new Thickness(6, 4, 0, 0),
            ToolTip = "Kääntää värit vastaväreiksi",
        };
        negative.Click += (_, _) => Change(l => l with { Negative = negative.IsChecked == true });
        _sync.Add(() => negative.IsChecked = _frame!.Look.Negative);
        effects.Children.Add(negative);
        basic.Children.Add(effects);

        BuildStyle(basic);
        BuildAdvanced(basic);

        // Unit() is called each time the readout is formatted, so a unit change appears at the
        // next Show. Corner radius steps by 0.5 mm and border width by 0.25 mm.
        Slider(basic, "Pyöristys", 0, ImageLook.MaxCornerMm,
            l => l.CornerMm, (l, v) => l with { CornerMm = Math.Round(v * 2) / 2 },
            v => Units.Format(v, Unit()));
        Slider(basic, "Reunaviiva", 0, ImageLook.MaxBorderMm,
            l => l.BorderMm, (l, v) => l with { BorderMm = Math.Round(v * 4) / 4 },
            v => Units.Format(v, Unit()));
        var color = new ColorButton { HorizontalAlignment = HorizontalAlignment.Left };
        // Picking a colour replaces only the border colour. The swatch is refreshed from the look
        // on each Show.
        color.Picked += c => Change(l => l with { BorderColor = c });
        var colorRow = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        colorRow.Children.Add(new TextBlock { Text = "Reunan väri", Width = 92, VerticalAlignment = VerticalAlignment.Center });
        colorRow.Children.Add(color);
        basic.Children.Add(colorRow);
        _sync.Add(() => color.Color = _frame!.Look.BorderColor);
        // Both mat sliders round to 0.5 mm and share the same upper limit.
        Slider(basic, "Passepartout", 0, ImageLook.MaxMatMm,
            l => l.MatMm, (l, v) => l with { MatMm = Math.Round(v * 2) / 2 },
            v => Units.Format(v, Unit()));
        Slider(basic, "Alareuna lisää", 0, ImageLook.MaxMatMm,
            l => l.MatBottomMm, (l, v) => l with { MatBottomMm = Math.Round(v * 2) / 2 },
            v => Units.Format(v, Unit()));
        var matColor = new ColorButton { HorizontalAlignment = HorizontalAlignment.Left };
        matColor.Picked += c => Change(l => l with { MatColor = c });
        var matColorRow = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        matColorRow.Children.Add(new TextBlock
        {
            Text = "Passepartoutin väri",
            Width = 92,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        matColorRow.Children.Add(matColor);
        basic.Children.Add(matColorRow);
        _sync.Add(() => matColor.Color = _frame!.Look.MatColor);
        Slider(basic, "Varjo", 0, ImageLook.MaxShadowMm,
            l => l.ShadowMm, (l, v) => l with { ShadowMm = Math.Round(v * 2) / 2 },
            v => Units.Format(v, Unit()));

        // Replaces the look with whatever AsPolaroid derives from the current one.
        basic.Children.Add(Small("Polaroid-kehys", () => Change(l => l.AsPolaroid()),
            "Valkoinen kehys, leveä alareuna ja kevyt varjo. Kuva pienenee kehyksen verran, ruudun koko ei muutu."));

        // Replaces the whole look with a new ImageLook, advanced settings included.
        var reset = Small("Nollaa säädöt", () => Change(_ => new ImageLook()),
            "Palauttaa kuvan alkuperäiseksi, ilman kulmia, reunaa, kehystä ja varjoa");
        // Passes the current look to the host. Copying it to the other images is up to the
        // handler.
        var applyAll = Small("Käytä kaikkiin arkin kuviin",
            () => { if (_frame != null) ApplyToAll?.Invoke(_frame.Look); },
            "Kopioi nämä säädöt, kulmat ja reunan kaikkiin tämän arkin kuviin");
        basic.Children.Add(reset);
        basic.Children.Add(applyAll);
        var copyPaste = new WrapPanel();
        copyPaste.Children.Add(Small("Kopioi säädöt",
            () => { if (_frame != null) CopyLookRequested?.Invoke(_frame); },
            "Kopioi kuvan värit, kehyksen ja rajauksen (Ctrl+Shift+C)"));
        copyPaste.Children.Add(Small("Liitä säädöt",
            () => { if (_frame != null) PasteLookRequested?.Invoke(_frame); },
            "Liittää kopioidut säädöt tähän kuvaan tai valittuihin kuviin (Ctrl+Shift+V). Osittainen liittäminen löytyy kuvan oikean napin valikosta."));
        basic.Children.Add(copyPaste);
    }

    /// <summary>
    /// The host can replace this to change the length unit shown by the millimetre sliders.
    /// Millimetres are used by default.
    /// </summary>
    public Func<LengthUnit> Unit { get; set; } = () => LengthUnit.Millimetres;
    /// <summary>
    /// Raised after every accepted edit, once the new look is stored and the controls have been
    /// refreshed.
    /// </summary>
    public event Action? Changed;

    /// <summary>Copy these settings to every image on the sheet.</summary>
    public event Action<ImageLook>? ApplyToAll;

    /// <summary>Automatic enhancement for every image on the sheet.</summary>
    public event Action? AutoEnhanceAll;

    /// <summary>Open the crop window for the selected image.</summary>
    public event Action<Frame>? CropRequested;

    /// <summary>Discard the selected image's crop.</summary>
    public event Action<Frame>? CropCleared;

    /// <summary>Put the selected image's styling on the settings clipboard.</summary>
    public event Action<Frame>? CopyLookRequested;

    /// <summary>Apply the settings clipboard to the selected image.</summary>
    public event Action<Frame>? PasteLookRequested;

    /// <summary>Compare button: true while the comparison holds.</summary>
    public event Action<Frame, bool>? CompareChanged;

    /// <summary>
    /// Indexed by curve channel: 0 is the combined RGB curve, then red, green and blue. It shares
    /// the index order of the histogram slots.
    /// </summary>
    static readonly Color[] ChannelColors =
    [
        Color.FromRgb(55, 65, 81),      // RGB: neutral
        Color.FromRgb(217, 4, 41),
        Color.FromRgb(27, 138, 46),
        Color.FromRgb(31, 111, 235),
    ];

    /// <summary>
    /// Its height starts at 220 and then follows its width through the SizeChanged handler.
    /// </summary>
    readonly CurveEditor _curveEditor = new() { Height = 220, Margin = new Thickness(0, 4, 0, 2) };
    Expander? _advanced;
    /// <summary>
    /// The selected curve channel, 0–3. It is not stored in the look, so it stays the same when
    /// another frame is shown.
    /// </summary>
    int _channel;
    /// <summary>
    /// The selected colour band, 0–7. It also stays the same across frames.
    /// </summary>
    int _band;
    /// <summary>
    /// Four arrays of 256 values, each between 0 and 1, or null when nothing has been sampled or
    /// loading failed. _histogramKey records which image, rotation and crop they belong to.
    /// </summary>
    double[][]? _histograms;
    (object Asset, int Turns, ImageCrop Crop)? _histogramKey;
    /// <summary>
    /// Null until the first Show. Sync actions dereference it without a check, because they run
    /// only inside Show.
    /// </summary>
    Frame? _frame;
    bool _syncing;
    /// <summary>
    /// Actions that copy values from the current frame into the controls. They run in the order
    /// they were registered, on every Show.
    /// </summary>
    readonly List<Action> _sync = new();

    /// <summary>Shows the given image's settings in the controls.</summary>
    public void Show(Frame frame)
    {
        _frame = frame;
        _syncing = true;
        // The histogram is refreshed before the sync actions run, so the curve sync draws with
        // data for the new frame.
        UpdateHistogram();
        foreach (var sync in _sync) sync();
        // Any control event raised between setting and clearing this flag is ignored by Change.
        _syncing = false;
    }

    void Change(Func<ImageLook, ImageLook> change)
    {
        // Ignoring edits while syncing breaks the loop in which writing a slider's value would
        // trigger another edit.
        if (_syncing || _frame == null) return;
        // The stored look is always the sanitised result. Show then makes the controls display
        // that value, not the raw one.
        _frame.Look = change(_frame.Look).Sanitized();
        Show(_frame);
        Changed?.Invoke();
    }

    /// <summary>A labelled slider with its value on the right.</summary>
    DockPanel Slider(Panel parent, string label, double min, double max,
        Func<ImageLook, double> get, Func<ImageLook, double, ImageLook> set,
        Func<double, string> format, double? rest = null)
    {
        // Builds a row with a fixed-width label on the left, a readout on the right, and the
        // slider filling the space between. The row is added to the parent and also returned.
        var readout = new TextBlock
        {
            Width = 48,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var slider = new System.Windows.Controls.Slider
        {
            Minimum = min,
            Maximum = max,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
        };
        var body = new DockPanel();
        DockPanel.SetDock(readout, Dock.Right);
        body.Children.Add(readout);
        body.Children.Add(slider);
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var caption = new TextBlock { Text = label, Width = 92, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(body);
        parent.Children.Add(row);
        slider.ValueChanged += (_, e) =>
        {
            if (_syncing) return;
            // Snaps to the resting value when close to it
            double home = rest ?? (label == "Värikylläisyys" ? 1 : 0);
            // The snap zone is 1.5 % of the range. For brightness (-1 to 1) this is 0.03, so
            // dragging to 0.02 stores exactly 0, while 0.04 is kept as dragged.
            double v = Math.Abs(e.NewValue - home) < (max - min) * 0.015 ? home : e.NewValue;
            Change(l => set(l, v));
        };
        // The readout shows the stored value after rounding and sanitising, not the raw position
        // of the slider.
        _sync.Add(() =>
        {
            double current = get(_frame!.Look);
            slider.Value = current;
            readout.Text = format(current);
        });
        return row;
    }

    /// <summary>
    /// Every small action button uses this shape, with its click routed to the given action.
    /// </summary>
    static Button Small(string text, Action click, string tip)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(0, 3, 4, 1),
            Padding = new Thickness(8, 2, 8, 2),
            ToolTip = tip,
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Any channel other than 1–3 falls back to the master curve, matching the RGB entry at index
    /// 0.
    /// </summary>
    static ToneCurve CurveOf(AdvancedLook a, int channel) => channel switch
    {
        1 => a.CurveRed,
        2 => a.CurveGreen,
        3 => a.CurveBlue,
        _ => a.CurveMaster,
    };

    /// <summary>
    /// Replaces one curve in a copy of the advanced look, using the same channel mapping as
    /// CurveOf.
    /// </summary>
    static AdvancedLook WithCurve(AdvancedLook a, int channel, ToneCurve curve) => channel switch
    {
        1 => a with { CurveRed = curve },
        2 => a with { CurveGreen = curve },
        3 => a with { CurveBlue = curve },
        _ => a with { CurveMaster = curve },
    };

    /// <summary>
    /// Wraps an AdvancedLook edit into a whole-look edit, so it gets the same guard, sanitising and
    /// refresh as Change.
    /// </summary>
    void ChangeAdvanced(Func<AdvancedLook, AdvancedLook> change) =>
        Change(l => l with { Advanced = change(l.Advanced) });

    /// <summary>A slider on the advanced settings.</summary>
    void AdvancedSlider(Panel parent, string label, double min, double max,
        Func<AdvancedLook, double> get, Func<AdvancedLook, double, AdvancedLook> set,
        Func<double, string> format, double rest = 0) =>
        Slider(parent, label, min, max, l => get(l.Advanced),
            (l, v) => l with { Advanced = set(l.Advanced, v) }, format, rest);

    /// <summary>
    /// Shows a signed whole percentage. For example, 0.25 gives "+25 %", -0.1 gives "-10 %" and 0
    /// gives "0 %" with no sign.
    /// </summary>
    static string Percent(double v) => $"{v * 100:+0;-0;0} %";
}
