namespace Caldaren.Core;

/// <summary>
/// Muotokuvakehyksen sommittelu tunnistettujen kasvojen mukaan.
/// </summary>
public static class FaceFraming
{
    /// <summary>Kaikkien kasvojen päiden yhteinen alue kuvan mittoihin normeerattuna välille 0…1.</summary>
    public static (double Left, double Top, double Right, double Bottom) HeadArea(IEnumerable<Face> faces, double imageWidth, double imageHeight)
    {
        // The bounds start inverted so the first face sets them. With no faces the result is (1,
        // 1, 0, 0), where right is less than left.
        double left = 1, top = 1, right = 0, bottom = 0;
        foreach (Face face in faces)
        {
            // Vertical bounds come from Head, and horizontal bounds come from the face box.
            var (faceTop, faceBottom, _) = PassportPhoto.Head(face);
            left = Math.Min(left, face.X / imageWidth);
            right = Math.Max(right, (face.X + face.Width) / imageWidth);
            top = Math.Min(top, faceTop / imageHeight);
            bottom = Math.Max(bottom, faceBottom / imageHeight);
        }
        return (Math.Clamp(left, 0, 1), Math.Clamp(top, 0, 1), Math.Clamp(right, 0, 1), Math.Clamp(bottom, 0, 1));
    }

    /// <summary>
    /// Siirtää kuvan niin, että kuvan suhteellinen piste (cx, cy) tulee kehyksen
    /// keskelle. Siirtymä on välillä −1…1; jos kuva ei ylitä kehystä jollain
    /// akselilla, sen akselin nykyinen siirtymä säilyy.
    /// </summary>
    public static (double PanX, double PanY) CenterOn(double cx, double cy, RectMm frame, int pixelWidth, int pixelHeight, FitMode mode, double zoom, double panX, double panY)
    {
        double Pan(double c, double size, double frameSize, double current)
        {
            double overflow = size - frameSize;
            // Small overflows keep the current pan instead of dividing by nearly zero. With image
            // 120, frame 100 and c = 0.55, the result is 0.1 × 120 / 20 = 0.6.
            return overflow < 0.01 ? current : Math.Clamp((2 * c - 1) * size / overflow, -1, 1);
        }
        // Pan is zero here because only the image size is used.
        RectMm image = ImagePlacement.ImageRect(frame, pixelWidth, pixelHeight, mode, 0, 0, zoom);
        return (Pan(cx, image.Width, frame.Width, panX), Pan(cy, image.Height, frame.Height, panY));
    }
}
