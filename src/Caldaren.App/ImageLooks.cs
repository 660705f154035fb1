/*
 * Suggests and applies pixel-level look adjustments by copying WPF bitmaps into Bgra32 byte
 * arrays, four bytes per pixel, for the Core routines. Adjusted results are cached per source
 * bitmap in a weak table, so they go away when that bitmap is collected.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Pikselitason näkymäkorjausten soveltaminen.
/// </summary>
public static class ImageLooks
{
    // Rajattu välimuisti kuvakohtainen: koko hakemiston kuvat eivät elä taustalla.
    private static readonly ConditionalWeakTable<BitmapSource, Dictionary<PixelAdjustKey, BitmapSource>> Cache = new();
    private const int ResultsPerImage = 4;

    public static ImageLook? Suggest(Frame frame)
    {
        var asset = frame.Image;
        if (asset == null) return null;
        try
        {
            // Analyses the same rotated and cropped preview the user sees. A frame without an
            // image, or a load error, yields null.
            var pixels = new FormatConvertedBitmap(asset.Preview(frame.QuarterTurns, frame.Crop), System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int stride = pixels.PixelWidth * 4;
            byte[] bytes = new byte[stride * pixels.PixelHeight];
            pixels.CopyPixels(bytes, stride, 0);
            return AutoEnhance.Suggest(bytes, frame.Look);
        }
        catch (Exception e) when (ImageAsset.IsLoadError(e)) { return null; }
    }

    public static BitmapSource Apply(BitmapSource source, ImageLook look)
    {
        if (!look.ChangesPixels) return source;
        var images = Cache.GetOrCreateValue(source);
        var key = look.PixelKey;
        // The lookup and the store take separate locks, and the adjustment runs between them. Once
        // four results exist for a bitmap, all of them are cleared before the next is added.
        lock (images) if (images.TryGetValue(key, out var cached)) return cached;
        var pixels = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int stride = pixels.PixelWidth * 4;
        byte[] bytes = new byte[stride * pixels.PixelHeight];
        pixels.CopyPixels(bytes, stride, 0);
        ImageAdjust.Apply(bytes, look, pixels.PixelWidth);
        // The source DPI is kept so the result has the same physical size.
        var changed = BitmapSource.Create(pixels.PixelWidth, pixels.PixelHeight, source.DpiX, source.DpiY,
                                          System.Windows.Media.PixelFormats.Bgra32, null, bytes, stride);
        changed.Freeze();
        lock (images)
        {
            if (images.Count >= ResultsPerImage) images.Clear();
            images[key] = changed;
        }
        return changed;
    }
}
