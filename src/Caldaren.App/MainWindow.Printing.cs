/*
 * Drives printing and PDF export, and keeps the print controls, page navigation and status line in
 * step with the current document and page set. Printing goes through _print. PDF export copies the
 * pages on the UI thread, then awaits PrintJob.ExportPdfAsync inside a _work session that supplies
 * progress and cancellation. RefreshAll rewrites the controls from the document and then
 * recomputes which buttons are enabled. ShowWarnings picks one status message by priority, and
 * SetStatus and ShowError are the shared ways to report outcomes.
 */
using Caldaren.Core;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Caldaren.App;

public partial class MainWindow
{
    /// <summary>
    /// Only sheets for which PageSet.HasContent is true are sent to the printer, so empty sheets
    /// are skipped.
    /// </summary>
    void PrintAll_Click(object sender, System.Windows.RoutedEventArgs e) =>
        PrintPages(_pages.Pages.Where(PageSet.HasContent).ToList());

    void PrintPages(System.Collections.Generic.IReadOnlyList<PageDocument> pages) => _print.Print(pages);

    void Test_Click(object sender, System.Windows.RoutedEventArgs e) => _print.PrintTest();

    /// <summary>The "TULOSTA" button prints the sheet on view; "TULOSTA KAIKKI" prints the rest.</summary>
    void Print_Click(object sender, System.Windows.RoutedEventArgs e) => PrintPages([_document]);

