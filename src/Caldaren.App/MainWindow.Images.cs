using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Caldaren.Core;
using Microsoft.Win32;

namespace Caldaren.App;

// Images, sheets, selection, the frame and text clipboard, text boxes and the grid.
public partial class MainWindow
{
    // ---------------- Kuvat ----------------

    /// <summary>
    /// Lukee kuvatiedostot kuvalistaan valitussa järjestyksessä ja palauttaa luetut kuvat samassa
    /// järjestyksessä. Tiedostot, joita ei voitu lukea, kerrotaan käyttäjälle.
    /// </summary>
    private async Task<List<ImageAsset>> ImportFilesAsync(IEnumerable<string> files)
    {
        // _loading belongs to the running job, whose finally clears it; a second load would cut it
        // loose from Esc and from that clean-up.
        if (_loading is not null)
        {
            SetStatus("Odota, että edellinen toiminto päättyy (Esc keskeyttää sen).", true);
            return [];
        }

        (ImageLoader.Result result, bool cancelled) = await LoadImagesAsync(files);

        List<ImageAsset> loaded = ImageOrdering.Sort(result.Assets,
            a => new ImageSortInfo(a.Path, a.Taken, a.Modified, a.PixelWidth, a.PixelHeight),
            _settings.ImageOrder, _settings.ImageOrderDescending);
        // A file already in the list is not listed twice, but it is still returned, so adding it
        // again places it again.
        var listed = ImageList.Items.OfType<ImageAsset>().Select(a => a.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<ImageAsset> added = loaded.Where(a => listed.Add(a.Path)).ToList();
        if (added.Count > 0)
        {
            added.ForEach(asset => ImageList.Items.Add(asset));
            // The whole list follows the chosen order, not only the new images.
            SortImageList();
            UpdateListButtons();
        }

        if (result.Failed.Count > 0)
        {
            MessageBox.Show(this,
                $"{(result.Failed.Count == 1 ? "Yhtä tiedostoa" : $"{result.Failed.Count} tiedostoa")} ei voitu lukea kuvana:\n\n{Listed(result.Failed)}",
                "Caldaren", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        if (cancelled)
        {
            // What was read stays in the list, but nothing is placed after Esc.
            SetStatus($"Kuvien luku keskeytettiin. {loaded.Count} kuvaa ehdittiin lukea kuvalistaan.", true);
            return [];
        }
        if (loaded.Count == 0 && result.Failed.Count == 0)
        {
            SetStatus("Valituissa tiedostoissa ei ole kuvia.", true);
        }
        return loaded;
    }

    /// <summary>
    /// Reads image files with the progress in the status line. While it runs, _loading blocks undo
    /// capture, autosave and other long jobs, and Esc cancels it; files not read by then are left out.
    /// </summary>
    private async Task<(ImageLoader.Result Result, bool Cancelled)> LoadImagesAsync(IEnumerable<string> files)
    {
        using CancellationTokenSource cancel = _loading = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            // LoadAsync runs its continuations on this thread, so the progress can go straight
            // to the status line.
            ImageLoader.Result result = await ImageLoader.LoadAsync(files, _knownAssets,
                (done, total) => SetStatus($"Luetaan kuvia … {done} / {total} (Esc keskeyttää)", false),
                cancel.Token);
            return (result, cancel.IsCancellationRequested);
        }
        finally
        {
            _loading = null;
            SetBusy(false);
        }
    }

    /// <summary>At most six names, one a line, as ConfirmResolution lists them: nine give six and "…ja 3 muuta".</summary>
    private static string Listed(IReadOnlyList<string> names) =>
        string.Join("\n", names.Take(6).Select(name => "• " + name))
        + (names.Count > 6 ? $"\n…ja {names.Count - 6} muuta" : "");

    /// <summary>
    /// Sijoittaa kuvat arkille: pudotettuun ruutuun tai pudotuskohtaan, pohjan tyhjiin kuvapaikkoihin
    /// tai asettelun tyhjiin ruutuihin järjestyksessä. Lisäarkit tehdään tarvittaessa.
    /// </summary>
    /// <param name="target">Ruutu, jolle kuva pudotettiin, tai null.</param>
    /// <param name="x">Pudotuskohta millimetreinä; null, kun kuvaa ei pudotettu.</param>
    private void PlaceAssets(IReadOnlyList<ImageAsset> assets, Frame? target = null, double? x = null, double? y = null)
    {
        if (assets.Count == 0)
        {
            return;
        }
        // A template's empty places take the images unless they were dropped on a spot of a free
        // sheet. FillSlots refreshes and reports on its own.
        if (target is null && (x is null || !_document.IsFree)
            && _pages.Pages.Any(page => page.Frames.Any(f => f.Slot && !f.HasContent)))
        {
            FillSlots(assets);
            RestartUndoTimer();
            return;
        }

        var placed = new List<Frame>();
        var rest = new Queue<ImageAsset>(assets);
        if (target is not null)
        {
            Take(target);
        }
        if (_document.IsFree)
        {
            // Several dropped images stack down and right from the drop point in the same 6 mm
            // steps that AddFreeFrame uses without one.
            for (int i = 0; rest.Count > 0; i++)
            {
                placed.Add(_document.AddFreeFrame(rest.Dequeue(), x + i * 6, y + i * 6));
            }
        }
        else
        {
            // Empty cells are filled from the current sheet on; past the last sheet a new one
            // with the same layout is added.
            for (int index = _pages.Index; rest.Count > 0; index++)
            {
                if (index == _pages.Count)
                {
                    // A layout without cells would only add blank sheets.
                    if (_pages.Pages[index - 1].Frames.Count == 0)
                    {
                        break;
                    }
                    _pages.GoTo(index - 1);
                    _pages.AddPage();
                }
                foreach (Frame cell in _pages.Pages[index].Frames.Where(f => !f.HasContent).ToList())
                {
                    if (rest.Count == 0)
                    {
                        break;
                    }
                    Take(cell);
                }
            }
        }

        // The sheet that got the first image is shown, with the last image placed on it selected.
        ShowPage(placed.Count == 0 ? _pages.Index : _pages.Pages.ToList().FindIndex(p => p.Frames.Contains(placed[0])));
        View.Selected = placed.LastOrDefault(_document.Frames.Contains);
        RestartUndoTimer();
        View.Focus();

        var weak = _pages.Pages.SelectMany(p => p.WeakImages()).Where(w => placed.Contains(w.Item1)).ToList();
        if (rest.Count > 0)
        {
            SetStatus($"{rest.Count} kuvaa ei mahtunut arkille: asettelussa ei ole ruutuja. Ne ovat yhä kuvalistassa.", true);
        }
        else if (weak.Count > 0)
        {
            SetStatus(weak.Count == 1
                ? $"Kuvan {weak[0].Item1.Image!.FileName} tarkkuus on vain {weak[0].Item2:0} dpi, joten se voi näyttää tulosteessa rakeiselta."
                : $"{weak.Count} kuvan tarkkuus on alle 150 dpi, joten ne voivat näyttää tulosteessa rakeisilta.", true);
        }
        else if (!_statusWarning)
        {
            SetStatus(placed.Count == 1 ? "Kuva sijoitettu arkille." : $"{placed.Count} kuvaa sijoitettu.", false);
        }

        void Take(Frame frame)
        {
            frame.SetImage(rest.Dequeue());
            // The picture turns to match the cell, as it does when a template's places are filled.
            frame.AutoRotate = true;
            frame.ApplyAutoRotation();
            placed.Add(frame);
        }
    }

    private async void AddImages_Click(object sender, RoutedEventArgs e)
    {
        string extensions = string.Join(";", ImageAsset.Extensions.Select(x => "*" + x));
        var dialog = new OpenFileDialog
        {
            Title = "Lisää kuvia",
            Filter = $"Kuvat|{extensions}|Kaikki tiedostot|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        PlaceAssets(await ImportFilesAsync(dialog.FileNames));
    }

    /// <summary>Lukee kansion kuvat kuvalistaan, alikansiot mukaan lukien, jos Alikansiot on valittu.</summary>
    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Avaa kuvakansio" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // SaveSettings stores the Alikansiot box as IncludeSubfolders, so the choice is there on
        // the next start.
        SaveSettings();
        bool subfolders = SubfoldersCheck.IsChecked == true;
        string folder = dialog.FolderName;
        List<string> files;
        try
        {
            // Folders the user may not open are skipped instead of ending the whole listing.
            files = await Task.Run(() => Directory.EnumerateFiles(folder, "*",
                    new EnumerationOptions { RecurseSubdirectories = subfolders, IgnoreInaccessible = true })
                .Where(ImageAsset.IsImage).ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Kansion luku epäonnistui", ex);
            return;
        }
        if (files.Count == 0)
        {
            SetStatus(subfolders
                ? "Kansiossa eikä sen alikansioissa ole kuvia."
                : "Kansiossa ei ole kuvia. Valitse Alikansiot, jos kuvat ovat alikansioissa.", true);
            return;
        }
        // A folder can hold hundreds of pictures, so they go to the list and the user places them.
        List<ImageAsset> assets = await ImportFilesAsync(files);
        if (assets.Count > 0)
        {
            SetStatus($"{assets.Count} kuvaa luettu kuvalistaan. Sijoita ne kaksoisnapsauttamalla, raahaamalla arkille "
                + "tai Asettele-painikkeella.", false);
        }
    }

    /// <summary>Sommittelee kuvalistan kuvat valitun pohjan ruutuihin niin monelle arkille kuin tarvitaan.</summary>
    private void AutoLayout_Click(object sender, RoutedEventArgs e)
    {
        List<ImageAsset> images = ImageList.Items.OfType<ImageAsset>().ToList();
        if (images.Count == 0)
        {
            SetStatus("Lisää ensin kuvia kuvalistaan.", true);
            return;
        }
        // A free sheet has no cells for the images to go into.
        if (_document.IsFree)
        {
            SetStatus("Automaattinen sommittelu tarvitsee ruudukon tai kuvakoon: valitse pohja vasemmalta.", true);
            return;
        }
        // The answer chooses how the pictures meet their cells; the layout replaces the pictures
        // now on the sheets.
        var answer = MessageBox.Show(this,
            $"Sommitellaanko kuvalistan {images.Count} kuvaa pohjan ”{_document.Template.Name}” ruutuihin? "
            + "Arkkien nykyiset kuvat korvataan.\n\n"
            + "Kyllä = kuvat täyttävät ruudut (reunoja rajautuu)\nEi = kuvat näkyvät kokonaan\nPeruuta = älä sommittele",
            "Caldaren – automaattinen sommittelu", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel)
        {
            return;
        }

        int skipped = _pages.AutoLayout(images, answer == MessageBoxResult.Yes ? FitMode.Fill : FitMode.Fit, true);
        ShowPage(_pages.Index);
        RestartUndoTimer();
        if (skipped > 0)
        {
            SetStatus($"{skipped} kuvaa ei mahtunut arkeille. Ne ovat yhä kuvalistassa.", true);
        }
        else if (!_statusWarning)
        {
            SetStatus($"{images.Count} kuvaa sommiteltu ({_pages.Count} {(_pages.Count == 1 ? "caldaren" : "arkkia")}).", false);
        }
    }

    // ---------------- Kuvalista ----------------

    private void ImageList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The image comes from the clicked row, so a double-click on empty list space does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ImageAsset asset)
        {
            PlaceAssets(new[] { asset });
        }
    }

    private void ImageList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The selected images are placed in list order, not in the order they were picked.
            PlaceAssets(ImageList.Items.OfType<ImageAsset>().Where(ImageList.SelectedItems.Contains).ToList());
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            RemoveImages_Click(sender, e);
            e.Handled = true;
        }
    }

    private void ImageList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateListButtons();

    private void ImageList_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a row may start a drag to the sheet; a press on the scroll bar or empty space
        // leaves nothing to drag.
        _dragStart = e.GetPosition(ImageList);
        _dragAsset = e.OriginalSource is DependencyObject source
            && ImageList.ContainerFromElement(source) is ListBoxItem row
                ? row.Content as ImageAsset
                : null;
    }

    private void ImageList_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragAsset = null;
            return;
        }
        if (_dragAsset is not { } asset)
        {
            return;
        }
        // The drag starts only past the system's drag distance, so a plain click still selects.
        Vector moved = e.GetPosition(ImageList) - _dragStart;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        _dragAsset = null;
        // PageView.OnDrop reads this format and raises AssetDropped, which places the image.
        DragDrop.DoDragDrop(ImageList, new DataObject(PageView.AssetFormat, asset), DragDropEffects.Copy);
    }

    /// <summary>Poistaa valitut kuvat kuvalistasta; arkeilla olevat kuvat säilyvät.</summary>
    private void RemoveImages_Click(object sender, RoutedEventArgs e)
    {
        List<ImageAsset> selected = ImageList.SelectedItems.OfType<ImageAsset>().ToList();
        if (selected.Count == 0)
        {
            return;
        }
        foreach (ImageAsset asset in selected)
        {
            ImageList.Items.Remove(asset);
        }
        UpdateListButtons();
        RestartUndoTimer();
        SetStatus((selected.Count == 1 ? "Kuva poistettu" : $"{selected.Count} kuvaa poistettu")
            + " kuvalistasta. Arkeilla olevat kuvat säilyvät.", false);
    }

    private void ClearImages_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.Items.Count == 0)
        {
            return;
        }
        ImageList.Items.Clear();
        UpdateListButtons();
        RestartUndoTimer();
        SetStatus("Kuvalista tyhjennetty. Arkeilla olevat kuvat säilyvät; Ctrl+Z palauttaa listan.", false);
    }

    private void UpdateListButtons()
    {
        RemoveImagesButton.IsEnabled = ImageList.SelectedItems.Count > 0;
        ClearImagesButton.IsEnabled = ImageList.Items.Count > 0;
        // The menu row "Automaattinen sommittelu…" follows this button.
        AutoLayoutButton.IsEnabled = ImageList.Items.Count > 0;
    }

    // ---------------- Arkit ----------------

    private void AddPage_Click(object sender, RoutedEventArgs e)
    {
        // The new sheet comes right after the current one, with its settings and layout.
        _pages.AddPage();
        ShowPage(_pages.Index);
        RestartUndoTimer();
    }

    private void RemovePage_Click(object sender, RoutedEventArgs e)
    {
        // The last sheet is only emptied. Ctrl+Z brings a removed sheet back.
        bool last = _pages.Count == 1;
        _pages.RemoveCurrent();
        View.ClearSelection();
        ShowPage(_pages.Index);
        RestartUndoTimer();
        if (!_statusWarning)
        {
            SetStatus(last ? "Caldaren tyhjennetty." : "Caldaren poistettu. Ctrl+Z palauttaa sen.", false);
        }
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => ShowPage(_pages.Index - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => ShowPage(_pages.Index + 1);

    /// <summary>Näyttää arkin; indeksi rajataan olemassa oleviin arkkeihin.</summary>
    private void ShowPage(int index)
    {
        _pages.GoTo(index);
        // The selection belongs to the sheet it was made on, so it is dropped only when the sheet
        // shown changes; PageDown on the last sheet keeps it.
        if (!ReferenceEquals(View.Document, _document))
        {
            View.ClearSelection();
            View.Document = _document;
        }
        RefreshAll();
    }

    // ---------------- Valinta ----------------

    /// <summary>Oikea paneeli seuraa valintaa: teksti, kuva tai muoto, tai ohje, kun mitään ei ole valittu.</summary>
    private void ShowSelection()
    {
        TextItem? text = View.SelectedText is { } t && _document.Texts.Contains(t) ? t : null;
        Frame? frame = text is null && View.Selected is { } f && _document.Frames.Contains(f) ? f : null;

        TextHost.Visibility = text is not null ? Visibility.Visible : Visibility.Collapsed;
        FramePanel.Visibility = frame is not null ? Visibility.Visible : Visibility.Collapsed;
        NoSelectionText.Visibility = text is null && frame is null ? Visibility.Visible : Visibility.Collapsed;

        if (text is not null)
        {
            FrameHeader.Text = text.Box is not null ? "Tekstilaatikko" : "Teksti";
            _textPanel.Show(text, View.SelectedLetter);
            return;
        }
        if (frame is null)
        {
            FrameHeader.Text = "Ei valintaa";
            NoSelectionText.Text = "Napsauta kuvaa, muotoa tai tekstiä arkilla. Kuvia lisätään vasemmalta tai "
                + "raahaamalla ne arkille.";
            return;
        }

        int count = View.SelectionCount;
        FrameHeader.Text = count > 1 ? $"{count} kuvaa valittu"
            : frame.Shape is not null ? "Muoto"
            : frame.Image is { } image ? "Kuva: " + image.FileName
            : "Tyhjä ruutu";
        FramePanel.Show(frame);
        // The look panel is for pictures and the shape panel for shapes; an empty cell shows
        // neither. ShapePanel.Show hides the panel itself for a frame without a shape.
        _lookPanel.Visibility = frame.Image is not null ? Visibility.Visible : Visibility.Collapsed;
        if (frame.Image is not null)
        {
            _lookPanel.Show(frame);
        }
        _shapePanel.Show(frame);
    }

    /// <summary>Piirtää arkin uudelleen ja päivittää paneelin ja tilarivin varoitukset muutoksen jälkeen.</summary>
    private void RefreshFrame()
    {
        View.InvalidateVisual();
        ShowSelection();
        ShowWarnings();
    }

    /// <summary>Pitkän työn aikana osoitin kertoo, että työ jatkuu taustalla; ikkunaa voi silti käyttää.</summary>
    private void SetBusy(bool busy)
    {
        Cursor = busy ? Cursors.AppStarting : null;
    }

    // ---------------- Kopiointi ja järjestys ----------------

    private void CopySelected()
    {
        if (View.SelectedText is { } text)
        {
            // A copy is kept, so later edits of the original do not change what is pasted.
            _textClipboard = text.Clone();
            _clipboard = null;
            RememberInternalCopy();
            SetStatus("Teksti kopioitu. Ctrl+V liittää kopion.", false);
        }
        else if (View.Selected is { HasContent: true } frame)
        {
            _clipboard = frame.Clone();
            _textClipboard = null;
            RememberInternalCopy();
            SetStatus((frame.Shape is not null ? "Muoto" : "Kuva") + " kopioitu. Ctrl+V liittää kopion.", false);
        }
        else
        {
            SetStatus("Valitse ensin kopioitava kuva tai teksti.", true);
        }
    }

    /// <summary>Liittää tämän ikkunan kopion, tai uudemman muualta kopioidun kuvan.</summary>
    private void Paste()
    {
        // A picture copied elsewhere after this window's own copy wins; with no own copy the
        // clipboard is all there is, and PasteExternal reports when it holds no picture.
        if (HasExternalImage() || (_clipboard is null && _textClipboard is null))
        {
            PasteExternal();
            return;
        }
        if (_textClipboard is { } copied)
        {
            TextItem text = copied.Clone();
            // The copy goes beside the texts already there, like a copied frame.
            RectMm bounds = TextRenderer.PageBounds(text);
            RectMm spot = CopyPlacement.FindFreeSpot(bounds, _document.Texts.Select(TextRenderer.PageBounds).ToList(),
                SheetArea, CopyGapMm) ?? bounds.Offset(CopyGapMm, CopyGapMm);
            text.X += spot.X - bounds.X;
            text.Y += spot.Y - bounds.Y;
            _document.Texts.Add(text);
            _document.ClampTexts();
            View.SelectedText = text;
            RefreshAll();
            RestartUndoTimer();
            return;
        }
        Frame frame = _clipboard!.Clone();
        if (_document.IsFree)
        {
            PasteFree(frame);
        }
        else
        {
            PasteToCell(frame);
        }
    }

    /// <summary>Vapaassa sijoittelussa kopio menee lähimpään vapaaseen kohtaan alkuperäisen viereen.</summary>
    private void PasteFree(Frame frame)
    {
        RectMm? spot = CopyPlacement.FindFreeSpot(frame.Rect, _document.Frames.Select(f => f.Rect).ToList(),
            SheetArea, CopyGapMm);
        // With no room left, the copy overlaps the original, offset so that both stay visible.
        frame.Rect = spot ?? frame.Rect.Offset(CopyGapMm, CopyGapMm);
        _document.Frames.Add(frame);
        View.Selected = frame;
        RefreshAll();
        RestartUndoTimer();
        View.Focus();
        if (spot is null)
        {
            SetStatus("Arkilla ei ollut tilaa kopion vieressä, joten kopio on limittäin alkuperäisen kanssa.", true);
        }
    }

    /// <summary>Asettelussa kopio menee valittuun tyhjään ruutuun tai arkin ensimmäiseen tyhjään ruutuun.</summary>
    private void PasteToCell(Frame frame)
    {
        // Shapes belong to free sheets only, as AddShape says.
        if (frame.Shape is not null)
        {
            SetStatus("Muodot ovat käytössä vapaassa sijoittelussa. Valitse pohjaksi ”Vapaa sijoittelu”.", true);
            return;
        }
        Frame? cell = View.Selected is { HasContent: false } selected && _document.Frames.Contains(selected)
            ? selected
            : _document.Frames.FirstOrDefault(f => !f.HasContent);
        if (cell is null)
        {
            SetStatus("Arkilla ei ole tyhjää ruutua. Lisää caldaren tai poista ruudusta kuva.", true);
            return;
        }
        // The cell keeps its own size and place; the copy's framing turns with it if needed.
        cell.CopyContentFrom(frame);
        cell.ApplyAutoRotation();
        View.Selected = cell;
        RefreshAll();
        RestartUndoTimer();
        View.Focus();
    }

    /// <summary>Poistaa valitun tekstin tai valitut kuvat; asettelun ruutu ja pohjan kuvapaikka jäävät tyhjinä.</summary>
    private void RemoveSelected()
    {
        if (View.SelectedText is { } text)
        {
            _document.Texts.Remove(text);
            View.SelectedText = null;
        }
        else if (View.SelectedFrames is { Count: > 0 } frames)
        {
            foreach (Frame frame in frames.ToList())
            {
                // A layout's cell only loses its picture. A template's place on a free sheet does
                // too; once empty it is removed like any frame ("Poista kuvapaikka").
                if (!_document.IsFree || (frame.Slot && frame.HasContent))
                {
                    frame.SetImage(null);
                }
                else
                {
                    _document.Frames.Remove(frame);
                }
            }
            View.ClearSelection();
        }
        else
        {
            return;
        }
        RefreshAll();
        RestartUndoTimer();
        View.Focus();
    }

    /// <summary>Tuo valitun kuvan eteen tai vie sen taakse vapaassa sijoittelussa.</summary>
    private void MoveSelectedInStack(bool front)
    {
        if (View.Selected is { } frame && _document.MoveInStack(frame, front))
        {
            RefreshFrame();
            RestartUndoTimer();
        }
    }

    // ---------------- Tekstit ja ruudukko ----------------

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        // New texts stack down and right from the middle of the sheet, like new shapes.
        int offset = _document.Texts.Count % 6 * 6;
        var text = new TextItem { X = _document.PageWidth / 2 + offset, Y = _document.PageHeight / 2 + offset };
        _document.Texts.Add(text);
        View.SelectedText = text;
        RefreshAll();
        RestartUndoTimer();
        // The words are written in the panel on the right.
        _textPanel.FocusText();
        SetStatus("Teksti lisätty. Kirjoita teksti oikealle ja siirrä sitä raahaamalla arkilla.", false);
    }

    private void AddTextBox_Click(object sender, RoutedEventArgs e)
    {
        int offset = _document.Texts.Count % 6 * 6;
        var text = new TextItem
        {
            X = _document.PageWidth / 2 + offset,
            Y = _document.PageHeight / 2 + offset,
            // The box starts at 60 % of the sheet's width, the share AddFreeFrame gives a picture.
            Box = new TextBoxSize(_document.PageWidth * 0.6, _document.PageHeight * 0.2),
        };
        _document.Texts.Add(text);
        RefreshAll();
        RestartUndoTimer();
        // A box is written on directly on the sheet, with the sample text selected to be typed over.
        View.BeginTextEdit(text);
        SetStatus("Tekstilaatikko lisätty. Kirjoita teksti suoraan laatikkoon; Esc lopettaa.", false);
    }

    private void Grid_Click(object sender, RoutedEventArgs e)
    {
        View.ShowGrid = GridCheck.IsChecked == true;
        _settings.ShowGrid = View.ShowGrid;
        SaveSettings();
    }
}
