/*
 * A page document is one sheet: paper and template, orientation and print options, and its frames
 * and text items. Page size follows the paper and Landscape. The printable area is the driver's
 * rectangle when one was read, otherwise the whole page, mirrored under Rotate180. Output geometry
 * sends every frame rectangle through one shared scale-and-offset, which is used only for template
 * layouts with FitToPrintableArea. The resolution and clipping checks measure those output
 * rectangles. RebuildFrames either keeps free frames on the paper or regenerates template cells
 * and hands the old images to them in order.
 */
using Caldaren.Core;

namespace Caldaren.App;

public sealed class PageDocument
{
    public PaperSize Paper { get; set; } = PaperSize.A4;
    public Template Template { get; set; } = Template.BuiltIn[0];
    public bool Landscape { get; set; }
    public bool RotateCells { get; set; }
    public bool Rotate180 { get; set; }
    public bool Borderless { get; set; }
    public bool FitToPrintableArea { get; set; }
    public RectMm DriverPrintable { get; set; }   // ohjaimesta luettu tulostusalue
    public bool CropMarks { get; set; }
    public double BleedMm { get; set; }

    public uint? Background { get; set; }

    /// <summary>Suurin sallittu leikkuuvara millimetreinä.</summary>
    public const double MaxBleedMm = 5;

    public List<Frame> Frames { get; } = [];
    public List<TextItem> Texts { get; } = [];

    public bool IsFree => Template.Kind == TemplateKind.Free;

    public double PageWidth => Paper.Oriented(Landscape).Width;
    public double PageHeight => Paper.Oriented(Landscape).Height;
    public RectMm Page => new(0, 0, PageWidth, PageHeight);
    public RectMm Printable
    {
        get
        {
            // A zero-width driver rectangle means no driver area is known, so the full page is
            // used instead.
            var p = DriverPrintable.Width > 0 ? DriverPrintable : Page;
            return Rotate180 ? p.Rotate180(PageWidth, PageHeight) : p;
        }
    }

    public void ClampTexts()
    {
        // Only text anchor points are clamped, so text can still extend past the page edge.
        foreach (var t in Texts) { t.X = Math.Clamp(t.X, 0, PageWidth); t.Y = Math.Clamp(t.Y, 0, PageHeight); }
    }

    /// <summary>
    /// Background, frames and texts are not copied; only the layout and print settings are.
    /// </summary>
    public void CopySettingsTo(PageDocument other)
    {
        other.Paper = Paper;
        other.Landscape = Landscape;
        other.Template = Template;
        other.RotateCells = RotateCells;
        other.Rotate180 = Rotate180;
        other.Borderless = Borderless;
        other.FitToPrintableArea = FitToPrintableArea;
        other.CropMarks = CropMarks;
        other.BleedMm = BleedMm;
        other.DriverPrintable = DriverPrintable;
    }

    /// <summary>Yhtenäinen skaala ja siirto, jolla kaikki sivun kuvat sopivat tulostusalueelle samalla tavalla.</summary>
    public (double scale, double dx, double dy) OutputTransform =>
        FitToPrintableArea && !IsFree ? FitToPrintable.Compute(Frames.Select(f => f.Rect), Printable) : (1, 0, 0);

    public RectMm OutputRect(Frame frame) => FitToPrintable.Apply(frame.Rect, OutputTransform);

    /// <summary>Kehyksen alue, jonka kuva peittää.</summary>
    public RectMm? VisibleImageRect(Frame frame)
    {
        if (frame.Image == null) return null;
        // The result is the overlap of the output cell and the placed image. For example, a cell
        // spanning x 10–110 with the photo at 0–120 gives x 10, width 100. When the image is
        // fitted smaller than the cell, the result is the image itself.
        var cell = OutputRect(frame);
        var photo = frame.ImageRect(cell);
        var x = Math.Max(cell.X, photo.X);
        var y = Math.Max(cell.Y, photo.Y);
        return new RectMm(x, y, Math.Min(cell.Right, photo.Right) - x, Math.Min(cell.Bottom, photo.Bottom) - y);
    }

    /// <summary>
    /// A frame without an image reports infinity, so it never classifies as poor.
    /// </summary>
    public double ResolutionOf(Frame frame) =>
        frame.Image != null
            ? ImagePlacement.EffectiveDpi(frame.ImageRect(OutputRect(frame)), frame.ImagePixelWidth, frame.ImagePixelHeight)
            : double.PositiveInfinity;

    public IEnumerable<(Frame frame, double dpi)> WeakImages() =>
        Frames.Where(f => f.Image != null)
            .Select(f => (f, ResolutionOf(f)))
            .Where(x => Resolution.Classify(x.Item2) == ResolutionLevel.Poor);

    public bool HasClippedImages =>
        Frames.Any(f => VisibleImageRect(f) is { } visible && !Printable.Contains(visible, 0.2));

