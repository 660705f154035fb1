// Stand-in ONNX models for Caldaren's AI features. The real networks are far too large for the
// repository and cannot be fetched everywhere the program is built and tested, so these small
// models take their place: each has the inputs and outputs the Core reads and computes its result
// from the input with a few standard operators (Conv, Sigmoid, pooling, Resize, …). They give
// plausible results on plain made-up pictures, not on real photos.
//
// - YuNet.onnx (embedded in the Core as Models.YuNet.onnx, read by FaceDetector): YuNet's input
//   "input" 1×3×640×640, BGR 0–255, and its outputs cls_8/16/32 and obj_* [1, cells, 1], bbox_*
//   [1, cells, 4] and kps_* [1, cells, 10]. Every pixel gets a skin score (warm, bright and not
//   strongly saturated). The scores are averaged over each stride's cells; a cell scores high when
//   the 3 × 3 cells around it are skin and the ring between the 5 × 5 and 7 × 7 cells around it is
//   not. So a bright, skin-toned region 2.5–5 cells across is found where it is, at the stride that
//   fits it (about 24–150 pixels of the 640 input in all; larger ones are not found). Its box is
//   centred on the skin in the 5 × 5 cells, as wide and high as the square root of its area, and
//   the five landmarks sit at fixed places in that box, like those of a face looking straight on.
// - isnet-general-use.onnx, the IS-Net stand-in (OnnxMatting): 1×3×1024×1024, ImageNet-normalised
//   RGB, → 1×1×1024×1024 logits. A pixel is subject when its palest channel is darker than
//   near-white, so a subject on a white background is cut out.
// - realesrgan-x4plus.onnx, the Real-ESRGAN stand-in (OnnxUpscaler): 1×3×H×W RGB 0–1 →
//   1×3×4H×4W by bilinear resize.
//
// The two downloadable stand-ins carry the real models' file names and get a <file>.sha256 beside
// them (sha256sum format), as the model server keeps them, so this folder can be served as a model
// server (CALDAREN_MODEL_URL) for tests and tries.
//
// Run: dotnet run --project stubs/models/Generator (writes into stubs/models, the same bytes every time).

using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

string folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath())!, ".."));

Write("YuNet.onnx", StandIns.YuNet(), checksum: false);
Write("isnet-general-use.onnx", StandIns.Matting(), checksum: true);
Write("realesrgan-x4plus.onnx", StandIns.Upscaler(), checksum: true);

void Write(string name, byte[] model, bool checksum)
{
    string path = Path.Combine(folder, name);
    File.WriteAllBytes(path, model);
    if (checksum)
        File.WriteAllText(path + ".sha256", Convert.ToHexStringLower(SHA256.HashData(model)) + "  " + name + "\n");
    Console.WriteLine($"{path} ({model.Length} bytes)");
}

static string SourcePath([CallerFilePath] string path = "") => path;

static class StandIns
{
    const int Opset = 17;

