/*
 * Immutable records for laid-out text: glyph shapes with optional colour, their bounds, overflow
 * and lines, and a rendered bitmap with its area.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldaren.App;

public sealed record TextGlyph(int Index, Geometry Shape, uint? Color = null);

public sealed record TextLayout(
    IReadOnlyList<TextGlyph> Glyphs,
    Rect Bounds,
    bool Overflows = false,
    IReadOnlyList<TextLineBox>? Lines = null);

public sealed record TextImage(BitmapSource Bitmap, Rect Area);
