namespace Caldaren.Core;

/// <summary>
/// Paikan rajaus tulostusalan sisäpuolelle.
/// </summary>
public static class PrintFit
{
    /// <summary>Siirtää objektin tulostusalan sisään ja pienentää sitä, jos se ei muuten mahdu.</summary>
    public static RectMm MoveInside(RectMm r, RectMm area)
    {
        // A rectangle or area without positive size is returned unchanged.
        if (area.Width <= 0 || area.Height <= 0 || r.Width <= 0 || r.Height <= 0) return r;
        if (area.Contains(r, 0.001)) return r;               // jo sisällä

        // Pienennetään vain, jos ei muuten mahdu.
        double scale = Math.Min(1.0, Math.Min(area.Width / r.Width, area.Height / r.Height));
        // Scale never exceeds 1, so nothing grows: 300×100 in a 200×200 area becomes 200×66.7.
        double w = r.Width * scale, h = r.Height * scale;
        double x = Math.Clamp(r.CenterX - w / 2, area.X, area.Right - w);
        double y = Math.Clamp(r.CenterY - h / 2, area.Y, area.Bottom - h);
        return new RectMm(x, y, w, h);
    }
}