    public static byte[] YuNet()
    {
        const int size = 640;
        // Skin parts on B, G, R (0–255), each a logit: warm (R > B), not deep red (R − G small),
        // not yellow or green (G − B small), bright enough (R). Their sigmoids multiplied give the
        // skin score: light skin (255, 224, 196) scores about 0.95, white about 0.03.
        const float k = 30f / 255;
        float[] skinWeights =
        [
            -k, 0, k,
            0, k, -k,
            k, -k, 0,
            0, 0, k,
        ];
        float[] skinBias = [-0.12f * 30, 0.35f * 30, 0.35f * 30, -0.4f * 30];
        // Sums of the cell skin scores around each cell, from one 7 × 7 convolution: over 3 × 3,
        // 5 × 5 and 7 × 7 cells, and the 5 × 5 sums weighted by the column and row offsets (for
        // the region's centre).
        float[] sumWeights = new float[5 * 49];
        for (int i = 0; i < 7; i++)
            for (int j = 0; j < 7; j++)
            {
                int dy = i - 3, dx = j - 3, at = i * 7 + j;
                bool in3 = Math.Abs(dx) <= 1 && Math.Abs(dy) <= 1, in5 = Math.Abs(dx) <= 2 && Math.Abs(dy) <= 2;
                sumWeights[at] = in3 ? 1 : 0;
                sumWeights[49 + at] = in5 ? 1 : 0;
                sumWeights[2 * 49 + at] = 1;
                sumWeights[3 * 49 + at] = in5 ? dx : 0;
                sumWeights[4 * 49 + at] = in5 ? dy : 0;
            }
        // cls = 15 (mean of the 3 × 3 cells − 0.5): the middle is skin. obj = 15 (0.15 − mean of
        // the ring between the 5 × 5 and 7 × 7 cells): the region ends inside 5 × 5 cells. So a
        // region 2.5–5 cells across is found at this stride, and larger regions, corners and edges
        // are left to coarser strides.
        float[] scoreWeights = [15f / 9, 0, 0, 0, 0, 0, 15f / 24, -15f / 24, 0, 0];
        float[] scoreBias = [-7.5f, 2.25f];
        // Box: the centre of the skin in the 5 × 5 cells (plus 0.5, from the cell corner), and the
        // side the square root of its sum (logarithmic: half the log). Landmarks relative to that
        // centre, times the side: eyes at 30 % and 70 % across and 40 % down the box, nose at
        // 50 % / 60 %, mouth corners at 35 % and 65 % across and 80 % down.
        float[] boxWeights = [1, 0, 0, 0, 1, 0, 0, 0, 0.5f, 0, 0, 0.5f];
        float[] boxBias = [0.5f, 0.5f, 0, 0];
        (float X, float Y)[] points = [(0.3f, 0.4f), (0.7f, 0.4f), (0.5f, 0.6f), (0.35f, 0.8f), (0.65f, 0.8f)];
        float[] pointWeights = [.. points.SelectMany(p => new[] { 1, 0, p.X - 0.5f, 0, 1, p.Y - 0.5f })];
        float[] pointBias = [.. Enumerable.Repeat(0.5f, 10)];

        var graph = new Message()
            .Add(1, Node("Conv", ["input", "skin_w", "skin_b"], ["skin_parts"]))
            .Add(1, Node("Sigmoid", ["skin_parts"], ["skin_probs"]))
            .Add(1, Node("ReduceProd", ["skin_probs"], ["skin"], Ints("axes", 1), Int("keepdims", 1)))
            .Text(2, "yunet_stand_in")
            .Add(5, Floats("skin_w", [4, 3, 1, 1], skinWeights))
            .Add(5, Floats("skin_b", [4], skinBias))
            .Add(5, Floats("sum_w", [5, 1, 7, 7], sumWeights))
            .Add(5, Floats("score_w", [2, 5, 1, 1], scoreWeights))
            .Add(5, Floats("score_b", [2], scoreBias))
            .Add(5, Floats("box_w", [4, 3, 1, 1], boxWeights))
            .Add(5, Floats("box_b", [4], boxBias))
            .Add(5, Floats("point_w", [10, 3, 1, 1], pointWeights))
            .Add(5, Floats("point_b", [10], pointBias))
            .Add(5, Floats("one", [1], [1]))
            .Add(5, Longs("parts", [5], [1, 1, 1, 1, 1]))
            .Add(5, Longs("halves", [2], [1, 1]))
            .Add(11, Value("input", 1, 3, size, size));
        int[] strides = [8, 16, 32];
        foreach (int s in strides)
        {
            graph
                .Add(1, Node("AveragePool", ["skin"], [$"cells_{s}"], Ints("kernel_shape", s, s), Ints("strides", s, s)))
                .Add(1, Node("Conv", [$"cells_{s}", "sum_w"], [$"sums_{s}"], Ints("pads", 3, 3, 3, 3)))
                .Add(1, Node("Conv", [$"sums_{s}", "score_w", "score_b"], [$"logits_{s}"]))
                .Add(1, Node("Sigmoid", [$"logits_{s}"], [$"scores_{s}"]))
                .Add(1, Node("Split", [$"sums_{s}", "parts"], [$"sum3_{s}", $"sum5_{s}", $"sum7_{s}", $"moment_x_{s}", $"moment_y_{s}"], Int("axis", 1)))
                // At least one cell, so the side has a logarithm and the centre a divisor.
                .Add(1, Node("Max", [$"sum5_{s}", "one"], [$"mass_{s}"]))
                .Add(1, Node("Concat", [$"moment_x_{s}", $"moment_y_{s}"], [$"moments_{s}"], Int("axis", 1)))
                .Add(1, Node("Div", [$"moments_{s}", $"mass_{s}"], [$"centre_{s}"]))
                .Add(1, Node("Log", [$"mass_{s}"], [$"log_mass_{s}"]))
                .Add(1, Node("Sqrt", [$"mass_{s}"], [$"side_{s}"]))
                .Add(1, Node("Concat", [$"centre_{s}", $"log_mass_{s}"], [$"box_in_{s}"], Int("axis", 1)))
                .Add(1, Node("Conv", [$"box_in_{s}", "box_w", "box_b"], [$"box_{s}"]))
                .Add(1, Node("Concat", [$"centre_{s}", $"side_{s}"], [$"point_in_{s}"], Int("axis", 1)))
                .Add(1, Node("Conv", [$"point_in_{s}", "point_w", "point_b"], [$"points_{s}"]));
            // Each [1, C, h, w] map becomes YuNet's [1, cells, C] rows.
            foreach (var (map, output, width) in new[] { ("scores", "scores_rows", 2), ("box", "bbox", 4), ("points", "kps", 10) })
                graph
                    .Add(5, Longs($"{map}_shape_{s}", [3], [1, width, -1]))
                    .Add(1, Node("Reshape", [$"{map}_{s}", $"{map}_shape_{s}"], [$"{map}_flat_{s}"]))
                    .Add(1, Node("Transpose", [$"{map}_flat_{s}"], [$"{output}_{s}"], Ints("perm", 0, 2, 1)));
            graph.Add(1, Node("Split", [$"scores_rows_{s}", "halves"], [$"cls_{s}", $"obj_{s}"], Int("axis", 2)));
        }
        // The outputs in YuNet's order: all cls, then obj, bbox and kps.
        foreach (var (name, width) in new[] { ("cls", 1), ("obj", 1), ("bbox", 4), ("kps", 10) })
            foreach (int s in strides)
                graph.Add(12, Value($"{name}_{s}", 1, (size / s) * (size / s), width));
        return Model(graph);
    }

