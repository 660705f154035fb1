/*
 * Detects faces with a YuNet model through ONNX Runtime. Detect scales a BGRA image into the
 * top-left of a zero-filled 640×640 BGR tensor with Prepare, runs the session, and decodes the
 * three stride outputs into Face records with Decode. Suppress then prunes overlapping boxes, and
 * Detect maps each box back to source pixels by dividing by Prepare's scale. Face's landmark
 * accessors read fixed positions from a five-point list. Decode, Suppress and Overlap are static
 * and work on plain arrays without a session. The detector owns its InferenceSession and must be
 * disposed.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Caldaren.Core;

/// <summary>Piste kuvan pikselikoordinaateissa.</summary>
public readonly record struct FacePoint(double X, double Y);

/// <summary>
/// Yksi YuNet-verkon palauttama kasvo: laatikko ja viisi kohtaa kuvapikseleinä.
/// </summary>
/// <param name="Score">Luokitus- ja kohdepisteen geometrinen keskiarvo, 0,0–1,0.</param>
/// <param name="Landmarks">Silmät, nenä ja suun kulmat tässä järjestyksessä.</param>
public sealed record Face(double X, double Y, double Width, double Height, double Score, IReadOnlyList<FacePoint> Landmarks)
{
    /// <summary>
    /// Indexing needs at least five landmarks, and a shorter list throws here.
    /// </summary>
    public FacePoint LeftEye => Landmarks[0];
    public FacePoint RightEye => Landmarks[1];
    public FacePoint Nose => Landmarks[2];
    public FacePoint MouthLeft => Landmarks[3];
    public FacePoint MouthRight => Landmarks[4];

    /// <summary>
    /// Midpoints of the two eyes and of the two mouth corners.
    /// </summary>
    public FacePoint EyeCenter => new((LeftEye.X + RightEye.X) / 2, (LeftEye.Y + RightEye.Y) / 2);
    public FacePoint MouthCenter => new((MouthLeft.X + MouthRight.X) / 2, (MouthLeft.Y + MouthRight.Y) / 2);

    /// <summary>
    /// Detect orders results by this value, and Overlap uses it for the union area.
    /// </summary>
    public double Area => Width * Height;

    /// <summary>Pään kallistus myötäpäiväpositiivisena asteina, kun y-akseli kasvaa alaspäin.</summary>
    public double TiltDegrees => Math.Atan2(RightEye.Y - LeftEye.Y, RightEye.X - LeftEye.X) * 180 / Math.PI;

    /// <summary>Sama kasvo, jonka koordinaatit on kerrottu kertoimella.</summary>
    public Face Scaled(double factor) => this with
    {
        X = X * factor,
        Y = Y * factor,
        Width = Width * factor,
        Height = Height * factor,
        Landmarks = Landmarks.Select(p => new FacePoint(p.X * factor, p.Y * factor)).ToArray()
    };
}

/// <summary>
/// YuNet-kasvojentunnistus ONNX-malliajon päälle. Malli on upotettu
/// ohjelmaan resurssina.
/// </summary>
public sealed class FaceDetector : IDisposable
{
    public const int InputSize = 640;
    public const double DefaultThreshold = 0.75;
    public const double NmsThreshold = 0.3;

    /// <summary>
    /// At a 640 input these strides give grids of 80, 40 and 20 cells per side.
    /// </summary>
    static readonly int[] Strides = [8, 16, 32];
    readonly InferenceSession _session;
    readonly string _input;

    public FaceDetector()
    {
        // Called before any session is created.
        OnnxPrivacy.DisableTelemetry();
        using Stream model = typeof(FaceDetector).Assembly.GetManifestResourceStream("Models.YuNet.onnx")
            ?? throw new InvalidOperationException("Kasvojentunnistusmalli puuttuu ohjelmasta.");
        using MemoryStream copy = new();
        // The session is built from a byte array, so the resource stream is copied fully into
        // memory first.
        model.CopyTo(copy);
        using SessionOptions options = new() { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _session = new InferenceSession(copy.ToArray(), options);
        // Only the model's first input name is used.
        _input = _session.InputMetadata.Keys.First();
    }

    /// <summary>Tunnistaa kasvot kuvasta ja palauttaa ne alueen pinta-alan mukaan suurimmasta pienimpään.</summary>
    public IReadOnlyList<Face> Detect(BgraImage image, double threshold = DefaultThreshold)
    {
        // scale is tensor pixels per source pixel.
        var (tensor, scale) = Prepare(image);
        var data = new DenseTensor<float>(tensor, [1, 3, InputSize, InputSize]);
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_input, data)]);
        // Each output tensor is flattened into a float array keyed by its name, the form that
        // Decode looks up.
        var outputs = results.ToDictionary(r => r.Name, r => r.AsTensor<float>().ToArray());
        // Decoded coordinates are in tensor pixels. A 1280×960 image gives scale 0.5, so a box at
        // x=100 maps back to x=200.
        return Decode(n => outputs[n], InputSize, InputSize, threshold)
            .Select(f => f.Scaled(1 / scale))
            .OrderByDescending(f => f.Area)
            .ToArray();
    }

    /// <summary>
    /// Tasasuhtainen pienennös 640×640-tensoriin BGR-tasoina arvoalueella 0–255.
    /// Kukin kohdepikseli on lähdepikselien keskiarvo, ja läpinäkyvyys
    /// yhdistetään valkoiseen taustaan. Skaala on kohdepikseleitä lähdepikseliä kohden.
    /// </summary>
    public static (float[] Tensor, double Scale) Prepare(BgraImage image)
    {
        int sourceWidth = image.Width;
        int sourceHeight = image.Height;
            // The smaller ratio makes the whole image fit. For 1920×1080, min(0.333, 0.593) gives
            // 640×360, and rows 360–639 stay zero.
            double scale = Math.Min((double)InputSize / sourceWidth, (double)InputSize / sourceHeight);
        // The clamp keeps at least one row and column for extremely thin images.
        int width = Math.Clamp((int)Math.Round(sourceWidth * scale), 1, InputSize);
        int height = Math.Clamp((int)Math.Round(sourceHeight * scale), 1, InputSize);
        const int plane = InputSize * InputSize;
        float[] tensor = new float[3 * plane];
        for (int row = 0; row < height; row++)
        {
            // Target row covers source rows [row/scale, (row+1)/scale). At scale 1/3, row 0
            // averages source rows 0–2. When upscaling, the span is under one pixel, so sy1 is
            // forced to sy0+1 and the nearest row is used.
            int sy0 = Math.Min(sourceHeight - 1, (int)(row / scale));
            int sy1 = Math.Clamp((int)((row + 1) / scale), sy0 + 1, sourceHeight);
            for (int column = 0; column < width; column++)
            {
                int sx0 = Math.Min(sourceWidth - 1, (int)(column / scale));
                int sx1 = Math.Clamp((int)((column + 1) / scale), sx0 + 1, sourceWidth);
                double blue = 0, green = 0, red = 0;
                for (int sy = sy0; sy < sy1; sy++)
                {
                    // Rows are packed at exactly 4 bytes per pixel, with no padding.
                    int sourceRow = sy * sourceWidth * 4;
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        int index = sourceRow + sx * 4;
                        double alpha = image.Pixels[index + 3] / 255.0;
                        // Composites over white: a fully transparent pixel becomes 255 in every
                        // channel.
                        double white = 255 * (1 - alpha);
                        blue += image.Pixels[index] * alpha + white;
                        green += image.Pixels[index + 1] * alpha + white;
                        red += image.Pixels[index + 2] * alpha + white;
                    }
                }
                // The clamps on sy1 and sx1 keep count at least 1.
                int count = (sy1 - sy0) * (sx1 - sx0);
                int target = row * InputSize + column;
                // Planar layout of blue, green and red planes matches the [1, 3, 640, 640] shape.
                tensor[target] = (float)(blue / count);
                tensor[plane + target] = (float)(green / count);
                tensor[2 * plane + target] = (float)(red / count);
            }
        }
        return (tensor, scale);
    }

    /// <summary>
    /// YuNetin kolmen tason tulosten purku: kynnyksen alittavat ehdokkaat
    /// hylätään ja päällekkäisyydet karsitaan NMS:llä.
    /// </summary>
    public static List<Face> Decode(Func<string, float[]> output, int width, int height, double threshold)
    {
        var raw = new List<Face>();
        foreach (int stride in Strides)
        {
            int w = width / stride, h = height / stride;
            float[] cls = output($"cls_{stride}"), obj = output($"obj_{stride}"), bbox = output($"bbox_{stride}"), kps = output($"kps_{stride}");
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    int i = r * w + c;
                    // Geometric mean of the clamped scores. cls 0.9 and obj 0.64 give sqrt(0.576)
                    // ≈ 0.759, which passes 0.75.
                    double score = Math.Sqrt(Math.Clamp(cls[i], 0f, 1f) * Math.Clamp(obj[i], 0f, 1f));
                    if (score < threshold) continue;
                    // Offsets are in cell units and the sizes are log-encoded. At stride 8, cell
                    // c=10 with offset 0.5 gives cx = 84.
                    float cx = (c + bbox[i * 4]) * stride, cy = (r + bbox[i * 4 + 1]) * stride;
                    double bw = Math.Exp(bbox[i * 4 + 2]) * stride, bh = Math.Exp(bbox[i * 4 + 3]) * stride;
                    // Each cell holds 10 values, x/y pairs for five points, measured from the
                    // cell's corner.
                    FacePoint[] landmarks = [.. Enumerable.Range(0, 5).Select(k => new FacePoint(
                        (kps[i * 10 + 2 * k] + c) * stride,
                        (kps[i * 10 + 2 * k + 1] + r) * stride))];
                    // Converts the centre to the top-left corner expected by Face.
                    raw.Add(new Face(cx - bw / 2, cy - bh / 2, bw, bh, score, landmarks));
                }
        }
        // Suppression runs over candidates from all three levels together.
        return Suppress(raw, NmsThreshold);
    }

    /// <summary>
    /// Ahne NMS: kasvot käydään läpi pisteiden mukaan parhaasta alkaen, ja
    /// kasvo hylätään, jos se peittää jo hyväksyttyä liikaa.
    /// </summary>
    public static List<Face> Suppress(IEnumerable<Face> faces, double iouThreshold)
    {
        var kept = new List<Face>();
        // Highest score first, with ties kept in input order. A face is kept only if its IoU with
        // every face already kept is at most the threshold.
        foreach (Face face in faces.OrderByDescending(f => f.Score))
            if (kept.All(k => Overlap(k, face) <= iouThreshold)) kept.Add(face);
        return kept;
    }

    /// <summary>IoU-luku kahdesta laatikosta: päällekkäisyyden pinta-ala jaettuna yhdiste-alalla.</summary>
    public static double Overlap(Face a, Face b)
    {
        double width = Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X);
        double height = Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y);
        // Disjoint or edge-touching boxes return 0 instead of a negative area.
        if (width <= 0 || height <= 0) return 0;
        double intersection = width * height;
        // Two 10×10 boxes offset 5 horizontally give 50 / 150 ≈ 0.333, above 0.3, so the
        // lower-scored box is dropped.
        return intersection / (a.Area + b.Area - intersection);
    }

    /// <summary>
    /// Releases the native session; the detector cannot be used afterwards.
    /// </summary>
    public void Dispose() => _session.Dispose();
}
