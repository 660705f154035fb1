namespace Caldaren.Core;

/// <summary>
/// A BGRA32 tile (straight alpha, rows without padding) that repeats seamlessly. It spans
/// <paramref name="GrainsWide"/> × <paramref name="GrainsHigh"/> grains, a grain being one flake,
/// stone or foil cell, so a caller that wants grains of a given size draws the tile that many
/// grains wide.
/// </summary>
public sealed record Texture(int Width, int Height, byte[] Pixels, double GrainsWide, double GrainsHigh);
