/*
 * Serves the model files that sit beside the test binaries from a local file server and points
 * CALDAREN_MODEL_URL at it, so ModelStore downloads, verifies and removes models in a fresh
 * temporary folder. The other tests run the models on plain made-up pictures through the upscaler,
 * matting and face detector. Each test gets its own server, client and folder, and Dispose
 * restores the variable and deletes the folder.
 */
using System.Net.Http;

namespace Caldaren.Core.Tests;

/// <summary>ModelStore against a model server on 127.0.0.1, and the stand-in models in the Core's own code.</summary>
[Collection("Environment")]
public sealed class AiModelTests : IDisposable
{
    static readonly string Models = Path.Combine(AppContext.BaseDirectory, "models");
    readonly FileServer _server = new();
    readonly HttpClient _http = new();
    readonly string _folder = Path.Combine(Path.GetTempPath(), "caldaren-mallit-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The field initialiser runs before the constructor sets the variable, so this keeps the value
    /// to restore; the variable is process-wide, hence the shared test collection.
    /// </summary>
    readonly string? _oldUrl = Environment.GetEnvironmentVariable("CALDAREN_MODEL_URL");
    readonly ModelStore _store;

    public AiModelTests()
    {
        // Each file is served under /mallit/ with its own name, so a model and its .sha256 file
        // reach the store from the same base address.
        foreach (string file in Directory.GetFiles(Models))
            _server.Files["/mallit/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
        // A base address without the closing slash, as a user might set it.
        Environment.SetEnvironmentVariable("CALDAREN_MODEL_URL", _server.Root + "mallit");
        _store = new ModelStore(_folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CALDAREN_MODEL_URL", _oldUrl);
        _server.Dispose();
        _http.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>
    /// Starts from all bytes 255, a white opaque picture, and paints only the subject rectangle;
    /// channels are written in BGRA order, so blue goes first and alpha stays 255.
    /// </summary>
    static BgraImage Picture(int width, int height, (int X, int Y, int Width, int Height) subject, byte r, byte g, byte b)
    {
        byte[] pixels = new byte[width * height * 4];
        Array.Fill(pixels, (byte)255);
        for (int y = subject.Y; y < subject.Y + subject.Height; y++)
            for (int x = subject.X; x < subject.X + subject.Width; x++)
                (pixels[(y * width + x) * 4], pixels[(y * width + x) * 4 + 1], pixels[(y * width + x) * 4 + 2]) = (b, g, r);
        return new BgraImage(pixels, width, height);
    }

    [Fact]
    public async Task ModelIsDownloadedWithProgressVerifiedAndRemoved()
    {
        var progress = new Recorder();
        await _store.DownloadAsync(_http, AiModels.BackgroundRemover, progress, default);
        Assert.True(_store.IsInstalled(AiModels.BackgroundRemover));
        Assert.True(await _store.VerifyAsync(AiModels.BackgroundRemover, default));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Models, "isnet-general-use.onnx")), File.ReadAllBytes(_store.PathOf(AiModels.BackgroundRemover)));
        // Progress starts at exactly 0 and ends at exactly 1, and matching its sorted copy shows
        // it never goes down.
        Assert.Equal((0, 1), (progress.Values[0], progress.Values[^1]));
        Assert.Equal(progress.Values.Order(), progress.Values);

        _store.Remove(AiModels.BackgroundRemover);
        Assert.False(_store.IsInstalled(AiModels.BackgroundRemover));
        Assert.False(await _store.VerifyAsync(AiModels.BackgroundRemover, default));
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task ChecksumMismatchIsRefused()
    {
        // The server's checksum belongs to another file: nothing is installed and no temporary file stays.
        _server.Files["/mallit/realesrgan-x4plus.onnx.sha256"] = _server.Files["/mallit/isnet-general-use.onnx.sha256"];
        await Assert.ThrowsAsync<InvalidDataException>(() => _store.DownloadAsync(_http, AiModels.Upscaler, new Recorder(), default));
        Assert.Empty(Directory.GetFiles(_folder));

        // An installed file changed afterwards no longer verifies.
        await _store.DownloadAsync(_http, AiModels.BackgroundRemover, new Recorder(), default);
        File.AppendAllText(_store.PathOf(AiModels.BackgroundRemover), "x");
        Assert.False(await _store.VerifyAsync(AiModels.BackgroundRemover, default));
    }

    [Fact]
    public async Task DownloadedUpscalerEnlargesFourTimes()
    {
        await _store.DownloadAsync(_http, AiModels.Upscaler, new Recorder(), default);
        using var upscaler = new OnnxUpscaler(_store.PathOf(AiModels.Upscaler));
        BgraImage result = Upscaling.Upscale(Picture(40, 30, (0, 0, 20, 30), 200, 100, 50), 4, upscaler.Run);
        Assert.Equal((160, 120), (result.Width, result.Height));
        // Well inside the coloured half the colour is kept, in BGRA order.
        int at = (60 * 160 + 20) * 4;
        // Output row 60, column 20 maps back to source pixel about (5, 15), five columns inside
        // the painted half at source columns 0–19 (output 0–79), so blending with the white does
        // not reach it.
        Assert.Equal(new byte[] { 50, 100, 200, 255 }, result.Pixels[at..(at + 4)]);
    }

    [Fact]
    public void MattingMaskCutsOutTheSubject()
    {
        BgraImage picture = Picture(300, 200, (120, 60, 100, 80), 180, 40, 30);
        using var matting = new OnnxMatting(Path.Combine(Models, "isnet-general-use.onnx"));
        byte[] alpha = BackgroundRemoval.Alpha(matting.Run(picture), 1024, 1024, 300, 200, new MattingOptions());
        BgraImage cutout = BackgroundRemoval.Apply(picture, alpha);
        // The white corner pixel must be fully transparent and the pixel at (170, 100), inside the
        // subject at X 120–219 and Y 60–139, fully opaque.
        Assert.Equal((0, 255), (cutout.Pixels[3], cutout.Pixels[(100 * 300 + 170) * 4 + 3]));
        var (x, y, width, height) = BackgroundRemoval.SubjectBounds(alpha, 300, 200)!.Value;
        // The ranges let the bounds grow up to three pixels outward on each side of the painted
        // rectangle, but never shrink inside it.
        Assert.InRange(x, 117, 120);
        Assert.InRange(y, 57, 60);
        Assert.InRange(width, 100, 106);
        Assert.InRange(height, 80, 86);
    }

    [Fact]
    public void EmbeddedFaceModelFindsTheFaceAndPassportFitFramesIt()
    {
        // A light skin-toned square of 120 pixels on white, centred at (400, 360).
        using var detector = new FaceDetector();
        IReadOnlyList<Face> faces = detector.Detect(Picture(800, 1000, (340, 300, 120, 120), 224, 172, 140));
        Face face = Assert.Single(faces);
        // Centre and width may be a few pixels off: within 5 of (400, 360), and width within 10 of
        // 120.
        Assert.InRange(face.X + face.Width / 2, 395, 405);
        Assert.InRange(face.Y + face.Height / 2, 355, 365);
        Assert.InRange(face.Width, 110, 130);

        PassportFit fit = PassportPhoto.Fit(face, 800, 1000);
        Assert.True(fit.AllOk);
        // Crop edges are fractions of the image, so they are multiplied by 800 and 1000 to compare
        // in pixels; the crop is centred on the face and reaches above its top at 300 and below
        // its bottom at 420.
        Assert.InRange((fit.Crop.Left + fit.Crop.Right) / 2 * 800, 395, 405);
        Assert.True(fit.Crop.Top * 1000 < 300 && fit.Crop.Bottom * 1000 > 420);

        // A head too tall for a 300 × 391 image: the frame is shrunk to the image's full height,
        // where 47 × (391 / 47) rounds a hair above 391.
        Face large = new(0, 0, 300, 391, 1,
            [new(120, 160), new(180, 160), new(150, 200), new(130, 250), new(170, 250)]);
        PassportFit shrunk = PassportPhoto.Fit(large, 300, 391);
        Assert.False(shrunk.HeadOk);
        Assert.Equal((0, 1), (shrunk.Crop.Top, shrunk.Crop.Bottom));
    }
}
