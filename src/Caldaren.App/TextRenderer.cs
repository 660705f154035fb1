/*
 * Turns text items into frozen vector layouts in millimetres and then into premultiplied BGRA
 * bitmaps with their effects. Layout caches one layout per item under a signature string. Boxed
 * items go through BuildBox, which handles word-wrap, spans, list markers, alignment and
 * decorations. Free items go through Build, which uses a single format and then warps and curves
 * the outlines. Render draws that layout into several byte masks (fill, coverage, outline rings,
 * sparkles) and hands them to TextEffects. Draw walks a page's texts in order and gives each
 * backdrop text a closure that redraws the page and, recursively, only the texts beneath it. All
 * caches are static and shared; the shape and width caches are concurrent dictionaries, and
 * Surfaces sits behind SurfaceGate.
 */
using Caldaren.Core;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldaren.App;

/// <summary>Renders text items to bitmaps and caches their layouts, shapes and surface textures.</summary>
public static class TextRenderer
{
    /// <summary>The shape and width caches are cleared once they grow past this many entries.</summary>
    private const int CacheLimit = 20000;
    /// <summary>Print is rendered at 300 dpi.</summary>
    public const double PrintDpi = 300;
    /// <summary>FormattedText is laid out at this size and then scaled.</summary>
    private const double ReferenceSize = 200;
    /// <summary>Preview bitmaps stay small while printing renders at full density.</summary>
    private const long PreviewPixelLimit = 2_500_000;
    /// <summary>Print needs more pixels than a preview but still bounded memory.</summary>
    private const long PrintPixelLimit = 16_000_000;