    public static byte[] Matting()
    {
        const int size = 1024;
        // Per channel k (t − v), where v = x · std + mean undoes BackgroundRemoval.Prepare's
        // normalisation: the channel's distance below near-white t, scaled to a logit. The largest
        // of the three (the palest channel's) is the pixel's logit, smoothed over 3 × 3 pixels.
        const float k = 60, t = 0.85f;
        float[] mean = [0.485f, 0.456f, 0.406f], std = [0.229f, 0.224f, 0.225f];
        float[] weights = new float[9];
        for (int c = 0; c < 3; c++) weights[c * 3 + c] = -k * std[c];
        float[] bias = [.. mean.Select(m => k * (t - m))];
        var graph = new Message()
            .Add(1, Node("Conv", ["input", "weights", "bias"], ["distance"]))
            .Add(1, Node("ReduceMax", ["distance"], ["palest"], Ints("axes", 1), Int("keepdims", 1)))
            .Add(1, Node("AveragePool", ["palest"], ["output"], Ints("kernel_shape", 3, 3), Ints("pads", 1, 1, 1, 1), Int("count_include_pad", 0)))
            .Text(2, "isnet_stand_in")
            .Add(5, Floats("weights", [3, 3, 1, 1], weights))
            .Add(5, Floats("bias", [3], bias))
            .Add(11, Value("input", 1, 3, size, size))
            .Add(12, Value("output", 1, 1, size, size));
        return Model(graph);
    }

