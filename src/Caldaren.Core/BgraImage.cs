namespace Caldaren.Core;

/// <summary>
/// Kuva BGRA32-muodossa, rivit peräkkäin ilman täytettä. Alfa on suora (ei esikerrottu).
/// </summary>
public sealed record BgraImage(byte[] Pixels, int Width, int Height)
{
    /// <summary>True when any pixel is not fully opaque.</summary>
    public bool HasAlpha
    {
        get
        {
            for (int i = 3; i < Pixels.Length; i += 4)
                if (Pixels[i] < 255) return true;
            return false;
        }
    }
}
