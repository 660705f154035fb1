namespace Caldaren.Core;

/// <summary>
/// The tiles behind the glitter, diamond and hologram text fills. Every pattern is built from
/// cells that wrap around the tile's edges and from waves that fit a whole number of times
/// across it, so the tiles repeat without a seam. They are the same on every call: the randomness
/// is a fixed hash of the cell, not a random generator.
/// </summary>
public static class SurfaceTextures
{
    /// <summary>
    /// The tile for a textured fill in the given ARGB colour. The colour's alpha becomes the
    /// tile's alpha. A hologram is rainbow-coloured and ignores the colour.
    /// </summary>
    public static Texture Create(FillKind kind, uint color) => kind switch
    {
        FillKind.Glitter => Glitter(color),
        FillKind.Diamonds => Diamonds(color),
        FillKind.Hologram => Hologram(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Vain glitterillä, timanteilla ja hologrammilla on pintakuvio."),
    };

    /// <summary>Flakes of the colour at different tilts, some catching the light as white glints.</summary>
    private static Texture Glitter(uint color)
    {
        const int grains = 24, cell = 12, side = grains * cell;
        var pixels = new byte[side * side * 4];
        for (int y = 0; y < side; y++)
        for (int x = 0; x < side; x++)
        {
            var f = Flake((x + 0.5) / cell, (y + 0.5) / cell, grains, salt: 1);
            // Each flake is a small tilted mirror: a random base brightness plus a slope across
            // it, so neighbours differ and a flake is not flat.
            double tilt = Hash(f.Cell, 0, 2) * 2 * Math.PI;
            double light = 0.35 + 0.6 * Hash(f.Cell, 0, 3) + 0.35 * (f.Dx * Math.Cos(tilt) + f.Dy * Math.Sin(tilt));
            // Dark seams between flakes keep them apart when they happen to be equally bright.
            light *= 0.55 + 0.45 * Math.Min(1, f.Edge / 0.12);
            // About one flake in ten faces the light and glints towards white.
            double glint = Math.Max(0, Hash(f.Cell, 0, 4) - 0.9) * 10 * Math.Min(1, f.Edge / 0.12);
            Put(pixels, (y * side + x) * 4, color, light, glint);
        }
        return new Texture(side, side, pixels, grains, grains);
    }

    /// <summary>
    /// Cut stones set edge to edge, each a square turned 45° with a flat table in the middle and
    /// eight facets around it, lit from the top left.
    /// </summary>
    private static Texture Diamonds(uint color)
    {
        const int grains = 8, cell = 32, side = grains * cell;
        var pixels = new byte[side * side * 4];
        // The light comes from the top left and towards the viewer (Y grows downward).
        double lx = -0.45, ly = -0.55, lz = 0.7;
        for (int y = 0; y < side; y++)
        for (int x = 0; x < side; x++)
        {
            // u and v run from -1 to 1 across the cell. The turned square |u| + |v| <= 1 is one
            // stone; the four corners outside it are quarters of the stones centred on the cell
            // corners, a second lattice offset by half a cell.
            int i = x / cell, j = y / cell;
            double u = (x % cell + 0.5) / cell * 2 - 1, v = (y % cell + 0.5) / cell * 2 - 1;
            int stone;
            if (Math.Abs(u) + Math.Abs(v) <= 1)
            {
                stone = j * grains + i;
            }
            else
            {
                int cu = u > 0 ? 1 : -1, cv = v > 0 ? 1 : -1;
                u -= cu;
                v -= cv;
                // Wrapped, so the stone cut by the right edge is the same stone as at the left.
                stone = grains * grains + (j + (cv > 0 ? 1 : 0)) % grains * grains + (i + (cu > 0 ? 1 : 0)) % grains;
            }

            double depth = Math.Abs(u) + Math.Abs(v);   // 0 in the middle, 1 at the stone's edge
            double nx = 0, ny = 0, nz = 1;
            if (depth > 0.38)
            {
                // Eight facets, split at the corners and at the middles of the sides, each
                // sloping outward from the table.
                int facet = (int)Math.Floor((Math.Atan2(v, u) + Math.PI) / (Math.PI / 4)) % 8;
                double angle = (facet + 0.5) * Math.PI / 4 - Math.PI;
                nx = 0.75 * Math.Cos(angle);
                ny = 0.75 * Math.Sin(angle);
                double length = Math.Sqrt(nx * nx + ny * ny + 1);
                nx /= length; ny /= length; nz /= length;
            }
            double facing = Math.Max(0, nx * lx + ny * ly + nz * lz);
            // Stones are not all set quite level, so each gets its own brightness.
            double light = (0.3 + 0.75 * facing * facing) * (0.8 + 0.4 * Hash(stone, 0, 5));
            double glint = Math.Pow(facing, 12) * 0.7;
            // A thin dark line where stones meet.
            if (depth > 0.92) { light *= 0.35; glint = 0; }
            Put(pixels, (y * side + x) * 4, color, light, glint);
        }
        return new Texture(side, side, pixels, grains, grains);
    }

    /// <summary>Foil in pale rainbow bands, broken into small cells that each shift the colour a little.</summary>
    private static Texture Hologram()
    {
        const int grains = 24, cell = 12, side = grains * cell;
        var pixels = new byte[side * side * 4];
        for (int y = 0; y < side; y++)
        for (int x = 0; x < side; x++)
        {
            double u = (x + 0.5) / side, v = (y + 0.5) / side;
            var f = Flake((x + 0.5) / cell, (y + 0.5) / cell, grains, salt: 6);
            // Whole multiples of u and v, so the bands meet themselves across the edges.
            double hue = u + 2 * v + 0.1 * Math.Sin(2 * Math.PI * (2 * u - v)) + 0.12 * (Hash(f.Cell, 0, 7) - 0.5);
            hue -= Math.Floor(hue);
            uint rainbow = FromHsv(hue, 0.5, 1);
            Put(pixels, (y * side + x) * 4, rainbow, 0.85 + 0.15 * Hash(f.Cell, 0, 8), 0);
        }
        return new Texture(side, side, pixels, grains, grains);
    }

    /// <summary>
    /// Worley cells on an n × n grid that wraps: the cell of the nearest jittered point, the gap
    /// to the second nearest (0 on a border) and the offset from the point, in grains.
    /// </summary>
    private static (int Cell, double Edge, double Dx, double Dy) Flake(double gx, double gy, int n, int salt)
    {
        int ci = (int)Math.Floor(gx), cj = (int)Math.Floor(gy);
        double first = double.MaxValue, second = double.MaxValue, dx = 0, dy = 0;
        int nearest = 0;
        for (int dj = -1; dj <= 1; dj++)
        for (int di = -1; di <= 1; di++)
        {
            // The point of a cell beyond an edge is that of the cell on the far side.
            int wi = ((ci + di) % n + n) % n, wj = ((cj + dj) % n + n) % n, id = wj * n + wi;
            double px = ci + di + 0.1 + 0.8 * Hash(id, salt, 0), py = cj + dj + 0.1 + 0.8 * Hash(id, salt, 1);
            double d = Math.Sqrt((gx - px) * (gx - px) + (gy - py) * (gy - py));
            if (d < first)
            {
                second = first;
                first = d;
                nearest = id;
                dx = gx - px;
                dy = gy - py;
            }
            else if (d < second)
            {
                second = d;
            }
        }
        return (nearest, second - first, dx, dy);
    }

    /// <summary>The colour scaled by light, then moved towards white by glint, with the colour's alpha.</summary>
    private static void Put(byte[] pixels, int index, uint color, double light, double glint)
    {
        glint = Math.Clamp(glint, 0, 1);
        for (int channel = 0; channel < 3; channel++)
        {
            // BGRA: blue is the lowest byte of ARGB, so channel c is byte c of the colour.
            double lit = Math.Min(255, ((color >> (8 * channel)) & 0xFF) * light);
            pixels[index + channel] = (byte)Math.Round(lit + (255 - lit) * glint);
        }
        pixels[index + 3] = (byte)(color >> 24);
    }

    /// <summary>Opaque ARGB from hue, saturation and value, each 0–1.</summary>
    private static uint FromHsv(double hue, double saturation, double value)
    {
        double h = hue * 6, c = value * saturation, m = value - c;
        double x = c * (1 - Math.Abs(h % 2 - 1));
        (double r, double g, double b) = (int)h switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        return 0xFF000000u | (uint)Math.Round((r + m) * 255) << 16 | (uint)Math.Round((g + m) * 255) << 8 | (uint)Math.Round((b + m) * 255);
    }

    /// <summary>A fixed pseudo-random number in [0, 1) for a cell, a pattern and a use.</summary>
    private static double Hash(int cell, int salt, int use)
    {
        unchecked
        {
            uint h = (uint)cell * 0x8DA6B343u ^ (uint)salt * 0xD8163841u ^ (uint)use * 0xCB1AB31Fu;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            h *= 0x297A2D39u;
            h ^= h >> 15;
            return h / 4294967296.0;
        }
    }
}
