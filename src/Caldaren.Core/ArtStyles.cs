/*
 * Turns a BGRA pixel buffer in place into one of several drawn or painted looks, and supplies the
 * display names, tips, size labels and default settings for each style. Apply is the only entry
 * point that changes pixels: it checks the input, clamps the settings, hands the buffer to one
 * style routine, and then mixes the result back toward an untouched copy when the strength is
 * below one. Most styles go through Scaled, which works on a box-averaged smaller copy when the
 * longest side exceeds a per-style cap and resizes the result back afterwards. The style routines
 * are built from shared helpers: Kuwahara smoothing, Sobel edges, box blur, luma, hashed value
 * noise and byte clamping.
 */
using System.Linq;

namespace Caldaren.Core;

/// <summary>
/// Näyttötilassa toteutetut kuvataiteelliset tyylit.
///
/// Tyylit toimivat ohjelmassa jo olevasta kuvasta laskettuna näyttökuvauksena, kuten
/// värikartatkin ja kuvan säädöt, eli ne eivät kosketa alkuperäistä tiedostoa tai
/// esikatselukuvia. Tyylit toistavat pikselöinnin, viivapiirroksen,
/// piilokuvan, piirrosmaisen sommittelun, öljyväri- ja vesiväri-ilmeen sekä rasteroinnin.
/// </summary>
public static class ArtStyles
{
    /// <summary>Kaikki käytettävissä olevat tyylit.</summary>
    public static readonly ArtStyle[] All = System.Enum.GetValues<ArtStyle>();

    /// <summary>Suurin tasojen määrä.</summary>
    public const int MaxLevels = 16;

    /// <summary>
    /// Any enum value without its own case falls back to its identifier text, so a new style still
    /// shows some name before it gets a proper one.
    /// </summary>
    public static string Name(ArtStyle style) => style switch
    {
        ArtStyle.None => "Ei tyyliä",
        ArtStyle.Pixel => "Pikselikuva",
        ArtStyle.Pencil => "Lyijykynäpiirros",
        ArtStyle.ColoredPencil => "Värikynäpiirros",
        ArtStyle.Charcoal => "Hiilipiirros",
        ArtStyle.Cartoon => "Piirros / sarjakuva",
        ArtStyle.Oil => "Öljymaalaus",
        ArtStyle.Watercolor => "Vesiväri",
        ArtStyle.Halftone => "Rasterikuva",
        _ => style.ToString()
    };

    /// <summary>
    /// None and any style without a case get the text that describes an image with no style.
    /// </summary>
    public static string Tip(ArtStyle style) => style switch
    {
        ArtStyle.Pixel => "Suuret neliöpikselit, halutessa rajattu värimäärä",
        ArtStyle.Pencil => "Harmaa lyijykynäluonnos paperin pinnalla",
        ArtStyle.ColoredPencil => "Pastellivärinen värikynäpiirros",
        ArtStyle.Charcoal => "Tumma, rakeinen hiilipiirros",
        ArtStyle.Cartoon => "Tasaiset värialueet ja mustat ääriviivat",
        ArtStyle.Oil => "Siveltimenjälki, jossa värit sulautuvat maalatuiksi alueiksi",
        ArtStyle.Watercolor => "Vaalea ja pehmeä vesiväri, jossa on tummuvat reunat ja paperin pinta",
        ArtStyle.Halftone => "Painettu rasteri, jossa kuva koostuu värillisistä pisteistä",
        _ => "Kuva näytetään ilman tyyliä"
    };

    /// <summary>Mistä tyylin koon liukusäädin puhuu tällä tyylillä – eri tyylien koot eivät ole samaa.</summary>
    public static string SizeLabel(ArtStyle style) => style switch
    {
        ArtStyle.Pixel => "Pikselin koko",
        ArtStyle.Pencil or ArtStyle.ColoredPencil or ArtStyle.Charcoal => "Viivan paksuus",
        ArtStyle.Cartoon => "Pehmennys",
        ArtStyle.Oil or ArtStyle.Watercolor => "Siveltimen koko",
        ArtStyle.Halftone => "Pisteen koko",
        _ => "Koko"
    };

    /// <summary>Onko tasojen määrä tällä tyylillä liukusäätimen arvo (muuten se on kiinteä).</summary>
    public static bool UsesLevels(ArtStyle style) => style is ArtStyle.Pixel or ArtStyle.Cartoon;

    /// <summary>Valitun tyylin omat oletukset sen mukaan, miltä se yleensä näyttää.</summary>
    public static ImageLook WithStyle(ImageLook look, ArtStyle style) => look with
    {
        Style = style,
        StyleSize = style == ArtStyle.Pixel ? 0.3 : 0.5,
        StyleAmount = 1.0,
        StyleLevels = style == ArtStyle.Cartoon ? 8 : MaxLevels
    };

