#nullable enable

namespace Caldaren.App;

/// <summary>One laid-out line of a text: its first element, element count, top, height
/// and the horizontal coordinates <c>X</c>.</summary>
public sealed record TextLineBox(int Start, int Count, double Top, double Height,
    double[] X);
