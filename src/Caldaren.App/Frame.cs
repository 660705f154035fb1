/*
 * A frame holds one cell's rectangle in millimetres, its optional image or shape, and how the
 * image sits in the cell: fit mode, quarter turns, pan, zoom, flips, crop and look. Placement math
 * never sees the raw image size: it gets the cropped size, with width and height swapped for odd
 * quarter turns, and a box shrunk by the mat inset. SetImage clears the placement state for a new
 * image. CopyContentFrom copies everything except Rect, Locked and Slot, so Clone keeps the
 * rectangle and the content but starts unlocked and not a slot.
 */
using Caldaren.Core;

namespace Caldaren.App;

public sealed class Frame
{
    public RectMm Rect { get; set; }
    public ImageAsset? Image { get; set; }
    public FitMode Fit { get; set; }
    public int QuarterTurns { get; set; }
    public double PanX { get; set; }
    public double PanY { get; set; }
    public bool AutoRotate { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public bool Locked { get; set; }
    public ShapeStyle? Shape { get; set; }
    public bool Slot { get; set; }
    public bool Fixed { get; set; }
    public double Zoom { get; set; } = 1;
    public ImageLook Look { get; set; } = new ImageLook();
    public ImageCrop Crop { get; set; } = ImageCrop.Full;

    public bool HasContent => Image != null || Shape != null;

    /// <summary>
    /// Picks 0 or 1 quarter turn so the image's orientation matches the frame's. Square images and
    /// near-square frames (sides within 0.1 mm) are left alone because either way fits. For
    /// example, a 4000×3000 image in a 100×150 mm frame gets 1 turn. A previous value of 2 or 3 is
    /// replaced by 0 or 1. Pan and zoom are reset only when the turn count actually changes.
    /// </summary>
    public void ApplyAutoRotation()
    {
        if (!AutoRotate || Image == null || Image.PixelWidth == Image.PixelHeight || Math.Abs(Rect.Width - Rect.Height) < 0.1)
            return;
        var turns = (Image.PixelWidth > Image.PixelHeight) == (Rect.Width > Rect.Height) ? 0 : 1;
        if (turns == QuarterTurns) return;
        QuarterTurns = turns;
        ResetCrop();
    }

    public void ResetCrop()
    {
        PanX = PanY = 0;
        Zoom = 1;
    }

    public void ZoomImage(RectMm box, double zoom, double anchorX, double anchorY)
    {
        if (Image == null) return;
        (Zoom, PanX, PanY) = ImagePlacement.ZoomAt(MatInner(box), ImagePixelWidth, ImagePixelHeight, Fit, PanX, PanY, Zoom, zoom, anchorX, anchorY);
    }

    /// <summary>
    /// Odd quarter turns swap the axes so placement sees the image as displayed. A 3000×2000 crop
    /// with 1 turn reports 2000 wide and 3000 high.
    /// </summary>
    public int ImagePixelWidth => Image == null ? 0 : QuarterTurns % 2 != 0 ? CroppedHeight : CroppedWidth;

    public int ImagePixelHeight => Image == null ? 0 : QuarterTurns % 2 != 0 ? CroppedWidth : CroppedHeight;

    /// <summary>
    /// The null-forgiving access holds because these helpers are read only through
    /// ImagePixelWidth/Height, which check Image first.
    /// </summary>
    int CroppedWidth => Crop.ToPixels(Image!.PixelWidth, Image.PixelHeight).Width;

    int CroppedHeight => Crop.ToPixels(Image!.PixelWidth, Image.PixelHeight).Height;

    public ImageCrop OrientedCrop => Crop.ToOriented(QuarterTurns);

    /// <summary>Paspiksen sisäpuolinen alue; ilman paspista koko kehys.</summary>
    public RectMm MatInner(RectMm box)
    {
        if (!Look.HasMat) return box;
        // The side inset is capped at 40% of the width and 30% of the height, and the bottom at
        // 40% of the height. The inner area therefore keeps at least 20% of the width and 30% of
        // the height. For example, a 100×150 box with a 10 mm mat and 5 mm extra bottom gives side
        // 10 and bottom 15, so the inner area is 80×125 at (+10, +10).
        var side = Math.Min(Look.MatMm, Math.Min(box.Width * 0.4, box.Height * 0.3));
        var bottom = Math.Min(Look.MatMm + Look.MatBottomMm, box.Height * 0.4);
        return new RectMm(box.X + side, box.Y + side, box.Width - 2 * side, box.Height - side - bottom);
    }

    public RectMm ImageRect(RectMm frame) =>
        ImagePlacement.ImageRect(MatInner(frame), ImagePixelWidth, ImagePixelHeight, Fit, PanX, PanY, Zoom);

    /// <summary>
    /// Whether the frame reaches past the paper. The frame does not know the sheet's orientation,
    /// so it counts as on the paper when it lies within it either way up. Contains allows 0.05 mm,
    /// the same slack LayoutEngine gives cells that fill the page exactly.
    /// </summary>
    public bool Overflows(PaperSize paper) =>
        !new RectMm(0, 0, paper.WidthMm, paper.HeightMm).Contains(Rect)
        && !new RectMm(0, 0, paper.HeightMm, paper.WidthMm).Contains(Rect);

    /// <summary>
    /// A null image keeps any existing shape, while a real image replaces it. Rotation, pan, zoom,
    /// flips and crop all return to defaults, and only the colour adjustments are stripped from
    /// Look.
    /// </summary>
    public void SetImage(ImageAsset? image)
    {
        Image = image;
        Fixed = false;
        if (image != null) Shape = null;
        QuarterTurns = 0;
        ResetCrop();
        AutoRotate = false;
        FlipH = FlipV = false;
        Crop = ImageCrop.Full;
        Look = Look.WithoutColorAdjustments();
    }

    public Frame Clone()
    {
        var copy = new Frame { Rect = Rect };
        copy.CopyContentFrom(this);
        return copy;
    }

    /// <summary>
    /// Rect, Locked and Slot are deliberately left as they are on the target frame.
    /// </summary>
    public void CopyContentFrom(Frame other)
    {
        Image = other.Image;
        Fit = other.Fit;
        QuarterTurns = other.QuarterTurns;
        PanX = other.PanX;
        PanY = other.PanY;
        Zoom = other.Zoom;
        AutoRotate = other.AutoRotate;
        Look = other.Look;
        FlipH = other.FlipH;
        FlipV = other.FlipV;
        Crop = other.Crop;
        Shape = other.Shape;
        Fixed = other.Fixed;
    }
}
