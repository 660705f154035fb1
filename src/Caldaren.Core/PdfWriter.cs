/*
 * Writes a PDF in which each page is one JPEG stretched over a page of the given millimetre size.
 * Objects are numbered up front: 1 is the catalogue, 2 the page tree, page i takes 3+3i, 4+3i and
 * 5+3i, and the info object comes last. Every write goes through Raw, which counts bytes so the
 * cross-reference table can give each object's offset.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Caldaren.Core;

/// <summary>Minimal PDF 1.4 writer for composed print sheets made of JPEG images.</summary>
public static class PdfWriter
{
    /// <summary>
    /// Uses invariant culture so the decimal separator is always a point; for example, 595.2755…
    /// becomes "595.276".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    public static void Write(Stream output, IReadOnlyList<PdfPage> pages, string title)
    {
        if (pages.Count == 0)
            throw new ArgumentException("PDF tarvitsee vähintään yhden sivun.", nameof(pages));

        // The xref lists these offsets in order, so Begin must be called in ascending object
        // number with no gaps.
        var offsets = new List<long>();
        long position = 0;

        void Raw(byte[] bytes)
        {
            output.Write(bytes);
            position += bytes.Length;
        }
        void Text(string text) => Raw(Encoding.Latin1.GetBytes(text));
        void Begin(int number)
        {
            offsets.Add(position);
            Text($"{number} 0 obj\n");
        }

        Text("%PDF-1.4\n%âãÏÓ\n");
        Begin(1);
        Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        Begin(2);
        Text($"<< /Type /Pages /Count {pages.Count} /Kids [" +
             $"{string.Join(" ", pages.Select((_, i) => $"{3 + 3 * i} 0 R"))}] >>\nendobj\n");

        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            // Millimetres to PDF points (1 pt = 1/72 inch).
            double w = p.WidthMm / 25.4 * 72, h = p.HeightMm / 25.4 * 72;
            // Page 0 uses objects 3, 4 and 5; page 1 uses 6, 7 and 8, matching the Kids list
            // above.
            int pageObj = 3 + 3 * i, contents = pageObj + 1, image = contents + 1;

            Begin(pageObj);
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] " +
                 $"/Resources << /XObject << /Im0 {image} 0 R >> >> /Contents {contents} 0 R >>\nendobj\n");
            var draw = $"q {N(w)} 0 0 {N(h)} 0 0 cm /Im0 Do Q\n";
            Begin(contents);
            // Character count equals byte count here because the drawing string is plain ASCII.
            Text($"<< /Length {draw.Length} >>\nstream\n{draw}endstream\nendobj\n");
            Begin(image);
            Text($"<< /Type /XObject /Subtype /Image /Width {p.PixelWidth} /Height {p.PixelHeight} " +
                 $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {p.Jpeg.Length} >>\nstream\n");
            Raw(p.Jpeg);
            Text("\nendstream\nendobj\n");
        }

        // With two pages, the info object is number 9.
        int info = 3 + 3 * pages.Count;
        Begin(info);
        // Encodes the title as UTF-16BE with a byte order mark in a hex string, so any character
        // survives Latin-1 output.
        Text("<< /Title <" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes("\uFEFF" + title)) +
             "> /Producer (Caldaren) >>\nendobj\n");

        long xref = position;
        Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (long offset in offsets) Text($"{offset:D10} 00000 n \n");
        Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info {info} 0 R >>\n" +
             $"startxref\n{xref}\n%%EOF\n");
    }
}
