/*
 * Draws a bitmap fitted inside a padded control, dims everything outside a crop rectangle stored
 * as fractions of the image, and lets the mouse move or resize that rectangle. Drawing and hit
 * testing both map the crop to screen points through ImageArea and CropArea, so they agree. A
 * press records the hit handle, the pointer position and the crop at that moment. Each later move
 * passes the total offset since the press, as a fraction of the drawn image, to CropMath.Drag
 * along with the pixel size and the locked aspect. SetCrop and Drag raise CropChanged, while
 * SetImage only stores the new state and redraws.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// A photo crop rectangle that stays within the image and can be dragged from its edges or corners.
/// The edge hit areas make small frames practical to resize without filling them from the middle.
/// </summary>
public sealed class CropCanvas : FrameworkElement
{
    /// <summary>
    /// Clear space in device-independent units kept around the image on every side.
    /// </summary>
    private const double Pad = 12;
    /// <summary>
    /// Side of each drawn handle square; hit testing accepts this distance on either side of a
    /// handle point, so the grab area is twice the drawn size per axis.
    /// </summary>
    private const double HandleSize = 10;

    private BitmapSource? _image;
    private Point _start;
    /// <summary>
    /// Handle index from HitHandle while a drag is under way, or -1 when none is; OnMouseMove uses
    /// it to choose between setting the cursor and dragging.
    /// </summary>
    private int _handle = -1;
    /// <summary>
    /// Drag applies offsets to this saved crop rather than the current one, so offsets must be
    /// totals since the drag began.
    /// </summary>
    private ImageCrop _startCrop = ImageCrop.Full;

    public ImageCrop Crop { get; private set; } = ImageCrop.Full;
    /// <summary>
    /// Pixel sizes start at 1 so ImageArea divides by non-zero values before SetImage is called.
    /// </summary>
    public double PixelWidth { get; private set; } = 1;
    public double PixelHeight { get; private set; } = 1;

    /// <summary>Locked width / height ratio in pixels, or null for a free crop.</summary>
    public double? Aspect { get; set; }

    public event Action? CropChanged;

    /// <summary>
    /// Raises no CropChanged, so listeners must read the crop once themselves after this call.
    /// </summary>
    public void SetImage(BitmapSource image, double pixelWidth, double pixelHeight, ImageCrop crop)
    {
        _image = image;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        Crop = crop;
        InvalidateVisual();
    }

    public void SetCrop(ImageCrop crop)
    {
        Crop = crop;
        CropChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>The area the whole image is drawn into, centred and fitted inside the padding.</summary>
    public Rect ImageArea
    {
        get
        {
            double availableWidth = Math.Max(10, ActualWidth - 2 * Pad);
            double availableHeight = Math.Max(10, ActualHeight - 2 * Pad);
            // The smaller scale fits the whole image; a 700×460 control leaves 676×436, so a
            // 4000×3000 image gets min(0.169, 0.145) = 0.145 and is drawn 581×436 at x≈59, y=12.
            double scale = Math.Min(availableWidth / PixelWidth, availableHeight / PixelHeight);
            double width = PixelWidth * scale;
            double height = PixelHeight * scale;
            return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
        }
    }

    /// <summary>
    /// Negative sizes are clamped to zero because Rect rejects a negative width or height.
    /// </summary>
    private static Rect Box(double left, double top, double right, double bottom) =>
        new(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));

    /// <summary>
    /// With a crop from 0.25 to 0.75 and a 581-wide area starting at x=59, the result spans x≈204
    /// to 495.
    /// </summary>
    private Rect CropArea(Rect area) =>
        Box(area.X + Crop.Left * area.Width, area.Y + Crop.Top * area.Height,
            area.X + Crop.Right * area.Width, area.Y + Crop.Bottom * area.Height);

    /// <summary>Corners clockwise from top left, then edge midpoints clockwise from the top.</summary>
    private static Point[] HandlePoints(Rect r) =>
    [
        r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft,
        new(r.X + r.Width / 2, r.Y), new(r.Right, r.Y + r.Height / 2),
        new(r.X + r.Width / 2, r.Bottom), new(r.X, r.Y + r.Height / 2),
    ];

    /// <summary>Returns the handle index 0–7, 8 for the inside of the crop, or -1 for none.</summary>
    public int HitHandle(Point p)
    {
        var crop = CropArea(ImageArea);
        var handles = HandlePoints(crop);
        // The first match wins, so corners beat edge midpoints when a small crop makes their hit
        // areas overlap, and any handle beats the interior.
        for (int i = 0; i < handles.Length; i++)
        {
            if (Math.Abs(handles[i].X - p.X) <= HandleSize && Math.Abs(handles[i].Y - p.Y) <= HandleSize)
                return i;
        }
        return crop.Contains(p) ? 8 : -1;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(43, 47, 54)), null, new Rect(RenderSize));
        if (_image is null) return;

        var area = ImageArea;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        dc.DrawImage(_image, area);

        var crop = CropArea(area);
        var shade = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        // The top and bottom strips span the full image width, while the side strips cover only
        // the crop's height, so the four never overlap and the dimming stays even.
        dc.DrawRectangle(shade, null, Box(area.X, area.Y, area.Right, crop.Y));
        dc.DrawRectangle(shade, null, Box(area.X, crop.Bottom, area.Right, area.Bottom));
        dc.DrawRectangle(shade, null, Box(area.X, crop.Y, crop.X, crop.Bottom));
        dc.DrawRectangle(shade, null, Box(crop.Right, crop.Y, area.Right, crop.Bottom));

        var thirds = new Pen(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), 1);
        for (int i = 1; i <= 2; i++)
        {
            dc.DrawLine(thirds, new Point(crop.X + crop.Width * i / 3, crop.Y), new Point(crop.X + crop.Width * i / 3, crop.Bottom));
            dc.DrawLine(thirds, new Point(crop.X, crop.Y + crop.Height * i / 3), new Point(crop.Right, crop.Y + crop.Height * i / 3));
        }

        // A wide black stroke under a thin white one keeps the outline visible on both light and
        // dark photos.
        dc.DrawRectangle(null, new Pen(Brushes.Black, 3), crop);
        dc.DrawRectangle(null, new Pen(Brushes.White, 1.5), crop);
        foreach (var h in HandlePoints(crop))
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1),
                new Rect(h.X - HandleSize / 2, h.Y - HandleSize / 2, HandleSize, HandleSize));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var position = e.GetPosition(this);
        _handle = HitHandle(position);
        if (_handle < 0) return;
        _start = position;
        _startCrop = Crop;
        // Capture keeps move and release events arriving when the pointer leaves the control
        // mid-drag.
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        if (_handle < 0)
        {
            // Cursors follow the handle order: diagonal pairs for opposite corners, vertical or
            // horizontal for edge midpoints, and a move cursor for the interior.
            Cursor = HitHandle(position) switch
            {
                0 or 2 => Cursors.SizeNWSE,
                1 or 3 => Cursors.SizeNESW,
                4 or 6 => Cursors.SizeNS,
                5 or 7 => Cursors.SizeWE,
                8 => Cursors.SizeAll,
                _ => Cursors.Arrow,
            };
            return;
        }

        var area = ImageArea;
        // For example, 58 units right across a 581-wide image gives dx≈0.1.
        Drag(_handle, (position.X - _start.X) / area.Width, (position.Y - _start.Y) / area.Height);
    }

    /// <summary>Moves a handle by a fraction of the image size, relative to the crop at drag start.</summary>
    public void Drag(int handle, double dx, double dy)
    {
        Crop = CropMath.Drag(_startCrop, handle, dx, dy, PixelWidth, PixelHeight, Aspect);
        CropChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Lets code outside the mouse handlers set the base crop before calling Drag, which otherwise
    /// keeps using the crop saved at the last press.
    /// </summary>
    public void BeginDrag()
    {
        _startCrop = Crop;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _handle = -1;
        ReleaseMouseCapture();
    }
}
