using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;
using Rect = System.Windows.Rect;

namespace Caldaren.App;

/// <summary>Printed page with a zoom-dependent ruler.</summary>
public sealed class PageView : FrameworkElement
{
    private const double Ruler = 28;
    private const double Padding = 24;
    private const double HandleSize = 9;
    private const double MinSizeMm = 5;
    public const string AssetFormat = "Caldaren.ImageAsset";
    /// <summary>Largest magnification of the page.</summary>
    private const double MaxZoom = 10;

    /// <summary>Factor per wheel notch or zoom step.</summary>
    private const double ZoomStep = 1.2;

    public LengthUnit Unit { get; set; }
    public bool ShowGrid { get => _showGrid; set { _showGrid = value; InvalidateVisual(); } }
    /// <summary>A ruler on the photo: drag across anything, get the millimetres.</summary>
    public bool MeasureMode
    {
        get => _measureMode;
        set
        {
            if (_measureMode == value) return;
            _measureMode = value;
            // Lines from the previous session are dropped, and when turning on, the pointer's
            // position is measured at once instead of waiting for a move.
            _measure = [];
            if (value && _mouse is { } p) UpdateMeasure(p);
            Cursor = value ? Cursors.Cross : null;
            MeasureModeChanged?.Invoke();
            InvalidateVisual();
        }
    }
    public event Action? MeasureModeChanged;

    private void UpdateMeasure(Point p)
    {
        UpdateTransform();
        // Nothing is measured over the rulers.
        if (p.X < Ruler || p.Y < Ruler) { _measure = []; return; }
        var bodies = _document.Frames.Select(_document.OutputRect)
            .Concat(_document.Texts.Select(TextRenderer.PageBounds)).ToList();
        _measure = Measuring.At(MmX(p.X), MmY(p.Y), bodies, _document.PageWidth, _document.PageHeight);
    }

