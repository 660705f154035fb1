/*
 * Downloads AI models on demand and enlarges pictures with one of them. EnsureModelAsync accepts a
 * model that is already verified or passes verification on disk. Otherwise it asks the user, then
 * downloads with progress and cancellation through the shared _loading token source. Upscale runs
 * its checks, makes sure the model is present and creates the ONNX upscaler once. On worker
 * threads it converts the pixels, enlarges them, writes a new file and loads it, and ReplaceAsset
 * then swaps it into frames and the picture list. While _loading is set, new upscales are refused
 * and their menu items disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;
using Microsoft.ML.OnnxRuntime;

namespace Caldaren.App;

// The AI work this app does beyond photo editing: downloading an AI model and enlarging a picture.
public partial class MainWindow
{
    /// <summary>
    /// Disposes both cached sessions and forgets which models passed verification. The next
    /// EnsureModelAsync then checks the disk again, and the next Upscale builds a fresh upscaler.
    /// </summary>
    private void ReleaseModels()
    {
        _upscaler?.Dispose();
        _upscaler = null;
        _matting?.Dispose();
        _matting = null;
        _verifiedModels.Clear();
    }

    private async Task<bool> EnsureModelAsync(AiModel model)
    {
        // Fast path: this id passed verification earlier in the session and the file is still
        // installed, so VerifyAsync is not repeated.
        if (_verifiedModels.Contains(model.Id) && _models.IsInstalled(model))
            return true;

        // A model already on disk that passes verification is accepted without asking; the
        // download prompt appears only otherwise.
        if (await _models.VerifyAsync(model, CancellationToken.None))
        {
            _verifiedModels.Add(model.Id);
            return true;
        }

        // The prompt names only the download host and gives the size in megabytes, e.g. a Size of
        // 67,040,000 bytes shows as "67.0".
        string host = ModelStore.DownloadUri(model).Host;
        var answer = MessageBox.Show(this, $"{model.Purpose} käyttää tekoälymallia {model.Name}. Malli ({model.Size / 1_000_000.0:0.0} Mt) ladataan kerran " +
            $"palvelimelta {host} ja tallennetaan tälle koneelle.\n\n" +
            "Kuvat käsitellään tällä koneella, eikä niitä lähetetä minnekään. Mallin lisenssi: " + model.License + " (Työkalut > Tietoja Arkista).\n\n" +
            "Ladataanko malli nyt?", "Caldaren – tekoälymalli", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Declining downloads nothing and returns false, so the caller abandons its operation.
        if (answer != MessageBoxResult.Yes)
            return false;

        // Publishing the token source in _loading marks a long operation as running; Upscale, undo
        // steps and CaptureChange all check it.
        using var cancel = _loading = new CancellationTokenSource();
        try
        {
            SetBusy(true);
            try
            {
                // Progress created on the UI thread posts its callbacks back there, so SetStatus
                // runs on the UI thread; p is a fraction, e.g. 0.426 shows as "43 %".
                var progress = new Progress<double>(p => SetStatus($"Ladataan tekoälymallia … {p * 100:0} % (Esc keskeyttää)", false));
                await _models.DownloadAsync(ModelHttp, model, progress, cancel.Token);
                _verifiedModels.Add(model.Id);
                return true;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Reached only when this download's own token was cancelled; a
                // TaskCanceledException without that, such as an HttpClient timeout, goes to the
                // next handler and is reported as an error.
                SetStatus("Mallin lataus keskeytettiin.", false);
            }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
            {
                ShowError("Tekoälymallin lataus epäonnistui. Tarkista verkkoyhteys ja yritä uudelleen", error);
            }
            // Both handled failures end here with false; exception types not listed propagate to
            // the caller.
            return false;
        }
        finally
        {
            // Cleared before SetBusy(false), so the UI is released with no operation recorded as
            // running.
            _loading = null;
            SetBusy(false);
        }
    }

    private void ShowAbout()
    {
        // The callback runs when the user removes a model in the dialog: sessions are disposed and
        // verification forgotten before Remove deletes it, so the next use downloads it again.
        new AboutDialog(this, _models, model =>
        {
            ReleaseModels();
            _models.Remove(model);
            SetStatus("Tekoälymalli poistettu (" + model.Purpose.ToLowerInvariant() + "). Se ladataan uudelleen, kun toimintoa käytetään.", false);
        }).ShowDialog();
    }

    /// <summary>
    /// Enlarged images go to their own subfolder of the store's default folder, not next to the
    /// source.
    /// </summary>
    private static string UpscaledFolder => Path.Combine(Store.DefaultFolder, "Suurennetut");

    private static HttpClient CreateModelHttp()
    {
        // The ten-minute timeout applies to each whole request, a model download included.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Caldaren/" + UpdateController.AppVersion);
        return http;
    }

    private MenuItem UpscaleMenu(Frame frame)
    {
        var image = frame.Image!;
        var menu = new MenuItem { Header = "Suurenna tekoälyllä" };
        // One entry per factor; e.g. a 1200 × 800 image at 4× reads "4800 × 3200". Factors whose
        // result would not fit get a warning suffix and are disabled, and every entry is disabled
        // while an operation is running.
        foreach (int factor in Upscaling.Factors)
        {
            bool fits = Upscaling.Fits(image.PixelWidth, image.PixelHeight, factor);
            menu.Items.Add(Item(
                $"{factor}× ({image.PixelWidth * factor} × {image.PixelHeight * factor} pistettä){(fits ? "" : " – liian suuri")}",
                () => Upscale(frame, factor), fits && _loading is null));
        }
        return menu;
    }

    private async void Upscale(Frame frame, int factor)
    {
        // The menu may have been built earlier, so the running-operation and image checks are
        // repeated when the item is chosen.
        if (_loading is not null || frame.Image is not { } asset)
            return;
        if (!Upscaling.Fits(asset.PixelWidth, asset.PixelHeight, factor))
        {
            SetStatus($"Kuva on jo niin suuri, ettei {factor}× suurennus mahdu muistiin.", true);
            return;
        }
        // For passport-sized frames the default button is No, so pressing Enter cancels the
        // enlargement.
        if (IsPassportFrame(frame) && MessageBox.Show(this, "Tämä ruutu on passikuvan kokoinen. Passikuvaa ei saa muokata " +
            "niin, että kasvojen yksityiskohdat muuttuvat, ja tekoälysuurennus voi muuttaa niitä. " +
            "Käytä passikuvaan alkuperäistä kuvaa.\n\nSuurennetaanko silti?", "Caldaren – passikuva",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        if (!await EnsureModelAsync(AiModels.Upscaler))
            return;

        ImageAsset suurennettu;
        using (var cancel = _loading = new CancellationTokenSource())
        {
            SetBusy(true);
            try
            {
                SetStatus($"Suurennetaan kuvaa {factor}× … (Esc keskeyttää)", false);
                var progress = new Progress<double>(p =>
                    SetStatus($"Suurennetaan kuvaa {factor}× … {p * 100:0} % (Esc keskeyttää)", false));
                // Created on a worker thread only on first use, then reused until ReleaseModels
                // disposes it.
                _upscaler ??= await Task.Run(() => new OnnxUpscaler(_models.PathOf(AiModels.Upscaler)));
                // Copied to a local so the background lambda keeps this instance even if the field
                // is cleared meanwhile.
                var upscaler = _upscaler;
                // Pixel conversion, inference and encoding all run off the UI thread; progress
                // reports come back through Progress.
                string path = await Task.Run(() => UpscaleToFile(asset, factor, upscaler, progress, cancel.Token));
                // Loading the written file gives an ImageAsset with its real path and pixel size.
                suurennettu = await Task.Run(() => ImageAsset.Load(path));
            }
            catch (OperationCanceledException)
            {
                // Nothing has been written yet, so the original image is untouched.
                SetStatus("Suurennus keskeytettiin. Kuva on ennallaan.", false);
                return;
            }
            catch (Exception error) when (error is OnnxRuntimeException or InvalidDataException ||
                                          ImageAsset.IsLoadError(error))
            {
                ShowError("Kuvan suurennus epäonnistui", error);
                return;
            }
            finally
            {
                // Runs before the using block disposes the token source, whether the run
                // succeeded, was cancelled or failed.
                _loading = null;
                SetBusy(false);
            }
        }

        var replaced = ReplaceAsset(asset, suurennettu);
        // The dpi note is added only if this frame was among those switched to the new image.
        string tarkkuus = replaced.Contains(frame) ? $" Tarkkuus nyt {_document.ResolutionOf(frame):0} dpi." : "";
        SetStatus($"Kuva suurennettu {factor}× ({asset.PixelWidth} × {asset.PixelHeight} → " +
                  $"{suurennettu.PixelWidth} × {suurennettu.PixelHeight} pistettä).{tarkkuus} " +
                  $"Tallennettu: {suurennettu.Path}. Alkuperäinen kuva ei muuttunut; Ctrl+Z palauttaa sen.", false);
    }

    // Frames that showed the old image are pointed at the new file, keeping their size so the
    // larger image pixels are packed more densely and the print comes out sharper. When the
    // source is in the picture list, its place is taken by the enlarged one. The undo timer is
    // restarted, so Ctrl+Z restores the original image.
    private List<Frame> ReplaceAsset(ImageAsset old, ImageAsset replacement)
    {
        // Matches by reference across every page, so each frame showing this exact asset is
        // redirected.
        var frames = _pages.Pages.SelectMany(p => p.Frames).Where(f => f.Image == old).ToList();
        foreach (var frame in frames)
            frame.Image = replacement;
        int at = ImageList.Items.IndexOf(old);
        // Selection is read before removal, because removing the item drops it from SelectedItems.
        bool selected = ImageList.SelectedItems.Contains(old);
        if (at >= 0)
        {
            // Removing and inserting at the same index keeps the list order.
            ImageList.Items.RemoveAt(at);
            ImageList.Items.Insert(at, replacement);
            if (selected)
                ImageList.SelectedItems.Add(replacement);
        }
        else
        {
            // A source that was not in the list gets the enlarged image appended at the end.
            ImageList.Items.Add(replacement);
        }
        UpdateListButtons();
        RefreshAll();
        RestartUndoTimer();
        return frames; // these frames now point at replacement
    }

    // Runs on a background thread. The source file itself is never touched.
    private static string UpscaleToFile(ImageAsset asset, int factor, OnnxUpscaler upscaler, IProgress<double> progress,
                                        CancellationToken cancel)
    {
        // Converting to 32-bit BGRA makes every pixel 4 bytes, so the buffer and stride have no
        // padding: a 1000 × 500 image needs 2,000,000 bytes with a stride of 4000.
        var source = new FormatConvertedBitmap(asset.FullResolution(0, 1.0), PixelFormats.Bgra32, null, 0);
        byte[] pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        var result = Upscaling.Upscale(new BgraImage(pixels, source.PixelWidth, source.PixelHeight), factor,
            upscaler.Run, progress, cancel);
        // E.g. "beach.jpg" at 2× becomes the base name "beach - suurennettu 2x"; SaveNewImage adds
        // the extension.
        return SaveNewImage(result, UpscaledFolder, $"{Path.GetFileNameWithoutExtension(asset.Path)} - suurennettu {factor}x");
    }

    // Images without transparency are saved as JPEG, the rest as PNG. The file is written under a
    // temporary name first, so a failed save leaves no half-written image behind.
    private static string SaveNewImage(BgraImage result, string folder, string name)
    {
        bool alpha = result.HasAlpha;
        // The bitmap is tagged at 96 dpi; the stride matches the 4-byte BGRA rows of
        // result.Pixels.
        var bitmap = BitmapSource.Create(result.Width, result.Height, 96, 96, PixelFormats.Bgra32, null,
            result.Pixels, result.Width * 4);
        BitmapEncoder encoder = alpha ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 95 };
        // JPEG cannot hold alpha, so opaque images are converted to 24-bit BGR before encoding.
        encoder.Frames.Add(BitmapFrame.Create(alpha ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
        Directory.CreateDirectory(folder);
        string extension = alpha ? ".png" : ".jpg";
        string path = Path.Combine(folder, name + extension);
        // Name clashes get numbered suffixes starting at 2: if "x.jpg" exists, "x (2).jpg" is
        // tried, then "x (3).jpg".
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{name} ({n}){extension}");
        string temp = path + ".tmp";
        try
        {
            using (var stream = File.Create(temp))
                encoder.Save(stream);
            // File.Move without overwrite throws if another file took the name after the existence
            // check, and the catch then removes the temporary file.
            File.Move(temp, path);
        }
        catch
        {
            try
            {
                // A temporary file that cannot be deleted is left in place, so the save error is
                // still rethrown.
                File.Delete(temp);
            }
            catch (IOException)
            {
            }
            throw;
        }
        return path;
    }

    /// <summary>
    /// Always the page document currently shown by _pages.
    /// </summary>
    private PageDocument _document => _pages.Current;

    private LengthUnit Unit => _settings.Unit;
}
