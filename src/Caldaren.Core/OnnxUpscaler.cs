/*
 * Wraps an ONNX Runtime session as a per-tile model. The constructor first turns telemetry off
 * once per process, then loads the model with full graph optimisation, and Run feeds one NCHW
 * float tensor to the model's first input and returns its first output as a flat array.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Caldaren.Core;

/// <summary>
/// ONNX Runtimen telemetria kytketään pois kerran prosessia kohden.
/// </summary>
public static class OnnxPrivacy
{
    static readonly Lock Gate = new();
    /// <summary>
    /// Read and set only inside Gate, so concurrent callers turn telemetry off exactly once.
    /// </summary>
    static bool _done;

    /// <summary>Asettaa ympäristömuuttujan ja kytkee ajonaikaisen telemetrian pois.</summary>
    public static void DisableTelemetry()
    {
        using (Gate.EnterScope())
        {
            if (_done) return;
            Environment.SetEnvironmentVariable("ORT_DISABLE_TELEMETRY", "1");
            OrtEnv.Instance().DisableTelemetryEvents();
            _done = true;
        }
    }
}

public sealed class OnnxUpscaler : IDisposable
{
    readonly InferenceSession _session;
    readonly string _input;

    public OnnxUpscaler(string modelPath)
    {
        OnnxPrivacy.DisableTelemetry();
        using var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _session = new InferenceSession(modelPath, options);
        // Only the first declared input is used, and Run feeds the tensor under that name.
        _input = _session.InputMetadata.Keys.First();
    }

    /// <summary>Ajaa mallin yhdelle palalle: R/G/B-tasot `NCHW`-muodossa `[1, 3, height, width]`.</summary>
    public float[] Run(float[] planes, int width, int height)
    {
        var tensor = new DenseTensor<float>(planes, [1, 3, height, width]);
        using var output = _session.Run([NamedOnnxValue.CreateFromTensor(_input, tensor)]);
        // Read before the using disposes the results. Upscaling expects 3 × (4·width) × (4·height)
        // values here and rejects any other length.
        return output[0].AsTensor<float>().ToArray();
    }

    public void Dispose() => _session.Dispose();
}
