/*
 * A WPF side panel that shows and edits the selected frame of a page document. It holds no frame
 * itself: on each action it pulls the document, selection, selection count, length unit and
 * upscale status through delegates the host assigns. Show copies a frame into every control. User
 * actions change the frame or page directly and then raise Changed. Actions the panel cannot
 * complete alone (removing, upscaling, passport cropping, aspect-lock changes, rejected input) are
 * raised as events for the host. A guard flag keeps slider updates made by Show from being applied
 * back to the frame as a user zoom.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Caldaren.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Caldaren.App;

/// <summary>
/// Paneeli, joka näyttää valitun kuvaruudun mitat, sovitustavan, zoomauksen
/// ja tarkkuuden sekä antaa muuttaa niitä.
/// </summary>
public sealed class FrameEditor : StackPanel
{
    /// <summary>
    /// The default throws, so the host must assign a document before any action that reads Page
    /// runs.
    /// </summary>
    public Func<PageDocument> Document { get; set; } =
        () => throw new InvalidOperationException("FrameEditor.Document puuttuu");

    /// <summary>Valittu kuva tai null, kun mitään ei ole valittuna.</summary>
    public Func<Frame?> Selected { get; set; } = () => null;

    /// <summary>
    /// Show reads this to pick the group hint and to hide the upscale and passport buttons when
    /// more than one frame is selected.
    /// </summary>
    public Func<int> SelectionCount { get; set; } = () => 0;

    private readonly TextBox _x, _y, _w, _h;
    /// <summary>
    /// One unit suffix label per number row, in X, Y, width, height order, gathered by Number while
    /// the constructor builds the grid.
    /// </summary>
    private readonly TextBlock[] _units;
    private readonly CheckBox _aspect;
    private readonly RadioButton _fill, _fit, _stretch;
    private readonly StackPanel _zoomPanel;
    private readonly TextBlock _zoomLabel;
    private readonly System.Windows.Controls.Slider _zoom;
    private readonly Button _rotateLeft, _rotateRight, _center, _remove;
    private readonly Button _toFront, _toBack;
    private readonly Button _fillAll;
    private readonly UniformGrid _orderPanel;
    private readonly TextBlock _dpi, _hint;
    private readonly Button _upscale;
    private readonly Button _passport;
    /// <summary>
    /// Factor chosen by the last Show and read later by the upscale click handler; 0 when no
    /// upscale is offered and the button is hidden.
    /// </summary>
    private int _upscaleFactor;
    /// <summary>
    /// True only while ShowZoom sets the slider, so the ValueChanged events this causes are ignored
    /// by ApplyZoom instead of zooming the frame again.
    /// </summary>
    private bool _showingZoom;
    /// <summary>
    /// Frozen brushes are immutable and can be shared by every instance through a static field.
    /// </summary>
    private static readonly Brush ReadOnlyBackground = Frozen(241, 243, 246);
    private static readonly Brush HintBrush = Frozen(107, 114, 128);

    public event Action? Changed;

    /// <summary>
    /// Raised in place of an edit when typed text does not parse or is out of range; the text box
    /// itself is not reset here.
    /// </summary>
    public event Action? ShowRequested;

    public event Action? RemoveRequested;

    public event Action<bool>? LockAspectChanged;

    public event Action<Frame, int>? UpscaleRequested;

    public event Action<Frame>? PassportRequested;

    /// <summary>
    /// Calls the delegate every time, so each action sees whatever document the host currently
    /// returns.
    /// </summary>
    private PageDocument Page => Document();

    public Func<ImageAsset, bool> IsUpscaled { get; set; } = _ => false;

    /// <summary>
    /// The same unit formats the four boxes in Show and parses them in ApplyNumber.
    /// </summary>
    public Func<LengthUnit> Unit { get; set; } = () => LengthUnit.Millimetres;

    /// <summary>
    /// Builds the controls top to bottom; the local functions Number and FitOption capture grid,
    /// units and fitRow, which are declared before their first call.
    /// </summary>
    public FrameEditor()
    {
        // Sarakkeet: etiketti, kenttä ja yksikkö.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        var units = new List<TextBlock>();
        _x = Number(0, "X");
        _y = Number(1, "Y");
        _w = Number(2, "Leveys");
        _h = Number(3, "Korkeus");
        // Must follow the four Number calls, because each call appends its unit label to units.
        _units = units.ToArray();
        Children.Add(grid);
        _aspect = new CheckBox
        {
            Content = "Lukitse kuvasuhde",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "Lukittuna kuvasuhde pysyy samana. Ilman lukitusta kulmasta " +
                      "vetäminen tai leveyden ja korkeuden muutos venyttää tai " +
                      "puristaa kuvaa. Shift vaihtaa lukituksen päinvastaiseksi.",
        };
        // Click is raised only by user interaction, not when IsChecked is set in code.
        _aspect.Click += (_, _) => LockAspectChanged?.Invoke(_aspect.IsChecked == true);
        Children.Add(_aspect);
        var fitRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        _fill = FitOption("Täytä (rajaa)", new Thickness(0, 0, 12, 2));
        _fit = FitOption("Sovita", new Thickness(0, 0, 12, 2));
        _stretch = FitOption("Venytä", new Thickness(0, 0, 0, 2),
            "Kuva täyttää ruudun kokonaan ja venyy tai puristuu ruudun mukaan");
        Children.Add(fitRow);

        _zoomPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var zoomHeader = new DockPanel();
        _zoomLabel = new TextBlock { Text = "100 %" };
        DockPanel.SetDock(_zoomLabel, Dock.Right);
        zoomHeader.Children.Add(_zoomLabel);
        zoomHeader.Children.Add(new TextBlock { Text = "Kuvan koko ruudussa" });
        _zoomPanel.Children.Add(zoomHeader);
        // The slider works in natural-log space, slider value = ln(zoom), so equal slider steps
        // give equal zoom ratios; for example 0 means 100 % and about 0.69 means 200 %.
        _zoom = new Slider
        {
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "Zoomaa tai loitontaa kuvaa ruudun sisällä (myös Ctrl + hiiren rulla)",
        };
        // ValueChanged also fires for values set in code, which is why ApplyZoom checks
        // _showingZoom.
        _zoom.ValueChanged += (_, e) => ApplyZoom(e.NewValue);
        _zoomPanel.Children.Add(_zoom);
        var resetPlacement = new Button { Content = "Palauta koko ja kohta",
            ToolTip = "Nollaa zoomauksen ja siirron. Vapaassa sijoittelussa " +
                      "palauttaa myös kuvan oletuskokoon ja keskelle arkkia." };
        // Goes through Edit, so nothing happens when no frame is selected.
        resetPlacement.Click += (_, _) => Edit(frame => Page.ResetPlacement(frame));
        _zoomPanel.Children.Add(resetPlacement);
        Children.Add(_zoomPanel);

        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        // Left passes 3 turns and right passes 1; both are non-negative turn counts.
        _rotateLeft = Add(actions, "⟲ 90°", new Thickness(0, 0, 3, 4), () => Rotate(3));
        _rotateRight = Add(actions, "⟳ 90°", new Thickness(3, 0, 0, 4), () => Rotate(1));
        _center = Add(actions, "Keskitä", new Thickness(0, 0, 3, 4), () =>
        {
            var frame = Selected();
            // Changed is raised only when Page.Center returns true.
            if (frame != null && Page.Center(frame)) Changed?.Invoke();
        });
        _remove = Add(actions, "Poista", new Thickness(3, 0, 0, 4), () => RemoveRequested?.Invoke());
        Children.Add(actions);

        _orderPanel = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 4) };
        _toFront = Add(_orderPanel, "Tuo eteen", new Thickness(0, 0, 3, 0),
            () => MoveInStack(true), "Nostaa kuvan päällimmäiseksi");
        _toBack = Add(_orderPanel, "Vie taakse", new Thickness(3, 0, 0, 0),
            () => MoveInStack(false), "Siirtää kuvan alimmaiseksi");
        Children.Add(_orderPanel);

        _fillAll = new Button { Content = "Sama kuva kaikkiin ruutuihin" };
        _fillAll.Click += (_, _) =>
        {
            var frame = Selected();
            // Copying needs a source image; an empty or shape frame does nothing here.
            if (frame == null || frame.Image == null) return;
            Page.FillAllFrom(frame);
            Changed?.Invoke();
        };
        Children.Add(_fillAll);

        _dpi = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        Children.Add(_dpi);

        _upscale = new Button { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed,
            ToolTip = "Suurentaa kuvan tekoälyllä tällä koneella (Real-ESRGAN). Suurennettu kuva tallennetaan " +
                      "uutena tiedostona; alkuperäinen ei muutu." };
        _upscale.Click += (_, _) =>
        {
            var frame = Selected();
            // Passes the factor stored by the last Show, so the offer shown on the button matches
            // the request.
            if (frame != null && frame.Image != null) UpscaleRequested?.Invoke(frame, _upscaleFactor);
        };
        Children.Add(_upscale);

        _passport = new Button { Content = "Sovita kasvot passikuvaan", Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
            ToolTip = "Etsii kasvot ja rajaa kuvan passikuvan mittoihin (pää noin 34 mm, päälaki 5 mm yläreunasta). " +
                      "Kuvaa ei muuteta, se vain rajataan. Oranssit apuviivat näkyvät vain ruudulla." };
        _passport.Click += (_, _) =>
        {
            var frame = Selected();
            if (frame != null && frame.Image != null) PassportRequested?.Invoke(frame);
        };
        Children.Add(_passport);

        _hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = HintBrush,
            FontSize = 11,
        };
        Children.Add(_hint);

        // Adds one grid row per call; the row argument must follow the call order 0 to 3 so each
        // caption, box and unit label line up. Edits are committed on focus loss and on Enter, and
        // Enter also selects the text so the next value can be typed over it.
        TextBox Number(int row, string label)
        {
            grid.RowDefinitions.Add(new RowDefinition());
            var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
            var unitLabel = new TextBlock { Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(caption, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            Grid.SetRow(unitLabel, row);
            Grid.SetColumn(unitLabel, 2);
            grid.Children.Add(caption);
            grid.Children.Add(box);
            grid.Children.Add(unitLabel);
            units.Add(unitLabel);
            box.LostKeyboardFocus += (_, _) => ApplyNumber(box);
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    ApplyNumber(box);
                    box.SelectAll();
                }
            };
            return box;
        }

        // The shared GroupName keeps only one option checked; Click rather than Checked keeps
        // Show's programmatic IsChecked changes from calling ApplyFit.
        RadioButton FitOption(string text, Thickness margin, string? tip = null)
        {
            var option = new RadioButton { Content = text, GroupName = "Fit", Margin = margin, ToolTip = tip };
            option.Click += (_, _) => ApplyFit();
            fitRow.Children.Add(option);
            return option;
        }
    }

    /// <summary>
    /// Each section goes just above the fill-all button, so several inserted sections stack in call
    /// order below the stacking-order buttons.
    /// </summary>
    public void InsertSection(UIElement section)
    {
        Children.Insert(Children.IndexOf(_fillAll), section);
    }

    /// <summary>
    /// Copies the frame's state into every control; the controls are not bound, so this must run
    /// again to reflect later changes.
    /// </summary>
    public void Show(Frame frame)
    {
        var page = Page;
        var unit = Unit();
        var rect = page.OutputRect(frame);
        _x.Text = Units.Number(rect.X, unit);
        _y.Text = Units.Number(rect.Y, unit);
        _w.Text = Units.Number(rect.Width, unit);
        _h.Text = Units.Number(rect.Height, unit);
        foreach (var label in _units) label.Text = Units.Suffix(unit);
        foreach (var box in new[] { _x, _y, _w, _h })
        {
            // Boxes are editable only on a free page and for an unlocked frame, the same condition
            // ApplyNumber checks before applying.
            box.IsReadOnly = !page.IsFree || frame.Locked;
            box.Background = box.IsReadOnly ? ReadOnlyBackground : Brushes.White;
        }
        var hasImage = frame.Image != null;
        _aspect.Visibility = page.IsFree ? Visibility.Visible : Visibility.Collapsed;
        _center.IsEnabled = page.IsFree;
        _fill.IsChecked = frame.Fit == FitMode.Fill;
        _fit.IsChecked = frame.Fit == FitMode.Fit;
        _stretch.IsChecked = frame.Fit == FitMode.Stretch;
        _fit.IsEnabled = _stretch.IsEnabled = _fill.IsEnabled = hasImage;
        ((FrameworkElement)_fill.Parent).Visibility =
            frame.Shape != null ? Visibility.Collapsed : Visibility.Visible;
        _rotateLeft.IsEnabled = _rotateRight.IsEnabled = frame.HasContent;
        _remove.IsEnabled = hasImage || page.IsFree;
        _fillAll.IsEnabled = hasImage;
        _fillAll.Visibility = page.IsFree ? Visibility.Collapsed : Visibility.Visible;
        _orderPanel.Visibility = page.IsFree ? Visibility.Visible : Visibility.Collapsed;
        // The last list index is treated as the front: Tuo eteen is disabled there and Vie taakse
        // at index 0, and an index of -1 disables both.
        var index = page.Frames.IndexOf(frame);
        _toFront.IsEnabled = index >= 0 && index < page.Frames.Count - 1;
        _toBack.IsEnabled = index > 0;
        // Hint priority: multiple selection first, then shape frames, then free pages, then fixed
        // layouts.
        _hint.Text = SelectionCount() > 1
            ? "Ryhmää voi siirtää raahaamalla tai nuolilla. Oikea nappi: " +
              "tasaus, jako ja sama koko. Paneeli näyttää korostetun kuvan tiedot. " +
              "Shift + napsautus lisää tai poistaa kuvan valinnasta."
            : frame.Shape != null
                ? "Raahaa siirtääksesi, kulmista koko. Shift = vaihtaa kuvasuhteen lukituksen, Alt = ei kohdistusta. " +
                  "Nuolet 1 mm, Shift + nuolet 0,1 mm. Ctrl+C / Ctrl+V = kopio."
                : page.IsFree
                    ? "Raahaa siirtääksesi, kulmista koko. Shift = vaihtaa kuvasuhteen lukituksen (ilman lukitusta kuva " +
                      "venyy), Alt = ei kohdistusta, Ctrl = siirrä rajausta, Ctrl + rulla = zoomaa kuvaa. Nuolet 1 mm, Shift + nuolet 0,1 mm. " +
                      "Ctrl+C / Ctrl+V = samankokoinen kopio."
                    : "Raahaa kuvaa ruudussa siirtääksesi sitä, Ctrl + rulla = zoomaa kuvaa. " +
                      "Ctrl+C / Ctrl+V kopioi kuvan toiseen ruutuun.";
        // Runs before the empty-frame return, so the zoom panel is also hidden for frames without
        // an image.
        ShowZoom(frame);

        if (frame.Image == null)
        {
            _dpi.Text = frame.Shape != null ? "Muoto" : "Tyhjä ruutu";
            _dpi.Foreground = Brushes.DimGray;
            _upscale.Visibility = Visibility.Collapsed;
            _passport.Visibility = Visibility.Collapsed;
            return;
        }

        // Passport size is judged from the output rectangle, and the button is offered only for a
        // single selection.
        var isPassport = PassportPhoto.IsPassportSize(rect.Width, rect.Height);
        _passport.Visibility = isPassport && SelectionCount() <= 1 ? Visibility.Visible : Visibility.Collapsed;

        // Effective dpi comes from the image rectangle inside the output rectangle and the image's
        // pixel size.
        var dpi = ImagePlacement.EffectiveDpi(frame.ImageRect(rect), frame.ImagePixelWidth, frame.ImagePixelHeight);
        var level = Resolution.Classify(dpi);
        _dpi.Text = $"Tarkkuus {dpi:0} dpi – {Resolution.Describe(level)}\n{frame.ImagePixelWidth} × {frame.ImagePixelHeight} px";
        // Good shows green, Fair orange, and any other level red.
        _dpi.Foreground = level switch
        {
            ResolutionLevel.Good => Brushes.DarkGreen,
            ResolutionLevel.Fair => Brushes.DarkOrange,
            _ => Brushes.Firebrick,
        };

        // An upscale is offered only below the Good level, for images not already upscaled, and
        // never for passport-size frames. The target is 220 dpi.
        var factor = (level != ResolutionLevel.Good && !IsUpscaled(frame.Image!) && !isPassport)
            ? Upscaling.Suggest(frame.Image!.PixelWidth, frame.Image.PixelHeight, dpi, Resolution.GoodDpi)
            : null;
        // The caption is set even when no upscale is offered; in that case it reads 0× but the
        // button stays hidden.
        _upscaleFactor = factor ?? 0;
        _upscale.Content = $"Suurenna tekoälyllä {_upscaleFactor}×";
        _upscale.Visibility = factor.HasValue && SelectionCount() <= 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Wraps a parameterless action as the Click handler and adds the button to the given panel.
    /// </summary>
    private static Button Add(Panel panel, string text, Thickness margin, Action click,
        string? tip = null)
    {
        var button = new Button { Content = text, Margin = margin, ToolTip = tip };
        button.Click += (_, _) => click();
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Runs a change on the current selection and raises Changed; with no selection it does
    /// nothing.
    /// </summary>
    private void Edit(Action<Frame> change)
    {
        var frame = Selected();
        if (frame == null) return;
        change(frame);
        Changed?.Invoke();
    }

    /// <summary>
    /// Commits one box to frame.Rect on a free page for an unlocked frame. If the text still equals
    /// the formatted current value, for example when focus simply leaves, nothing happens and
    /// Changed is not raised. Width and height must be 1 to 2000, and any value must have an
    /// absolute size of at most 2000; &amp;&amp; binds tighter than ||, so the last test applies to
    /// all four boxes.
    /// </summary>
    private void ApplyNumber(TextBox source)
    {
        var frame = Selected();
        var page = Page;
        if (frame == null || !page.IsFree || frame.Locked) return;
        var unit = Unit();
        var rect = frame.Rect;
        var current = ReferenceEquals(source, _x) ? rect.X :
                      ReferenceEquals(source, _y) ? rect.Y :
                      ReferenceEquals(source, _w) ? rect.Width : rect.Height;
        if (source.Text == Units.Number(current, unit)) return;
        var resize = ReferenceEquals(source, _w) || ReferenceEquals(source, _h);
        if (!Units.TryParse(source.Text, unit, out var value)
            || resize && (value < 1 || value > 2000) || Math.Abs(value) > 2000)
        {
            ShowRequested?.Invoke();
            return;
        }

        var lockAspect = _aspect.IsChecked == true;
        if (ReferenceEquals(source, _x)) rect = rect with { X = value };
        else if (ReferenceEquals(source, _y)) rect = rect with { Y = value };
        else if (ReferenceEquals(source, _w))
        {
            rect = rect with { Width = value };
            // Scales the other side by the new width over the old one, both read before frame.Rect
            // is assigned: 100 × 50 with width 150 typed gives height 50 × 150 / 100 = 75.
            rect = rect with { Height = lockAspect ? rect.Height * value / frame.Rect.Width : rect.Height };
        }
        else
        {
            rect = rect with { Height = value };
            rect = rect with { Width = lockAspect ? rect.Width * value / frame.Rect.Height : rect.Width };
        }
        frame.Rect = rect;

        // An unlocked resize of a frame with an image switches it to Stretch, so the image follows
        // the new shape.
        if (resize && !lockAspect && frame.Image != null) frame.Fit = FitMode.Stretch;
        Changed?.Invoke();
    }

    /// <summary>
    /// Reads the checked option, falling back to Fill, and resets the crop through Edit.
    /// </summary>
    private void ApplyFit()
    {
        Edit(frame =>
        {
            frame.Fit = _fit.IsChecked == true ? FitMode.Fit
                : _stretch.IsChecked == true ? FitMode.Stretch
                : FitMode.Fill;
            frame.ResetCrop(); // sovitustavan vaihdos ei peri edellisen arvon rajausta
        });
    }

    /// <summary>
    /// Converts the slider's log value back with Math.Exp and zooms around the centre of the output
    /// rectangle.
    /// </summary>
    private void ApplyZoom(double value)
    {
        var frame = Selected();
        if (_showingZoom || frame == null || frame.Image == null) return;
        var targetRect = Page.OutputRect(frame);
        frame.ZoomImage(targetRect, Math.Exp(value), targetRect.CenterX, targetRect.CenterY);
        Changed?.Invoke();
    }

    /// <summary>
    /// Frames without content are skipped and Changed is not raised.
    /// </summary>
    private void Rotate(int turns)
    {
        var frame = Selected();
        if (frame == null || !frame.HasContent) return;
        Page.RotateImage(frame, turns);
        Changed?.Invoke();
    }

    private void MoveInStack(bool toFront)
    {
        var frame = Selected();
        // Changed is raised only when the page reports that the order changed.
        if (frame != null && Page.MoveInStack(frame, toFront)) Changed?.Invoke();
    }

    /// <summary>
    /// Range and value are set inside the guard, because changing Minimum or Maximum can also
    /// adjust Value and raise ValueChanged. The label shows the plain zoom factor as a percentage,
    /// for example 1.25 gives 125 %.
    /// </summary>
    private void ShowZoom(Frame frame)
    {
        _zoomPanel.Visibility = frame.Image == null ? Visibility.Collapsed : Visibility.Visible;
        _showingZoom = true;
        _zoom.Minimum = System.Math.Log(ImagePlacement.MinZoom);
        _zoom.Maximum = System.Math.Log(ImagePlacement.MaxZoom);
        _zoom.Value = System.Math.Log(frame.Zoom);
        _showingZoom = false;
        _zoomLabel.Text = $"{frame.Zoom * 100:0} %";
    }
}
