/*
 * Wraps one image file: the constructor reads the pixel size, EXIF orientation and capture date
 * from the first frame's metadata and decodes a small thumbnail, while larger bitmaps are decoded
 * on demand. Every decode goes through Decode, which converts an embedded colour profile to sRGB
 * and then applies the EXIF orientation, so later rotation and cropping work on upright pixels.
 * Preview and FullResolution then rotate by the caller's quarter turns and crop. Previews are kept
 * in a static cache shared by all instances.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

using Caldaren.Core;

namespace Caldaren.App;

public sealed class ImageAsset
{
    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public BitmapSource Thumbnail { get; }
    public DateTime? Taken { get; }
    public DateTime Modified { get; }

    public string Details
    {
        get
        {
            // Each print size is pixels ÷ dpi × 2.54 cm, so 3000 px at 300 dpi gives 25.4 cm; 4000
            // × 3000 pixels shows as 12 Mpx.
            string size(double dpi) => $"{PixelWidth / dpi * 2.54:0.#} × {PixelHeight / dpi * 2.54:0.#} cm";
            return $"{Path}\n" +
                   $"{PixelWidth} × {PixelHeight} pistettä ({(double)PixelWidth * PixelHeight / 1_000_000:0.#} Mpx)\n" +
                   $"Tarkka tuloste (300 dpi): {size(300)}\n" +
                   $"Hyvä tuloste (220 dpi): {size(Resolution.GoodDpi)}\n" +
                   $"Vähimmäiskoko (150 dpi): {size(Resolution.FairDpi)}";
        }
    }

    private const int ThumbnailSize = 120;
    private const int PreviewSize = 1000;
    private const int PreviewCacheLimit = 64;
    /// <summary>
    /// Previews and PreviewOrder form one LRU cache. The dictionary finds a node by (asset, turns,
    /// crop), and the list orders nodes from most to least recently used. Assets compare by
    /// reference, and an asset stays reachable while it has entries here.
    /// </summary>
    private static readonly LinkedList<((ImageAsset, int, ImageCrop), BitmapSource)> PreviewOrder = new();
    private static readonly Dictionary<(ImageAsset, int, ImageCrop), LinkedListNode<((ImageAsset, int, ImageCrop), BitmapSource)>> Previews = new();
    public static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif", ".webp", ".heic"];
    public static bool IsImage(string path) => Extensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    private readonly int _orientation;
    private readonly int _rawWidth;
    private readonly int _rawHeight;
    /// <summary>
    /// The decoder opened here only reads dimensions and metadata, and its stream is closed before
    /// the thumbnail decode reopens the file. Orientations 5 to 8 include a quarter turn, so the
    /// width and height are swapped: a raw 4000 × 3000 image with orientation 6 reports 3000 ×
    /// 4000.
    /// </summary>
    private ImageAsset(string path)
    {
        Path = path;
        using (var stream = File.OpenRead(path))
        {
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            _rawWidth = frame.PixelWidth;
            _rawHeight = frame.PixelHeight;
            _orientation = ReadOrientation(frame);
            Taken = ReadTaken(frame);
        }
        Modified = File.GetLastWriteTime(path);
        bool quarter = _orientation is >= 5 and <= 8;
        PixelWidth = quarter ? _rawHeight : _rawWidth;
        PixelHeight = quarter ? _rawWidth : _rawHeight;
        Thumbnail = DecodeLimited(ThumbnailSize);
    }

    private const int MaxCroppedPreviewSource = 5000;

    public static ImageAsset Load(string path) => new(path);
    public BitmapSource Preview(int quarterTurns) => Preview(quarterTurns, ImageCrop.Full);
    public BitmapSource Preview(int quarterTurns, ImageCrop crop)
    {
        (ImageAsset, int, ImageCrop) key = (this, quarterTurns, crop);
        // On a hit the node moves to the front, so it is evicted last.
        if (Previews.TryGetValue(key, out LinkedListNode<((ImageAsset, int, ImageCrop), BitmapSource)>? cached))
        {
            PreviewOrder.Remove(cached);
            PreviewOrder.AddFirst(cached);
            return cached.Value.Item2;
        }
        BitmapSource result;
        try
        {
            // Cap the decoded source at 5000 px on the long side so a small crop still gets a sharp preview.
            int longestSide = crop.IsFull ? PreviewSize : (int)Math.Clamp(PreviewSize / Math.Max(crop.Width, crop.Height), PreviewSize, MaxCroppedPreviewSource);
            result = CropTo(Rotate(DecodeLimited(longestSide), quarterTurns), crop.ToOriented(quarterTurns));
        }
        catch (Exception e) when (IsLoadError(e)) { return CropTo(Rotate(Thumbnail, quarterTurns), crop.ToOriented(quarterTurns)); }
        Previews[key] = PreviewOrder.AddFirst((key, result));
        // Eviction runs after insertion and removes the oldest entry from both structures, which
        // keeps them in step at 64 entries.
        if (Previews.Count > PreviewCacheLimit)
        {
            Previews.Remove(PreviewOrder.Last!.Value.Item1);
            PreviewOrder.RemoveLast();
        }
        return result;
    }
    public BitmapSource FullResolution(int quarterTurns, double scale = 1.0) => FullResolution(quarterTurns, scale, ImageCrop.Full);
    /// <summary>
    /// A scale below 1 decodes at the rounded-up fraction of the raw width, at least 1 px. Any
    /// other scale passes 0, which means full size, so nothing is upscaled.
    /// </summary>
    public BitmapSource FullResolution(int quarterTurns, double scale, ImageCrop crop) =>
        CropTo(Rotate(Decode(scale < 1 ? Math.Max(1, (int)Math.Ceiling(_rawWidth * scale)) : 0), quarterTurns),
               crop.ToOriented(quarterTurns));

    /// <summary>
    /// Crops <paramref name="source"/> to <paramref name="orientedCrop"/> and bakes the result via
    /// CachedBitmap (OnLoad + PreservePixelFormat) so the rotated/transformed source is not held live.
    /// </summary>
    private static BitmapSource CropTo(BitmapSource source, ImageCrop orientedCrop)
    {
        if (orientedCrop.IsFull) return source;
        (int x, int y, int width, int height) = orientedCrop.ToPixels(source.PixelWidth, source.PixelHeight);
        var baked = new CachedBitmap(new CroppedBitmap(source, new System.Windows.Int32Rect(x, y, width, height)),
                                     BitmapCreateOptions.PreservePixelFormat,
                                     BitmapCacheOption.OnLoad);
        baked.Freeze();
        return baked;
    }

    /// <summary>
    /// These exception kinds mean the image is unreadable. ImageLoader and ImageLooks use this
    /// check to skip or fall back.
    /// </summary>
    public static bool IsLoadError(Exception e) => e is IOException or NotSupportedException or FileFormatException
      or UnauthorizedAccessException or ArgumentException or OverflowException or InvalidOperationException
      or COMException or OutOfMemoryException;

    private BitmapSource DecodeLimited(int longestSide)
    {
        // The scale comes from the raw long side and is capped at 1. For a 4000 × 3000 image
        // limited to 120, the scale is 0.03 and the decode width is 120; a smaller image decodes
        // at full size.
        double scale = Math.Min(1.0, (double)longestSide / Math.Max(_rawWidth, _rawHeight));
        return Decode(scale < 1 ? Math.Max(1, (int)Math.Round(_rawWidth * scale)) : 0);
    }
    private BitmapSource Decode(int decodeWidth)
    {
        using var stream = File.OpenRead(Path);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads every pixel during EndInit, so the stream can be disposed afterwards.
        // Freezing lets other threads use the bitmap.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        // Colour conversion runs on the raw pixels first, and EXIF orientation is applied after
        // it.
        return ApplyOrientation(ToSrgb(image), _orientation);
    }

    // Kuvat, joissa on upotettu väriprofiili, muunnetaan sRGB-väriavaruuteen; muut jätetään ennalleen.
    private BitmapSource ToSrgb(BitmapSource source)
    {
        try
        {
            using var stream = File.OpenRead(Path);
            // The file is reopened to read the first frame's colour contexts. If the decoder or
            // the conversion fails, the unconverted source is returned.
            var profile = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None)
                                       .Frames[0].ColorContexts?.FirstOrDefault();
            if (profile == null) return source;
            var converted = new CachedBitmap(
                new ColorConvertedBitmap(source, profile, new System.Windows.Media.ColorContext(System.Windows.Media.PixelFormats.Bgra32), System.Windows.Media.PixelFormats.Bgra32),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            converted.Freeze();
            return converted;
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException or FileFormatException or COMException or InvalidOperationException)
        {
            return source;
        }
    }
    private static DateTime? ReadTaken(BitmapFrame frame)
    {
        try
        {
            // The date is parsed with the invariant culture first and then the current culture. A
            // missing, empty or unparsable value gives null.
            if (frame.Metadata is BitmapMetadata meta && meta.DateTaken is { Length: > 0 } text
                && (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d)
                    || DateTime.TryParse(text, out d)))
                return d;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException or COMException) { }
        return null;
    }

    private static int ReadOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.GetQuery("System.Photo.Orientation") is ushort value)
                return value;
        }
        catch (NotSupportedException) { }
        return 1;
    }

    private static BitmapSource ApplyOrientation(BitmapSource source, int orientation)
    {
        // EXIF orientations 2 to 8 map to quarter turns plus a horizontal mirror that is applied
        // after rotating. Any other value leaves the image unchanged.
        var (turns, mirror) = orientation switch
        {
            2 => (0, true),
            3 => (2, false),
            4 => (2, true),
            5 => (1, true),
            6 => (1, false),
            7 => (3, true),
            8 => (3, false),
            _ => (0, false)
        };
        var result = Rotate(source, turns);
        return mirror ? Transform(result, new System.Windows.Media.ScaleTransform(-1, 1)) : result;
    }

    private static BitmapSource Rotate(BitmapSource source, int quarterTurns) =>
        (quarterTurns %= 4) == 0 ? source : Transform(source, new System.Windows.Media.RotateTransform(quarterTurns * 90));

    private static BitmapSource Transform(BitmapSource source, System.Windows.Media.Transform transform)
    {
        var result = new CachedBitmap(new TransformedBitmap(source, transform), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        result.Freeze();
        return result;
    }
}
