/*
 * Acts on several selected frames at once (align, distribute, match size, restack, lock, delete,
 * copy look) and builds the context menu for these actions. It also pastes images from the system
 * clipboard, keeps the paper-size list and can fit the paper to a single image. Small bitmap
 * helpers convert or downscale images. Every group action reads the live selection through Group,
 * and the first selected frame is the reference for size matching and look copying. Pasting relies
 * on RememberInternalCopy having stored the clipboard sequence number, so the app can tell its own
 * copies apart from content placed there by other programs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Printing;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldaren.Core;
using WpfApplication = System.Windows.Application;
using WpfImage = System.Windows.Controls.Image;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Caldaren.App;

/// <summary>Päänäkymä: paperileiska, kuvien tuonti ja kopio/taulu-valinnat.</summary>
public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    /// <summary>
    /// Backing field for the _work property, which creates the BackgroundWork instance on first
    /// access.
    /// </summary>
    private BackgroundWork? _workField;
    /// <summary>
    /// Clipboard sequence number recorded at the last in-app copy. HasExternalImage compares the
    /// current number against it.
    /// </summary>
    private uint _internalCopySequence;
    private const int MattingInputSide = 2048;
    private const int CutoutPreviewSide = 900;
    private OnnxMatting? _matting;
    private const int FaceDetectionSide = 1600;
    private FaceDetector? _faceDetector;
    private const int MaxListedWeakImages = 6;
    private const double OriginalSizeDpi = 300.0;
    private LookClip? _lookClip;
    private PrintController? _printField;
    private const string OpenFilter = "Caldaren-työ|*.ark;*.caldaren";
    private const string SaveFilter = "Caldaren-työ, kuvat mukana|*.ark";
    private string? _projectPath;
    private PackageCache? _packageCache;
    private bool _keepOldFormat;
    private ProjectSnapshot? _savedState;
    private RecoveryStore? _recovery;
    private DispatcherTimer? _autoSaveTimer;
    private const string TemplateFilter = "Caldaren-pohja|*.arp";
    private string? _templatePath;
    private bool _restoring;
    private DispatcherTimer? _undoTimer;
    private UpdateController? _updates;
    private OnnxUpscaler? _upscaler;
    private readonly AppSettings _settings;
    private readonly List<Template> _userTemplates;
    private CancellationTokenSource? _loading;
    private bool _updating;
    private WpfPoint _dragStart;
    private ImageAsset? _dragAsset;
    private TextItem? _textClipboard;
    private const double CopyGapMm = 3.0;
    private Frame? _clipboard;
    private bool _statusWarning;

    /// <summary>
    /// Selection as reported by the view. Index 0 is the reference frame for MatchGroupSize,
    /// CopyLookToGroup and LookTransferMenu.
    /// </summary>
    private IReadOnlyList<Frame> Group => View.SelectedFrames;

    private void AlignGroup(AlignMode mode)
    {
        var frames = Group;
        // Fewer than two frames gives nothing to align, so the method returns without a status
        // message.
        if (frames.Count < 2) return;
        Apply(frames, ArrangeTools.Align(frames.Select(f => f.Rect).ToList(), mode));
    }

    private void DistributeGroup(bool horizontal)
    {
        var frames = Group;
        if (frames.Count < 3)
        {
            // With fewer than three frames the user gets a warning instead of a layout change. The
            // menu also disables these entries below three.
            SetStatus("Tasavälijakoon tarvitaan vähintään kolme kuvaa.", true);
            return;
        }
        Apply(frames, ArrangeTools.Distribute(frames.Select(f => f.Rect).ToList(), horizontal));
    }

    private void MatchGroupSize(SameSize mode)
    {
        var frames = Group;
        if (frames.Count < 2) return;
        // Every rectangle is matched against the first selected frame's rectangle, according to
        // the chosen mode.
        Apply(frames, ArrangeTools.MatchSize(
            frames.Select(f => f.Rect).ToList(), frames[0].Rect, mode));
    }

    private static void Apply(IReadOnlyList<Frame> frames, IReadOnlyList<RectMm> rects)
    {
        // The rects list is index-aligned with frames and must have at least frames.Count entries.
        // Locked frames are still passed to the computation, but they keep their old rectangle
        // here.
        for (int i = 0; i < frames.Count; i++)
        {
            if (!frames[i].Locked) frames[i].Rect = rects[i];
        }
    }

    private void RemoveGroup()
    {
        // Loops over a copy so that removing frames from the document cannot disturb the
        // enumeration of the selection. The selection is cleared afterwards, so no deleted frame
        // stays selected.
        foreach (var frame in Group.ToList()) _document.Frames.Remove(frame);
        View.ClearSelection();
    }

    private void CopyLookToGroup()
    {
        // Every selected frame, including the first, gets the first frame's Look value. An empty
        // selection would throw here.
        var look = Group[0].Look;
        foreach (var frame in Group) frame.Look = look;
        SetStatus("Korostetun kuvan säädöt kopioitu valittuihin kuviin.", false);
    }

    private void LockGroup(bool locked)
    {
        foreach (var frame in Group) frame.Locked = locked;
    }

    private void MoveGroupInStack(bool toFront)
    {
        // List order in _document.Frames is the stacking order, and the end of the list is the
        // front. For example, with [A,B,C,D] and selection [B,D], toFront gives [A,C,B,D] and the
        // opposite gives [B,D,A,C]. Selection order is kept within the moved block.
        var frames = Group.ToList();
        foreach (var frame in frames) _document.Frames.Remove(frame);
        if (toFront) _document.Frames.AddRange(frames);
        else _document.Frames.InsertRange(0, frames);
    }

    private void BuildGroupMenu(System.Windows.Controls.ContextMenu menu)
    {
        var items = menu.Items;
        int count = Group.Count;
        // Disabled header that only shows how many frames are selected.
        items.Add(new MenuItem { Header = $"{count} kuvaa valittu", IsEnabled = false });
        items.Add(new System.Windows.Controls.Separator());

        var align = new MenuItem { Header = "Tasaa" };
        align.Items.Add(Item("Vasemmalle", () => AlignGroup(AlignMode.Left)));
        align.Items.Add(Item("Keskelle (vaaka)", () => AlignGroup(AlignMode.CenterHorizontal)));
        align.Items.Add(Item("Oikealle", () => AlignGroup(AlignMode.Right)));
        align.Items.Add(new System.Windows.Controls.Separator());
        align.Items.Add(Item("Ylös", () => AlignGroup(AlignMode.Top)));
        align.Items.Add(Item("Keskelle (pysty)", () => AlignGroup(AlignMode.CenterVertical)));
        align.Items.Add(Item("Alas", () => AlignGroup(AlignMode.Bottom)));
        items.Add(align);

        var distribute = new MenuItem { Header = "Jaa tasavälein" };
        // Distribution entries are enabled only from three frames up, matching the check in
        // DistributeGroup.
        distribute.Items.Add(Item("Vaakasuunnassa", () => DistributeGroup(true), count >= 3));
        distribute.Items.Add(Item("Pystysuunnassa", () => DistributeGroup(false), count >= 3));
        items.Add(distribute);

        var same = new MenuItem { Header = "Sama koko kuin korostetulla kuvalla" };
        same.Items.Add(Item("Leveys", () => MatchGroupSize(SameSize.Width)));
        same.Items.Add(Item("Korkeus", () => MatchGroupSize(SameSize.Height)));
        same.Items.Add(Item("Leveys ja korkeus", () => MatchGroupSize(SameSize.Both)));
        items.Add(same);

        items.Add(new System.Windows.Controls.Separator());
        items.Add(Item("Käytä korostetun kuvan säätöjä kaikkiin", CopyLookToGroup));
        items.Add(LookTransferMenu(Group[0], () => Group));
        items.Add(Item("Tuo eteen", () => MoveGroupInStack(true)));
        items.Add(Item("Vie taakse", () => MoveGroupInStack(false)));
        // Evaluated when the menu is built. If every frame is already locked, the entry shows a
        // check and unlocks all of them; otherwise it locks all of them.
        bool allLocked = Group.All(f => f.Locked);
        items.Add(Item("Lukitse paikalleen", () => LockGroup(!allLocked), check: allLocked));
        items.Add(new System.Windows.Controls.Separator());
        items.Add(Item($"Poista {count} kuvaa arkilta", RemoveGroup, gesture: "Del"));
    }

    /// <summary>
    /// Created lazily on first use and wired to the cancel button and the status line.
    /// </summary>
    private BackgroundWork _work => _workField ??= new BackgroundWork(BackgroundButton, SetStatus);

    private void CancelBackground_Click(object sender, RoutedEventArgs e) => _work.Cancel();

    /// <summary>Kansio, johon leikepöydältä liitetyt kuvat tallennetaan.</summary>
    private static string PastedFolder => Path.Combine(Store.DefaultFolder, "Liitetyt");

    /// <summary>
    /// Call this after the app writes its own frame or text copy. A later clipboard write by any
    /// program changes the sequence number and makes an external image count again.
    /// </summary>
    private void RememberInternalCopy() => _internalCopySequence = GetClipboardSequenceNumber();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    private bool HasExternalImage()
    {
        // An internal frame or text copy wins as long as the clipboard has not changed since that
        // copy.
        if ((_clipboard != null || _textClipboard != null)
            && GetClipboardSequenceNumber() == _internalCopySequence)
        {
            return false;
        }

        try
        {
            // Accepts a bitmap, a PNG clipboard format, or a file list holding at least one
            // existing image file.
            return WpfClipboard.ContainsImage() || WpfClipboard.ContainsData("PNG")
                || ClipboardImageFiles().Count > 0;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false; // leikepöytä lukittu toisen ohjelman hetkellisesti
        }
    }

    /// <summary>
    /// True when there is an internal frame copy, an internal text copy, or an external image.
    /// </summary>
    private bool CanPaste => _clipboard != null || _textClipboard != null || HasExternalImage();

    /// <summary>Leikepöydän paikalliset kuvatiedostot (media-tiedostojen Ctrl+C tai Tiedostonhallinta).</summary>
    private static List<string> ClipboardImageFiles() =>
        WpfClipboard.ContainsFileDropList()
            ? WpfClipboard.GetFileDropList().OfType<string>()
                .Where(f => ImageAsset.Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase) && File.Exists(f))
                .ToList()
            : new List<string>();

    /// <summary>Liittää leikepöydän kuvatiedostot tai kuvan; pelkkä kuva tallennetaan ensin Liitetyt-kansioon.</summary>
    private async void PasteExternal()
    {
        // File lists take priority: the bitmap is read only when no image files are on the
        // clipboard. The clipboard read errors listed in the filter end with one shared status
        // message.
        List<string> files;
        BitmapSource? image = null;
        try
        {
            files = ClipboardImageFiles();
            if (files.Count == 0) image = ReadClipboardImage();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or NotSupportedException
            or FileFormatException or InvalidOperationException)
        {
            SetStatus("Leikepöydän kuvaa ei voitu lukea. Kopioi kuva uudelleen.", true);
            return;
        }
        if (files.Count > 0)
        {
            // Image files are imported from where they already are. Only a raw bitmap is first
            // saved to disk further below.
            PlaceAssets(await ImportFilesAsync(files));
            View.Focus();
            return;
        }
        if (image == null) { SetStatus("Leikepöydällä ei ole kuvaa.", true); return; }

        string file;
        // A bitmap must become a real file before it can be imported like any other asset.
        try { file = SavePastedImage(image, PastedFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ShowError("Leikepöydän kuvan tallennus epäonnistui", ex);
            return;
        }
        PlaceAssets(await ImportFilesAsync(new[] { file }));
        View.Focus();
        // Jos kuvan yhteydessä on jo annettu varoitus (esimerkiksi pikkukuva), sitä ei peitetä varmuudella.
        if (!_statusWarning) SetStatus("Kuva liitetty leikepöydältä ja tallennettu: "
            + file
            + ". Työtiedostoon (.ark) kuva tallentuu mukaan.", false);
    }

    /// <summary>
    /// Lukee leikepöydältä PNG-kuvan, tai sen puuttuessa tavallisen bittikarttakuvan.
    /// </summary>
    private static BitmapSource? ReadClipboardImage()
    {
        // PNG data is tried first and decoded with its own pixel format. OnLoad decodes fully, so
        // the result does not depend on the stream afterwards.
        if (WpfClipboard.ContainsData("PNG") && WpfClipboard.GetData("PNG") is MemoryStream stream)
        {
            return BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
        }

        var bitmap = WpfClipboard.GetImage();
        if (bitmap == null) return null;
        // The plain bitmap fallback is converted to Bgr32, which has no alpha channel. It is
        // frozen before being returned.
        var converted = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        converted.Freeze();
        return converted;
    }

    /// <summary>Tallentaa kopioidun kuvan Liitetyt-kansioon, jotta se säilyy työtiedostossa.</summary>
    internal static string SavePastedImage(System.Windows.Media.Imaging.BitmapSource image, string folder)
    {
        Directory.CreateDirectory(folder);
        // Names have one-second resolution, so a second paste in the same second gets " (2)", then
        // " (3)", and so on.
        var baseName = $"Liitetty {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
        var file = Path.Combine(folder, baseName + ".png");
        for (int n = 2; File.Exists(file); n++) file = Path.Combine(folder, $"{baseName} ({n}).png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // The PNG is written to a .tmp file and then renamed, so an interrupted write never leaves
        // a half-written file under the final name.
        var partial = file + ".tmp";
        using (var output = File.Create(partial)) encoder.Save(output);
        File.Move(partial, file);
        return file;
    }

    private List<PaperSize> PaperChoices()
    {
        // Built-in sizes come first. Stored custom names that fail to parse, or that equal a size
        // already listed, are skipped.
        var all = new List<PaperSize>(PaperSize.All);
        foreach (var name in _settings.CustomPapers)
        {
            var size = PaperSize.TryParseCustom(name);
            if (size != null && !all.Contains(size)) all.Add(size);
        }
        // Työn nykyinen paperikoko näkyy listassa, vaikka sitä ei olisi tallennettu.
        if (!all.Contains(_document.Paper)) all.Add(_document.Paper);
        return all;
    }

    /// <summary>
    /// Compares by parsed size, not by stored text.
    /// </summary>
    private bool IsSavedPaper(PaperSize paper) =>
        _settings.CustomPapers.Any(n => PaperSize.TryParseCustom(n) == paper);

    private void RefreshPaperChoices()
    {
        PaperBox.ItemsSource = PaperChoices();
        PaperBox.SelectedItem = _document.Paper;
        // The save/remove button appears only for custom sizes. Its label and tooltip switch
        // depending on whether the size is already stored.
        SavePaperButton.Visibility = _document.Paper.IsCustom ? Visibility.Visible : Visibility.Collapsed;
        SavePaperButton.Content = IsSavedPaper(_document.Paper) ? "Poista koko" : "Tallenna koko";
        SavePaperButton.ToolTip = IsSavedPaper(_document.Paper)
            ? "Poistaa tämän koon paperilistasta (työn caldaren säilyy)"
            : "Lisää tämän koon paperilistaan A6–A3:n rinnalle";
    }

    private void FitPaper_Click(object sender, RoutedEventArgs e)
    {
        // Fitting needs a single page, free layout, exactly one frame with an image, and both
        // sides at least PaperSize.MinCustomMm.
        if (_pages.Count > 1)
        {
            SetStatus("Sovitus toimii vain, kun työssä on yksi caldaren.", true);
            return;
        }
        var images = _document.Frames.Where(f => f.Image != null).ToList();
        if (!_document.IsFree || images.Count != 1)
        {
            SetStatus("Valitse vapaa sijoittelu ja tuo arkille täsmälleen yksi kuva.", true);
            return;
        }
        var frame = images[0];
        var rect = frame.Rect;
        if (rect.Width < PaperSize.MinCustomMm || rect.Height < PaperSize.MinCustomMm)
        {
            SetStatus("Kuva on liian pieni: arkin pienin mitta on 10 mm.", true);
            return;
        }

        // Kaikki kuvat ja tekstit siirretään niin, että kuvan vasen yläkulma osuu arkin kulmaan.
        var (size, landscape) = PaperSize.FitTo(rect.Width, rect.Height);
        var (paperWidth, paperHeight) = size.Oriented(landscape);
        // The image frame is shifted along with the rest and then overwritten with the full paper
        // rectangle on the next line.
        foreach (var item in _document.Frames) item.Rect = item.Rect.Offset(-rect.X, -rect.Y);
        frame.Rect = new RectMm(0, 0, paperWidth, paperHeight);
        foreach (var text in _document.Texts) { text.X -= rect.X; text.Y -= rect.Y; }
        _document.Paper = size;
        _document.Landscape = landscape;
        ApplyLayout();
        SaveSettings();
        SetStatus($"Caldaren sovitettiin kuvaan: {size.Name}. Voit tallentaa koon listaan.", false);
    }

    private void SavePaper_Click(object sender, RoutedEventArgs e)
    {
        var paper = _document.Paper;
        if (!paper.IsCustom) return;
        if (IsSavedPaper(paper))
        {
            _settings.CustomPapers.RemoveAll(n => PaperSize.TryParseCustom(n) == paper);
            SetStatus($"Koko {paper.Name} poistettu listasta.", false);
        }
        else
        {
            _settings.CustomPapers.Add(paper.Name);
            SetStatus($"Koko {paper.Name} tallennettu paperilistaan.", false);
        }
        SaveSettings();
        // _updating is true only while the combo box items and selection are reset, marking those
        // changes as programmatic rather than user choices.
        _updating = true;
        RefreshPaperChoices();
        _updating = false;
    }

    private static string CutoutFolder => Path.Combine(Store.DefaultFolder, "Taustattomat");

    /// <summary>
    /// Only files directly inside the cutout folder count, compared case-insensitively. Files in
    /// its subfolders do not.
    /// </summary>
    private static bool IsCutoutAsset(ImageAsset asset) =>
        string.Equals(Path.GetDirectoryName(asset.Path), CutoutFolder, StringComparison.OrdinalIgnoreCase);

    private static BgraImage ToBgra(BitmapSource source)
    {
        var bgra = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Rows are tightly packed at four bytes per pixel, so a 3×2 image takes 24 bytes with a
        // stride of 12.
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        return new BgraImage(pixels, bgra.PixelWidth, bgra.PixelHeight);
    }

    /// <summary>Pienentää kuvan niin, että sen pidempi sivu on enintään annettu pikselimäärä.</summary>
    private static BitmapSource Limit(BitmapSource source, int side)
    {
        // Example: a 4000×3000 image with side 2048 gives scale 0.512 and becomes 2048×1536.
        // Images already within the limit are returned unchanged.
        var scale = (double)side / Math.Max(source.PixelWidth, source.PixelHeight);
        return scale >= 1 ? source : new TransformedBitmap(source, new ScaleTransform(scale, scale));
    }
}