    private void DrawMeasure(DrawingContext dc)
    {
        if (!_measureMode) return;
        var mark = new SolidColorBrush(Color.FromRgb(234, 88, 12));
        var halo = new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), 4);
        var line = new Pen(mark, 1.5);
        foreach (var m in _measure)
        {
            Point a, b;
            Vector end;
            if (m.Horizontal)
            {
                a = new Point(_left + m.From * _scale, _top + m.At * _scale);
                b = new Point(_left + m.To * _scale, a.Y);
                end = new Vector(0, 5);
            }
            else
            {
                a = new Point(_left + m.At * _scale, _top + m.From * _scale);
                b = new Point(a.X, _top + m.To * _scale);
                end = new Vector(5, 0);
            }
            // The wide white halo is drawn first, with the coloured line over it.
            foreach (var pen in new[] { halo, line })
            {
                dc.DrawLine(pen, a, b);
                dc.DrawLine(pen, a - end, a + end);
                dc.DrawLine(pen, b - end, b + end);
            }
            var label = Text(Units.Format(m.Length, Unit), 11.5, Brushes.White);
            var w = label.Width + 10; var h = label.Height + 4;
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var box = m.Horizontal
                ? new Rect(mid.X - w / 2, mid.Y - h - 6, w, h)
                : new Rect(mid.X + 8, mid.Y - h / 2, w, h);
            // Math.Clamp throws when its minimum exceeds its maximum. The upper bound is therefore
            // raised to at least the lower one, which matters when the control is narrower than
            // the label.
            box.X = Math.Clamp(box.X, Ruler + 2, Math.Max(Ruler + 2, ActualWidth - w - 2));
            box.Y = Math.Clamp(box.Y, Ruler + 2, Math.Max(Ruler + 2, ActualHeight - h - 2));
            dc.DrawRoundedRectangle(mark, null, box, 4, 4);
            dc.DrawText(label, new Point(box.X + 5, box.Y + 2));
        }
    }

    public PageDocument Document
    {
        get => _document;
        // The group and the comparison set hold frames of the old document, so they are cleared.
        // The lead is checked against Frames wherever it is used.
        set { _document = value; _also.Clear(); _comparing = null; InvalidateVisual(); }
    }
    public Frame? Selected
    {
        get => _selected;
        set
        {
            // Returns only when nothing would change: the same frame, no text selection left to
            // clear, and no group. Selected = null leaves a selected text in place; ClearSelection
            // sets both.
            if (ReferenceEquals(_selected, value) && (value is null || _selectedText is null)
                && _also.Count == 0)
            {
                return;
            }
            _selected = value;
            _also.Clear();
            if (value is not null) _selectedText = null;
            SelectionChanged?.Invoke();
            InvalidateVisual();
        }
    }

    /// <summary>While comparing, the given frames are drawn without their
    /// colour adjustments.</summary>
    public bool IsComparing => _comparing is not null;
    public void SetCompare(IEnumerable<Frame>? frames)
    {
        // A private copy; null ends comparing.
        _comparing = frames is null ? null : [.. frames];
        InvalidateVisual();
    }

    /// <summary>Everything chosen — <see cref="Selected"/> leads and stays the
    /// one the panel on the right is about. Only the primary selection can be
    /// dragged, nudged or knobbed; the rest move with it when that one does.</summary>
    public IReadOnlyList<Frame> SelectedFrames => _selected is { } s && _document.Frames.Contains(s)
        ? [s, .. _also.Where(_document.Frames.Contains)]
        : [];

    public int SelectionCount => SelectedFrames.Count;
    public bool IsSelected(Frame frame) => ReferenceEquals(frame, _selected) || _also.Contains(frame);
    /// <summary>Sets the selection; the first of the frames becomes the one that
    /// fields and arrows act on.</summary>
    public void SelectFrames(IEnumerable<Frame> frames)
    {
        // Duplicates are dropped. An empty sequence clears the frame selection.
        var all = frames.Distinct().ToList();
        _selectedText = null;
        _selected = all.FirstOrDefault();
        _also.Clear();
        _also.AddRange(all.Skip(1));
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }
    public void SelectAll()
    {
        if (!_document.IsFree) return;
        SelectFrames(_document.Frames.Where(f => f.HasContent));
    }

    /// <summary>Shift+click: the frame joins, or leaves, the chosen group.</summary>
    private void ToggleSelection(Frame frame)
    {
        if (_selected is null) { Selected = frame; return; }
        var rest = SelectedFrames.ToList();
        // Remove returns false for a frame not in the group, which is then added. Removing the
        // lead makes the next frame the lead, and removing the last one clears the selection.
        if (!rest.Remove(frame)) rest.Add(frame);
        SelectFrames(rest);
    }

    /// <summary>Empty unless a text box is the object selected.</summary>
    public TextItem? SelectedText
    {
        get => _selectedText;
        set
        {
            // Returns only when nothing would change: the same text and no frame selection left to
            // clear.
            if (ReferenceEquals(_selectedText, value) && (value is null || _selected is null)) return;
            // The chosen letter is reset only when another text is chosen, and before the text
            // changes, so LetterChanged fires while the old text is still selected.
            if (!ReferenceEquals(_selectedText, value)) SelectedLetter = -1;
            _selectedText = value;
            if (value is not null) { _selected = null; _also.Clear(); }
            SelectionChanged?.Invoke();
            InvalidateVisual();
        }
    }
    /// <summary>One letter chosen within the selected text, or -1 for the whole
    /// text. Fonts, size, color and buckets are then that letter's — everything
    /// else keeps following the text.</summary>
    public int SelectedLetter
    {
        get => _selectedLetter;
        set
        {
            if (_selectedLetter == value) return;
            _selectedLetter = value;
            LetterChanged?.Invoke();
            InvalidateVisual();
        }
    }
    public void ClearSelection() { Selected = null; SelectedText = null; }
    /// <summary>The letter chosen of the selected text changed.</summary>
    public event Action? LetterChanged;
    /// <summary>A text changed while being set directly on the page — the form
    /// should follow, not wait to be asked again.</summary>
    public event Action? TextEdited;
    /// <summary>1 = the whole page, larger = the page magnified and cropped.</summary>
    public double Zoom => _zoom;
    /// <summary>The page magnified changed — in either direction.</summary>
    public event Action? ZoomChanged;

    /// <summary>Zooms the picture inside the frame under the pointer, about the
    /// pointer; <c>false</c> when there is no picture there.</summary>
    private bool ZoomImageAt(Point p, double steps)
    {
        UpdateTransform();
        if (p.X < Ruler || p.Y < Ruler || HitFrame(p) is not { Image: not null } frame) return false;
        Selected = frame;
        frame.ZoomImage(_document.OutputRect(frame), frame.Zoom * Math.Pow(1.1, steps), MmX(p.X), MmY(p.Y));
        FrameChanged?.Invoke();
        InvalidateVisual();
        return true;
    }

    public void ZoomIn() => ZoomAt(ViewCenter, _zoom * ZoomStep);
    public void ZoomOut() => ZoomAt(ViewCenter, _zoom / ZoomStep);
    public void ZoomToFit()
    {
        // The anchor point is read with the page centred, and at zoom 1 the clamp would zero the
        // offset anyway.
        _offset = default;
        ZoomAt(ViewCenter, 1);
    }

    /// <summary>
    /// Centre of the part of the control not covered by the rulers.
    /// </summary>
    private Point ViewCenter => new((Ruler + ActualWidth) / 2, (Ruler + ActualHeight) / 2);

    private void ZoomAt(Point anchor, double zoom)
    {
        // Drags convert screen movement with the scale at the time of the press, so the zoom is
        // not changed until the drag ends.
        if (_drag != Drag.None) return;
        UpdateTransform();
        // The page point under the anchor is read with the old scale, before the zoom changes.
        var mmX = MmX(anchor.X);
        var mmY = MmY(anchor.Y);
        zoom = Math.Clamp(zoom, 1, MaxZoom);
        // Rounding back to exactly 1 lets repeated ×1.2 and ÷1.2 return to the fitted page. Other
        // code tests for zoom 1 with `> 1` and `<= 1.001`.
        if (Math.Abs(zoom - 1) < 0.001) zoom = 1;
        _zoom = zoom;
        // The new scale has to be in place before the offset correction below.
        UpdateTransform();
        // The point that was under the cursor stays under it.
        _offset += new Vector(anchor.X - (_left + mmX * _scale), anchor.Y - (_top + mmY * _scale));
        // This clamps the offset. Near the page edges, or when returning to zoom 1, the anchored
        // point can end up off the cursor.
        UpdateTransform();
        ZoomChanged?.Invoke();
        InvalidateVisual();
    }

    public event Action? SelectionChanged;
    public event Action? FrameChanged;
    public event Action? DeleteRequested;
    public event Action<IReadOnlyList<string>, Frame?, double, double>? FilesDropped;
    public event Action<ImageAsset, Frame?, double, double>? AssetDropped;

    /// <summary>Snapping to edges, and keeping a picture's proportions while resizing.</summary>
    public bool SnapEnabled { get; set; } = true;
    public bool LockAspect { get; set; } = true;

    private PageDocument _document = new();
    private List<MeasureLine> _measure = [];
    private double _scale = 1;
    private double _zoom = 1;
    private readonly List<Frame> _also = [];
    private Frame? _selected;
    private Drag _drag;
    private bool _measureMode;
    private HashSet<Frame>? _comparing;
    private TextItem? _selectedText;
    private TextItem? _startText;
    private int _textHandle;
    private Point _startLocal;
    private int _selectedLetter = -1;
    private const double KnobDistance = 26;
    /// <summary>A frame of the group that was clicked: it alone becomes the
    /// selection if the press ends without a drag.</summary>
    private Frame? _collapseTo;
    private bool _dragged;

    private Dictionary<Frame, RectMm> _startRects = [];
    private RectMm _startRect;
    private double _startPanX, _startPanY;
    private List<Frame> _marqueeBase = [];
    private double? _guideX, _guideY;
    private Point? _mouse;
    private double _left, _top;
    private Vector _offset;
    private Vector _startOffset;
    private bool _showGrid;
    private Rect? _marquee;
    private TextEditor? _editor;
    private System.Windows.Threading.DispatcherTimer? _blink;
    private bool _caretOn;
    private double? _goalX;
    private bool _panelPending;

    private Point _start;
    private int _corner;
    private enum Drag { None, Move, Resize, Pan, Scroll, Marquee, TextMove, TextSize, TextStretchX, TextStretchY, TextBoxSize, TextRotate, TextCover, TextSelect }

    public PageView()
    {
        Focusable = true;
        AllowDrop = true;
        ClipToBounds = true;
        FocusVisualStyle = null;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        SelectionChanged += () =>
        {
            // The editor closes as soon as the selection moves away from the text being written.
            if (_editor is not null && !ReferenceEquals(_editor.Item, _selectedText)) EndTextEdit();
        };
    }

    private Rect ToScreen(RectMm r) => PageRenderer.ToRect(r, _scale, _left, _top);
    private double MmX(double x) => (x - _left) / _scale;
    private double MmY(double y) => (y - _top) / _scale;

    private void UpdateTransform()
    {
        // Never below 10 pixels either way, so the scale stays positive even when the control is
        // smaller than the rulers and padding.
        var availableW = Math.Max(10, ActualWidth - Ruler - 2 * Padding);
        var availableH = Math.Max(10, ActualHeight - Ruler - 2 * Padding);
        // Pixels per millimetre: the page fitted to the tighter axis, then magnified. Example: 800
        // × 1000 px of room for a 210 × 297 mm page gives min(3.81, 3.37) = 3.37 px/mm, and zoom 2
        // makes it 6.73.
        _scale = Math.Min(availableW / _document.PageWidth, availableH / _document.PageHeight) * _zoom;
        var pageW = _document.PageWidth * _scale;
        var pageH = _document.PageHeight * _scale;
        // Magnified, the page is larger than the space that was centered on it, so
        // dragging reveals what is off-screen — whatever the zoom, this lets the eye
        // reach every corner, and none of it spills over the ruler.
        var overflowX = Math.Max(0, (pageW - availableW) / 2);
        var overflowY = Math.Max(0, (pageH - availableH) / 2);
        // Example: a page 1600 px wide in 800 px of room may shift at most 400 px each way. At
        // zoom 1 the page fits, so the offset is forced back to zero.
        _offset = new Vector(Math.Clamp(_offset.X, -overflowX, overflowX),
                             Math.Clamp(_offset.Y, -overflowY, overflowY));
        // The page is centred in the area right of and below the rulers, then shifted by the pan
        // offset.
        _left = Ruler + (ActualWidth - Ruler - pageW) / 2 + _offset.X;
        _top = Ruler + (ActualHeight - Ruler - pageH) / 2 + _offset.Y;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(217, 220, 225)), null, new Rect(RenderSize));
        // Too small to lay out: only the backdrop is drawn.
        if (ActualWidth < 80 || ActualHeight < 80) return;
        UpdateTransform();

        var page = ToScreen(_document.Page);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), null, Rect.Offset(page, 3, 3));
        dc.DrawRectangle(Brushes.White, null, page);
        // Clipped to the sheet so pictures and texts do not spill out. The clip is popped before
        // the outlines, knobs and rulers, which may reach past the page.
        dc.PushClip(new RectangleGeometry(page));

        PageRenderer.DrawBackground(dc, _document, _scale, _left, _top);
        DrawEmptyCells(dc);
        PageRenderer.DrawImages(dc, _document, f => f.Image!.Preview(f.QuarterTurns, f.Crop), _scale, _left, _top,
            _comparing is null ? null : f => _comparing.Contains(f) ? f.Look.WithoutColorAdjustments() : f.Look);
        PageRenderer.DrawCropMarks(dc, _document, _scale, _left, _top);
        TextRenderer.Draw(dc, _document, f => f.Image!.Preview(f.QuarterTurns, f.Crop), _scale, _scale * VisualTreeHelper.GetDpi(this).DpiScaleX, false, _left, _top, int.MaxValue);
        DrawPrintableArea(dc, page);
        if (_showGrid) DrawGrid(dc, page);
        DrawGuides(dc, page);

        dc.Pop();

        if (!_document.IsFree)
        {
            var thinLine = new Pen(new SolidColorBrush(Color.FromArgb(150, 90, 100, 115)), 1) { DashStyle = DashStyles.Dot };
            foreach (var f in _document.Frames)
            {
                dc.DrawRectangle(null, thinLine, ToScreen(_document.OutputRect(f)));
            }
        }

        DrawResolutionBadges(dc);
        DrawPassportGuides(dc);
        DrawSelection(dc);
        DrawTextSelection(dc);
        DrawTextEditor(dc);
        DrawMarquee(dc);
        DrawMeasure(dc);
        // Rulers come last and cover whatever a magnified page puts under them.
        DrawRulers(dc);
    }

    /// <summary>Head-height bands and the centre line over a selected photo of
    /// passport size.</summary>
    private void DrawPassportGuides(DrawingContext dc)
    {
        var frame = _selected;
        // Only for a single chosen frame with a picture.
        if (frame is null || frame.Image is null || !_document.Frames.Contains(frame) || SelectionCount > 1) return;
        var r = _document.OutputRect(frame);
        if (!PassportPhoto.IsPassportSize(r.Width, r.Height)) return;
        var box = ToScreen(r);
        if (box.Height < 60) return;
        // The bands are placed in 47ths of the photo's height: 4–6 and 38–40 from the top, and a
        // centre strip 3 wide between 6 and 38.
        var mm = box.Height / PassportPhoto.HeightMm;
        var fill = new SolidColorBrush(Color.FromArgb(60, 255, 140, 0));
        var edge = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 106, 0)), 1);
        void Band(double fromMm, double toMm, string label)
        {
            var band = new Rect(box.X, box.Y + fromMm * mm, box.Width, (toMm - fromMm) * mm);
            dc.DrawRectangle(fill, null, band);
            dc.DrawLine(edge, band.TopLeft, band.TopRight);
            dc.DrawLine(edge, band.BottomLeft, band.BottomRight);
            // Labels are drawn only when the photo is at least 220 pixels tall.
            if (box.Height < 220) return;
            var text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 10, edge.Brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(band.Right - text.Width - 3, band.Bottom + 1));
        }
        Band(PassportPhoto.MinTopMm, PassportPhoto.MaxTopMm, "päälaki");
        Band(38, 40, "leuka");
        var centre = box.X + box.Width / 2;
        var half = PassportPhoto.MaxOffsetMm * mm;
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 255, 140, 0)), null,
            new Rect(centre - half, box.Y + 6 * mm, 2 * half, 32 * mm));
        dc.DrawLine(new Pen(edge.Brush, 1) { DashStyle = DashStyles.Dash },
            new Point(centre, box.Y + 6 * mm), new Point(centre, box.Y + 38 * mm));
    }

    /// <summary>The text's own coordinates (mm, letter-width units) mapped to the
    /// screen — the one conversion all text knobs go through, whatever the spin.</summary>
    private Point TextToScreen(TextItem item, Point local)
    {
        var rotated = new RotateTransform(item.Rotation).Transform(local);
        return new Point(_left + (item.X + rotated.X) * _scale, _top + (item.Y + rotated.Y) * _scale);
    }
    private Point ScreenToText(TextItem item, Point screen)
    {
        var local = new Point(MmX(screen.X) - item.X, MmY(screen.Y) - item.Y);
        return new RotateTransform(-item.Rotation).Transform(local);
    }
    /// <summary>The frame a text is drawn in, a little fat so a three-point thread
    /// is still clickable.</summary>
    private Rect TextBox(TextItem item)
    {
        var b = TextRenderer.Layout(item).Bounds;
        b.Inflate(4 / _scale, 4 / _scale);   // the blur of an effect counts as the letter
        return b;
    }
    private Point[] TextHandles(TextItem item)
    {
        var b = TextBox(item);
        var cx = b.X + b.Width / 2;
        var cy = b.Y + b.Height / 2;
        // Index order: 0–3 corners clockwise from top left, 4–7 edge midpoints (top, right,
        // bottom, left), 8 the rotation knob. StartTextDrag, DragText and DrawTextSelection depend
        // on it.
        return new[] { b.TopLeft, b.TopRight, b.BottomRight, b.BottomLeft,
            new Point(cx, b.Top), new Point(b.Right, cy), new Point(cx, b.Bottom), new Point(b.Left, cy),
            new Point(cx, b.Top - KnobDistance / _scale) }
            .Select(p => TextToScreen(item, p)).ToArray();
    }
    private int HitTextHandle(Point p)
    {
        if (_selectedText is not { } item || !_document.Texts.Contains(item)) return -1;
        // The last match wins where hit boxes overlap, so on a tiny text the edge handles are
        // picked before the corners.
        return Array.FindLastIndex(TextHandles(item),
            h => Math.Abs(h.X - p.X) <= HandleSize && Math.Abs(h.Y - p.Y) <= HandleSize);
    }
    /// <summary>Frontmost first. The selected text, a boxed text or one without
    /// letters counts by its frame; any other only where the pointer is over one
    /// of its letters.</summary>
    private TextItem? HitText(Point p) => _document.Texts.LastOrDefault(t =>
    {
        var local = ScreenToText(t, p);
        var glyphs = TextRenderer.Layout(t).Glyphs;
        if (ReferenceEquals(t, _selectedText) || t.Box is not null || glyphs.Count == 0)
            return TextBox(t).Contains(local);
        return glyphs.Any(g =>
        {
            // A few pixels every way out of the letter, so thin strokes can be hit.
            var b = g.Shape.Bounds;
            b.Inflate(4 / _scale, 4 / _scale);
            return b.Contains(local);
        });
    });

    private void DrawTextSelection(DrawingContext dc)
    {
        if (_selectedText is not { } item || !_document.Texts.Contains(item)) return;
        var h = TextHandles(item);
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(31, 111, 235)), 1.5);
        // Corners 0–3 go round in order, so k to k + 1 modulo 4 closes the outline.
        for (int k = 0; k < 4; k++) dc.DrawLine(pen, h[k], h[(k + 1) % 4]);
        dc.DrawLine(pen, h[4], h[8]);   // stem up to the rotation knob
        // The chosen letter gets its own dashed frame.
        if (item.PerLetter && _selectedLetter >= 0)
        {
            var g = TextRenderer.Layout(item).Glyphs.FirstOrDefault(g => g.Index == _selectedLetter);
            if (g?.Shape is { } shape)
            {
                var lb = shape.Bounds;
                var corner = new[] { lb.TopLeft, lb.TopRight, lb.BottomRight, lb.BottomLeft }
                    .Select(c => TextToScreen(item, c)).ToArray();
                var own = new Pen(Brushes.DeepPink, 1.5) { DashStyle = DashStyles.Dash };
                for (int k = 0; k < 4; k++) dc.DrawLine(own, corner[k], corner[(k + 1) % 4]);
            }
        }
        for (int k = 0; k < 8; k++)
            dc.DrawRectangle(Brushes.White, pen, new Rect(h[k].X - HandleSize / 2, h[k].Y - HandleSize / 2, HandleSize, HandleSize));
        dc.DrawEllipse(Brushes.White, pen, h[8], HandleSize * 0.65, HandleSize * 0.65);
        var size = TextRenderer.PageBounds(item);
        var boxW = item.Box?.Width ?? size.Width;
        var boxH = item.Box?.Height ?? size.Height;
        // Only the height carries the unit, so it appears once.
        var readout = Text($"{Units.Number(boxW, Unit)} × {Units.Format(boxH, Unit)}" +
            (Math.Abs(item.Rotation) > 0.05 ? $"   {item.Rotation:0.#}°" : "") +
            (TextRenderer.Layout(item).Overflows ? "   teksti ei mahdu" : ""), 12, Brushes.White);
        // The average of the four corners is the centre even when the text is rotated.
        var mx = h.Take(4).Average(p => p.X);
        var bx = Math.Clamp(mx - readout.Width / 2 - 6, Ruler, Math.Max(Ruler, ActualWidth - readout.Width - 12));
        var by = Math.Clamp(h.Take(4).Max(p => p.Y) + 10, Ruler, Math.Max(Ruler, ActualHeight - readout.Height - 6));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 30, 40, 55)), null,
            new Rect(bx, by, readout.Width + 12, readout.Height + 6), 4, 4);
        dc.DrawText(readout, new Point(bx + 6, by + 3));
    }

    /// <summary>A handle of the selected text, else a text under the pointer; a
    /// letter of a per-letter text becomes the chosen one.</summary>
    private bool StartTextDrag(Point p)
    {
        var handle = HitTextHandle(p);
        var item = handle >= 0 ? _selectedText : HitText(p);
        if (item is null) return false;
        SelectedText = item;
        // A letter of the chosen word, unless one of its knobs was taken. That
        // one letter follows the dragging instead of the whole word.
        if (handle < 0 && item.PerLetter)
            SelectedLetter = TextRenderer.Layout(item).Glyphs.LastOrDefault(g =>
                g.Shape.Bounds.Contains(ScreenToText(item, p)))?.Index ?? SelectedLetter;
        // Ctrl on a text filled with a picture drags the picture, not the text.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // The order of the arms matters. The knob comes first, and any knob of a boxed text
        // resizes the box before the stretch arms are reached.
        _drag = handle switch
        {
            8 => Drag.TextRotate,
            >= 0 and < 8 when item.Box is not null => Drag.TextBoxSize,
            4 or 6 => Drag.TextStretchY,
            5 or 7 => Drag.TextStretchX,
            >= 0 and < 4 => Drag.TextSize,
            _ when ctrl && item.ActiveFill(_selectedLetter).Kind == FillKind.Image => Drag.TextCover,
            _ => Drag.TextMove
        };
        _textHandle = handle;
        _start = p;
        // A snapshot of the text at the press. Every drag step is computed from it, so rounding
        // never accumulates.
        _startText = item.Clone();
        _startLocal = ScreenToText(item, p);
        CaptureMouse();
        return true;
    }

    private void DragText(Point p)
    {
        if (_selectedText is not { } item || _startText is not { } start) return;
        if ((p - _start).Length < 2) return;           // a plain click is not a drag
        // Read in the frame of the text as it was at the press, because rotating changes the
        // item's own frame during the drag.
        var local = ScreenToText(start, p);
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (_drag)
        {
            case Drag.TextMove:
                item.X = start.X + (p.X - _start.X) / _scale;
                item.Y = start.Y + (p.Y - _start.Y) / _scale;
                _guideX = _guideY = null;
                // Alt turns snapping off.
                if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                {
                    var others = _document.Frames.Select(f => f.Rect)
                        .Concat(_document.Texts.Where(t => !ReferenceEquals(t, item)).Select(TextRenderer.PageBounds));
                    var bounds = TextRenderer.PageBounds(item);
                    // 6 screen pixels of snap distance, converted to millimetres.
                    var (snapped, gx, gy) = Snapping.Snap(bounds, others, _document.PageWidth, _document.PageHeight, 6 / _scale);
                    // The shift that snapping applied to the bounds is applied to the anchor too.
                    item.X += snapped.X - bounds.X;
                    item.Y += snapped.Y - bounds.Y;
                    _guideX = gx; _guideY = gy;
                }
                break;
            case Drag.TextSize:
                // Distance from the text follows both axes — diagonally too, so a
                // letter is never drawn out of proportion by the drag's direction.
                var factor = ((Vector)local).Length / Math.Max(0.1, ((Vector)_startLocal).Length);
                item.SizeMm = Math.Clamp(start.SizeMm * factor, TextItem.MinSizeMm, TextItem.MaxSizeMm);
                break;
            case Drag.TextBoxSize:
                // Handles 1, 2 and 5 move the right edge and 0, 3 and 7 the left one. Handles 2, 3
                // and 6 move the bottom edge and 0, 1 and 4 the top one.
                item.ResizeBox(start,
                    _textHandle is 1 or 2 or 5 ? 1 : _textHandle is 0 or 3 or 7 ? -1 : 0,
                    _textHandle is 2 or 3 or 6 ? 1 : _textHandle is 0 or 1 or 4 ? -1 : 0,
                    local.X - _startLocal.X, local.Y - _startLocal.Y);
                break;
            case Drag.TextStretchX:
                item.ScaleX = Math.Clamp(start.ScaleX * Math.Abs(local.X) / Math.Max(0.1, Math.Abs(_startLocal.X)), 0.1, 10);
                break;
            case Drag.TextStretchY:
                item.ScaleY = Math.Clamp(start.ScaleY * Math.Abs(local.Y) / Math.Max(0.1, Math.Abs(_startLocal.Y)), 0.1, 10);
                break;
            case Drag.TextRotate:
                // The angle is measured around the text's anchor point in page millimetres.
                double Angle(Point q) => Math.Atan2(MmY(q.Y) - start.Y, MmX(q.X) - start.X) * 180 / Math.PI;
                var r = start.Rotation + Angle(p) - Angle(_start);
                // Kept within −180…180. Example: 170° turned by 20° becomes −170°.
                r = Math.IEEERemainder(r, 360);
                // 15° steps while shift is down; snap gently to the four right
                // angles, where the eye misses the difference but drafting cares.
                if (shift) r = Math.Round(r / 15) * 15;
                else if (Math.Abs(r - Math.Round(r / 90) * 90) < 2) r = Math.Round(r / 90) * 90;
                item.Rotation = r;
                break;
            case Drag.TextCover:
                // Dragging slides the picture behind the letters, or behind the
                // chosen letter when it has a fill of its own; the letters keep still.
                var layout = TextRenderer.Layout(item);
                var window = item.OwnFill(_selectedLetter) is null ? layout.Bounds
                    : layout.Glyphs.FirstOrDefault(g => g.Index == _selectedLetter)?.Shape.Bounds ?? layout.Bounds;
                // −1 addresses the fill of the whole text.
                var index = item.OwnFill(_selectedLetter) is not null ? _selectedLetter : -1;
                var before = start.ActiveFill(index);
                item.SetActiveFill(index, item.ActiveFill(index) with
                {
                    ImageX = Math.Clamp(before.ImageX + (local.X - _startLocal.X) / window.Width, -2, 2),
                    ImageY = Math.Clamp(before.ImageY + (local.Y - _startLocal.Y) / window.Height, -2, 2)
                });
                break;
        }
        TextEdited?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Zooms the picture filling the text under the pointer;
    /// <c>false</c> when there is none there.</summary>
    private bool ZoomCoverAt(Point p, double steps)
    {
        UpdateTransform();
        if (HitText(p) is not { } item) return false;
        // The letter chosen, if it has its own fill; the whole word otherwise.
        var idx = ReferenceEquals(item, _selectedText) && item.OwnFill(_selectedLetter) is not null
            ? _selectedLetter : -1;
        var fill = item.ActiveFill(idx);
        if (fill.Kind != FillKind.Image) return false;
        SelectedText = item;
        item.SetActiveFill(idx, fill with
        {
            ImageScale = Math.Clamp(fill.ImageScale * Math.Pow(1.1, steps), 0.05, 10)
        });
        TextEdited?.Invoke();
        InvalidateVisual();
        return true;
    }

    /// <summary>An empty frame stays visible so it can be picked and filled.</summary>
    private void DrawEmptyCells(DrawingContext dc)
    {
        var tint = new SolidColorBrush(Color.FromRgb(241, 243, 246));
        foreach (var f in _document.Frames.Where(f => !f.HasContent))
        {
            var r = ToScreen(_document.OutputRect(f));
            dc.DrawRectangle(tint, null, r);
            var plus = Text("+", 22, Brushes.Gray);
            // The plus is drawn only where it fits in the empty frame.
            if (r.Width > plus.Width && r.Height > plus.Height)
            {
                dc.DrawText(plus, new Point(r.X + (r.Width - plus.Width) / 2, r.Y + (r.Height - plus.Height) / 2));
            }
        }
    }

    private void DrawPrintableArea(DrawingContext dc, Rect page)
    {
        var printable = ToScreen(_document.Printable);
        // Grey the part of the sheet that does not print; where a photo reaches
        // into it, that part is marked red as it will be cut off.
        var outside = Geometry.Combine(new RectangleGeometry(page), new RectangleGeometry(printable), GeometryCombineMode.Exclude, null);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(28, 0, 0, 0)), null, outside);
        var risk = new SolidColorBrush(Color.FromArgb(130, 220, 30, 30));
        foreach (var f in _document.Frames)
        {
            if (_document.VisibleImageRect(f) is { } image)
            {
                var cut = Geometry.Combine(new RectangleGeometry(ToScreen(image)),
                    outside, GeometryCombineMode.Intersect, null);
                dc.DrawGeometry(risk, null, cut);
            }
        }
        if (!_document.Printable.Contains(_document.Page, 0.05))
        {
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(43, 108, 176)), 1) { DashStyle = DashStyles.Dash };
            dc.DrawRectangle(null, pen, printable);
        }
    }

    private void DrawGrid(DrawingContext dc, Rect page)
    {
        var (stepDisplay, minorCount) = TickStep();
        var unit = Units.MmPer(Unit);
        var step = stepDisplay / minorCount * unit;      // mm per minor line
        bool drawMinor = step * _scale >= 7;             // only when still legible
        var strong = new Pen(new SolidColorBrush(Color.FromArgb(150, 40, 80, 130)), 1);
        var weak = new Pen(new SolidColorBrush(Color.FromArgb(65, 40, 80, 130)), 1);
        var light = new Pen(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 1);
        
        void Lines(double lengthMm, bool vertical)
        {
            // The small epsilon keeps a page length that is an exact multiple of the step from
            // losing its last line to floating-point error. Counting from 1 leaves out the line on
            // the page edge.
            var n = (int)Math.Floor(lengthMm / step + 1e-6);
            for (int i = 1; i <= n; i++)
            {
                bool isMajor = i % minorCount == 0;
                if (!isMajor && !drawMinor) continue;
                
                // Floor plus half a pixel puts a one-pixel line on a pixel centre so it stays
                // sharp.
                var pos = Math.Floor((vertical ? _left : _top) + i * step * _scale) + 0.5;
                
                // Draw a light shadow line to provide contrast over dark photos
                foreach (var (pen, offset) in new[] { (light, 1.0), (isMajor ? strong : weak, 0.0) })
                {
                    if (vertical)
                        dc.DrawLine(pen, new Point(pos + offset, page.Top), new Point(pos + offset, page.Bottom));
                    else
                        dc.DrawLine(pen, new Point(page.Left, pos + offset), new Point(page.Right, pos + offset));
                }
            }
        }
        
        Lines(_document.PageWidth, vertical: true);
        Lines(_document.PageHeight, vertical: false);
    }

    /// <summary>Snap lines only exist while a drag holds the edge on one.</summary>
    private void DrawGuides(DrawingContext dc, Rect page)
    {
        var guideBrush = Brushes.DeepPink;
        var pen = new Pen(guideBrush, 1);
        if (_guideX is { } gx)
            dc.DrawLine(pen, new Point(_left + gx * _scale, page.Top), new Point(_left + gx * _scale, page.Bottom));
        if (_guideY is { } gy)
            dc.DrawLine(pen, new Point(page.Left, _top + gy * _scale), new Point(page.Right, _top + gy * _scale));
    }

    private void DrawMarquee(DrawingContext dc)
    {
        if (_marquee is not { } box) return;
        var color = Color.FromRgb(31, 111, 235);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)),
            new Pen(new SolidColorBrush(color), 1) { DashStyle = DashStyles.Dash }, box);
    }

    /// <summary>Several frames chosen: one outline per frame, a dashed box
    /// around all of them and their count as the readout.</summary>
    private void DrawGroupSelection(DrawingContext dc)
    {
        var accent = new SolidColorBrush(Color.FromRgb(31, 111, 235));
        var frames = SelectedFrames;
        foreach (var f in frames)
        {
            dc.DrawRectangle(null, new Pen(accent, ReferenceEquals(f, _selected) ? 2.5 : 1.5), ToScreen(_document.OutputRect(f)));
        }
        var box = ToScreen(RectMm.Union(frames.Select(_document.OutputRect).ToList()));
        dc.DrawRectangle(null, new Pen(accent, 1) { DashStyle = DashStyles.Dash }, Rect.Inflate(box, 4, 4));
        var readout = Text($"{frames.Count} kuvaa valittu", 12, Brushes.White);
        var bx = Math.Clamp(box.X + (box.Width - readout.Width - 12) / 2, Ruler, Math.Max(Ruler, ActualWidth - readout.Width - 12));
        var by = box.Bottom + 10 + readout.Height < ActualHeight ? box.Bottom + 10 : Math.Max(Ruler, box.Top - readout.Height - 14);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 30, 40, 55)), null,
            new Rect(bx, by, readout.Width + 12, readout.Height + 6), 4, 4);
        dc.DrawText(readout, new Point(bx + 6, by + 3));
    }

    private void DrawSelection(DrawingContext dc)
    {
        if (_selected is null || !_document.Frames.Contains(_selected)) return;
        // The group outline is used only while more than one chosen frame is still in the
        // document.
        if (_also.Count > 0 && SelectedFrames.Count > 1) { DrawGroupSelection(dc); return; }
        var r = _document.OutputRect(_selected);
        var box = ToScreen(r);
        var accent = new SolidColorBrush(Color.FromRgb(31, 111, 235));

        dc.DrawRectangle(null, new Pen(accent, 2), box);
        if (_document.IsFree)
        {
            foreach (var corner in Corners(box))
            {
                dc.DrawRectangle(Brushes.White, new Pen(accent, 1.5), new Rect(corner.X - HandleSize / 2, corner.Y - HandleSize / 2, HandleSize, HandleSize));
            }
        }
        // Size and position are only ways of reading the rectangle; the frame and
        // its knobs are what is moved on the page.
        var size = Text($"{Units.Number(r.Width, Unit)} × {Units.Format(r.Height, Unit)}", 12, Brushes.White);
        var pos = Text($"X {Units.Number(r.X, Unit)}   Y {Units.Format(r.Y, Unit)}", 11, Brushes.White);
        var w = Math.Max(size.Width, pos.Width) + 12;
        var h = size.Height + pos.Height + 6;
        // The readout sits below the frame, or above it when there is no room, always kept clear
        // of the rulers.
        var x = Math.Clamp(box.X + (box.Width - w) / 2, Ruler, Math.Max(Ruler, ActualWidth - w));
        var y = box.Bottom + 8 + h < ActualHeight ? box.Bottom + 8 : box.Top - h - 8;
        y = Math.Clamp(y, Ruler, Math.Max(Ruler, ActualHeight - h));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 30, 40, 55)), null,
            new Rect(x, y, w, h), 4, 4);
        dc.DrawText(size, new Point(x + 6, y + 3));
        dc.DrawText(pos, new Point(x + 6, y + 3 + size.Height));
    }

    private void DrawRulers(DrawingContext dc)
    {
        var fill = new SolidColorBrush(Color.FromRgb(247, 248, 250));
        dc.DrawRectangle(fill, null, new Rect(0, 0, ActualWidth, Ruler));
        dc.DrawRectangle(fill, null, new Rect(0, 0, Ruler, ActualHeight));

        // Selected object stands out on both rules.
        if (_selected is not null && _document.Frames.Contains(_selected))
        {
            var r = ToScreen(_document.OutputRect(_selected));
            var mark = new SolidColorBrush(Color.FromArgb(60, 31, 111, 235));
            // Drawn before the ticks so they stay visible over the mark.
            dc.DrawRectangle(mark, null, new Rect(r.X, 0, r.Width, Ruler));
            dc.DrawRectangle(mark, null, new Rect(0, r.Y, Ruler, r.Height));
        }

        var pen = new Pen(Brushes.Gray, 1);
        var (stepDisplay, minor) = TickStep();
        var minorStep = stepDisplay / minor;
        var unit = Units.MmPer(Unit);
        for (int i = 0; i < 2; i++)
        {
            var isHorizontal = i == 0;
            var length = isHorizontal ? _document.PageWidth : _document.PageHeight;
            var origin = isHorizontal ? _left : _top;
            var ticks = (int)Math.Floor(length / unit / minorStep + 1e-6);
            for (int n = 0; n <= ticks; n++)
            {
                var value = n * minorStep;
                var pos = origin + value * unit * _scale;
                var major = n % minor == 0;
                var len = major ? 10 : 5;
                if (isHorizontal) dc.DrawLine(pen, new Point(pos, Ruler - len), new Point(pos, Ruler));
                else dc.DrawLine(pen, new Point(Ruler - len, pos), new Point(Ruler, pos));

                if (!major) continue;
                var label = Text(value.ToString("0.##", CultureInfo.CurrentCulture), 9.5, Brushes.DimGray);
                if (isHorizontal) dc.DrawText(label, new Point(pos + 2, 2));
                else
                {
                    // A vertical label is turned about its own anchor point to run along the
                    // ruler.
                    dc.PushTransform(new RotateTransform(-90, 2, pos - 2));
                    dc.DrawText(label, new Point(2, pos - 2));
                    dc.Pop();
                }
            }
        }

        if (_mouse is { } m)
        {
            var marker = new Pen(Brushes.Crimson, 1);
            if (m.X > Ruler) dc.DrawLine(marker, new Point(m.X, 0), new Point(m.X, Ruler));
            if (m.Y > Ruler) dc.DrawLine(marker, new Point(0, m.Y), new Point(Ruler, m.Y));
        }

        // The corner square is painted last to cover ticks and pointer marks running into it.
        dc.DrawRectangle(fill, null, new Rect(0, 0, Ruler, Ruler));
        dc.DrawText(Text(Units.Suffix(Unit), 10, Brushes.Black), new Point(6, 7));
    }

    /// <summary>Smallest nice tick step (in display units) that still reads.</summary>
    private (double Step, int Minor) TickStep()
    {
        (double Step, int Minor)[] steps = Unit switch
        {
            LengthUnit.Centimeters => [(0.5, 5), (1.0, 10), (2.0, 4), (5.0, 5), (10.0, 10)],
            LengthUnit.Inches => [(0.5, 4), (1.0, 8), (2.0, 4), (5.0, 5)],
            _ => [(5.0, 5), (10.0, 10), (20.0, 4), (50.0, 5), (100.0, 10)]
        };
        foreach (var (s, minor) in steps)
        {
            // The first step whose labelled ticks are at least 34 pixels apart. Example:
            // millimetres at 3 px/mm skip 5 (15 px) and 10 (30 px) and take 20 (60 px), with minor
            // ticks every 5 mm.
            if (s * Units.MmPer(Unit) * _scale >= 34) return (s, minor);
        }
        // When even the largest step is too dense, it is used anyway.
        return steps[^1];
    }

    private FormattedText Text(string text, double size, Brush brush) => new(
        text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static Point[] Corners(Rect r) => [r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft];

    private Frame? HitFrame(Point p)
    {
        // The last frame in the list that contains the point wins.
        return _document.Frames.LastOrDefault(f => _document.OutputRect(f).Contains(MmX(p.X), MmY(p.Y)));
    }

    private int HitCorner(Point p)
    {
        // Corner knobs exist only for a single, unlocked frame on a free sheet.
        if (!_document.IsFree || _selected is null || _selected.Locked || _also.Count > 0
            || !_document.Frames.Contains(_selected)) return -1;
        return Array.FindIndex(Corners(ToScreen(_document.OutputRect(_selected))), c =>
            Math.Abs(c.X - p.X) <= HandleSize && Math.Abs(c.Y - p.Y) <= HandleSize);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        UpdateTransform();
        var p = e.GetPosition(this);
        if (_drag != Drag.None || p.X < Ruler || p.Y < Ruler) return;
        if (_measureMode)
        {
            // The ruler only reads the page; panning it stays available while there.
            if (_zoom > 1) StartScroll(p);
            return;
        }
        // The editor gets the click before the knobs and frames, so clicking inside the text being
        // written places the caret.
        if (EditorMouseDown(p, e.ClickCount)) return;
        _corner = HitCorner(p);
        if (_corner < 0)
        {
            // Texts are tried before frames, so a text over a picture takes the click.
            if (StartTextDrag(p)) return;
            // Clicking the sheet around a word hands back to the picture.
            SelectedText = null;
        }
        if (_corner >= 0) _drag = Drag.Resize;
        else
        {
            var hit = HitFrame(p);
            bool toggle = _document.IsFree && (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            _collapseTo = null;
            if (toggle && hit is not null)
            {
                ToggleSelection(hit);
                return;
            }
            else if (hit is not null && _also.Count > 0 && IsSelected(hit))
            {
                // A plain click on one of a group begins moving the whole of it;
                // what one click should do by itself is only known once it is
                // clear there was no drag — see OnMouseLeftButtonUp.
                _collapseTo = hit;
                // The clicked group member becomes the lead, and the others keep their place in
                // the group. The fields are written directly so that no SelectionChanged fires in
                // the middle of a press. _startRect below then belongs to the frame that was
                // clicked.
                if (!ReferenceEquals(hit, _selected))
                {
                    var rest = SelectedFrames.Where(f => !ReferenceEquals(f, hit)).ToList();
                    _selected = hit;
                    _also.Clear();
                    _also.AddRange(rest);
                }
            }
            else
            {
                // With Shift the marquee adds to what was chosen before.
                var keep = toggle ? SelectedFrames.ToList() : [];
                Selected = hit;
                // On a free sheet empty space starts a marquee when unzoomed or with Shift.
                // Magnified without Shift it falls through to panning below.
                if (hit is null && _document.IsFree && (_zoom <= 1.001 || toggle))
                {
                    StartMarquee(p, keep);
                    return;
                }
            }
            if (_selected is null)
            {
                if (_zoom > 1) StartScroll(p);             // magnified paper can be moved by hand
                return;
            }
            // A locked frame is only panned with Ctrl. Inside a group the drag goes ahead, but
            // Move leaves locked frames where they are.
            if (_selected.Locked && (Keyboard.Modifiers & ModifierKeys.Control) == 0 && _also.Count == 0)
                return;
            // On a fixed layout every drag pans the picture inside its frame; on a free sheet Ctrl
            // does the same.
            _drag = !_document.IsFree || (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? Drag.Pan : Drag.Move;
        }
        _start = p;
        _dragged = false;
        _startRect = _selected.Rect;
        _startPanX = _selected.PanX;
        _startPanY = _selected.PanY;
        // Start positions of every chosen frame, so the group moves by offsets from where it began
        // and never drifts.
        _startRects = SelectedFrames.ToDictionary(f => f, f => f.Rect);
        CaptureMouse();
    }

    private void StartMarquee(Point p, IReadOnlyList<Frame> keep)
    {
        _drag = Drag.Marquee;
        _start = p;
        _marquee = new Rect(p, p);
        _marqueeBase = [.. keep];
        CaptureMouse();
    }

    private void UpdateMarquee(Point p)
    {
        // Rect normalises the corners, so dragging up or left works too.
        var box = new Rect(_start, p);
        _marquee = box;
        var area = new RectMm(MmX(box.Left), MmY(box.Top), box.Width / _scale, box.Height / _scale);
        var inside = _document.Frames.Where(f => f.HasContent && Overlaps(_document.OutputRect(f), area));
        SelectFrames(_marqueeBase.Concat(inside));
    }

    /// <summary>
    /// Strict comparisons: frames that only touch the marquee's edge are not included.
    /// </summary>
    private static bool Overlaps(RectMm a, RectMm b) =>
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    private void StartScroll(Point p)
    {
        _drag = Drag.Scroll;
        _start = p;
        _startOffset = _offset;
        Cursor = Cursors.Hand;
        CaptureMouse();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || _drag != Drag.None) return;
        UpdateTransform();
        StartScroll(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>A right click on a frame: the frame and the point, for a
    /// context menu.</summary>
    public event Action<Frame, Point>? FrameMenuRequested;

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        if (_drag != Drag.None || _measureMode) return;
        UpdateTransform();
        var p = e.GetPosition(this);
        // A text under the pointer gets no frame menu.
        if (p.X < Ruler || p.Y < Ruler || HitText(p) is not null) return;
        if (HitFrame(p) is not { } frame) return;
        Focus();
        // Right-clicking inside the chosen group keeps it; any other frame
        // becomes the selection.
        if (!IsSelected(frame) || _also.Count == 0) Selected = frame;
        e.Handled = true;
        FrameMenuRequested?.Invoke(frame, p);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        // Releasing the wheel ends the scroll the way releasing the button ends a drag.
        if (e.ChangedButton == MouseButton.Middle && _drag == Drag.Scroll) ReleaseMouseCapture();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Without this the page behind steps its zoom on every notch.
        e.Handled = true;
        if (_drag != Drag.None) return;
        var p = e.GetPosition(this);
        // One notch is 120; finer wheels give fractions of a step.
        var steps = e.Delta / 120.0;
        // In measuring mode the wheel only zooms the page. Otherwise Ctrl zooms
        // the picture in a text, else in a frame, under the pointer.
        if (_measureMode || (Keyboard.Modifiers & ModifierKeys.Control) == 0
            || !ZoomCoverAt(p, steps) && !ZoomImageAt(p, steps))
        {
            ZoomAt(p, _zoom * Math.Pow(ZoomStep, steps));
        }
        // The page moves under a still cursor too; keep what is measured current.
        if (_measureMode) UpdateMeasure(p);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        _mouse = p;

        if (_drag == Drag.Scroll)
        {
            // UpdateTransform clamps the new offset to the page.
            _offset = _startOffset + (p - _start);
            UpdateTransform();
            if (_measureMode) UpdateMeasure(p);
            InvalidateVisual();
            return;
        }

        if (_measureMode)
        {
            if (_drag == Drag.None)
            {
                UpdateMeasure(p);
                Cursor = Cursors.Cross;
                InvalidateVisual();
            }
            return;
        }

        if (_drag == Drag.Marquee)
        {
            // Under 3 pixels of movement the marquee changes nothing, so a plain click keeps what
            // the press left.
            if (Math.Abs(p.X - _start.X) >= 3 || Math.Abs(p.Y - _start.Y) >= 3) UpdateMarquee(p);
            InvalidateVisual();
            return;
        }
        if (_drag == Drag.TextSelect)
        {
            DragTextSelection(p);
            return;
        }
        if (_drag == Drag.None && Editor is { } editor && HitTextHandle(p) < 0
            && InEditArea(editor.Item, p))
        {
            Cursor = Cursors.IBeam;
            return;
        }
        // Relies on the order of Drag. TextMove and every member after it are text drags handled
        // by DragText, and TextSelect is caught above. A new member that is not a text drag has to
        // go before TextMove.
        if (_drag >= Drag.TextMove)        // any drag from the text-frame block up
        {
            DragText(p);
            return;
        }
        if (_drag == Drag.None)
        {
            int th = HitTextHandle(p);
            if (th >= 0 || (HitCorner(p) < 0 && HitText(p) is not null))
            {
                Cursor = th < 0 ? Cursors.SizeAll
                    : th == 8 ? Cursors.Hand : Cursors.Cross;
                InvalidateVisual();
                return;
            }
        }
        if (_drag == Drag.None || _selected is null)
        {
            var corner = HitCorner(p);
            Cursor = corner is 0 or 2 ? Cursors.SizeNWSE
                   : corner is 1 or 3 ? Cursors.SizeNESW
                   : HitFrame(p) is not null ? Cursors.SizeAll
                   : _zoom > 1 ? Cursors.Hand : Cursors.Arrow;
            InvalidateVisual();
            return;
        }

        var dx = (p.X - _start.X) / _scale;
        var dy = (p.Y - _start.Y) / _scale;
        // A 2-pixel dead zone keeps a click from moving anything. Resize is exempt and follows the
        // pointer from the first pixel. _dragged is set only past this point, and
        // OnMouseLeftButtonUp reads it.
        if (Math.Abs(p.X - _start.X) < 2 && Math.Abs(p.Y - _start.Y) < 2 && _drag != Drag.Resize) return;
        _dragged = true;
        switch (_drag)
        {
            case Drag.Move:
                var moved = _startRect.Offset(dx, dy);
                _guideX = _guideY = null;
                if (SnapEnabled && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                {
                    var others = OtherRects();
                    (moved, var gx, var gy) = Snapping.Snap(moved, others,
                        _document.PageWidth, _document.PageHeight, 6 / _scale, _document.Printable, equalSpacing: true);
                    _guideX = gx; _guideY = gy;
                }
                // The leading frame decides where the group goes; the rest of the
                // selection keeps its offset to where it started.
                var ox = moved.X - _startRect.X;
                var oy = moved.Y - _startRect.Y;
                foreach (var f in SelectedFrames)
                {
                    if (!f.Locked && _startRects.TryGetValue(f, out var start))
                    {
                        f.Rect = start.Offset(ox, oy);
                    }
                }
                break;
            case Drag.Resize:
                // Shift inverts the aspect lock for this drag.
                var keepAspect = LockAspect ^ ((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                // Without the aspect lock the picture stretches with its frame.
                if (!keepAspect && _selected.Image is not null) _selected.Fit = FitMode.Stretch;
                var dragged = Resize(_startRect, _corner, dx, dy, keepAspect);
                _guideX = _guideY = null;
                if (SnapEnabled && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                    dragged = SnapResize(dragged, keepAspect);
                _selected.Rect = dragged;
                break;
            case Drag.Pan:
                Pan(_selected, dx, dy);
                break;
        }
        FrameChanged?.Invoke();
        InvalidateVisual();
    }

    private List<RectMm> OtherRects() => _document.Frames
        .Where(f => !IsSelected(f)).Select(f => f.Rect).ToList();

    /// <summary>Edge snapping for the corner being dragged. With the aspect
    /// locked only the nearer of two snapping edges is kept.</summary>
    private RectMm SnapResize(RectMm r, bool keepAspect)
    {
        var left = _corner is 0 or 3;
        var top = _corner is 0 or 1;
        var (dx, dy, gx, gy) = Snapping.SnapEdges(left ? r.X : r.Right, top ? r.Y : r.Bottom,
            OtherRects(), _document.PageWidth, _document.PageHeight, 6 / _scale, _document.Printable);
        bool snapX = gx is not null, snapY = gy is not null;
        // When both edges would snap with the aspect locked, only the axis needing the smaller
        // correction snaps; the other follows the proportion.
        if (keepAspect && snapX && snapY)
        {
            if (Math.Abs(dx) <= Math.Abs(dy)) snapY = false; else snapX = false;
        }
        var w = r.Width; var h = r.Height;
        if (keepAspect)
        {
            // Example: a left corner snapped with dx = −2 widens a 50 mm frame to 52 mm, and the
            // height scales by 52/50.
            if (snapX) w = Math.Max(MinSizeMm, r.Width + (left ? -dx : dx));
            else if (snapY) h = Math.Max(MinSizeMm, r.Height + (top ? -dy : dy));
            var scale = snapX ? w / r.Width : snapY ? h / r.Height : 1;
            w = r.Width * scale; h = r.Height * scale;
        }
        else
        {
            if (snapX) w = Math.Max(MinSizeMm, r.Width + (left ? -dx : dx));
            if (snapY) h = Math.Max(MinSizeMm, r.Height + (top ? -dy : dy));
        }
        if (snapX) _guideX = gx;
        if (snapY) _guideY = gy;
        return new RectMm(left ? r.Right - w : r.X, top ? r.Bottom - h : r.Y, w, h);
    }

    private static RectMm Resize(RectMm r, int corner, double dx, double dy, bool keepAspect)
    {
        var left = corner is 0 or 3;
        var top = corner is 0 or 1;
        var width = Math.Max(MinSizeMm, r.Width + (left ? -dx : dx));
        var height = Math.Max(MinSizeMm, r.Height + (top ? -dy : dy));
        if (keepAspect)
        {
            // The larger of the two factors wins, so the corner follows whichever axis grew more.
            // Both sides stay at least MinSizeMm. Example: 40 × 30 mm dragged 10 mm right gives
            // 50/40 = 1.25 and a 50 × 37.5 mm frame.
            var scale = Math.Max(width / r.Width, height / r.Height);
            width = r.Width * scale;
            height = r.Height * scale;
        }
        // The corner opposite the dragged one stays fixed.
        return new RectMm(left ? r.Right - width : r.X, top ? r.Bottom - height : r.Y, width, height);
    }

    private void Pan(Frame frame, double dx, double dy)
    {
        if (frame.Image is null) return;
        var output = _document.OutputRect(frame);
        var image = frame.ImageRect(output);
        // Slack is how far the picture overhangs the frame. Pan runs from −1 to 1 across that
        // overhang.
        var slackX = image.Width - output.Width;
        var slackY = image.Height - output.Height;
        // Dragging the picture to the right brings its left edge in, which in
        // panning terms is a negative value.
        if (Math.Abs(slackX) > 0.01) frame.PanX = Math.Clamp(_startPanX - 2 * dx / slackX, -1, 1);
        if (Math.Abs(slackY) > 0.01) frame.PanY = Math.Clamp(_startPanY - 2 * dy / slackY, -1, 1);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag == Drag.Marquee)
        {
            // A click without a drag keeps only what was chosen before.
            if (_marquee is { } m && m.Width < 3 && m.Height < 3 && _marqueeBase.Count > 0) SelectFrames(_marqueeBase);
            _marquee = null;
            InvalidateVisual();
        }
        else if (_collapseTo is not null && !_dragged && _drag == Drag.Move)
        {
            var pick = _collapseTo; _collapseTo = null;
            ReleaseMouseCapture();
            Selected = pick;
            return;
        }
        ReleaseMouseCapture();
    }

    /// <summary>
    /// Every drag ends here, including when another window takes the mouse.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        _drag = Drag.None;
        _guideX = _guideY = null;
        _marquee = null;
        if (_measureMode) Cursor = Cursors.Cross;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _mouse = null;
        // Leaving while measuring drops what it was showing.
        _measure = [];
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape leaves measuring mode before anything else can use the key.
        if (_measureMode && e.Key == Key.Escape)
        {
            MeasureMode = false;
            e.Handled = true;
            return;
        }
        // While a text is being written, the keys go to the editor.
        if (Editor is { } editor)
        {
            if (EditorKeyDown(editor, e))
            {
                e.Handled = true;
            }
            return;
        }
        // Only plain Ctrl+A: any other modifier held down is ignored.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control && _document.IsFree)
        {
            SelectAll();
            e.Handled = true;
            return;
        }
        if (_selected is null && _selectedText is null) return;
        if (e.Key == Key.Escape && _selectedText is null)
        {
            ClearSelection();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete)
        {
            DeleteRequested?.Invoke();
            e.Handled = true;
            return;
        }

        // 1 mm per press, 0.1 mm with Shift.
        double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.1 : 1;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0.0),
            Key.Right => (step, 0.0),
            Key.Up => (0.0, -step),
            Key.Down => (0.0, step),
            _ => (0.0, 0.0)
        };
        if (dx == 0 && dy == 0)
        {
            return;
        }
        e.Handled = true;
        // Texts are moved on any layout; frames only on a free sheet, and locked ones stay put.
        if (_selectedText is { } item)
        {
            item.X += dx;
            item.Y += dy;
            TextEdited?.Invoke();
            InvalidateVisual();
            return;
        }
        if (!_document.IsFree || _selected is null) return;
        // Free mode: moves are per frame, never a document-wide shift.
        foreach (var f in SelectedFrames.Where(f => !f.Locked)) f.Rect = f.Rect.Offset(dx, dy);
        FrameChanged?.Invoke();
        InvalidateVisual();
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(AssetFormat) || e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        UpdateTransform();
        var p = e.GetPosition(this);
        // A drop fills the frame under it on a fixed layout, or a slot on a free
        // sheet; anywhere else it adds a new picture.
        var over = HitFrame(p);
        // On a fixed layout any frame takes the drop; on a free sheet only a slot does. The page
        // position is passed either way.
        var target = over is not null && (!_document.IsFree || over.Slot) ? over : null;
        if (e.Data.GetData(AssetFormat) is ImageAsset asset)            // from the gallery's strip
        {
            AssetDropped?.Invoke(asset, target, MmX(p.X), MmY(p.Y));
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            // File.Exists is false for folders, so only files are passed on. The list may be
            // empty.
            FilesDropped?.Invoke(files.Where(File.Exists).ToList(), target, MmX(p.X), MmY(p.Y));
        }
        e.Handled = true;
    }

    // --- Text editing on the sheet ---

    /// <summary>The selected text, but only while it is being written on — Esc
    /// or a click outside it closes it.</summary>
    public TextEditor? Editor =>
        _editor is { } e && ReferenceEquals(e.Item, _selectedText) && _document.Texts.Contains(e.Item) ? e : null;

    /// <summary>Takes the text as being written on, the whole text selected
    /// and ready to be replaced by typing over it.</summary>
    public void BeginTextEdit(TextItem item)
    {
        // Only a text with a box can be written on.
        if (item.Box is null) return;
        SelectedText = item;
        _editor = new TextEditor(item);
        _editor.SelectAll();
        _goalX = null;
        // The timer is created once and reused. Its tick also closes the editor once the text is
        // no longer selected or in the document.
        _blink ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(530),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
            {
                _caretOn = !_caretOn;
                if (Editor is null) EndTextEdit();
                InvalidateVisual();
            }, Dispatcher);
        _blink.Start();
        Focus();
        EditorMoved();
    }

    public void EndTextEdit()
    {
        // Stopped even when no editor is open, since the timer outlives each edit.
        _blink?.Stop();
        if (_editor is null) return;
        _editor = null;
        Cursor = null;
        TextEdited?.Invoke();
        InvalidateVisual();
    }

    private void EditorMoved()
    {
        // The caret shows at once and the blink starts over, so it never disappears while keys are
        // pressed.
        _caretOn = true;
        _blink?.Stop(); _blink?.Start();
        InvalidateVisual();
        if (_panelPending) return;
        // The panel follows at most once per burst of keys, after the input is
        // handled, so writing never waits for it.
        _panelPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _panelPending = false;
            TextEdited?.Invoke();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private static IReadOnlyList<TextLineBox> LinesOf(TextItem item) =>
        TextRenderer.Layout(item).Lines ?? [];

    /// <summary>The line a caret position belongs on — the one whose first
    /// character it is sitting at, not the one it ended a line on.</summary>
    private static int LineOf(IReadOnlyList<TextLineBox> lines, int position)
    {
        // Scanned from the last line down, so a position where one line ends and the next starts
        // belongs to the later line.
        for (int k = lines.Count - 1; k > 0; k--)
            if (lines[k].Start <= position) return k;
        return 0;
    }
    /// <summary>Where the line stops: before its newline, or at its last
    /// character when there is none — a wrapped line has no character of its
    /// own to sit a caret on.</summary>
    private static int LineEnd(IReadOnlyList<TextLineBox> lines, int index)
    {
        var line = lines[index];
        var hard = line.Start + line.Count;
        // On a wrapped line the next one starts right at the hard end, so the caret stops one
        // character before it. Example: Start 0 and Count 6 followed by a line starting at 6 gives
        // 5; the last line gives 6.
        var wrapped = index + 1 < lines.Count && lines[index + 1].Start == hard;
        return wrapped ? Math.Max(line.Start, hard - 1) : hard;
    }
    private static int PositionOnLine(IReadOnlyList<TextLineBox> lines, int index, double x)
    {
        var line = lines[index];
        int best = line.Start;
        // X holds one entry more than the line has characters, so the position after the last
        // character has an x. Ties keep the earlier position.
        for (int p = line.Start; p <= LineEnd(lines, index); p++)
            if (Math.Abs(line.X[p - line.Start] - x) < Math.Abs(line.X[best - line.Start] - x)) best = p;
        return best;
    }
    private int PositionAt(TextItem item, Point screen)
    {
        var lines = LinesOf(item);
        if (lines.Count == 0) return 0;
        var local = ScreenToText(item, screen);
        int index = 0;
        while (index < lines.Count - 1 && local.Y >= lines[index].Top + lines[index].Height) index++;
        return PositionOnLine(lines, index, local.X);
    }
    /// <summary>The box the text fills while being written on, growing with its
    /// lines the way the rendering breaks them.</summary>
    private bool InEditArea(TextItem item, Point screen)
    {
        var box = TextBox(item);
        var lines = LinesOf(item);
        if (lines.Count > 0)
        {
            var last = lines[^1];
            // The box is stretched down to the last laid-out line, so lines running past it still
            // take clicks.
            box.Height = Math.Max(box.Height, last.Top + last.Height - box.Top);
        }
        return box.Contains(ScreenToText(item, screen));
    }

    private bool EditorMouseDown(Point p, int clicks)
    {
        if (Editor is not { } editor)
        {
            // Outside editing, only a double click on a boxed text starts writing, with the word
            // under the pointer chosen.
            if (clicks != 2 || HitText(p) is not { Box: not null } item) return false;
            BeginTextEdit(item);
            editor = Editor!;
            editor.MoveTo(PositionAt(item, p));
            editor.SelectWord(editor.Caret);
            EditorMoved();
            return true;
        }
        if (HitTextHandle(p) >= 0) return false;
        // Outside the area is picking the picture up — leaving, not a click
        // that carries on from the caret you had.
        if (!InEditArea(editor.Item, p)) { EndTextEdit(); return false; }
        int at = PositionAt(editor.Item, p);
        if (clicks == 2) editor.SelectWord(at);
        else if (clicks > 2) editor.SelectAll();
        else
        {
            editor.MoveTo(at, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            _drag = Drag.TextSelect;
            CaptureMouse();
        }
        _goalX = null;
        EditorMoved();
        return true;
    }

    /// <summary>Dragging with the button down extends the selection to the
    /// letter under the pointer.</summary>
    private void DragTextSelection(Point p)
    {
        if (Editor is not { } editor) return;
        int at = PositionAt(editor.Item, p);
        if (at == editor.Caret) return;
        editor.MoveTo(at, true);
        EditorMoved();
    }

    /// <summary>The pressed keys never come here — the shortcuts in
    /// <see cref="OnKeyDown"/> take those — but dead keys and the rest of what
    /// the keyboard can say do, and only into a text already being written on.</summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        if (Editor is not { } editor) { base.OnTextInput(e); return; }
        // Enter, Backspace and Tab arrive as control characters. They are handled in EditorKeyDown
        // and are kept out of the text here.
        string text = new(e.Text.Where(c => !char.IsControl(c)).ToArray());
        if (text.Length == 0) return;
        editor.Insert(text);
        _goalX = null;
        e.Handled = true;
        EditorMoved();
    }
    private bool EditorKeyDown(TextEditor editor, KeyEventArgs e)
    {
        bool extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // Ctrl alone, not together with Alt, is the shortcut modifier.
        bool ctrl = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.Control;
        var lines = LinesOf(editor.Item);
        int row = lines.Count > 0 ? LineOf(lines, editor.Caret) : 0;
        bool kept = false;

        switch (e.Key)
        {
            case Key.Escape:
                EndTextEdit();
                return true;
            // Return breaks the line.
            case Key.Return:
                editor.Insert("\n");
                goto case Key.Tab;
            case Key.Back:
                // With Ctrl the text back to the word boundary is selected first, and Backspace
                // then removes that selection.
                if (ctrl && !editor.HasSelection)
                    editor.MoveTo(editor.WordBoundary(editor.Caret, -1), true);
                editor.Backspace();
                goto case Key.Tab;
            case Key.Delete:
                if (ctrl && !editor.HasSelection)
                    editor.MoveTo(editor.WordBoundary(editor.Caret, 1), true);
                editor.Delete();
                goto case Key.Tab;
            case Key.Left or Key.Right:
                int step = e.Key == Key.Left ? -1 : 1;
                if (editor.HasSelection && !extend) editor.MoveTo(step < 0 ? editor.SelectionStart
                    : editor.SelectionStart + editor.SelectionLength);
                else editor.MoveTo(ctrl ? editor.WordBoundary(editor.Caret, step) : editor.Caret + step, extend);
                goto case Key.Tab;
            case Key.Up or Key.Down:
                if (lines.Count == 0) break;
                // The goal x is kept over consecutive Up and Down presses, so the caret returns to
                // its column after passing a shorter line.
                double goal = _goalX ?? lines[row].X[Math.Clamp(editor.Caret - lines[row].Start, 0, lines[row].Count)];
                int to = row + (e.Key == Key.Up ? -1 : 1);
                // Up from the first line goes to the very start, and Down from the last line to
                // the very end.
                editor.MoveTo(to < 0 ? 0 : to >= lines.Count ? editor.Count : PositionOnLine(lines, to, goal), extend);
                _goalX = goal;
                kept = true;
                goto case Key.Tab;
            case Key.Home:
                if (lines.Count == 0) break;
                editor.MoveTo(ctrl ? 0 : lines[row].Start, extend);
                goto case Key.Tab;
            case Key.End:
                if (lines.Count == 0) break;
                editor.MoveTo(ctrl ? editor.Count : LineEnd(lines, row), extend);
                goto case Key.Tab;
            case Key.A when ctrl:
                editor.SelectAll();
                goto case Key.Tab;
            case Key.B when ctrl:
                editor.ToggleBold();
                goto case Key.Tab;
            case Key.I when ctrl:
                editor.ToggleItalic();
                goto case Key.Tab;
            case Key.U when ctrl:
                editor.ToggleUnderline();
                goto case Key.Tab;
            case Key.C when ctrl:
                CopyText(editor);
                goto case Key.Tab;
            case Key.X when ctrl:
                // The cut text is removed only once it is on the clipboard, so nothing is lost
                // while another program holds the clipboard open.
                if (!CopyText(editor)) goto case Key.Tab;
                editor.Delete();
                goto case Key.Tab;
            case Key.V when ctrl:
                // Pasted as plain text.
                try
                {
                    if (Clipboard.ContainsText()) editor.Insert(Clipboard.GetText());
                }
                catch (ExternalException) { }   // another program holds the clipboard open
                goto case Key.Tab;
            // The shared tail of every handled key. Tab itself is consumed here, so it never moves
            // focus away while writing.
            case Key.Tab:
                if (!kept) _goalX = null;
                EditorMoved();
                return true;
        }
        // Unlisted keys stay unhandled. OnKeyDown still returns, so arrows and Delete never reach
        // frames while a text is being written.
        return false;
    }

    /// <summary>Another program may hold the clipboard open — the shortcut
    /// simply does nothing then, as word processors do, instead of throwing.</summary>
    private static bool CopyText(TextEditor editor)
    {
        if (!editor.HasSelection) return false;
        try
        {
            // Line breaks are stored as "\n" and handed to other programs as the platform's
            // newline.
            Clipboard.SetText(editor.SelectedText.Replace("\n", Environment.NewLine));
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    private void DrawTextEditor(DrawingContext dc)
    {
        if (Editor is not { } editor) return;
        var item = editor.Item;
        var lines = LinesOf(item);
        if (lines.Count == 0) return;
        if (editor.HasSelection)
        {
            int from = editor.SelectionStart, to = from + editor.SelectionLength;
            var blue = new SolidColorBrush(Color.FromArgb(80, 31, 111, 235));
            foreach (var line in lines)
            {
                int a = Math.Max(from, line.Start), b = Math.Min(to, line.Start + line.Count);
                // A selection running through a newline ends one character past
                // the printable ones, so the mark of the break is drawn too.
                bool ends = to > line.Start + line.Count && from <= line.Start + line.Count;
                if (b <= a && !ends) continue;
                // The offset is clamped to the X entries so a selection ending past the line's
                // last character still finds an x.
                double x0 = line.X[Math.Min(a - line.Start, line.Count)];
                double x1 = line.X[Math.Max(b - line.Start, 0)];
                if (ends) x1 += item.SizeMm * 0.3;
                var highlight = new StreamGeometry();
                using (var ctx = highlight.Open())
                {
                    ctx.BeginFigure(TextToScreen(item, new Point(x0, line.Top)), true, true);
                    ctx.PolyLineTo([TextToScreen(item, new Point(x1, line.Top)),
                        TextToScreen(item, new Point(x1, line.Top + line.Height)),
                        TextToScreen(item, new Point(x0, line.Top + line.Height))], true, false);
                }
                dc.DrawGeometry(blue, null, highlight);
            }
        }
        if (!_caretOn) return;
        var here = lines[LineOf(lines, editor.Caret)];
        double x = here.X[Math.Clamp(editor.Caret - here.Start, 0, here.Count)];
        var top = TextToScreen(item, new Point(x, here.Top));
        var bottom = TextToScreen(item, new Point(x, here.Top + here.Height));
        // A white stroke under the black one keeps the caret visible over dark fills.
        dc.DrawLine(new Pen(Brushes.White, 3), top, bottom);
        dc.DrawLine(new Pen(Brushes.Black, 1.2), top, bottom);
    }

    private void DrawResolutionBadges(DrawingContext dc)
    {
        foreach (var (frame, dpi) in _document.WeakImages())
        {
            var r = ToScreen(_document.OutputRect(frame));
            // Frames under 24 pixels wide or 20 high get no badge, and the dpi figure shows only
            // from 90 pixels wide.
            if (r.Width < 24 || r.Height < 20) continue;
            var text = new FormattedText(
                r.Width >= 90 ? $"⚠ {dpi:0} dpi" : "⚠", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11,
                Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var badge = new Rect(r.X + 4, r.Y + 4, text.Width + 10, text.Height + 2);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(220, 198, 40, 40)), null, badge, 3, 3);
            dc.DrawText(text, new Point(badge.X + 5, badge.Y + 1));
        }
    }
}
