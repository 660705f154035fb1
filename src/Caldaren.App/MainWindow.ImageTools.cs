/*
 * Removes an image's background with an ONNX matting model, crops frames, auto-enhances looks,
 * finds faces to fit passport photos or centre faces, and exports pages as image files. Background
 * removal, passport fitting and face centring share the `_loading` field. Each one stores its
 * CancellationTokenSource there while it runs and clears it in a finally block, and each refuses
 * to start while the field is non-null. Heavy pixel work and model inference run in Task.Run,
 * while frame and document changes happen back on the UI thread after each await. Image export
 * uses `_work` instead and renders snapshots of the pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;
using Microsoft.ML.OnnxRuntime;

namespace Caldaren.App;

public partial class MainWindow
{
    /// <summary>
    /// Poistaa kuvan taustan tekoälymallilla. Tulos tallennetaan uutena kuvana, joka korvaa alkuperäisen
    /// kuvan ruuduissa; alkuperäinen tiedosto ei muutu.
    /// </summary>
    private async void RemoveBackground(Frame frame)
    {
        // A running cancellable job in `_loading` blocks a second one. A frame with no image has
        // nothing to process.
        if (_loading is not null || frame.Image is not { } asset)
        {
            return;
        }
        // For a frame that prints at passport size, the user must answer Yes explicitly. The
        // default button is No, so pressing Enter cancels.
        if (IsPassportFrame(frame) &&
            MessageBox.Show(
                this,
                "Tämä ruutu on passikuvan kokoinen. Passikuvaa ei saa muokata niin, että henkilön ulkonäkö muuttuu, " +
                "ja taustan poisto voi muuttaa hiusten ja kasvojen reunoja. Käytä passikuvaan kuvaa, joka on otettu " +
                "valmiiksi vaalealle ja tasaiselle taustalle.\n\nPoistetaanko tausta silti?",
                "Caldaren – passikuva",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // The operation stops if the background model is not available after the ensure step.
        if (!await EnsureModelAsync(AiModels.BackgroundRemover))
        {
            return;
        }

        BgraImage full;
        BgraImage preview;
        float[] mask;
        // Assigning the token source to `_loading` marks the job as running for the other guards
        // and gives Esc something to cancel. The finally block clears it before the token source
        // is disposed.
        using (CancellationTokenSource cancel = _loading = new CancellationTokenSource())
        {
            SetBusy(true);
            try
            {
                SetStatus("Poistetaan taustaa … tämä kestää muutaman sekunnin (Esc keskeyttää)");
                // The matting session is created on a background thread only the first time. After
                // that it is cached in `_matting` and reused by later removals.
                OnnxMatting matting = _matting ??= await Task.Run(
                    () => new OnnxMatting(_models.PathOf(AiModels.BackgroundRemover)));
                (full, BgraImage input, preview) = await Task.Run(() =>
                {
                    // All three bitmaps are decoded from one full-resolution source. The model
                    // gets a copy limited to MattingInputSide, the dialog gets a preview limited
                    // to CutoutPreviewSide, and the full copy is kept for the final alpha.
                    BitmapSource source = asset.FullResolution(0, 1);
                    return (
                        ToBgra(source),
                        ToBgra(Limit(source, MattingInputSide)),
                        ToBgra(Limit(source, CutoutPreviewSide)));
                }, cancel.Token);
                // Passing the token to Task.Run only stops work that has not started yet. The
                // explicit check on the next line discards a mask whose inference finished after
                // Esc was pressed.
                mask = await Task.Run(() => matting.Run(input), cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                SetStatus("Taustan poisto keskeytettiin. Kuva on ennallaan.");
                return;
            }
            catch (Exception exception) when (exception is OnnxRuntimeException or InvalidDataException
                || ImageAsset.IsLoadError(exception))
            {
                ShowError("Taustan poisto epäonnistui", exception);
                return;
            }
            finally
            {
                _loading = null;
                SetBusy(false);
            }
        }

        SetStatus("Säädä reunaa ja valitse tausta.");
        // The last argument is the preview-to-full scale. For example, an 800-pixel-wide preview
        // of a 4000-pixel image gives 0.2, so the dialog can relate preview pixels to full-size
        // ones.
        BackgroundChoice? choice = BackgroundDialog.Ask(this, preview, mask, (double)preview.Width / full.Width);
        if (choice is null)
        {
            SetStatus("Taustan poisto peruttiin. Kuva on ennallaan.");
            return;
        }

        ImageAsset cutout;
        (int, int, int, int)? bounds;
        // The save phase takes `_loading` again so it can also be cancelled and still blocks other
        // jobs. The dialog before it ran without the guard held.
        using (CancellationTokenSource cancel = _loading = new CancellationTokenSource())
        {
            SetBusy(true);
            try
            {
                SetStatus("Tallennetaan kuvaa ilman taustaa …");
                (string path, bounds) = await Task.Run(() =>
                {
                    // The mask is described as ModelSize × ModelSize and turned into one alpha
                    // byte per pixel of the full image, using the edge options chosen in the
                    // dialog.
                    byte[] alpha = BackgroundRemoval.Alpha(
                        mask,
                        BackgroundRemoval.ModelSize,
                        BackgroundRemoval.ModelSize,
                        full.Width,
                        full.Height,
                        choice.Options,
                        1);
                    BgraImage result = BackgroundRemoval.Apply(full, alpha, choice.Background);
                    // The new file is named after the source. For example, "beach.jpg" becomes
                    // "beach - tausta poistettu" in CutoutFolder, and the original file is never
                    // written.
                    string name = Path.GetFileNameWithoutExtension(asset.Path) + " - tausta poistettu";
                    return (
                        SaveNewImage(result, CutoutFolder, name),
                        BackgroundRemoval.SubjectBounds(alpha, full.Width, full.Height, 24));
                }, cancel.Token);
                // The saved file is loaded back as a new asset, so frames show exactly what was
                // written to disk.
                cutout = await Task.Run(() => ImageAsset.Load(path));
            }
            catch (OperationCanceledException)
            {
                SetStatus("Taustan poisto keskeytettiin. Kuva on ennallaan.");
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                || ImageAsset.IsLoadError(exception))
            {
                ShowError("Kuvan tallennus epäonnistui", exception);
                return;
            }
            finally
            {
                _loading = null;
                SetBusy(false);
            }
        }

        // Every frame using the old asset switches to the cutout. The returned list tells whether
        // the frame that started the action was one of them.
        List<Frame> replaced = ReplaceAsset(asset, cutout);
        bool cropped = false;
        // The subject crop is applied only when the user asked for it, bounds were found, and this
        // frame really received the cutout.
        if (choice.CropToSubject && bounds is { } subject && replaced.Contains(frame))
        {
            (int x, int y, int width, int height) = BackgroundDialog.SubjectCrop(subject, full.Width, full.Height);
            // Pixel bounds become fractions of the full image. For example, x = 400 and width =
            // 2000 on a 4000-pixel-wide image give a left edge of 0.1 and a right edge of 0.6.
            frame.Crop = new ImageCrop(
                (double)x / full.Width,
                (double)y / full.Height,
                (double)(x + width) / full.Width,
                (double)(y + height) / full.Height).Sanitized();
            frame.ResetCrop();
            RefreshFrame();
            RestartUndoTimer();
            cropped = true;
        }
        // The message becomes a warning only when no subject was found.
        SetStatus(
            (bounds is null
                ? "Kuvasta ei löytynyt kohdetta, joten tausta poistui kokonaan. "
                : "Tausta poistettu" + (cropped ? " ja kuva rajattu kohteen mukaan. " : ". ")) +
            "Tallennettu: " + cutout.Path + ". Alkuperäinen kuva ei muuttunut; Ctrl+Z palauttaa sen.",
            warning: bounds is null);
    }

    /// <summary>Kytkee säätöpaneelin rajaus- ja parannustoiminnot.</summary>
    private void InitEnhance()
    {
        // Each panel action is followed by RestartUndoTimer, so crops, cleared crops and page-wide
        // enhancements all reach the undo history.
        _lookPanel.CropRequested += frame =>
        {
            CropFrame(frame);
            RestartUndoTimer();
        };
        _lookPanel.CropCleared += frame =>
        {
            ClearCrop(frame);
            RestartUndoTimer();
        };
        _lookPanel.AutoEnhanceAll += () =>
        {
            AutoEnhancePage();
            RestartUndoTimer();
        };
    }

    private void CropFrame(Frame frame)
    {
        ImageAsset? image = frame.Image;
        if (image is null)
        {
            return;
        }
        int turns = frame.QuarterTurns;
        // An odd number of quarter turns swaps width and height. For example, a 4000 × 3000 image
        // with one turn is shown to the dialog as 3000 × 4000.
        bool sideways = turns % 2 == 1;
        double orientedWidth = sideways ? image.PixelHeight : image.PixelWidth;
        double orientedHeight = sideways ? image.PixelWidth : image.PixelHeight;
        // The height is clamped to 0.01 so that a zero-height frame cannot cause a division by
        // zero.
        double frameAspect = frame.Rect.Width / Math.Max(0.01, frame.Rect.Height);

        // The dialog offers to resize the frame only in a free-placement document and for an
        // unlocked frame. ApplyCrop checks the same rule again.
        bool canResizeFrame = _document.IsFree && !frame.Locked;
        CropDialog.Result? result = CropDialog.Ask(
            this,
            image.Preview(turns),
            orientedWidth,
            orientedHeight,
            frame.OrientedCrop,
            frameAspect,
            canResizeFrame,
            null);
        if (result is null)
        {
            return;
        }
        // The dialog's crop is in the rotated orientation the user saw. ApplyCrop converts it
        // back.
        ApplyCrop(frame, result.Crop, result.ResizeFrame);
    }

    /// <summary>
    /// A crop changes the frame's pixel aspect. In a free-placement project the frame can be resized
    /// to the cropped ratio. Grid-bound and locked frames keep their cell.
    /// </summary>
    internal void ApplyCrop(Frame frame, ImageCrop orientedCrop, bool resizeFrame)
    {
        // The oriented crop is mapped back into unrotated image space using the frame's quarter
        // turns before it is stored. Stored crops are always kept in that unrotated space.
        frame.Crop = orientedCrop.FromOriented(frame.QuarterTurns).Sanitized();
        frame.ResetCrop();
        // The pixel-height check guards the aspect ratio calculation against division by zero.
        if (resizeFrame && _document.IsFree && !frame.Locked && frame.ImagePixelHeight > 0)
        {
            // The ratio uses the cropped pixel size. For example, a 1200 × 800 crop gives 1.5, and
            // the frame is reshaped to that ratio within the page bounds.
            double ratio = (double)frame.ImagePixelWidth / frame.ImagePixelHeight;
            frame.Rect = CropMath.FitFrameToAspect(
                frame.Rect,
                ratio,
                _document.PageWidth,
                _document.PageHeight);
        }
        RefreshFrame();
        SetStatus(
            frame.Crop.IsFull
                ? "Rajaus poistettu."
                : $"Kuva rajattu: {frame.ImagePixelWidth} × {frame.ImagePixelHeight} pistettä.");
    }

    private void ClearCrop(Frame frame)
    {
        // Returning early for a crop that is already full avoids a needless refresh and a
        // status-free no-op.
        if (frame.Crop.IsFull)
        {
            return;
        }
        frame.Crop = ImageCrop.Full;
        frame.ResetCrop();
        RefreshFrame();
    }

    private void AutoEnhanceFrame(Frame frame)
    {
        // A null suggestion means the image could not be read. The frame's current look is then
        // left unchanged.
        ImageLook? look = ImageLooks.Suggest(frame);
        if (look is null)
        {
            SetStatus("Kuvaa ei voitu lukea.", warning: true);
            return;
        }
        frame.Look = look.Sanitized();
    }

    private void AutoEnhancePage()
    {
        // The list is materialised first, so the count in the status covers every image frame that
        // was attempted.
        List<Frame> imageFrames = _document.Frames.Where(f => f.Image is not null).ToList();
        foreach (Frame frame in imageFrames)
        {
            AutoEnhanceFrame(frame);
        }
        // The page is refreshed once after all frames, not once per frame. The final status
        // replaces any per-frame warning.
        RefreshFrame();
        SetStatus($"Automaattinen parannus tehty {imageFrames.Count} kuvalle.");
    }

    /// <summary>Is the frame, as printed, the size of a passport photo?</summary>
    private bool IsPassportFrame(Frame frame)
    {
        // The check uses the printed output rectangle rather than the on-screen frame rectangle.
        RectMm rect = _document.OutputRect(frame);
        return PassportPhoto.IsPassportSize(rect.Width, rect.Height);
    }

    /// <summary>
    /// Only files directly inside UpscaledFolder match, compared case-insensitively. Subfolders
    /// would not match.
    /// </summary>
    private static bool IsUpscaledAsset(ImageAsset asset) =>
        string.Equals(
            Path.GetDirectoryName(asset.Path),
            UpscaledFolder,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Etsii kasvot kuvasta annetulla kierrolla ja rajauksella. Haku tehdään pienennetystä kuvasta,
    /// jonka pidempi sivu on enintään 1600 pistettä.
    /// </summary>
    private async Task<(IReadOnlyList<Face> Faces, int Width, int Height)> DetectFacesAsync(
        ImageAsset image,
        int turns,
        ImageCrop crop,
        CancellationToken ct)
    {
        // The detector is built lazily off the UI thread and cached for all later searches.
        _faceDetector ??= await Task.Run(() => new FaceDetector(), ct);
        FaceDetector detector = _faceDetector;
        return await Task.Run(() =>
        {
            (_, _, int croppedWidth, int croppedHeight) = crop.ToPixels(
                image.PixelWidth,
                image.PixelHeight);
            // The scale depends on the cropped region, not the whole image. For example, a 4000 ×
            // 3000 crop with FaceDetectionSide 1600 gives 0.4, so 1600 × 1200 pixels are searched.
            // Smaller images stay at scale 1 and are never enlarged.
            double scale = Math.Min(1, (double)FaceDetectionSide / Math.Max(croppedWidth, croppedHeight));
            FormatConvertedBitmap searched = new(
                image.FullResolution(turns, scale, crop),
                PixelFormats.Bgra32,
                null,
                0);
            // Bgra32 uses four bytes per pixel, so the stride is width × 4 and the buffer is width
            // × height × 4.
            byte[] pixels = new byte[searched.PixelWidth * searched.PixelHeight * 4];
            searched.CopyPixels(pixels, searched.PixelWidth * 4, 0);
            // This check makes sure a search cancelled during decoding never runs detection on its
            // pixels.
            ct.ThrowIfCancellationRequested();
            // The searched bitmap's own size is returned, because face coordinates are relative to
            // that scaled and cropped image.
            return (
                detector.Detect(new BgraImage(pixels, searched.PixelWidth, searched.PixelHeight), FaceDetector.DefaultThreshold),
                searched.PixelWidth,
                searched.PixelHeight);
        }, ct);
    }

    /// <summary>
    /// Etsii kuvasta kasvot ja rajaa kuvan passikuvan mittojen mukaan. Jos kasvoja ei löydy, kuvaa
    /// kierretään neljänneskierros kerrallaan. Lopuksi kerrotaan, mitkä passikuvan vaatimukset eivät täyty.
    /// </summary>
    private async void FitPassport(Frame frame)
    {
        // The same `_loading` guard as background removal applies, so only one of these jobs runs
        // at a time.
        if (_loading is not null || frame.Image is not { } image)
        {
            return;
        }
        if (!IsPassportFrame(frame))
        {
            // Only a free, unlocked frame can be resized to passport size afterwards.
            if (!_document.IsFree || frame.Locked)
            {
                SetStatus(
                    "Ruutu ei ole passikuvan kokoinen (36 × 47 mm). " +
                    "Valitse pohjaksi Passikuva 36 × 47 mm.",
                    warning: true);
                return;
            }
        }
        // These defaults are overwritten by every detection attempt in the loop.
        IReadOnlyList<Face> faces = Array.Empty<Face>();
        int sourceWidth = 0;
        int sourceHeight = 0;
        int turns = frame.QuarterTurns;
        PassportFit fit;
        using CancellationTokenSource cancel = _loading = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            SetStatus("Etsitään kasvoja … (Esc keskeyttää)");
            // Rotations are tried starting from the current one. For example, with QuarterTurns =
            // 3 the order is 3, 0, 1, 2, and the first rotation that finds a face wins.
            foreach (int candidateTurns in Enumerable.Range(0, 4).Select(i => (frame.QuarterTurns + i) % 4).ToList())
            {
                (faces, sourceWidth, sourceHeight) = await DetectFacesAsync(
                    image,
                    candidateTurns,
                    ImageCrop.Full,
                    cancel.Token);
                // The rotation is recorded together with its result, so `turns` always matches the
                // width and height that the face coordinates refer to.
                turns = candidateTurns;
                if (faces.Count > 0)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("Kasvojen haku keskeytettiin.");
            return;
        }
        catch (Exception exception) when (exception is OnnxRuntimeException
            || ImageAsset.IsLoadError(exception))
        {
            ShowError("Kasvojen tunnistus epäonnistui", exception);
            return;
        }
        finally
        {
            _loading = null;
            SetBusy(false);
        }
        // If no rotation found a face, nothing about the frame is changed.
        if (faces.Count == 0)
        {
            SetStatus(
                "Kuvasta ei löytynyt kasvoja. Passikuvassa kasvojen pitää näkyä suoraan edestä. " +
                "Voit rajata kuvan itse (Rajaa kuva…).",
                warning: true);
            return;
        }
        // The user may have moved, replaced or deleted the frame while face detection was running.
        if (!_document.Frames.Contains(frame) || !ReferenceEquals(frame.Image, image))
        {
            return;
        }
        if (!IsPassportFrame(frame))
        {
            // Resize the frame to 36 × 47 mm around its current centre.
            RectMm current = frame.Rect;
            // The new rectangle keeps the same centre. Only free, unlocked frames reach this
            // point, because of the earlier check.
            frame.Rect = new RectMm(
                current.CenterX - PassportPhoto.WidthMm / 2,
                current.CenterY - PassportPhoto.HeightMm / 2,
                PassportPhoto.WidthMm,
                PassportPhoto.HeightMm);
        }

        // Only the first detected face is fitted. Any other faces are reported as a problem
        // instead.
        fit = PassportPhoto.Fit(faces[0], sourceWidth, sourceHeight);
        if (turns != frame.QuarterTurns)
        {
            frame.QuarterTurns = turns;
            // The crop belongs to this rotation, so automatic rotation must not turn the picture again.
            frame.AutoRotate = false;
        }
        // Fill mode makes the passport crop cover the whole frame.
        frame.Fit = FitMode.Fill;
        // Resizing is turned off here because the frame already has passport size. The status set
        // inside ApplyCrop is replaced just below.
        ApplyCrop(frame, fit.Crop, false);
        View.Selected = frame;
        RestartUndoTimer();

        // The fit report and the frame's current look and asset together decide between a plain
        // status and a warning.
        List<string> problems = PassportProblems(fit, faces.Count, frame);
        SetStatus(
            problems.Count == 0
                ? $"Kasvot sovitettu passikuvaan (pää noin {fit.HeadMm:0} mm). Tarkista, että päälaki ja leuka osuvat " +
                  "oransseille alueille – apuviivat näkyvät vain ruudulla, eivät tulosteessa."
                : "Kasvot sovitettu passikuvaan, mutta " +
                  string.Join("; ", problems) +
                  ". Tarkista oranssit apuviivat (eivät tulostu).",
            warning: problems.Count > 0);
    }

    /// <summary>What stops the photo from being a proper passport photo: only meaningful, fixed reasons.</summary>
    private static List<string> PassportProblems(PassportFit fit, int faceCount, Frame frame)
    {
        // Each failed check adds one Finnish clause. The caller joins them with "; " into a single
        // sentence.
        List<string> problems = new();
        if (faceCount > 1)
        {
            problems.Add($"kuvassa on {faceCount} kasvot – passikuvassa saa olla vain yksi henkilö");
        }
        if (!fit.HeadOk)
        {
            problems.Add($"pää on noin {fit.HeadMm:0} mm " +
                "(sallittu 32–36 mm), " +
                "koska kuvassa ei ole tarpeeksi tilaa pään ympärillä");
        }
        if (!fit.TopOk)
        {
            // Negative margins are shown as 0, so a head cut off at the top reads as no space
            // rather than a negative distance.
            problems.Add($"päälaen yläpuolelle jää noin {Math.Max(0, fit.TopMm):0.#} mm (vaaditaan " +
                "4–6 mm)");
        }
        if (!fit.BottomOk)
        {
            problems.Add($"leuan alle jää noin {Math.Max(0, fit.BottomMm):0.#} mm (vaaditaan " +
                "7–9 mm)");
        }
        if (!fit.CenterOk)
        {
            problems.Add($"kasvot jäävät {Math.Abs(fit.OffsetMm):0.#} mm sivuun keskeltä " +
                $"(sallittu {PassportPhoto.MaxOffsetMm:0.#} mm)");
        }
        if (!fit.StraightOk)
        {
            problems.Add($"pää on noin {Math.Abs(fit.TiltDegrees):0}° kallellaan – pään pitää olla suorassa");
        }
        // Any pixel-changing adjustment or any mat counts, whatever its size.
        if (frame.Look.ChangesPixels || frame.Look.HasMat)
        {
            problems.Add("kuvaan on tehty säätöjä tai kehys – passikuvaa ei saa muokata");
        }
        // Upscaled assets are recognised by their folder. Cutouts are recognised by IsCutoutAsset.
        if (frame.Image is { } image && IsUpscaledAsset(image))
        {
            problems.Add("kuva on suurennettu tekoälyllä – käytä passikuvaan alkuperäistä kuvaa");
        }
        if (frame.Image is { } image2 && IsCutoutAsset(image2))
        {
            problems.Add("kuvan tausta on poistettu – käytä passikuvaan alkuperäistä kuvaa");
        }
        return problems;
    }

    /// <summary>
    /// Keskittää kasvot ruutuihin siirtämällä kuvaa ruudun sisällä. Ruudut, joissa ei ole kuvaa, ohitetaan.
    /// </summary>
    /// <param name="frames">Ruudut, joiden kasvot keskitetään.</param>
    private async void CenterFaces(IReadOnlyList<Frame> frames)
    {
        // Frames without images are dropped before the busy check, so a selection with no images
        // returns without touching `_loading`.
        List<Frame> selected = new();
        selected.AddRange(frames.Where(f => f.Image is not null));
        frames = selected;
        if (_loading is not null || frames.Count == 0)
        {
            return;
        }

        int centered = 0;
        int missing = 0;
        using CancellationTokenSource cancel = _loading = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            foreach (Frame frame in frames)
            {
                // The counter shows how many frames have been handled so far, including the
                // current one, out of the frames that have images.
                SetStatus($"Etsitään kasvoja … {centered + missing + 1}/{frames.Count} (Esc keskeyttää)");
                // The image is captured before the await so that the later reference check can
                // detect a swap made during detection.
                ImageAsset? image = frame.Image;
                (IReadOnlyList<Face> faces, int sourceWidth, int sourceHeight) = await DetectFacesAsync(
                    image!,
                    frame.QuarterTurns,
                    frame.Crop,
                    cancel.Token);
                // The image can be replaced, or the frame can be removed, while detection is running.
                if (!ReferenceEquals(frame.Image, image))
                {
                    continue;
                }
                if (faces.Count == 0)
                {
                    missing++;
                    continue;
                }

                (double left, double top, double right, double bottom) = FaceFraming.HeadArea(
                    faces,
                    sourceWidth,
                    sourceHeight);
                // Peilattu ruutu näyttää kuvan käännettynä, joten kasvojen keskikohta peilataan samoin.
                double horizontal = (left + right) / 2;
                double vertical = (top + bottom) / 2;
                if (frame.FlipH)
                {
                    horizontal = 1 - horizontal;
                }
                if (frame.FlipV)
                {
                    vertical = 1 - vertical;
                }
                (double panX, double panY) = FaceFraming.CenterOn(
                    horizontal,
                    vertical,
                    frame.MatInner(_document.OutputRect(frame)),
                    frame.ImagePixelWidth,
                    frame.ImagePixelHeight,
                    frame.Fit,
                    frame.Zoom,
                    frame.PanX,
                    frame.PanY);
                // Only the pan changes. Zoom, fit mode and crop keep their values.
                frame.PanX = panX;
                frame.PanY = panY;
                centered++;
                // Refreshing after each frame lets the user see progress while the later frames
                // are still being searched.
                RefreshFrame();
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus($"Kasvojen keskitys keskeytettiin ({centered} kuvaa keskitetty).");
            return;
        }
        catch (Exception exception) when (exception is OnnxRuntimeException
            || ImageAsset.IsLoadError(exception))
        {
            ShowError("Kasvojen tunnistus epäonnistui", exception);
            return;
        }
        finally
        {
            // Refreshing and restarting the undo timer also happen on cancellation or error, so
            // frames centred before the stop are kept and recorded.
            _loading = null;
            SetBusy(false);
            RefreshFrame();
            RestartUndoTimer();
        }
        // For a single frame the message is yes or no. For several frames it gives counts. The
        // message is a warning only when nothing was centred.
        SetStatus(
            frames.Count == 1
                ? centered == 1 ? "Kasvot keskitetty ruutuun." : "Kuvasta ei löytynyt kasvoja."
                : $"Kasvot keskitetty {centered} kuvassa." +
                  (missing > 0 ? $" {missing} kuvasta ei löytynyt kasvoja." : ""),
            warning: centered == 0);
    }

    /// <summary>
    /// Asks "Are you sure you want to continue?" if one or more images will print at less than 150 dpi.
    /// </summary>
    /// <param name="pages">Tarkistettavat sivut.</param>
    /// <param name="question">Kysymyssana, esim. "Tallennetaanko".</param>
    /// <returns>True, jos heikkoja kuvia ei ole tai käyttäjä haluaa jatkaa.</returns>
    private bool ConfirmResolution(IEnumerable<PageDocument> pages, string question)
    {
        // Each entry pairs a frame with its effective dpi, across all given pages.
        List<(Frame, double)> weak =
            pages.SelectMany(p => p.WeakImages()).ToList();
        // When no image is below the threshold, the user is not asked anything.
        if (weak.Count == 0)
        {
            return true;
        }
        // The list is capped at MaxListedWeakImages lines. The image is not null here because only
        // frames with images can be weak.
        IEnumerable<string> list = weak.Take(MaxListedWeakImages).Select(w => $"• {Path.GetFileName(w.Item1.Image!.Path)} – {w.Item2:0} dpi");
        // With a cap of 5 and 8 weak images, the message adds "…ja 3 muuta".
        string more = weak.Count > MaxListedWeakImages ? $"\n…ja {weak.Count - MaxListedWeakImages} muuta" : "";
        string text =
            $"{(weak.Count == 1 ? "Yhden kuvan" : $"{weak.Count} kuvan")} tarkkuus on alle 150 dpi, " +
            $"joten {(weak.Count == 1 ? "se" : "ne")} voi näyttää rakeiselta:\n\n{string.Join("\n", list)}{more}\n\n" +
            $"Pienennä kuvaa tai käytä tarkempaa kuvaa.\n\n{question} silti?";
        return MessageBox.Show(
            this,
            text,
            "Caldaren – heikko tarkkuus",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Tallentaa nykyisen sivun tai kaikki sivut kuvatiedostoina. Useamman sivun tiedostonimiin lisätään
    /// arkin numero.
    /// </summary>
    private void ImageExport_Click(object sender, RoutedEventArgs e)
    {
        // Pages with neither images nor text are never exported.
        List<PageDocument> source = _pages.Pages.Where(PageSet.HasContent).ToList();
        if (source.Count == 0)
        {
            SetStatus("Arkilla ei ole vielä kuvia eikä tekstejä.", warning: true);
            return;
        }
        // If the current page is empty, the first page with content is used for the dialog's size
        // and size estimate.
        PageDocument current = PageSet.HasContent(_document) ? _document : source[0];
        // The dialog gets a callback so it can show an estimated file size for the options as the
        // user changes them.
        ImageExportOptions? options = Dialogs.AskImageExport(
            this,
            _settings.ImageExport,
            current.PageWidth,
            current.PageHeight,
            source.Count,
            o => EstimateImageSize(current, o));
        if (options is null)
        {
            return;
        }
        // The chosen options are saved as the new defaults even if a later check stops the export.
        _settings.ImageExport = options;
        SaveSettings();
        List<PageDocument> targets = options.AllPages ? source : new List<PageDocument> { current };

        // Only the first page that exceeds the size limit at the chosen dpi is reported, along
        // with the highest dpi that would fit it.
        PageDocument? tooBig =
            targets.FirstOrDefault(p => !options.Fits(p.PageWidth, p.PageHeight));
        if (tooBig is not null)
        {
            SetStatus(
                $"Caldaren on liian suuri kuvaksi tällä tarkkuudella. Valitse enintään " +
                $"{ImageExportOptions.MaxDpiFor(tooBig.PageWidth, tooBig.PageHeight)} dpi.",
                warning: true);
            return;
        }
        if (!ConfirmResolution(targets, "Tallennetaanko"))
        {
            return;
        }
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Filter = options.FileFilter,
            DefaultExt = options.Extension,
            FileName = _projectPath is null ? "Caldaren" : Path.GetFileNameWithoutExtension(_projectPath),
            Title = options.AllPages && targets.Count > 1
                ? "Tallenna kuvat (nimeen lisätään arkin numero)"
                : "Tallenna kuvana"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Each target page gets its own path based on its index and the total count. PathFor
        // decides how the sheet number goes into the name.
        List<string> paths = targets
            .Select((page, i) => ImageExportOptions.PathFor(dialog.FileName, i, targets.Count))
            .ToList();
        // Existing files are checked only for multi-page exports. SaveFileDialog already prompts
        // for the single file the user typed, but not for the numbered files derived from it.
        List<string> existing = targets.Count > 1
            ? paths.Where(File.Exists).ToList()
            : new List<string>();
        if (existing.Count > 0 &&
            MessageBox.Show(
                this,
                $"{existing.Count} tiedostoa on jo olemassa ja ne korvataan, esim. {Path.GetFileName(existing[0])}.\n\nKorvataanko?",
                "Caldaren",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // All checks have passed and the user has confirmed, so the actual rendering and writing
        // starts.
        ExportImages(targets, paths, options);
    }

    /// <summary>
    /// Arvio tallennettavan kuvatiedoston koosta tavuina; null, jos kuvaa ei voitu muodostaa.
    /// </summary>
    private static long? EstimateImageSize(PageDocument page, ImageExportOptions options)
    {
        // The size is measured by really rendering and encoding the page, so the estimate matches
        // the encoder's output for these options.
        try
        {
            byte[] bytes = PageRenderer.EncodeImage(
                PageRenderer.RenderBitmap(page, options.Dpi, options.EffectiveTransparent),
                options);
            return bytes.LongLength;
        }
        catch (Exception exception) when (exception is OutOfMemoryException
            or InvalidOperationException or NotSupportedException or IOException)
        {
            // Listed render and encode failures return null so that the dialog can show that no
            // estimate is available.
            return null;
        }
    }

    private async void ExportImages(
        IReadOnlyList<PageDocument> pages,
        IReadOnlyList<string> paths,
        ImageExportOptions options)
    {
        // Exports use the `_work` tracker, not `_loading`. If another tracked job is running, this
        // returns without exporting.
        if (_work.ReportBusy())
        {
            return;
        }
        // Pages are snapshotted on the UI thread; the actual rendering runs on a background thread.
        List<PageDocument> snapshot = pages.Select(PrintJob.Snapshot).ToList();
        using CancellationTokenSource cancel = _work.Begin("Kuvana tallennus", "Tallennetaan kuvaa", snapshot.Count);
        SetStatus(snapshot.Count == 1
            ? "Tallennetaan kuvaa " + Path.GetFileName(paths[0]) + "…"
            : $"Tallennetaan {snapshot.Count} kuvaa…");
        try
        {
            // Progress reports go to `_work`. The returned count is the number of files written,
            // which is fewer than the number of pages if the export was cancelled partway.
            int saved = await PrintJob.ExportImagesAsync(
                snapshot,
                paths,
                options,
                new Progress<int>(_work.Progress),
                cancel.Token);
            // A partial save is reported with how many files exist, because files already written
            // are not removed.
            if (saved < snapshot.Count)
            {
                SetStatus(saved == 0
                    ? "Kuvana tallennus keskeytettiin. Tiedostoja ei tallennettu."
                    : $"Kuvana tallennus keskeytettiin. {saved} / {snapshot.Count} kuvaa ehdittiin tallentaa.",
                    warning: true);
                return;
            }
            // For several files, only the folder of the first path is named, since all paths come
            // from one chosen file name.
            SetStatus(
                saved == 1
                    ? "Kuva tallennettu: " + paths[0]
                    : $"{saved} kuvaa tallennettu kansioon {Path.GetDirectoryName(paths[0])}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or OutOfMemoryException or InvalidOperationException or NotSupportedException)
        {
            ShowError("Kuvan tallennus epäonnistui", exception);
        }
        finally
        {
            // The tracked job always ends, after success, cancellation or a handled failure.
            _work.End();
        }
    }

    /// <summary>Frame right-click menu.</summary>
    private void InitImageMenu()
    {
        // The menu is built for the frame that was right-clicked. The second argument of the event
        // is not used.
        View.FrameMenuRequested += (frame, _) => ShowImageMenu(frame);
    }
}