    /// <summary>Muokkaa BGRA-kuvaa paikalleen valitun tyylin mukaan.</summary>
    public static void Apply(byte[] bgra, int width, int height, ImageLook look)
    {
        // The negated comparison also rejects a NaN strength, which a plain `<= 0` test would let
        // through. Images smaller than 4x4 and buffers shorter than width*height*4 are left
        // unchanged.
        if (look.Style == ArtStyle.None || !(look.StyleAmount > 0) || width < 4 || height < 4
            || bgra.Length < width * height * 4)
        {
            return;
        }

        // Size is clamped to 0..1 and levels to 2..MaxLevels, so every style routine can rely on
        // these ranges, and Quantize never divides by zero.
        var size = System.Math.Clamp(look.StyleSize, 0.0, 1.0);
        var levels = System.Math.Clamp(look.StyleLevels, 2, MaxLevels);
        // Osittaista voimakkuutta varten tyylitön kuva kopioidaan talteen ennen muokkausta.
        var original = look.StyleAmount < 1.0 ? (byte[])bgra.Clone() : null;

        // Each branch gives Scaled a pixel cap of 3200 or 2200 on the longest side. Styles built
        // on Kuwahara passes get the lower cap, and an enum value with no case leaves the pixels
        // unchanged.
        switch (look.Style)
        {
            case ArtStyle.Pixel: Pixelate(bgra, width, height, size, levels); break;
            case ArtStyle.Pencil: Scaled(bgra, width, height, 3200, (p, w, h) => Pencil(p, w, h, size, Kind.Graphite)); break;
            case ArtStyle.ColoredPencil: Scaled(bgra, width, height, 3200, (p, w, h) => Pencil(p, w, h, size, Kind.Colored)); break;
            case ArtStyle.Charcoal: Scaled(bgra, width, height, 3200, (p, w, h) => Pencil(p, w, h, size, Kind.Charcoal)); break;
            case ArtStyle.Cartoon: Scaled(bgra, width, height, 2200, (p, w, h) => Cartoon(p, w, h, size, levels)); break;
            case ArtStyle.Oil: Scaled(bgra, width, height, 2200, (p, w, h) => Oil(p, w, h, size)); break;
            case ArtStyle.Watercolor: Scaled(bgra, width, height, 2200, (p, w, h) => Watercolor(p, w, h, size)); break;
            case ArtStyle.Halftone: Scaled(bgra, width, height, 3200, (p, w, h) => Halftone(p, w, h, size)); break;
        }

        // This runs only when the strength was below one and a copy was made, so the Min is
        // already satisfied. For example, a strength of 0.25 moves each channel a quarter of the
        // way from the original toward the styled value.
        if (original is not null)
        {
            Blend(bgra, original, (float)System.Math.Min(1.0, look.StyleAmount));
        }
    }

    // --- Rajoitetut värimäärät ja pikselöinti --------------------------------------------

    private static readonly int[] Bayer =
    {
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5
    };

    /// <summary>
    /// Averages square blocks of colour and fills each block with its mean. Alpha bytes are never
    /// read or written.
    /// </summary>
    private static void Pixelate(byte[] p, int w, int h, double size, int levels)
    {
        // The block edge grows with the longest side and with size. For 1000x800 at size 0.3 it is
        // round(1000 * 0.018) = 18 px, which gives 56 by 45 blocks; the last column and row are
        // narrower.
        var block = System.Math.Max(2, (int)System.Math.Round(System.Math.Max(w, h) * (0.006 + 0.04 * size)));
        var bx = (w + block - 1) / block;
        var by = (h + block - 1) / block;
        // At the maximum level count no quantizing or dithering happens, and the block means are
        // only rounded.
        var quantize = levels < MaxLevels;

        // Each task handles one row of blocks, so no two tasks ever write the same pixels.
        System.Threading.Tasks.Parallel.For(0, by, j =>
        {
            var y0 = j * block;
            var y1 = System.Math.Min(h, y0 + block);
            for (var i = 0; i < bx; i++)
            {
                var x0 = i * block;
                var x1 = System.Math.Min(w, x0 + block);
                long sumR = 0, sumG = 0, sumB = 0;
                for (var y = y0; y < y1; y++)
                {
                    for (var x = x0; x < x1; x++)
                    {
                        var idx = (y * w + x) * 4;
                        sumR += p[idx];
                        sumG += p[idx + 1];
                        sumB += p[idx + 2];
                    }
                }

                // The count uses the real, possibly clipped, block extent, so partial edge blocks
                // still get a true mean.
                var count = (double)(x1 - x0) * (y1 - y0);
                var r = sumR / count;
                var g = sumG / count;
                var b = sumB / count;
                if (quantize)
                {
                    // The dither offset depends only on the block's position mod 4. A table entry
                    // of 0..15 maps to about -0.234..+0.234 of one quantisation step, and that
                    // shifts the rounding point of Quantize.
                    var dither = ((Bayer[(j & 3) * 4 + (i & 3)] + 0.5) / 16.0 - 0.5) * 0.5;
                    r = Quantize(r, levels, dither);
                    g = Quantize(g, levels, dither);
                    b = Quantize(b, levels, dither);
                }

                var byteR = (byte)System.Math.Round(r);
                var byteG = (byte)System.Math.Round(g);
                var byteB = (byte)System.Math.Round(b);
                for (var y = y0; y < y1; y++)
                {
                    for (var x = x0; x < x1; x++)
                    {
                        var idx = (y * w + x) * 4;
                        p[idx] = byteR;
                        p[idx + 1] = byteG;
                        p[idx + 2] = byteB;
                    }
                }
            }
        });
    }