    public static byte[] Upscaler()
    {
        // No roi (the empty name), scales 4 in height and width.
        var graph = new Message()
            .Add(1, Node("Resize", ["input", "", "scales"], ["output"], Choice("mode", "linear")))
            .Text(2, "realesrgan_stand_in")
            .Add(5, Floats("scales", [4], [1, 1, 4, 4]))
            .Add(11, Value("input", 1, 3, "height", "width"))
            .Add(12, Value("output", 1, 3, "height_x4", "width_x4"));
        return Model(graph);
    }

    // ONNX protobuf field numbers (onnx.proto): ModelProto ir_version 1, producer_name 2, graph 7,
    // opset_import 8; GraphProto node 1, name 2, initializer 5, input 11, output 12; NodeProto
    // input 1, output 2, op_type 4, attribute 5; AttributeProto name 1, i 3, s 4, ints 8, type 20;
    // TensorProto dims 1, data_type 2, name 8, raw_data 9; ValueInfoProto name 1, type 2.

    static byte[] Model(Message graph) => new Message()
        .Number(1, 8)
        .Text(2, "Caldaren stand-in generator")
        .Add(7, graph)
        .Add(8, new Message().Text(1, "").Number(2, Opset))
        .ToArray();

    static Message Node(string op, string[] inputs, string[] outputs, params Message[] attributes)
    {
        var node = new Message();
        foreach (string input in inputs) node.Text(1, input);
        foreach (string output in outputs) node.Text(2, output);
        node.Text(4, op);
        foreach (Message attribute in attributes) node.Add(5, attribute);
        return node;
    }

    static Message Int(string name, long value) => new Message().Text(1, name).Number(3, value).Number(20, 2);

    static Message Choice(string name, string value) => new Message().Text(1, name).Text(4, value).Number(20, 3);

    static Message Ints(string name, params long[] values)
    {
        var attribute = new Message().Text(1, name);
        foreach (long value in values) attribute.Number(8, value);
        return attribute.Number(20, 7);
    }

    static Message Floats(string name, long[] dims, float[] values) =>
        Tensor(name, dims, 1, [.. values.SelectMany(BitConverter.GetBytes)]);

    static Message Longs(string name, long[] dims, long[] values) =>
        Tensor(name, dims, 7, [.. values.SelectMany(BitConverter.GetBytes)]);

    static Message Tensor(string name, long[] dims, int type, byte[] raw)
    {
        // raw_data is little-endian, which BitConverter gives on the machines this runs on.
        var tensor = new Message();
        foreach (long dim in dims) tensor.Number(1, dim);
        return tensor.Number(2, type).Text(8, name).Bytes(9, raw);
    }

    /// <summary>A float tensor value; each dimension is a number or a symbolic name.</summary>
    static Message Value(string name, params object[] dims)
    {
        var shape = new Message();
        foreach (object dim in dims)
            shape.Add(1, dim is string symbol ? new Message().Text(2, symbol) : new Message().Number(1, Convert.ToInt64(dim)));
        var tensorType = new Message().Number(1, 1).Add(2, shape);
        return new Message().Text(1, name).Add(2, new Message().Add(1, tensorType));
    }
}

/// <summary>Just enough of the protobuf wire format: varints and length-delimited fields.</summary>
sealed class Message
{
    readonly MemoryStream _bytes = new();

    public Message Number(int field, long value)
    {
        Varint((ulong)field << 3);
        Varint((ulong)value);
        return this;
    }

    public Message Bytes(int field, byte[] data)
    {
        Varint((ulong)field << 3 | 2);
        Varint((ulong)data.Length);
        _bytes.Write(data);
        return this;
    }

    public Message Text(int field, string text) => Bytes(field, Encoding.UTF8.GetBytes(text));

    public Message Add(int field, Message message) => Bytes(field, message.ToArray());

    public byte[] ToArray() => _bytes.ToArray();

    void Varint(ulong value)
    {
        for (; value >= 0x80; value >>= 7) _bytes.WriteByte((byte)(value | 0x80));
        _bytes.WriteByte((byte)value);
    }
}