    /// <summary>Boxed text: clip to width and height, then word-wrap.</summary>
    private static TextLayout BuildBox(TextItem item, TextBoxSize box)
    {
        // Everything below is indexed by element, and a "\n" element marks a paragraph break.
        IReadOnlyList<string> elements = TextItem.Elements(item.Text);
        // The factor converts reference units to millimetres. With SizeMm 10 it is 0.05, so a 60
        // mm box becomes 1200 reference units wide.
        double factor = item.SizeMm / ReferenceSize;
        double boxWidth = box.Width / factor;
        // Letter spacing is a fraction of the size. At the reference size of 200, a value of 0.05
        // puts 10 units between neighbouring elements.
        double spacing = item.LetterSpacing * ReferenceSize;
        // One entry per element (before any line break is inserted), locations are element-indexed.
        List<CharFormat> formats = Enumerable.Range(0, elements.Count).Select(item.FormatAt).ToList();
        List<ParagraphFormat> paragraphs = Enumerable.Range(0, item.ParagraphCount)
            .Select(item.ParagraphAt).ToList();
        // numbers[i] is passed, together with paragraph i's list setting, to build that
        // paragraph's marker.
        int[] numbers = ListMarkers.Numbers(paragraphs.Select(p => p.List).ToList());
        // starts[p] is the first element of paragraph p, and each "\n" opens the next paragraph at
        // the element after it. For elements a, b, \n, c, d this gives [0, 3].
        List<int> starts = [0];
        for (int i = 0; i < elements.Count; i++)
        {
            if (elements[i] == "\n")
            {
                starts.Add(i + 1);
            }
        }
        List<string> markers = paragraphs.Select((p, i) =>
            ListMarkers.Marker(p.List, numbers[i])).ToList();
        // The index is clamped because an empty trailing paragraph starts at elements.Count. When
        // the text has no elements at all, CharFormat.None is used.
        CharFormat FormatAt(int i) => formats.Count == 0 ? CharFormat.None : formats[Math.Clamp(i, 0, formats.Count - 1)];
        // Span formatting falls back to the item's own.
        (string Font, bool Bold, bool Italic, double Scale) Attributes(CharFormat f) =>
            (f.Font ?? item.Font, f.Bold ?? item.Bold, f.Italic ?? item.Italic, f.Scale);
        // Lays out at the reference size times the span's scale, at one pixel per dip, so every
        // measure shares one unit.
        FormattedText Measure(CharFormat f, string text)
        {
            (string font, bool bold, bool italic, double scale) = Attributes(f);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily(font), italic ? FontStyles.Italic : FontStyles.Normal,
                    bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                ReferenceSize * scale, Brushes.Black, 1);
        }
        // Widths are shared by every item and thread. The cache is emptied all at once when it
        // passes the limit, rather than evicting single entries.
        double Width(CharFormat f, string text)
        {
            if (Widths.Count > CacheLimit)
            {
                Widths.Clear();
            }
            return Widths.GetOrAdd((Attributes(f), text), _ => Measure(f, text).WidthIncludingTrailingWhitespace);
        }
        (Geometry Shape, double Baseline) Shape(CharFormat f, string element)
        {
            if (Shapes.Count > CacheLimit)
            {
                Shapes.Clear();
            }
            // The key holds only font, weight, style and scale, so colour and decorations share
            // cached shapes.
            return Shapes.GetOrAdd((Attributes(f), element), _ =>
            {
                FormattedText measured = Measure(f, element);
                Geometry geometry = measured.BuildGeometry(new Point(0, 0));
                geometry.Freeze();
                return (geometry, measured.Baseline);
            });
        }
        // A formatting boundary opens a run; each run is measured as one string.
        IEnumerable<(int Start, int End)> Runs(int start, int count)
        {
            int run = start;
            for (int i = start + 1; i <= start + count; i++)
            {
                if (i < start + count && Attributes(formats[i]) == Attributes(formats[run]))
                {
                    continue;
                }
                yield return (run, i);
                run = i;
            }
        }
        // Joins elements [start, end) into the string that is measured.
        string Text(int start, int end) => string.Concat(elements.Skip(start).Take(end - start));
        // What a stretch of elements costs on a line, inter-letter spacing included.
        double LineWidth(int start, int count) => count == 0 ? 0
            : Runs(start, count).Sum(r => Width(formats[r.Start], Text(r.Start, r.End))) + (spacing * (count - 1));
        // Decorations are dropped so a list marker takes its paragraph's font and colour without
        // being underlined or struck.
        CharFormat MarkerFormat(int p) => FormatAt(starts[p]) with { Underline = false, Strike = false };
        // Paragraphs without a marker get no indent. Otherwise the indent is at least 1.3 em, or
        // the marker's width plus 0.4 em: at scale 1 that is a minimum of 260, and a marker 300
        // wide gives 380.
        List<double> indents = markers.Select((marker, p) =>
        {
            if (marker.Length == 0)
            {
                return 0;
            }
            double size = ReferenceSize * MarkerFormat(p).Scale;
            return Math.Max(1.3 * size, Measure(MarkerFormat(p), marker).Width + (0.4 * size));
        }).ToList();
        // The available width never falls below 1, so even an indent wider than the box still
        // leaves the wrapper a positive width.
        List<TextLine> lines = TextWrap.Lines(elements, p => Math.Max(1, boxWidth - indents[p]), LineWidth);
        // Shapes are collected in reference units with their origins. Index −1 marks a list
        // marker, which belongs to no element.
        List<(int Index, Geometry Shape, Point Origin, uint? Color)> raw = [];
        List<TextLineBox> infos = [];
        // line is the running top of the current row in reference units.
        double line = 0;
        int paragraph = 0;
        // first is true on a paragraph's opening line, the only line that draws its marker.
        bool first = true;
        foreach (TextLine text in lines)
        {
            int end = text.Start + text.Count;
            // A line closes its paragraph when it reaches the text's end or stops just before a
            // "\n".
            bool last = end == elements.Count || elements[end] == "\n";
            // An empty line still takes the format at its position, so it gets a height.
            List<CharFormat> cells = text.Count > 0 ? formats.GetRange(text.Start, text.Count) : [FormatAt(text.Start)];
            double rowBaseline = 0, rowDescent = 0;
            // The row's baseline and descent are the maxima over its formats, so mixed sizes share
            // one baseline. Measuring an empty string yields only the font metrics.
            foreach (CharFormat f in cells.Distinct())
            {
                FormattedText measured = Measure(f, "");
                rowBaseline = Math.Max(rowBaseline, measured.Baseline);
                rowDescent = Math.Max(rowDescent, measured.Height - measured.Baseline);
            }
            double height = (rowBaseline + rowDescent) * item.LineSpacing;
            // x[i] is element i's left edge and x[Count] the line's right edge. Inside a run the
            // edges come from prefix widths so kerning is kept, and offset carries the position
            // across runs.
            double[] x = new double[text.Count + 1];
            double offset = 0;
            foreach ((int runStart, int runEnd) in Runs(text.Start, text.Count))
            {
                for (int i = runStart + 1; i <= runEnd; i++)
                {
                    x[i - text.Start] = offset + Width(formats[runStart], Text(runStart, i));
                }
                offset = x[runEnd - text.Start];
            }
            for (int i = 1; i <= text.Count; i++)
            {
                x[i] += spacing * i;
            }
            // Only the first printed elements count for alignment, justification gaps and
            // decorations, so trailing elements beyond them are neither measured nor underlined.
            int printed = TextWrap.Trimmed(elements, text.Start, text.Count);
            // Three elements 50 wide with spacing 10 give x[3] = 180, so the natural width is 170.
            double natural = printed == 0 ? 0 : x[printed] - spacing;
            double indent = indents[paragraph];
            // free turns negative when a single word is wider than the box. Centre and right then
            // shift the line left past the indent, while justification clamps the gap to zero.
            double free = boxWidth - indent - natural;
            TextAlign align = paragraphs[paragraph].Align ?? item.Align;
            double left = indent + align switch
            {
                TextAlign.Center => free / 2,
                TextAlign.Right => free,
                _ => 0,
            };
            // Justified text reaches both edges; the last line of a paragraph stays ragged, as typesetters do it.
            int gaps = Enumerable.Range(text.Start, printed).Count(i => elements[i] == " ");
            // For example, 60 units free over 3 spaces widens each space by 20.
            double stretch = align == TextAlign.Justify && !last && gaps > 0 ? Math.Max(0, free) / gaps : 0;
            double added = 0;
            // Every edge after the k-th space moves by k×stretch, including x[Count], so the
            // decorations follow the shifted edges.
            for (int i = 0; i <= text.Count; i++)
            {
                x[i] += left + added;
                if (i < printed && elements[text.Start + i] == " ")
                {
                    added += stretch;
                }
            }
            // The marker moves with the alignment offset, sits 30×scale into the indent, and
            // shares the row's baseline.
            if (first && markers[paragraph].Length > 0)
            {
                CharFormat cell = MarkerFormat(paragraph);
                FormattedText mark = Measure(cell, markers[paragraph]);
                Point at = new(left - indent + (30 * cell.Scale), line + rowBaseline - mark.Baseline);
                // The marker's geometry is built at its final place, so its origin stays at zero.
                raw.Add((-1, mark.BuildGeometry(at), default, cell.Color));
            }
            for (int i = 0; i < text.Count; i++)
            {
                int index = text.Start + i;
                CharFormat format = formats[index];
                // Whitespace has no shape but keeps its position, and it may still be underlined.
                if (!string.IsNullOrWhiteSpace(elements[index]))
                {
                    (Geometry shape, double baseline) = Shape(format, elements[index]);
                    if (!shape.IsEmpty())
                    {
                        raw.Add((index, shape, new Point(x[i], line + rowBaseline - baseline), format.Color));
                    }
                }
                // Each bar runs to the next edge, so it covers the letter spacing too. The extra
                // 0.5 overlaps neighbouring bars, and the bar is 0.065 em thick, with the
                // underline 0.09 em below the baseline and the strike 0.3 em above it.
                if (i < printed)
                {
                    double em = ReferenceSize * format.Scale;
                    void Line(double y)
                    {
                        raw.Add((index, new RectangleGeometry(new Rect(x[i], y, Math.Max(0, x[i + 1] - x[i]) + 0.5, em * 0.065)),
                            default, format.Color));
                    }
                    if (format.Underline)
                    {
                        Line(line + rowBaseline + em * 0.09);
                    }
                    if (format.Strike)
                    {
                        Line(line + rowBaseline - em * 0.3);
                    }
                }
            }
            // Line boxes are in millimetres relative to the box centre: in a 60 mm box, an edge at
            // 0 becomes −30.
            infos.Add(new TextLineBox(text.Start, text.Count, (line * factor) - (box.Height / 2), height * factor,
                x.Select(v => v * factor - box.Width / 2).ToArray()));
            line += height;
            // The next line starts a paragraph exactly when this one closed one.
            first = last;
            if (last)
            {
                paragraph++;
            }
        }
        List<TextGlyph> glyphs = raw.Select(r =>
        {
            // Cached shapes are frozen and shared, so each glyph gets a clone carrying its own
            // transform: scale to millimetres, move by its origin, then centre on the box.
            Geometry geometry = r.Shape.Clone();
            geometry.Transform = new MatrixTransform(factor, 0, 0, factor,
                r.Origin.X * factor - box.Width / 2, r.Origin.Y * factor - box.Height / 2);
            geometry.Freeze();
            return new TextGlyph(r.Index, geometry, r.Color);
        }).ToList();
        // The bounds are the box itself. The layout reports overflow once the rows are taller than
        // the box by more than 0.05 mm.
        return new TextLayout(glyphs, new Rect(-box.Width / 2, -box.Height / 2, box.Width, box.Height),
            line * factor > box.Height + 0.05, infos);
    }

    /// <summary>Measured run widths, keyed by the font's attributes and the run's text.</summary>
    private static readonly ConcurrentDictionary<((string Font, bool Bold, bool Italic, double Scale) Attributes, string Text), double> Widths = new();

    /// <summary>Each element's shape at the origin and its baseline, keyed by the font's attributes and the element.</summary>
    private static readonly ConcurrentDictionary<((string Font, bool Bold, bool Italic, double Scale) Attributes, string Text), (Geometry Shape, double Baseline)> Shapes = new();

    /// <summary>
    /// Layouts are cached per item instance and rebuilt when the signature differs. Spans and
    /// paragraph formats are serialised only for boxed items, because Build never reads them.
    /// </summary>
    public static TextLayout Layout(TextItem item)
    {
        // Every property that shapes the layout goes into the signature; spans and paragraph formats only count in a box.
        const char Break = '|';
        string signature = string.Join(Break, item.Text, item.Font, item.Bold, item.Italic, item.SizeMm,
            item.LetterSpacing, item.LineSpacing, item.Align, item.ScaleX, item.ScaleY, item.Curve, item.Warp, item.Box,
            item.Box == null ? "" : System.Text.Json.JsonSerializer.Serialize(item.Spans) + System.Text.Json.JsonSerializer.Serialize(item.ParagraphFormats));
        if (Layouts.TryGetValue(item, out Tuple<string, TextLayout>? cached) && cached.Item1 == signature)
        {
            return cached.Item2;
        }
        TextLayout layout = item.Box is { } box ? BuildBox(item, box) : Build(item);
        // Replaces the stale entry for this item.
        Layouts.AddOrUpdate(item, Tuple.Create(signature, layout));
        return layout;
    }

    /// <summary>
    /// A mutable holder, so the weak table's entry can be refreshed in place. Key is the signature
    /// the image was rendered for.
    /// </summary>
    private sealed class Cached
    {
        public TextImage? Image;
        public string Key = "";
    }
    /// <summary>
    /// Weak keys let preview images go with their items.
    /// </summary>
    private static readonly ConditionalWeakTable<TextItem, Cached> Previews = new();

    /// <summary>Surface textures as frozen bitmaps, keyed by kind and colour.</summary>
    private static readonly Dictionary<(FillKind Kind, uint Color), (BitmapSource Source, Texture Texture)> Surfaces = new();
    /// <summary>
    /// Guards Surfaces, which is a plain dictionary.
    /// </summary>
    private static readonly Lock SurfaceGate = new();

    /// <summary>Each item's layout with the signature it was built for; weak keys let discarded items go.</summary>
    private static readonly ConditionalWeakTable<TextItem, Tuple<string, TextLayout>> Layouts = new();

    /// <summary>
    /// The item's own font at the reference size. Build uses it, having no spans.
    /// </summary>
    private static FormattedText Format(TextItem item, string text) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(item.Font), item.Italic ? FontStyles.Italic : FontStyles.Normal,
                item.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            ReferenceSize, Brushes.Black, 1);

    /// <summary>
    /// Free text has no wrapping: lines split only at "\n". The outlines are laid out in reference
    /// units, then mapped through the warp and curve into millimetres around the text's centre.
    /// </summary>
    private static TextLayout Build(TextItem item)
    {
        List<List<(int Index, string Text)>> lines = [[]];
        IReadOnlyList<string> elements = TextItem.Elements(item.Text);
        for (int i = 0; i < elements.Count; i++)
        {
            if (elements[i] == "\n")
            {
                lines.Add([]);
            }
            else
            {
                lines[^1].Add((i, elements[i]));
            }
        }
        // One height from tall and descending letters gives every line the same pitch, whatever it
        // holds.
        double lineHeight = Format(item, "Åg").Height * item.LineSpacing;
        double spacing = item.LetterSpacing * ReferenceSize;
        // lines always holds at least one entry, so widths is never empty when its maximum is
        // taken.
        List<double> widths = lines.Select(l =>
            (l.Count == 0 ? 0 : Format(item, string.Concat(l.Select(l => l.Text))).WidthIncludingTrailingWhitespace
             + spacing * (l.Count - 1))).ToList();
        double lineMaxWidth = widths.Max();
        double height = lineHeight * lines.Count;
        List<(int Index, Geometry Shape)> raw = [];
        for (int line = 0; line < lines.Count; line++)
        {
            // Each line is placed within the widest one. Justify and Center both fall to the
            // default case and are centred.
            double dx = item.Align switch { TextAlign.Left => 0, TextAlign.Right => lineMaxWidth - widths[line], _ => (lineMaxWidth - widths[line]) / 2 };
            string acc = "";
            for (int i = 0; i < lines[line].Count; i++)
            {
                (int index, string text) = lines[line][i];
                // The prefix width keeps kerning between elements, and i gaps of spacing come
                // before element i.
                double x = dx + (i == 0 ? 0 : Format(item, acc).WidthIncludingTrailingWhitespace + spacing * i);
                acc += text;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Built at its final reference position, row y at line × lineHeight.
                    Geometry geometry = Format(item, text).BuildGeometry(new Point(x, line * lineHeight));
                    if (!geometry.IsEmpty())
                    {
                        raw.Add((index, geometry));
                    }
                }
            }
        }
        // Warped centred around the whole text's middle
        double sx = (item.SizeMm / ReferenceSize) * item.ScaleX;
        double sy = (item.SizeMm / ReferenceSize) * item.ScaleY;
        // total is the text's width in millimetres, the arc length that the curve bends.
        double cx = lineMaxWidth / 2, cy = height / 2, total = lineMaxWidth * sx;
        double angle = item.Curve * Math.PI / 180;
        // Curves under 0.01 rad, and zero-width text, stay straight. The radius makes the full
        // width span Curve degrees of arc: 100 mm at 90° gives about 63.7 mm.
        bool bend = Math.Abs(angle) > 0.01 && total > 0;
        double radius = bend ? total / angle : 0;
        TextWarp warp = item.Warp;
        // Centres and scales a point, applies the warp, then wraps x onto a circle centred at (0,
        // radius). There x becomes the angle x/radius, and y moves along the radius. The origin
        // stays at the origin, and a negative Curve moves the circle's centre to the other side.
        Point Map(Point p)
        {
            (double x, double y) = warp.Map((p.X - cx) * sx, (p.Y - cy) * sy, total, height * sy, item.SizeMm);
            if (!bend)
            {
                return new Point(x, y);
            }
            double a = x / radius;
            double arm = radius - y;
            return new Point(arm * Math.Sin(a), radius - arm * Math.Cos(a));
        }
        bool warped = bend || warp.IsCurved;
        // Unwarped text keeps tolerance at MaxValue, so each edge takes one step. Warped text is
        // split every 0.4 mm, or every total/200 if that is larger.
        double tolerance = warped ? Math.Max(0.4, total / ReferenceSize) : double.MaxValue;
        List<TextGlyph> glyphs = [];
        Rect bounds = Rect.Empty;
        foreach ((int index, Geometry geometry) in raw)
        {
            // After flattening only line and polyline segments remain, which are the two cases
            // read below.
            PathGeometry flat = geometry.GetFlattenedPathGeometry(0.15, ToleranceType.Absolute);
            StreamGeometry shape = new() { FillRule = flat.FillRule };
            using (StreamGeometryContext context = shape.Open())
            {
                foreach (PathFigure figure in flat.Figures)
                {
                    List<Point> points = [figure.StartPoint];
                    foreach (PathSegment s in figure.Segments)
                    {
                        if (s is LineSegment l)
                        {
                            points.Add(l.Point);
                        }
                        else if (s is PolyLineSegment p)
                        {
                            points.AddRange(p.Points);
                        }
                    }
                    // Repeating the start point lets the closing edge be subdivided as well.
                    if (figure.IsClosed)
                    {
                        points.Add(figure.StartPoint);
                    }
                    // Subdivide by the warped length so the curve is smooth
                    List<Point> dense = [];
                    for (int i = 1; i < points.Count; i++)
                    {
                        // The warped length is approximated by the Manhattan distance in
                        // millimetres before warping. For 2 mm at tolerance 0.4 this gives 5
                        // steps.
                        double len = Math.Abs(points[i].X - points[i - 1].X) * sx
                                   + Math.Abs(points[i].Y - points[i - 1].Y) * sy;
                        int steps = warped ? Math.Max(1, (int)Math.Ceiling(len / tolerance)) : 1;
                        for (int s = 1; s <= steps; s++)
                        {
                            // Each step is mapped on its own. The first point is left out here
                            // because BeginFigure supplies it.
                            dense.Add(Map(points[i - 1] + ((points[i] - points[i - 1]) * ((double)s / steps))));
                        }
                    }
                    context.BeginFigure(Map(figure.StartPoint), true, true);
                    context.PolyLineTo(dense, true, false);
                }
            }
            shape.Freeze();
            glyphs.Add(new TextGlyph(index, shape, null));
            // The bounds fit the mapped ink in millimetres around the item's origin.
            bounds.Union(shape.Bounds);
        }
        // Whitespace-only text falls back to a square of the text size, so it still has a
        // selectable area.
        if (bounds.IsEmpty)
        {
            bounds = new Rect(-item.SizeMm / 2, -item.SizeMm / 2, item.SizeMm, item.SizeMm);
        }
        return new TextLayout(glyphs, bounds, false, null);
    }

    /// <summary>The page area the item covers: its layout grown by its outlines, then rotated.</summary>
    public static RectMm PageBounds(TextItem item)
    {
        // A boxed layout's bounds are its box. Overflowing text runs past the box, so the glyphs'
        // own bounds are joined in.
        TextLayout layout = Layout(item);
        Rect bounds = layout.Bounds;
        if (layout.Overflows)
        {
            foreach (TextGlyph glyph in layout.Glyphs)
            {
                bounds.Union(glyph.Shape.Bounds);
            }
        }
        double grow = OutlineWidth(item);
        // Grown by the total outline width, then rotated about the item's origin and moved to its
        // page position.
        bounds.Inflate(grow, grow);
        Rect rotated = new RotateTransform(item.Rotation).TransformBounds(bounds);
        return new RectMm(item.X + rotated.X, item.Y + rotated.Y, rotated.Width, rotated.Height);
    }

    /// <summary>The total width of all outlines in millimetres.</summary>
    private static double OutlineWidth(TextItem item) => item.Style.Outlines.Sum(o => o.Width) * item.SizeMm;

    /// <summary>Cached per item while its signature, density and backdrop context stay the same.</summary>
    private static TextImage? Preview(TextItem item, double pixelsPerMm, Action<DrawingContext>? backdrop, string context)
    {
        // The signature has no position, so moving an item re-renders it only when its backdrop
        // context, which does include the position, changes. Density is rounded to three decimals.
        string signature = Signature(item) + "|" + pixelsPerMm.ToString("0.###", CultureInfo.InvariantCulture) + "|" + context;
        Cached entry = Previews.GetOrCreateValue(item);
        if (entry.Key != signature)
        {
            // A null render is cached too, until the key changes.
            entry.Image = Render(item, pixelsPerMm, false, backdrop);
            entry.Key = signature;
        }
        return entry.Image;
    }

    /// <summary>Everything a backdrop can show behind a text on its page: the page, its framed images and the texts below it.</summary>
    private static string BackdropContext(PageDocument document, TextItem item, int index)
    {
        // Lists everything the backdrop closure draws: page size and background, each frame with
        // content and its image settings, and every text before this one with its position.
        System.Text.StringBuilder key = new();
        key.Append(CultureInfo.InvariantCulture, $"{item.X};{item.Y};{document.PageWidth};{document.PageHeight};{document.Background}");
        foreach (Frame frame in document.Frames.Where(f => f.HasContent))
        {
            key.Append(CultureInfo.InvariantCulture, $"|{document.OutputRect(frame)};{frame.Image?.Path};{frame.Shape};{frame.QuarterTurns};{frame.Fit};{frame.PanX};{frame.PanY};{frame.Zoom};{frame.FlipH};{frame.FlipV}");
        }
        foreach (TextItem below in document.Texts.Take(index))
        {
            key.Append(CultureInfo.InvariantCulture, $"|{below.X};{below.Y};{Signature(below)}");
        }
        return key.ToString();
    }

    private static string Signature(TextItem item)
    {
        // Zeroing the position on a clone keeps the signature the same while the item is moved.
        TextItem positionless = item.Clone();
        positionless.X = positionless.Y = 0;
        return System.Text.Json.JsonSerializer.Serialize(positionless) + item.Text;
    }

    /// <summary>Pre-multiplied BGRA covering the item's ink and effects, in millimetres around its position. A null backdrop reads none.</summary>
    public static TextImage? Render(TextItem item, double pixelsPerMm, bool print, Action<DrawingContext>? backdrop = null)
    {
        TextLayout layout = Layout(item);
        // Draw skips a null image.
        if (layout.Glyphs.Count == 0)
        {
            return null;
        }
        TextStyle style = item.Style;
        RotateTransform rotate = new(item.Rotation);
        Rect area = Rect.Empty;
        // The area starts as the rotated glyph bounds, in millimetres around the item's position.
        foreach (TextGlyph glyph in layout.Glyphs)
        {
            area.Union(rotate.TransformBounds(glyph.Shape.Bounds));
        }
        // Room for whatever grows the ink past the glyphs
        double grow = 1 + OutlineWidth(item);
        if (style.Shadow.Enabled)
        {
            grow += style.Shadow.DistanceMm + (style.Shadow.BlurMm * 2);
        }
        if (style.Glow.Enabled)
        {
            grow += style.Glow.Size * item.SizeMm * 1.5;
        }
        if (style.Sparkles.Enabled)
        {
            grow = Math.Max(grow, style.Sparkles.Size * item.SizeMm + 1);
        }
        area.Inflate(grow, grow);
        long limit = print ? PrintPixelLimit : PreviewPixelLimit;
        // Density is capped so that width × height stays within the limit. A 100×50 mm preview
        // caps at √500 ≈ 22.4 px/mm, even if 40 is asked for.
        double ppm = Math.Min(pixelsPerMm, Math.Sqrt(limit / (area.Width * area.Height)));
        int width = Math.Max(1, (int)Math.Ceiling(area.Width * ppm));
        int height = Math.Max(1, (int)Math.Ceiling(area.Height * ppm));
        // The area is snapped to the whole-pixel grid so each pixel maps exactly to the area it
        // covers.
        area = new Rect(area.X, area.Y, width / ppm, height / ppm);
        // Shares decoded images between glyphs within this render.
        Dictionary<string, BitmapSource> sources = [];
        // Draws in millimetres scaled to pixels at 96 dpi. Glyphs take the item's rotation, while
        // an unrotated draw in page coordinates is shifted so the item's position lands at its
        // origin. The result is Pbgra32 bytes with a stride of width×4.
        byte[] Mask(Action<DrawingContext> draw, bool rotated = true)
        {
            DrawingVisual visual = new();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(ppm, ppm));
                dc.PushTransform(new TranslateTransform(-area.X, -area.Y));
                dc.PushTransform(rotated ? rotate : new TranslateTransform(-item.X, -item.Y));
                draw(dc);
            }
            RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            byte[] pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }
        void ColorFill(DrawingContext dc)
        {
            foreach (TextGlyph glyph in layout.Glyphs)
            {
                TextFill? own = item.OwnFill(glyph.Index);
                // A span or marker colour wins. Otherwise an element's own fill spans just its
                // glyph, while the shared style fill spans the whole layout, so a gradient runs
                // across all the text.
                Brush painted = glyph.Color is { } colored
                    ? new SolidColorBrush(ToColor(colored))
                    : CreateBrush(own ?? style.Fill, own != null ? glyph.Shape.Bounds : layout.Bounds, item.SizeMm, ppm, print, sources);
                dc.DrawGeometry(painted, null, glyph.Shape);
            }
        }
        // Returns only alpha. A pen of width 2×grow is centred on the outline and so reaches grow
        // beyond it, and grow 0 gives the plain glyph coverage.
        byte[] Growth(double grow)
        {
            Pen? pen = grow > 0 ? new Pen(Brushes.White, grow * 2) { LineJoin = PenLineJoin.Round } : null;
            byte[] mask = Mask(dc =>
            {
                foreach (TextGlyph glyph in layout.Glyphs)
                {
                    dc.DrawGeometry(Brushes.White, pen, glyph.Shape);
                }
            });
            byte[] alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++)
            {
                alpha[i] = mask[i * 4 + 3];
            }
            return alpha;
        }
        void Sparkles(DrawingContext dc)
        {
            DrawSparkles(dc, item, layout);
        }
        byte[] fill = Mask(ColorFill);
        bool glass = backdrop != null && style.Backdrop.Mode != BackdropMode.None;
        // Coverage is made only when bevel, backdrop or outlines read it.
        byte[]? coverage = (style.Bevel.Enabled || glass || style.Outlines.Count > 0) ? Growth(0) : null;
        // The bevel width, converted to pixels.
        double relief = style.Bevel.Width * item.SizeMm * ppm;
        if (glass)
        {
            // The backdrop is drawn in page coordinates without the item's rotation.
            byte[] surroundings = Mask(backdrop!, false);
            TextEffects.ApplyBackdrop(fill, coverage, surroundings, width, height, relief,
                style.Backdrop.Mode, style.Backdrop.Strength, style.Backdrop.Blur * item.SizeMm * ppm,
                style.Backdrop.Refraction * item.SizeMm * ppm);
        }
        if (style.Bevel.Enabled)
        {
            TextEffects.ApplyBevel(fill, coverage, width, height, relief, style.Bevel);
        }
        // First outline innermost: each ring is the ink beyond the reach of the ones before it
        byte[]? outline = null;
        if (style.Outlines.Count > 0)
        {
            // outline accumulates every ring as premultiplied BGRA.
            outline = new byte[width * height * 4];
            byte[] inner = coverage!;
            double reach = 0;
            foreach (TextOutline ring in style.Outlines)
            {
                // Reaches add up, so ring widths of 0.05 and 0.1 at size 20 reach 1 mm and then 3
                // mm.
                reach += ring.Width * item.SizeMm;
                byte[] outer = Growth(reach);
                byte[] ink = new byte[width * height * 4];
                byte[] remaining = new byte[width * height];
                Color color = ToColor(ring.Color);
                for (int i = 0; i < remaining.Length; i++)
                {
                    // Keeps the part of the grown coverage not already covered by the glyph or
                    // earlier rings (outer 255 with inner 255 gives 0), then scales by the
                    // colour's alpha and premultiplies each channel.
                    int reduced = (remaining[i] = (byte)(outer[i] * (255 - inner[i]) / 255)) * color.A / 255;
                    ink[i * 4] = (byte)(color.B * reduced / 255);
                    ink[i * 4 + 1] = (byte)(color.G * reduced / 255);
                    ink[i * 4 + 2] = (byte)(color.R * reduced / 255);
                    ink[i * 4 + 3] = (byte)reduced;
                }
                if (ring.Metal)
                {
                    // The text's bevel light, at the ring's own scale, lights the ring like the glyph above
                    TextEffects.ApplyBevel(ink, remaining, width, height, ring.Width * item.SizeMm * ppm * 0.55,
                        new TextBevel { Gloss = 1, LightAngle = style.Bevel.LightAngle, EdgeColor = 0xFF3A2600u, Edge = 0.45 });
                }
                // Rings are added with saturation. Each one excludes the coverage of those inside
                // it, so they barely overlap.
                for (int i = 0; i < outline.Length; i++)
                {
                    outline[i] = (byte)Math.Min(255, outline[i] + ink[i]);
                }
                inner = outer;
            }
        }
        // Sparkles are drawn with the same rotation as the glyphs.
        byte[]? sparkles = style.Sparkles.Enabled ? Mask(Sparkles) : null;
        double angle = style.Shadow.Angle * Math.PI / 180;
        // For example, 45° and 2 mm at 10 px/mm give a shadow offset of about (14.1, 14.1) pixels.
        double offset = style.Shadow.DistanceMm * ppm;
        byte[] pixelsOut = TextEffects.Compose(fill, width, height, style.Shadow,
            Math.Cos(angle) * offset, Math.Sin(angle) * offset, style.Shadow.BlurMm * ppm,
            style.FillOpacity, style.Opacity, outline, style.Glow, style.Glow.Size * item.SizeMm * ppm, sparkles);
        // Frozen so the bitmap can be cached and used from other threads.
        BitmapSource surface = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixelsOut, width * 4);
        surface.Freeze();
        return new TextImage(surface, area);
    }

    /// <summary>Stars scattered along the glyph outlines, the same for the same seed.</summary>
    private static void DrawSparkles(DrawingContext dc, TextItem item, TextLayout layout)
    {
        // Builds a list of the flattened outline edges, each with the cumulative length at its
        // end, so stars can be placed in proportion to the perimeter.
        TextSparkles sparkles = item.Style.Sparkles;
        List<(Point A, Point B, double Length)> segments = [];
        double length = 0;
        foreach (TextGlyph glyph in layout.Glyphs)
        {
            foreach (PathFigure figure in glyph.Shape.GetFlattenedPathGeometry(0.5, ToleranceType.Absolute).Figures)
            {
                Point previous = figure.StartPoint;
                foreach (PathSegment segment in figure.Segments)
                {
                    PointCollection points = segment is PolyLineSegment polyline ? polyline.Points
                        : segment is LineSegment line ? [line.Point] : [];
                    foreach (Point point in points)
                    {
                        length += (point - previous).Length;
                        segments.Add((previous, point, length));
                        previous = point;
                    }
                }
            }
        }
        if (segments.Count == 0)
        {
            return;
        }
        // With the same seed and the same outlines, the call sequence is identical, so the stars
        // come out the same.
        Random random = new(sparkles.Seed);
        Point Pick()
        {
            // Perimeter-weighted, so a letter gets stars in proportion to its size
            double at = random.NextDouble() * length;
            // Finds the first edge whose cumulative length reaches at. With lengths 3, 5, 9 and at
            // = 4, that is edge 1.
            int lo = 0, hi = segments.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (segments[mid].Length < at)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            (Point a, Point b, _) = segments[lo];
            // A uniform point along the chosen edge.
            return a + ((b - a) * random.NextDouble());
        }
        Color color = ToColor(sparkles.Color);
        Color clear = Color.FromArgb(0, color.R, color.G, color.B);
        RadialGradientBrush halo = new(Color.FromArgb(230, color.R, color.G, color.B), clear);
        SolidColorBrush star = new(color);
        // The count is clamped to between 0 and 200.
        for (int i = 0; i < Math.Clamp(sparkles.Count, 0, 200); i++)
        {
            Point first = Pick();
            Point second = Pick();
            // The upper of two picks, so stars lean towards the tops of the letters
            Point at = first.Y < second.Y ? first : second;
            double roll = random.NextDouble();
            // Sizes run from 0.3 to 1.0 of the base, and the squared roll favours small stars: a
            // roll of 0.5 gives 0.475.
            double size = sparkles.Size * item.SizeMm * (0.3 + (0.7 * roll * roll));
            double waist = size * 0.08;
            // A four-pointed star with ray tips at size and a waist of 8% of size.
            StreamGeometry rays = new();
            using (StreamGeometryContext c = rays.Open())
            {
                c.BeginFigure(new Point(at.X, at.Y - size), true, true);
                c.PolyLineTo(
                [
                    new Point(at.X + waist, at.Y - waist), new Point(at.X + size, at.Y),
                    new Point(at.X + waist, at.Y + waist), new Point(at.X, at.Y + size),
                    new Point(at.X - waist, at.Y + waist), new Point(at.X - size, at.Y),
                    new Point(at.X - waist, at.Y - waist),
                ], true, false);
            }
            // A soft halo of radius 0.38×size sits under the rays.
            dc.DrawEllipse(halo, null, at, size * 0.38, size * 0.38);
            dc.DrawGeometry(star, null, rays);
        }
    }

    /// <summary>One bitmap per kind and colour, shared by every fill; a kind that ignores the colour keeps one entry.
    /// The texture travels with the bitmap for its grain counts.</summary>
    private static (BitmapSource Bitmap, Texture Texture) Surface(FillKind kind, uint color)
    {
        // Hologram ignores the colour, so all its fills share a single key.
        if (kind == FillKind.Hologram)
        {
            color = 0;
        }
        // The lock covers only dictionary access, so textures are created outside it.
        using (SurfaceGate.EnterScope())
        {
            if (Surfaces.TryGetValue((kind, color), out (BitmapSource Bitmap, Texture Texture) cached))
            {
                return cached;
            }
        }
        Texture texture = SurfaceTextures.Create(kind, color);
        BitmapSource bitmap = BitmapSource.Create(texture.Width, texture.Height, 96, 96, PixelFormats.Bgra32, null,
            texture.Pixels, texture.Width * 4);
        bitmap.Freeze();
        using (SurfaceGate.EnterScope())
        {
            // The whole cache is emptied once it holds 24 surfaces.
            if (Surfaces.Count >= 24)
            {
                Surfaces.Clear(); // a handful of kinds times colours, so this is rare
            }
            return Surfaces[(kind, color)] = (bitmap, texture);
        }
    }

    /// <summary>
    /// Packed ARGB with alpha in the top byte: 0x80FF0000 gives alpha 128, red 255.
    /// </summary>
    public static Color ToColor(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>The brush covers the target bounds; angle and image position are relative to them.</summary>
    private static Brush CreateBrush(TextFill fill, Rect target, double sizeMm, double ppm, bool print, Dictionary<string, BitmapSource> sources)
    {
        switch (fill.Kind)
        {
            case FillKind.Gradient:
            {
                // reach is half the target projected onto the axis, so stops 0 and 1 fall on the
                // target's far edges. At 0° on 40×10 the reach is 20, from the left edge to the
                // right.
                double angle = fill.Angle * Math.PI / 180;
                Vector axis = new(Math.Cos(angle), Math.Sin(angle));
                // Far enough along the axis that the stops span the glyph at either end
                double reach = (Math.Abs(axis.X) * target.Width + Math.Abs(axis.Y) * target.Height) / 2;
                Point center = new(target.X + (target.Width / 2), target.Y + (target.Height / 2));
                LinearGradientBrush gradient = new() { MappingMode = BrushMappingMode.Absolute, StartPoint = center - (axis * reach), EndPoint = center + (axis * reach) };
                foreach (GradientPoint stop in fill.Stops)
                {
                    gradient.GradientStops.Add(new GradientStop(ToColor(stop.Color), stop.Position));
                }
                return gradient;
            }
            case FillKind.Image:
            {
                // A missing image paints silver.
                ImageAsset? asset = CoverImages.Get(fill.ImagePath);
                if (asset == null)
                {
                    return Brushes.Silver;
                }
                Size size = CoverSize(fill, target, asset);
                // Print decodes at the density it needs, never above native; a preview uses the asset's preview.
                string key = asset.Path + "|" + size.Width.ToString("0.#");
                if (!sources.TryGetValue(key, out BitmapSource? surface))
                {
                    try
                    {
                        // Print decodes at the needed fraction of native size, capped at 1: 20 mm
                        // at 12 px/mm is 240 px, out of 2400 native, so 0.1.
                        surface = print ? asset.FullResolution(0, Math.Min(1, size.Width * ppm / asset.PixelWidth)) : asset.Preview(0);
                    }
                    catch (Exception exception) when (ImageAsset.IsLoadError(exception))
                    {
                        surface = null;
                    }
                    // A failed load is stored as null, so it is not retried during this render.
                    sources[key] = surface;
                }
                if (surface == null)
                {
                    return Brushes.Silver;
                }
                // The image centre moves by ImageX and ImageY as fractions of the target. The
                // viewport takes the cover size and rotates about that centre.
                Point at = new(target.X + (target.Width / 2) + (fill.ImageX * target.Width), target.Y + (target.Height / 2) + (fill.ImageY * target.Height));
                return new ImageBrush(surface) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(at.X - (size.Width / 2), at.Y - (size.Height / 2), size.Width, size.Height), Stretch = Stretch.Fill, TileMode = fill.Mirror ? TileMode.FlipXY : TileMode.Tile, Transform = new RotateTransform(fill.ImageRotation, at.X, at.Y) };
            }
            case FillKind.Glitter:
            case FillKind.Diamonds:
            case FillKind.Hologram:
            {
                (BitmapSource surface, Texture texture) = Surface(fill.Kind, fill.Color);
                // The grain cell is in millimetres, at least 0.05. The tile spans the texture's
                // grains from the target's top-left corner.
                double cell = Math.Max(0.05, fill.Grain * sizeMm);
                return new ImageBrush(surface) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(target.X, target.Y, texture.GrainsWide * cell, texture.GrainsHigh * cell), Stretch = Stretch.Fill, TileMode = TileMode.Tile };
            }
            default:
                return new SolidColorBrush(ToColor(fill.Color));
        }
    }

    /// <summary>The image to cover the area at its zoom: the shorter native axis spans it.</summary>
    private static Size CoverSize(TextFill fill, Rect target, ImageAsset asset)
    {
        // Millimetres per image pixel chosen so the image covers both axes, then zoomed. A 40×10
        // target with a 400×200 image gives max(0.1, 0.05) = 0.1, so 40×20 mm. Each side is at
        // least 0.5 mm.
        double scale = Math.Max(target.Width / asset.PixelWidth, target.Height / asset.PixelHeight) * fill.ImageScale;
        return new Size(Math.Max(0.5, asset.PixelWidth * scale), Math.Max(0.5, asset.PixelHeight * scale));
    }

    /// <summary>Draws the page's texts in order. A text with a backdrop reads the page beneath it: the background,
    /// the images and only the texts below it.</summary>
    public static void Draw(DrawingContext dc, PageDocument document, Func<Frame, BitmapSource?> bitmap, double scale,
        double pixelsPerMm, bool print, double left = 0, double top = 0, int count = int.MaxValue)
    {
        // count limits how many texts are drawn, which is how a backdrop draws only the texts
        // below it.
        for (int i = 0; i < Math.Min(count, document.Texts.Count); i++)
        {
            TextItem item = document.Texts[i];
            Action<DrawingContext>? backdrop = null;
            if (item.Style.Backdrop.Mode != BackdropMode.None)
            {
                // Captures this text's index, which is also the number of texts beneath it.
                int below = i;
                backdrop = target =>
                {
                    // The page is inflated by 500 mm so that blurred or refracted samples near its
                    // edge read page colour instead of transparency.
                    Rect page = new(0, 0, document.PageWidth, document.PageHeight);
                    page.Inflate(500, 500);
                    target.DrawRectangle(Brushes.White, null, page);
                    if (document.Background is { } background)
                    {
                        target.DrawRectangle(new SolidColorBrush(ToColor(background)), null, page);
                    }
                    // Drawn at scale 1 with no offset, in page millimetres, to match Mask's
                    // unrotated transform.
                    PageRenderer.DrawImages(target, document, bitmap, 1, 0, 0, null);
                    Draw(target, document, bitmap, 1, pixelsPerMm, print, 0, 0, below);
                };
            }
            // Print always renders anew. A preview uses the cache, keyed with the backdrop
            // context, which stays empty when there is no backdrop.
            TextImage? render = print ? Render(item, pixelsPerMm, true, backdrop) : Preview(item, pixelsPerMm, backdrop,
                backdrop == null ? "" : BackdropContext(document, item, i));
            if (render == null)
            {
                continue;
            }
            // The image sits at the item's position plus its area offset, then is scaled and
            // shifted into the target's units.
            dc.DrawImage(render.Bitmap, new Rect(left + ((item.X + render.Area.X) * scale), top + ((item.Y + render.Area.Y) * scale),
                render.Area.Width * scale, render.Area.Height * scale));
        }
    }
}