    /// <summary>Rajaa arvon porrastiksi – pieni ditheroitu häily estää pehmeät gradientit muuttumasta kaistoiksi.</summary>
    private static double Quantize(double v, int levels, double dither)
    {
        // The value is scaled to 0..step, shifted by 0.5 plus dither, floored, clamped and mapped
        // back. With 4 levels and no dither, 128 becomes floor(1.506 + 0.5) = 2, which gives 170.
        var step = levels - 1;
        var q = System.Math.Clamp(System.Math.Floor(v / 255.0 * step + 0.5 + dither), 0, step);
        return q / step * 255.0;
    }

    // --- Viiva- ja hiilipiirros ------------------------------------------------------------

    private enum Kind { Graphite, Colored, Charcoal }

    /// <summary>
    /// Builds a sketch from the ratio of each pixel's luma to its blurred neighbourhood. Flat areas
    /// come out at or near 1 and turn white, while pixels darker than their surroundings become
    /// strokes.
    /// </summary>
    private static void Pencil(byte[] p, int w, int h, double size, Kind kind)
    {
        var n = w * h;
        var gray = Luma(p, n);

        // The blur works on a copy because the unblurred gray is still needed for the ratio. For a
        // 2000 px side at size 0.5 the radius is 20, and Blur then uses a box of radius 12.
        var blur = (float[])gray.Clone();
        var blurRadius = System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * (0.003 + 0.014 * size)));
        Blur(blur, w, h, blurRadius);

        float[]? colorB = null, colorG = null, colorR = null;
        // Only the coloured kind splits and blurs the colour channels, which is why the
        // null-forgiving reads further down happen in that branch alone.
        if (kind == Kind.Colored)
        {
            (colorB, colorG, colorR) = Planes(p, n);
            Blur(colorB, w, h, blurRadius);
            Blur(colorG, w, h, blurRadius);
            Blur(colorR, w, h, blurRadius);
        }

        // A higher gamma darkens mid-tones more, so the coloured kind is the lightest and charcoal
        // the heaviest. Charcoal also gets a much stronger paper-grain term.
        var gamma = kind switch { Kind.Colored => 1.3f, Kind.Charcoal => 2.2f, _ => 1.7f };
        var paper = kind == Kind.Charcoal ? 0.22f : 0.08f;
        // The grain lattice spacing grows with the image so the texture keeps a similar look at
        // different resolutions. It never drops below 1 px.
        var cell = System.Math.Max(1.0, System.Math.Max(w, h) / 800.0);

        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                // Paperi jää näkymään sekä pinta-alueiden tummunnassa että erillisinä sävyvaihtelun pilkkuina.
                var v = System.Math.Min(1f, gray[i] / System.Math.Max(blur[i], 1f));
                // Charcoal keeps 30% of the raw brightness, so dark areas stay shaded and do not
                // turn white like flat areas do with graphite.
                if (kind == Kind.Charcoal)
                {
                    // Hiili on tummempi kuin lyijy ja jättää kuvaan myös itse pinnan tumman sävyn.
                    v = v * 0.7f + gray[i] / 255f * 0.3f;
                }

                v = System.MathF.Pow(v, gamma);
                // Noise lies in 0..1, so the paper factor ranges from 1 - paper up to 1 and can
                // only darken.
                v *= 1f - paper * ValueNoise(x, y, cell);

                var idx = i * 4;
                if (kind == Kind.Colored)
                {
                    // Each blurred channel is pulled 20% toward white before it is scaled by the
                    // stroke value. A channel at 0 therefore gives at most 51 * v.
                    p[idx] = Byte(v * (255f + (colorB![i] - 255f) * 0.8f));
                    p[idx + 1] = Byte(v * (255f + (colorG![i] - 255f) * 0.8f));
                    p[idx + 2] = Byte(v * (255f + (colorR![i] - 255f) * 0.8f));
                }
                else
                {
                    // Using 252 instead of 255 keeps untouched paper slightly off-white.
                    var c = Byte(v * 252f);
                    p[idx] = p[idx + 1] = p[idx + 2] = c;
                }
            }
        });
    }

    // --- Piirros -------------------------------------------------------------------------

    private static void Cartoon(byte[] p, int w, int h, double size, int levels)
    {
        // Kuwahara first flattens colour regions. For a 2000 px side at size 0.5 its radius is
        // round(2000 * 0.005) = 10.
        var radius = System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * (0.002 + 0.006 * size)));
        Kuwahara(p, w, h, radius);

        var gray = Luma(p, w * h);
        // The short blur damps pixel noise so Edges picks up region borders rather than texture.
        Blur(gray, w, h, System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * 0.0012)));

        // The Sobel sampling distance grows with size, so outlines get thicker on larger settings.
        // It is 5 px for a 2000 px side at size 0.5.
        var step = System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * (0.0012 + 0.0024 * size)));
        var edge = Edges(gray, w, h, step, 0.05f, 0.2f);

        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                // Ääriviiva himmentää myös sen alla olevan värin, jolloin tasaisen alueen reunoihin jää aito musta viiva.
                var darken = 1f - 0.92f * edge[i];
                var idx = i * 4;
                for (var ch = 0; ch < 3; ch++)
                {
                    // Each channel is posterised without dither, then scaled by the edge factor. A
                    // full edge keeps only 8% of the colour.
                    p[idx + ch] = Byte((float)Quantize(p[idx + ch], levels, 0) * darken);
                }
            }
        });
    }

    // --- Öljymaalaus ---------------------------------------------------------------------

    private static void Oil(byte[] p, int w, int h, double size)
    {
        // Two Kuwahara passes, the second at two thirds of the radius, give broad flat strokes. At
        // 2000 px and size 0.5 the radii are 16 and 10.
        var radius = System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * (0.003 + 0.01 * size)));
        Kuwahara(p, w, h, radius);
        Kuwahara(p, w, h, System.Math.Max(1, radius * 2 / 3));

        var gray = Luma(p, w * h);
        var relief = System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * 0.0015));
        var canvas = System.Math.Max(1.0, System.Math.Max(w, h) / 600.0);

        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            // The up and down rows are clamped at the borders, as are left and right below. The
            // relief term therefore compares two diagonal neighbours and never leaves the image.
            var up = System.Math.Max(0, y - relief) * w;
            var down = System.Math.Min(h - 1, y + relief) * w;
            for (var x = 0; x < w; x++)
            {
                var left = System.Math.Max(0, x - relief);
                var right = System.Math.Min(w - 1, x + relief);
                var i = y * w + x;
                // Siveltimenjäljen korkokuva ja kankaan pinta.
                var tooth = (gray[up + left] - gray[down + right]) * 0.3f + (ValueNoise(x, y, canvas) - 0.5f) * 14f;
                var idx = i * 4;
                var g = gray[i];
                for (var ch = 0; ch < 3; ch++)
                {
                    // Each channel is pushed 20% further away from its pixel's luma, which raises
                    // saturation before the relief is added. Byte clamps any overshoot.
                    var paint = g + (p[idx + ch] - g) * 1.2f;
                    p[idx + ch] = Byte(paint + tooth);
                }
            }
        });
    }

    // --- Vesiväri ------------------------------------------------------------------------

    private static void Watercolor(byte[] p, int w, int h, double size)
    {
        // For a 2000 px side at size 0.5 the radius is round(2000 * 0.0055) = 11.
        var radius = System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * (0.002 + 0.007 * size)));
        Kuwahara(p, w, h, radius);

        var gray = Luma(p, w * h);
        var edge = Edges(gray, w, h, System.Math.Max(1, (int)System.Math.Round(System.Math.Max(w, h) * 0.002)), 0.03f, 0.18f);
        var pigment = System.Math.Max(2.0, System.Math.Max(w, h) / 50.0);
        var fiber = System.Math.Max(1.0, System.Math.Max(w, h) / 700.0);

        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                var idx = i * 4;
                var g = gray[i];
                // The paper factor combines coarse pigment blotches (±5%) with fine fibre
                // darkening (0..5%), so it lies between 0.90 and 1.05.
                var paper = 1f - 0.1f * (ValueNoise(x, y, pigment) - 0.5f) - 0.05f * ValueNoise(x, y, fiber);
                for (var ch = 0; ch < 3; ch++)
                {
                    // Laimennettu väri vastaa lähellä paperia, joten sen kontrasti vapautuu ja vaalean vesivärin sävy häipyy.
                    var wash = g + (p[idx + ch] - g) * 0.92f;
                    // Lifting every channel 14% toward white gives the pale wash. For example, 200
                    // becomes 207.7.
                    wash += (255f - wash) * 0.14f;

                    // Vesiväri kerrostuu tummemman reunan ympärillä, tummat värit tummuvat vielä erilleen kuivuessaan.
                    var pooled = wash * wash / 255f;
                    // The squared value is darker than the wash. On a full edge the wash moves 70%
                    // toward it, so 207.7 goes to about 180.7, which forms the dark rim of a dried
                    // edge.
                    wash += (pooled - wash) * 0.7f * edge[i];
                    p[idx + ch] = Byte(wash * paper);
                }
            }
        });
    }

    // --- Rasterikuva ---------------------------------------------------------------------

    private static void Halftone(byte[] p, int w, int h, double size)
    {
        // Dot cells are at least 3 px wide. For a 2000 px side at size 0.5 a cell is 28 px.
        var cell = System.Math.Max(3.0, System.Math.Max(w, h) * (0.004 + 0.02 * size));
        const double angle = System.Math.PI / 4;
        var ca = System.Math.Cos(angle);
        var sa = System.Math.Sin(angle);

        // U and V rotate pixel coordinates by 45 degrees and express them in cell units. Their
        // floors give the rotated cell that contains a pixel.
        double U(double x, double y) => (x * ca + y * sa) / cell;
        double V(double x, double y) => (-x * sa + y * ca) / cell;
        // Projecting the four corners bounds every pixel centre. Offsetting by u0 and v0 and
        // sizing the grid as nu by nv keeps each cell index of the image inside the sums array.
        var us = new[] { U(0, 0), U(w, 0), U(0, h), U(w, h) };
        var vs = new[] { V(0, 0), V(w, 0), V(0, h), V(w, h) };
        var u0 = (int)System.Math.Floor(us.Min());
        var v0 = (int)System.Math.Floor(vs.Min());
        var nu = (int)System.Math.Floor(us.Max()) - u0 + 1;
        var nv = (int)System.Math.Floor(vs.Max()) - v0 + 1;
        var sums = new long[nu * nv * 4];
        // This pass runs sequentially because neighbouring rows add into the same rotated cells.
        // Each cell holds B, G and R sums and a pixel count.
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var ui = (int)System.Math.Floor(U(x + 0.5, y + 0.5)) - u0;
                var cellNo = ((int)System.Math.Floor(V(x + 0.5, y + 0.5)) - v0) * nu + ui;
                var cell4 = cellNo * 4;
                var pix = (y * w + x) * 4;
                sums[cell4] += p[pix];
                sums[cell4 + 1] += p[pix + 1];
                sums[cell4 + 2] += p[pix + 2];
                sums[cell4 + 3]++;
            }
        }

        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var fu = U(x + 0.5, y + 0.5);
                var fv = V(x + 0.5, y + 0.5);
                var cu = (int)System.Math.Floor(fu);
                var cv = (int)System.Math.Floor(fv);
                // du and dv give the pixel's offset from its cell centre in cell units, each in
                // -0.5..0.5.
                var du = fu - cu - 0.5;
                var dv = fv - cv - 0.5;

                var cellIndex = ((cv - v0) * nu + (cu - u0)) * 4;
                // The count is floored at 1, so a cell that no pixel centre reached does not
                // divide by zero.
                var sampleCount = System.Math.Max(1L, sums[cellIndex + 3]);
                var meanB = sums[cellIndex] / (double)sampleCount;
                var meanG = sums[cellIndex + 1] / (double)sampleCount;
                var meanR = sums[cellIndex + 2] / (double)sampleCount;
                var luma = 0.299 * meanR + 0.587 * meanG + 0.114 * meanB;

                // Piste kasvaa tummuuden mukaan.
                var darkness = 1.0 - luma / 255.0;
                // The dot radius is 0.72 * sqrt(darkness) cell units. The difference to the
                // pixel's distance, in pixels, plus 0.5 gives about a one-pixel soft edge. A fully
                // dark cell has radius 0.72, which is more than the half-diagonal of about 0.707,
                // so it is covered completely.
                var coverage = (float)System.Math.Clamp((0.72 * System.Math.Sqrt(System.Math.Max(0, darkness)) - System.Math.Sqrt(du * du + dv * dv)) * cell + 0.5, 0, 1);

                var idx = (y * w + x) * 4;
                double[] mean = { meanB, meanG, meanR };
                float[] paper = { 242f, 248f, 250f };
                for (var ch = 0; ch < 3; ch++)
                {
                    // Piste on väriltään oman sommittelunsa aiheen sävy, ei paperin oma.
                    var ink = luma + (mean[ch] - luma) * 1.25;
                    // Coverage blends from the paper tint, given per channel in B, G, R order,
                    // toward the ink. The ink is the cell mean with its saturation raised by 25%.
                    p[idx + ch] = Byte((float)(paper[ch] + (ink - paper[ch]) * coverage));
                }
            }
        });
    }

    // --- Apurit --------------------------------------------------------------------------

    /// <summary>Yksi liukuvaan summattuun taulukkoon perustuva Kuwahara-kierros; ryhmittelee värit
    /// sen neljästä ympäri pisteen haarasta siten, että se säilyttää reunan ja tasoittaa sen puoleiset alueet.</summary>
    private static void Kuwahara(byte[] p, int w, int h, int r)
    {
        // The summed-area tables have an extra leading zero row and column, so BoxSum can read index x0
        // or y0 minus one without a bounds check.
        var stride = w + 1;
        // The extra row and column stay zero, so BoxSum works for rectangles that touch the top or
        // left edge.
        var length = stride * (h + 1);
        var sumR = new long[length];
        var sumG = new long[length];
        var sumB = new long[length];
        var sumL = new long[length];
        var sumL2 = new long[length];

        // The first pass writes running sums along each row independently, so rows can run in
        // parallel. The per-pixel luma is an integer, and its square goes into a separate table
        // for the variance.
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            long rowR = 0, rowG = 0, rowB = 0, rowL = 0, rowL2 = 0;
            var li = (y + 1) * stride + 1;
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                long b = p[i], g = p[i + 1], rr = p[i + 2];
                var luma = (299 * rr + 587 * g + 114 * b) / 1000;
                rowR += rr;
                rowG += g;
                rowB += b;
                rowL += luma;
                rowL2 += luma * luma;
                sumR[li + x] = rowR;
                sumG[li + x] = rowG;
                sumB[li + x] = rowB;
                sumL[li + x] = rowL;
                sumL2[li + x] = rowL2;
            }
        });

        // The second pass adds each row to the one above it to turn row sums into full 2D prefix
        // sums. It runs sequentially because every row needs the finished row before it.
        for (var y = 1; y <= h; y++)
        {
            var row = y * stride;
            var prev = (y - 1) * stride;
            for (var x = 1; x <= w; x++)
            {
                sumR[row + x] += sumR[prev + x];
                sumG[row + x] += sumG[prev + x];
                sumB[row + x] += sumB[prev + x];
                sumL[row + x] += sumL[prev + x];
                sumL2[row + x] += sumL2[prev + x];
            }
        }

        // The result starts as a copy, so alpha carries over. The finished colours are copied back
        // into p in one block at the end.
        var result = (byte[])p.Clone();
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var bestVar = double.MaxValue;
                double bestB = 0, bestG = 0, bestR = 0;
                // Bit 0 of q picks the left or right half and q < 2 picks the upper or lower half.
                // Every quadrant includes the centre row and column and is clipped to the image.
                for (var q = 0; q < 4; q++)
                {
                    var x0 = System.Math.Max(0, (q & 1) == 0 ? x - r : x);
                    var x1 = System.Math.Min(w - 1, (q & 1) == 0 ? x : x + r);
                    var y0 = System.Math.Max(0, q < 2 ? y - r : y);
                    var y1 = System.Math.Min(h - 1, q < 2 ? y : y + r);
                    var n = (double)(x1 - x0 + 1) * (y1 - y0 + 1);

                    var meanL = BoxSum(sumL, stride, x0, y0, x1, y1) / n;
                    var variance = BoxSum(sumL2, stride, x0, y0, x1, y1) / n - meanL * meanL;
                    // Only a strictly smaller variance replaces the current choice, so ties keep
                    // the quadrant that came first.
                    if (variance >= bestVar)
                    {
                        continue;
                    }

                    bestVar = variance;
                    bestB = BoxSum(sumB, stride, x0, y0, x1, y1) / n;
                    bestG = BoxSum(sumG, stride, x0, y0, x1, y1) / n;
                    bestR = BoxSum(sumR, stride, x0, y0, x1, y1) / n;
                }

                var idx = (y * w + x) * 4;
                result[idx] = (byte)System.Math.Round(bestB);
                result[idx + 1] = (byte)System.Math.Round(bestG);
                result[idx + 2] = (byte)System.Math.Round(bestR);
            }
        });
        System.Buffer.BlockCopy(result, 0, p, 0, p.Length);
    }

    /// <summary>
    /// Sums the inclusive rectangle x0..x1, y0..y1 from a table padded by one row and column, using
    /// four reads. For x0 = y0 = 0 the last read lands on the zero corner.
    /// </summary>
    internal static long BoxSum(long[] a, int stride, int x0, int y0, int x1, int y1)
        => a[(y1 + 1) * stride + x1 + 1] - a[y0 * stride + x1 + 1] - a[(y1 + 1) * stride + x0] + a[y0 * stride + x0];

    /// <summary>Sobelin reunavoimakkuus annetulla askeleella, pehmeästi rajattuna välille low–high.</summary>
    private static float[] Edges(float[] g, int w, int h, int step, float low, float high)
    {
        // Neighbours are sampled `step` pixels away and clamped at the borders. The magnitude is
        // divided by 1020, which is 4 * 255 and the largest value one Sobel axis can reach on
        // 0..255 data.
        var edge = new float[w * h];
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            var up = System.Math.Max(0, y - step) * w;
            var mid = y * w;
            var down = System.Math.Min(h - 1, y + step) * w;
            for (var x = 0; x < w; x++)
            {
                var left = System.Math.Max(0, x - step);
                var right = System.Math.Min(w - 1, x + step);
                var gx = g[up + right] + 2 * g[mid + right] + g[down + right] - g[up + left] - 2 * g[mid + left] - g[down + left];
                var gy = g[down + left] + 2 * g[down + x] + g[down + right] - g[up + left] - 2 * g[up + x] - g[up + right];
                var t = System.Math.Clamp((System.MathF.Sqrt(gx * gx + gy * gy) / 1020f - low) / (high - low), 0f, 1f);
                // Smoothstep turns the clamped 0..1 ramp between low and high into a soft edge
                // weight with zero slope at both ends.
                edge[mid + x] = t * t * (3 - 2 * t);
            }
        });
        return edge;
    }

    private static float[] Luma(byte[] p, int n)
    {
        var gray = new float[n];
        // Work is split into blocks of 4096 pixels. The last block stops at n, and the weights
        // read R at offset 2 and B at offset 0.
        System.Threading.Tasks.Parallel.For(0, (n + 4095) / 4096, block =>
        {
            var end = System.Math.Min(n, (block + 1) * 4096);
            for (var i = block * 4096; i < end; i++)
            {
                gray[i] = 0.299f * p[i * 4 + 2] + 0.587f * p[i * 4 + 1] + 0.114f * p[i * 4];
            }
        });
        return gray;
    }

    private static (float[] B, float[] G, float[] R) Planes(byte[] p, int n)
    {
        var b = new float[n];
        var g = new float[n];
        var r = new float[n];
        for (var i = 0; i < n; i++)
        {
            b[i] = p[i * 4];
            g[i] = p[i * 4 + 1];
            r[i] = p[i * 4 + 2];
        }

        return (b, g, r);
    }

    /// <summary>Kolme laatikkosuodatuskierrosta vaaka- ja pystysuunnassa lähestyy Gaussin sumennusta.</summary>
    private static void Blur(float[] a, int w, int h, int radius)
    {
        // The requested radius is scaled by 0.6 because three box passes widen the spread. A
        // requested radius of 20 gives a box of radius 12.
        var r = System.Math.Max(1, (int)System.Math.Round(radius * 0.6));
        for (var pass = 0; pass < 3; pass++)
        {
            // Each thread gets its own scratch line sized to the longer side, so the same buffer
            // can serve both row and column passes.
            System.Threading.Tasks.Parallel.For(0, h, () => new float[System.Math.Max(w, h)], (y, _, tmp) =>
            {
                Line(a, y * w, 1, w, r, tmp);
                return tmp;
            }, _ => { });
            System.Threading.Tasks.Parallel.For(0, w, () => new float[System.Math.Max(w, h)], (x, _, tmp) =>
            {
                Line(a, x, w, h, r, tmp);
                return tmp;
            }, _ => { });
        }
    }

    /// <summary>
    /// Runs a moving box average along one row or column, with indices clamped so edge values are
    /// repeated. Results go to tmp first because the window still reads source values that would
    /// otherwise already be overwritten.
    /// </summary>
    private static void Line(float[] a, int start, int stride, int length, int r, float[] tmp)
    {
        double sum = 0;
        for (var i = -r; i <= r; i++)
        {
            sum += a[start + System.Math.Clamp(i, 0, length - 1) * stride];
        }

        var inv = 1.0 / (2 * r + 1);
        for (var i = 0; i < length; i++)
        {
            tmp[i] = (float)(sum * inv);
            // The window slides by adding the entering sample and removing the leaving one, so
            // each output costs constant time whatever the radius.
            sum += a[start + System.Math.Min(length - 1, i + r + 1) * stride] - a[start + System.Math.Max(0, i - r) * stride];
        }

        for (var i = 0; i < length; i++)
        {
            a[start + i * stride] = tmp[i];
        }
    }

    private static float Hash(int x, int y)
    {
        // The multiplications are meant to wrap. The unsigned shifts mix high bits into low ones,
        // and the low 16 bits become a value in 0..1.
        unchecked
        {
            var n = x * 374761393 + y * 668265263;
            n = (n ^ (n >>> 13)) * 1274126177;
            return ((n ^ (n >>> 16)) & 0xFFFF) / 65535f;
        }
    }

    /// <summary>
    /// Hashes the four lattice corners around the point and interpolates between them. The result
    /// stays within 0..1, and `cell` is the lattice spacing in pixels.
    /// </summary>
    private static float ValueNoise(double x, double y, double cell)
    {
        var fx = x / cell;
        var fy = y / cell;
        var x0 = (int)System.Math.Floor(fx);
        var y0 = (int)System.Math.Floor(fy);
        var tx = (float)(fx - x0);
        var ty = (float)(fy - y0);
        // Smoothstep weights remove visible creases where lattice cells meet.
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        var a = Hash(x0, y0) + (Hash(x0 + 1, y0) - Hash(x0, y0)) * tx;
        var b = Hash(x0, y0 + 1) + (Hash(x0 + 1, y0 + 1) - Hash(x0, y0 + 1)) * tx;
        return a + (b - a) * ty;
    }

    /// <summary>
    /// Adding 0.5 before truncation rounds to the nearest value for positive inputs. Small negative
    /// inputs truncate to 0, and the clamp handles anything outside 0..255.
    /// </summary>
    private static byte Byte(float v) => (byte)System.Math.Clamp((int)(v + 0.5f), 0, 255);

    private static void Blend(byte[] bgra, byte[] original, float amount)
    {
        System.Threading.Tasks.Parallel.For(0, (bgra.Length / 4 + 4095) / 4096, block =>
        {
            var end = System.Math.Min(bgra.Length, (block + 1) * 4096 * 4);
            // Blocks are 4096 pixels. Only the three colour bytes of each pixel are mixed, so
            // alpha keeps its styled value.
            for (var i = block * 4096 * 4; i + 3 < end; i += 4)
            {
                for (var ch = 0; ch < 3; ch++)
                {
                    bgra[i + ch] = Byte(original[i + ch] + (bgra[i + ch] - original[i + ch]) * amount);
                }
            }
        });
    }

    /// <summary>Raskaan tyylin laskenta tehdään enintään tämän kokoisena; suurempi kuva pienennetään
    /// ensin ja suurennetaan lopuksi takaisin.</summary>
    private static void Scaled(byte[] bgra, int w, int h, int cap, System.Action<byte[], int, int> run)
    {
        // At or below the cap the style runs directly on the full buffer.
        var longest = System.Math.Max(w, h);
        if (longest <= cap)
        {
            run(bgra, w, h);
            return;
        }

        // For example, 6000x4000 with a cap of 3200 gives k of about 0.533 and a working size of
        // 3200x2133. Both sides are at least 2 px.
        var k = (double)cap / longest;
        var dw = System.Math.Max(2, (int)System.Math.Round(w * k));
        var dh = System.Math.Max(2, (int)System.Math.Round(h * k));
        var small = Downscale(bgra, w, h, dw, dh);
        run(small, dw, dh);
        Upscale(small, dw, dh, bgra, w, h);
    }

    private static byte[] Downscale(byte[] src, int w, int h, int dw, int dh)
    {
        var dst = new byte[dw * dh * 4];
        System.Threading.Tasks.Parallel.For(0, dh, y =>
        {
            // Integer division maps each output row to a source band. The Max keeps every band at
            // least one pixel tall, so count is never zero.
            var y0 = (int)((long)y * h / dh);
            var y1 = System.Math.Max(y0 + 1, (int)((long)(y + 1) * h / dh));
            for (var x = 0; x < dw; x++)
            {
                var x0 = (int)((long)x * w / dw);
                var x1 = System.Math.Max(x0 + 1, (int)((long)(x + 1) * w / dw));
                long r = 0, g = 0, b = 0, a = 0;
                for (var yy = y0; yy < y1; yy++)
                {
                    for (var xx = x0; xx < x1; xx++)
                    {
                        var idx = (yy * w + xx) * 4;
                        r += src[idx];
                        g += src[idx + 1];
                        b += src[idx + 2];
                        a += src[idx + 3];
                    }
                }

                var count = (x1 - x0) * (y1 - y0);
                var di = (y * dw + x) * 4;
                dst[di] = (byte)(r / count);
                dst[di + 1] = (byte)(g / count);
                dst[di + 2] = (byte)(b / count);
                dst[di + 3] = (byte)(a / count);
            }
        });
        return dst;
    }

    /// <summary>Suurentaa pienennetyn tuloksen takaisin bilineaarisella interpoloinnilla.</summary>
    private static void Upscale(byte[] src, int sw, int sh, byte[] dst, int w, int h)
    {
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            // Pixel centres are mapped into source coordinates and clamped, so border pixels
            // repeat the edge samples rather than reading outside the image.
            var fy = System.Math.Clamp((y + 0.5) * sh / h - 0.5, 0, sh - 1);
            var sy = (int)fy;
            var sy1 = System.Math.Min(sh - 1, sy + 1);
            var ty = (float)(fy - sy);
            for (var x = 0; x < w; x++)
            {
                var fx = System.Math.Clamp((x + 0.5) * sw / w - 0.5, 0, sw - 1);
                var sx = (int)fx;
                var sx1 = System.Math.Min(sw - 1, sx + 1);
                var tx = (float)(fx - sx);
                var di = (y * w + x) * 4;
                // Only B, G and R are written, so the full-size buffer keeps its own alpha rather
                // than the averaged alpha of the small copy.
                for (var ch = 0; ch < 3; ch++)
                {
                    var x0 = src[(sy * sw + sx) * 4 + ch];
                    var x1 = src[(sy * sw + sx1) * 4 + ch];
                    var x2 = src[(sy1 * sw + sx) * 4 + ch];
                    var x3 = src[(sy1 * sw + sx1) * 4 + ch];
                    var top = x0 + (x1 - x0) * tx;
                    var bottom = x2 + (x3 - x2) * tx;
                    dst[di + ch] = Byte(top + (bottom - top) * ty);
                }
            }
        });
    }
}
