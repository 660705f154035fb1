using System;
using System.Linq;

namespace Caldaren.Core;

/// <summary>Resolution and JPEG quality for PDF export.</summary>
public sealed record PdfOptions
{
    /// <summary>
    /// Sanitized picks the nearest of these. On a tie the lower one wins, so 175 becomes 150.
    /// </summary>
    public static readonly int[] Resolutions = { 150, 200, 300, 600 };

    public int Dpi { get; init; } = 300;
    public int JpegQuality { get; init; } = 92;

    /// <summary>The nearest offered resolution and a quality between 30 and 100.</summary>
    public PdfOptions Sanitized() => this with
    {
        Dpi = Resolutions.OrderBy(r => Math.Abs(r - Dpi)).First(),
        JpegQuality = Math.Clamp(JpegQuality, 30, 100)
    };

    /// <summary>A rough size of the exported file.</summary>
    public long EstimateBytes(double pageWidthMm, double pageHeightMm, int pages)
    {
        // A4 at 300 dpi is about 8.7 M pixels. At quality 92 (2.8 bits per pixel) that is roughly
        // 3 MB a page.
        double pixels = pageWidthMm / 25.4 * Dpi * (pageHeightMm / 25.4 * Dpi);
        double bitsPerPixel = 0.5 + JpegQuality / 100d * 2.5;
        return (long)(pixels * bitsPerPixel / 8 * pages);
    }
}