    /// <summary>
    /// Saves every sheet with content into one PDF file, in the background with progress and cancel,
    /// as the image export does.
    /// </summary>
    async void Pdf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same content filter as printing all sheets, so the PDF holds the same sheets that would
        // be printed.
        var pages = _pages.Pages.Where(PageSet.HasContent).ToList();
        if (pages.Count == 0)
        {
            SetStatus("Arkilla ei ole vielä kuvia eikä tekstejä.", true);
            return;
        }
        // Returns before the file dialog if another job is already running or the user declines
        // the resolution check.
        if (_work.ReportBusy() || !ConfirmResolution(pages, "Tallennetaanko")) return;
        var dialog = new SaveFileDialog
        {
            Filter = "PDF-tiedosto (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = _projectPath is null ? "Caldaren" : System.IO.Path.GetFileNameWithoutExtension(_projectPath),
            Title = "Tallenna PDF",
        };
        // ShowDialog returns a nullable bool, so both false and null cancel the export.
        if (dialog.ShowDialog(this) != true) return;
        // Pages are copied on the UI thread; they are rendered on the export thread.
        var snapshot = pages.Select(PrintJob.Snapshot).ToList();
        // The using declaration disposes the cancel handle when the method ends, after the finally
        // block has called End.
        using var cancel = _work.Begin("PDF-tallennus", "Tallennetaan PDF:ää", snapshot.Count);
        SetStatus("Tallennetaan PDF-tiedostoa " + System.IO.Path.GetFileName(dialog.FileName) + "…", false);
        try
        {
            // Progress<int> captures the UI synchronization context when it is constructed here,
            // so _work.Progress is invoked on the UI thread.
            await PrintJob.ExportPdfAsync(snapshot, dialog.FileName, new PdfOptions(),
                new System.Progress<int>(_work.Progress), cancel.Token);
            SetStatus("PDF tallennettu: " + dialog.FileName, false);
        }
        catch (System.OperationCanceledException)
        {
            // A cancelled export is reported as a warning, not as an error dialog.
            SetStatus("PDF-tallennus keskeytettiin. Tiedostoa ei tallennettu.", true);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException
            or System.OutOfMemoryException or System.InvalidOperationException or System.NotSupportedException)
        {
            // Only the listed exception types are caught here; any other type is not handled by
            // this method.
            ShowError("PDF-tiedoston tallennus epäonnistui", exception);
        }
        finally
        {
            _work.End();
        }
    }

    int ReadCopies()
    {
        // Out-of-range or unparsable input is corrected. Example: "0" gives 1, "1500" gives 999,
        // and "abc" gives 1.
        var copies = int.TryParse(CopiesBox.Text, out var n) ? System.Math.Clamp(n, 1, 999) : 1;
        // The corrected value is written back, so the box shows the count that will actually be
        // used.
        CopiesBox.Text = copies.ToString();
        return copies;
    }

    void RefreshAll()
    {
        // The flag is raised around the control assignments from the document and cleared before
        // the enable-state updates below.
        _updating = true;
        RefreshPaperChoices();
        PortraitRadio.IsChecked = !_document.Landscape;
        LandscapeRadio.IsChecked = _document.Landscape;
        Rotate180Check.IsChecked = _document.Rotate180;
        BorderlessCheck.IsChecked = _document.Borderless;
        // With no printer setup, borderless cannot be ticked; otherwise it follows the driver's
        // reported support.
        BorderlessCheck.IsEnabled = _print.Setup?.BorderlessSupported ?? false;
        FitCheck.IsChecked = _document.FitToPrintableArea;
        // Fitting to the printable area is offered only for non-free layouts.
        FitCheck.IsEnabled = !_document.IsFree;
        CropMarksCheck.IsChecked = _document.CropMarks;
        ShowBleed();
        ShowBackground();
        _updating = false;
        var kind = _document.Template.Kind;
        // Cell rotation is allowed for grid and fixed-size templates, while the auto button is
        // enabled only for fixed-size ones.
        RotateCellsButton.IsEnabled = kind is TemplateKind.Grid or TemplateKind.FixedSize;
        AutoButton.IsEnabled = kind == TemplateKind.FixedSize;
        // Only templates held in _userTemplates can be deleted.
        DeleteTemplateButton.IsEnabled = TemplateList.SelectedItem is Template t && _userTemplates.Contains(t);
        DriverButton.IsEnabled = _print.Printer != null;
        PrintButton.IsEnabled = TestButton.IsEnabled = CalibrateButton.IsEnabled = _print.Printer != null;
        var several = _pages.Count > 1;
        // Index is zero-based and the label is one-based, so index 0 of 3 sheets shows "Caldaren 1 /
        // 3".
        PageLabel.Text = $"Caldaren {_pages.Index + 1} / {_pages.Count}";
        PreviousButton.IsEnabled = _pages.Index > 0;
        NextButton.IsEnabled = _pages.Index < _pages.Count - 1;
        // A single sheet can still be removed when it has content.
        RemovePageButton.IsEnabled = several || PageSet.HasContent(_document);
        PrintButton.Content = several ? "TULOSTA CALDAREN" : "TULOSTA";
        PrintAllButton.Visibility = several ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PrintAllButton.IsEnabled = _print.Printer != null;
        // The count uses the same content filter that printing all sheets applies.
        PrintAllButton.Content = $"TULOSTA KAIKKI ({_pages.Pages.Count(PageSet.HasContent)})";
        BuildTemplatePanel();
        RefreshFrame();
    }

    void ShowWarnings()
    {
        var printable = _document.Printable;
        PageInfo.Text = $"{_document.Paper.Name} {Units.Number(_document.PageWidth, Unit)} × {Units.Format(_document.PageHeight, Unit)}   |   " +
                        $"tulostusalue {Units.Number(printable.Width, Unit)} × {Units.Format(printable.Height, Unit)}";
        // Only the scale part of the output transform is needed, for the fit message below.
        var scale = _document.OutputTransform.scale;
        // Only the first matching condition is shown, so an unsupported paper outranks clipped
        // images, crop marks, text problems, fit scaling and the borderless note. For the
        // crop-mark margin, a bleed of 2 asks for 5 mm, a bleed of 3 for 6 mm, and no bleed for 5
        // mm. A scale of 0.95 is shown as 95.0 %. The 0.9999 threshold keeps a scale of
        // essentially 1 from being reported as fitted.
        if (_print.Setup is { } setup && !setup.PaperSupported)
            SetStatus($"Tulostimen ajuri ei tue kokoa {_document.Paper.Name}. Valitse toinen paperi tai tulostin.", true);
        else if (_document.HasClippedImages)
            SetStatus("Punaisella merkitty osa jää tulostumatta. Käytä sovitusta, reunatonta tai siirrä kuvaa.", true);
        else if (_document.CropMarks && !PageRenderer.CropMarksFit(_document))
            SetStatus($"Leikkuumerkeille ei ole tilaa: jätä kuvien ympärille ainakin {(_document.BleedMm > 0 ? _document.BleedMm + 3 : 5):0.#} mm valkoista, pienennä pohjaa tai leikkausvaraa.", true);
        else if (PrintController.HasClippedTexts(_document))
            SetStatus("Teksti ulottuu tulostusalueen ulkopuolelle ja leikkautuu. Siirrä tai pienennä sitä.", true);
        else if (_document.Texts.Any(t => TextRenderer.Layout(t).Overflows))
            SetStatus("Tekstilaatikon teksti ei mahdu laatikkoon. Suurenna laatikkoa tai pienennä kirjainkokoa.", true);
        else if (scale < 0.9999)
            SetStatus($"Sovitettu tulostusalueelle: koko {scale * 100:0.0} % alkuperäisestä.", false);
        else if (_document.Borderless)
            SetStatus("Reunaton: ajuri voi suurentaa kuvaa hieman, joten reunoilta voi leikkautua.", false);
        else
            SetStatus("Valmis.", false);
    }

    void SetStatus(string text, bool warning = false)
    {
        // Remembers whether the status line currently holds a warning.
        _statusWarning = warning;
        StatusText.Text = text;
        StatusText.Foreground = warning ? Brushes.Firebrick : Brushes.Black;
    }

    void ShowError(string title, System.Exception e)
    {
        // The error is logged before the modal message box is opened.
        App.Log.Write(title, e);
        System.Windows.MessageBox.Show($"{title}.\n\n{e.Message}", "Caldaren",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    void OpenLog_Click(object sender, System.Windows.RoutedEventArgs e) => App.ShowLogInExplorer();

    void Settings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Cancelling the unit dialog yields null and leaves the unit, view and settings unchanged.
        if (Dialogs.AskUnit(this, Unit) is not { } unit) return;
        _settings.Unit = unit;
        View.Unit = unit;
        SaveSettings();
        RefreshAll();
    }

    void SaveSettings()
    {
        // The current printer selection, paper and subfolder choice are copied in before writing;
        // an indeterminate checkbox counts as false.
        _settings.PrinterName = PrinterBox.SelectedItem as string;
        _settings.PaperName = _document.Paper.Name;
        _settings.IncludeSubfolders = SubfoldersCheck.IsChecked ?? false;
        // Only I/O and access errors are caught and reported, and the in-memory settings keep
        // their new values even when the write fails.
        try { _store.SaveSettings(_settings); }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        { ShowError("Asetusten tallennus epäonnistui", e); }
    }
}
