#nullable enable

namespace Caldaren.App;

/// <summary>Eine Textzeile einer Seite: erstes Wort, Wortanzahl, Oberkante, Höhe
/// und die waagerechten Koordinaten <c>X</c>.</summary>
public sealed record TextLineBox(int Start, int Count, double Top, double Height,
    double[] X);
