namespace Caldaren.Core;

/// <summary>Mittaviiva: rajojen välin etäisyys ja piste, josta viiva piirretään.</summary>
public readonly record struct MeasureLine(bool Horizontal, double From, double To, double At)
{
    /// <summary>Viivan pituus millimetreinä.</summary>
    public double Length => To - From;
}

/// <summary>
/// Mittausluotain: rajojen välin pituus, kun kursori viedään objektin päälle.
/// </summary>
public static class Measuring
{
    private const double Epsilon = 0.01;

    /// <summary>
    /// Mittaviivat kursorin kohdasta. Objektin päällä mitataan sen etäisyydet viereisiin objekteihin
    /// tai sivun reunoihin; muualla viereisten objektien väli.
    /// </summary>
    public static List<MeasureLine> At(double x, double y, IReadOnlyList<RectMm> objects,
                                       double pageWidth, double pageHeight)
    {
        var lines = new List<MeasureLine>();
        // A cursor outside the page gives no lines.
        if (x < 0 || y < 0 || x > pageWidth || y > pageHeight) return lines;

        // Kursorin alla oleva objekti; päällimmäinen ensin.
        RectMm? inside = null;
        // Later objects are taken to be on top, so the search runs from the end.
        for (int i = objects.Count - 1; i >= 0; i--)
            if (objects[i].Contains(x, y)) { inside = objects[i]; break; }

        foreach (bool horizontal in new[] { true, false })
        {
            // Mittaamisen suunta: vaaka (vasen/oikea reuna) tai pysty (ylä/alareuna).
            double c = horizontal ? y : x;                       // kursorin koordinaatti poikittaisakselilla
            double pageSpan = horizontal ? pageWidth : pageHeight;
            double a = inside is RectMm r0 ? (horizontal ? r0.X : r0.Y) : (horizontal ? x : y);
            // With nothing under the cursor, a and b are both the cursor coordinate, so the gap
            // around the cursor is measured.
            double b = inside is RectMm r1 ? (horizontal ? r1.Right : r1.Bottom) : a;

            double loOut = 0, hiOut = pageSpan;
            bool hitLo = false, hitHi = false;
            foreach (var other in objects)
            {
                if (inside is RectMm own && other == own) continue;
                double p = horizontal ? other.Y : other.X, q = horizontal ? other.Bottom : other.Right;
                // Only objects that cross the cursor's line on the other axis can bound the
                // measurement.
                if (c < p || c > q) continue;                    // ei kursorin linjalla

                double lo = horizontal ? other.Right : other.Bottom; // edeltävän objektin loppureuna
                double hi = horizontal ? other.X : other.Y;          // seuraavan objektin alkureuna
                // The nearest edge wins: the largest end edge before a and the smallest start edge
                // after b. The page edges 0 and pageSpan are the defaults. Epsilon lets edges that
                // just touch count.
                if (lo <= a + Epsilon && lo >= loOut) { loOut = lo; hitLo = true; }
                if (hi >= b - Epsilon && hi <= hiOut) { hiOut = hi; hitHi = true; }
            }

            if (inside is null)
            {
                // mitta vain, jos jommaltakummalta puolelta löytyy jokin muu objekti
                if (hitLo || hitHi) Add(lines, horizontal, loOut, hiOut, c);
            }
            else
            {
                Add(lines, horizontal, loOut, a, c);             // objektin ulkopuoli ennen sitä
                Add(lines, horizontal, b, hiOut, c);             // ja sen jälkeen
            }
        }
        return lines;
    }

    private static void Add(List<MeasureLine> lines, bool horizontal, double from, double to, double at)
    {
        // Lines of Epsilon or less are dropped. This includes negative ones, e.g. a neighbour
        // ending at 10.005 next to an object starting at 10.
        if (to - from > Epsilon) lines.Add(new MeasureLine(horizontal, from, to, at));
    }
}
