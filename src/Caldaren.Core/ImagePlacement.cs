using System;

namespace Caldaren.Core;

/// <summary>How an image sits inside its frame. Pan and zoom override the chosen
/// fit: zooming in grows the image beyond the frame (clipped when printing), and
/// pan then chooses which part shows.</summary>
public static class ImagePlacement
{
    public const double MinZoom = 0.2, MaxZoom = 8;

    /// <param name="panX">−1 aligns the image's left edge with the frame's, +1 its right edge; 0 centers.</param>
    /// <param name="zoom">Extra scale on top of <paramref name="mode"/>.</param>
    public static RectMm ImageRect(RectMm frame, int pixelWidth, int pixelHeight,
        FitMode mode, double panX, double panY, double zoom = 1)
    {
        // If the pixels or the frame are degenerate, the image simply takes the frame.
        if (pixelWidth <= 0 || pixelHeight <= 0 || frame.Width <= 0 || frame.Height <= 0)
            return frame;
        // Fill covers the frame and crops, Stretch distorts, and any other mode fits inside.
        double sx = frame.Width / pixelWidth, sy = frame.Height / pixelHeight;
        (double scaleX, double scaleY) = mode switch
        {
            FitMode.Fill => (Math.Max(sx, sy), Math.Max(sx, sy)),
            FitMode.Stretch => (sx, sy),
            _ => (Math.Min(sx, sy), Math.Min(sx, sy))
        };

        double w = pixelWidth * scaleX * zoom, h = pixelHeight * scaleY * zoom;
        // Overflow is negative when the image is smaller than the frame, and the same formula then
        // moves it within the frame. With a frame 100 wide and an image 150 wide, pan −1 puts the
        // image's left edge at the frame's, 0 puts it 25 mm left, and +1 puts it 50 mm left.
        double overflowX = w - frame.Width, overflowY = h - frame.Height;
        return new RectMm(
            frame.X + (frame.Width - w) / 2 - Math.Clamp(panX, -1, 1) * overflowX / 2,
            frame.Y + (frame.Height - h) / 2 - Math.Clamp(panY, -1, 1) * overflowY / 2,
            w, h);
    }

    /// <summary>Zoom to <paramref name="newZoom"/> while keeping the image point under the
    /// given anchor (0 = left/top, 1 = right/bottom) fixed — so scroll-zoom feels like a
    /// real viewer instead of zooming toward an off-screen center. Returns new Zoom/Pan X/Y.</summary>
    public static (double zoom, double panX, double panY) ZoomAt(RectMm frame,
        int pixelWidth, int pixelHeight, FitMode mode, double panX, double panY,
        double zoom, double newZoom, double anchorX, double anchorY)
    {
        static double Pan(double anchor, double oldStart, double oldSize, double newSize,
            double frameStart, double frameSize)
        {
            double overflow = newSize - frameSize;
            // Pan does nothing at zero overflow, and dividing by it would blow up.
            if (Math.Abs(overflow) < 0.01) return 0;             // frame edge already meets the new rect
            // The anchor is a position in the rects' mm space. The point under it keeps the same
            // fraction across the old and new rect.
            double newStart = anchor - (anchor - oldStart) / oldSize * newSize;
            // This inverts the position formula in ImageRect. Near the edges the clamp can let the
            // anchor drift.
            return Math.Clamp((frameStart - overflow / 2 - newStart) * 2 / overflow, -1, 1);
        }

        newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);
        RectMm oldRect = ImageRect(frame, pixelWidth, pixelHeight, mode, panX, panY, zoom);
        RectMm newRect = ImageRect(frame, pixelWidth, pixelHeight, mode, 0, 0, newZoom);
        if (oldRect.Width <= 0 || oldRect.Height <= 0) return (newZoom, panX, panY);
        return (newZoom,
            Pan(anchorX, oldRect.X, oldRect.Width, newRect.Width, frame.X, frame.Width),
            Pan(anchorY, oldRect.Y, oldRect.Height, newRect.Height, frame.Y, frame.Height));
    }

    /// <summary>Effective print resolution of the placed image in DPI, across its width.</summary>
    public static double EffectiveDpi(RectMm imageRect, int pixelWidth) =>
        imageRect.Width <= 0 ? 0 : pixelWidth / (imageRect.Width / 25.4);

    /// <summary>The lower of the horizontal and the vertical effective print resolution.</summary>
    public static double EffectiveDpi(RectMm imageRect, int pixelWidth, int pixelHeight)
    {
        double x = EffectiveDpi(imageRect, pixelWidth);
        double y = imageRect.Height <= 0 ? 0 : pixelHeight / (imageRect.Height / 25.4);
        return Math.Min(x, y);
    }
}
