using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Caldaren.Core;

/// <summary>Runs the IS-Net matting model: one normalized image in, a soft subject mask out —
/// the whole frame is passed, so hair/fur/foliage survive.</summary>
public sealed class OnnxMatting : IDisposable
{
    readonly InferenceSession _session;
    readonly string _input;

    public OnnxMatting(string modelPath)
    {
        OnnxPrivacy.DisableTelemetry();
        using var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _session = new InferenceSession(modelPath, options);
        // Takes the first declared input name, so the model must have a single image input.
        _input = _session.InputMetadata.Keys.First();
    }

    public float[] Run(BgraImage image)
    {
        var tensor = new DenseTensor<float>(BackgroundRemoval.Prepare(image), [1, 3, BackgroundRemoval.ModelSize, BackgroundRemoval.ModelSize]);
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_input, tensor)]);
        // Only the first output is read; it is treated as logits and turned into a 0 to 1 mask.
        return BackgroundRemoval.Sigmoid(results[0].AsTensor<float>().ToArray());
    }

    public void Dispose() => _session.Dispose();
}