    public void RebuildFrames()
    {
        // In free layout each frame keeps its size, and only its centre is pulled onto the page.
        // On a 210 mm wide page, a centre at x 250 shifts the frame 40 mm left.
        if (IsFree)
        {
            // Kuvat jäävät paperin sisälle sivukoon pienentyessä, mutta niiden koko ei muutu.
            foreach (var f in Frames)
            {
                var r = f.Rect;
                var x = Math.Clamp(r.CenterX, 0, PageWidth);
                var y = Math.Clamp(r.CenterY, 0, PageHeight);
                f.Rect = r.Offset(x - r.CenterX, y - r.CenterY);
            }
            return;
        }

        // Only frames with images survive, in list order. The n-th new cell takes the n-th old
        // frame's content, and images beyond the new cell count are dropped. Locked and Slot start
        // fresh on every cell.
        var old = Frames.Where(f => f.Image != null).ToList();
        Frames.Clear();
        foreach (var rect in LayoutEngine.Build(Template, PageWidth, PageHeight, RotateCells))
        {
            var frame = new Frame { Rect = rect };
            if (Frames.Count < old.Count) frame.CopyContentFrom(old[Frames.Count]);
            Frames.Add(frame);
        }
    }

    public (double width, double height) DefaultFreeSize(int pixelWidth, int pixelHeight)
    {
        // The image fills 60% of the limiting page dimension at its own aspect ratio. On A4
        // portrait, a 4000×3000 image uses min(126/4000, 178.2/3000) = 0.0315, giving 126×94.5 mm.
        var scale = Math.Min(PageWidth * 0.6 / pixelWidth, PageHeight * 0.6 / pixelHeight);
        return (pixelWidth * scale, pixelHeight * scale);
    }

    public RectMm DefaultFreeRect(int pixelWidth, int pixelHeight)
    {
        var (width, height) = DefaultFreeSize(pixelWidth, pixelHeight);
        return new RectMm((PageWidth - width) / 2, (PageHeight - height) / 2, width, height);
    }

    /// <summary>Vapaan sommittelun uusi kuva; centerX/centerY = pudotuspaikka, muuten sivun keskellä.</summary>
    public Frame AddFreeFrame(ImageAsset image, double? centerX = null, double? centerY = null)
    {
        var (width, height) = DefaultFreeSize(image.PixelWidth, image.PixelHeight);
        // The offset cycles 0, 6, …, 30 mm and repeats every six frames. Because ?? binds looser
        // than +, it applies only when no drop point is given.
        var offset = Frames.Count % 6 * 6;   // limittäinen pino
        var x = (centerX ?? PageWidth / 2 + offset) - width / 2;
        var y = (centerY ?? PageHeight / 2 + offset) - height / 2;
        var frame = new Frame { Rect = new RectMm(x, y, width, height), Image = image, AutoRotate = true };
        Frames.Add(frame);
        return frame;
    }

    public void ResetPlacement(Frame frame)
    {
        frame.ResetCrop();
        // In free layout, an unlocked image frame is also resized to the default centred
        // rectangle. That size comes from the displayed pixel size, so a rotated image gets the
        // swapped aspect.
        if (IsFree && !frame.Locked && frame.Image != null)
        {
            frame.Rect = DefaultFreeRect(frame.ImagePixelWidth, frame.ImagePixelHeight);
            if (frame.Fit == FitMode.Fill) frame.Fit = FitMode.Fit;
        }
    }

    public void RotateImage(Frame frame, int turns)
    {
        // Turns are added modulo 4, so 3 plus 2 gives 1. Rotating manually switches off
        // auto-rotation.
        frame.QuarterTurns = (frame.QuarterTurns + turns) % 4;
        frame.AutoRotate = false;
        frame.PanX = frame.PanY = 0;
        if (turns % 2 == 1)
        {
            // Kun kuvaa on ensin peilattu ja käännetty, peilaus on sen paikallisessa
            // koordinaattijärjestelmässä ja siirtyy kierrossa.
            (frame.FlipH, frame.FlipV) = (frame.FlipV, frame.FlipH);
        }

        // An odd turn in free layout swaps the frame's width and height around its centre. A
        // 100×60 frame centred at (50, 30) becomes 60×100 at (20, −20).
        if (IsFree && turns % 2 == 1)
        {
            // Kääntyy paikallaan: leveys ja korkeus vaihtuvat keskustan säilyttäen.
            var rect = frame.Rect;
            frame.Rect = new RectMm(
                rect.CenterX - rect.Height / 2, rect.CenterY - rect.Width / 2,
                rect.Height, rect.Width);
        }
    }

    public bool Center(Frame frame)
    {
        // Returns false in template layout, where cells have fixed positions, so the caller knows
        // nothing moved.
        if (!IsFree) return false;
        var rect = frame.Rect;
        frame.Rect = new RectMm((PageWidth - rect.Width) / 2, (PageHeight - rect.Height) / 2,
            rect.Width, rect.Height);
        return true;
    }

    /// <summary>Kohottaa (<paramref name="toFront"/>) tai laskee vapaan sommittelun kuvan päällekkäisyysjärjestyksessä.</summary>
    public bool MoveInStack(Frame frame, bool toFront)
    {
        // The end of Frames is the front of the stack. Returns false when the layout is not free
        // or the frame is not in the list.
        if (!IsFree || !Frames.Remove(frame)) return false;
        Frames.Insert(toFront ? Frames.Count : 0, frame);
        return true;
    }

    public void FillAllFrom(Frame source)
    {
        // Every other frame takes the source's image and settings but keeps its own rectangle,
        // lock and slot flag.
        foreach (var frame in Frames.Where(f => f != source))
        {
            frame.CopyContentFrom(source);
        }
    }
}
