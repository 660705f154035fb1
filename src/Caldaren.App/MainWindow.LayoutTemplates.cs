/*
 * Handles several main-window features that share the current sheet (_document), the page set
 * (_pages), the settings and the undo history: bleed choice, crash recovery with periodic
 * autosave, adding and arranging shapes, sheet backgrounds, user layout templates and filling
 * template slots with images. Startup runs in a fixed order inside one Loaded handler: the
 * recovery session is created, leftover copies are offered, orphan package folders are cleaned in
 * the background, the startup file is opened, and only then does the autosave timer start.
 * Templates load through LoadTemplateAsync with a transform that either prepares them for new work
 * or keeps them as stored, and _templatePath tells the save commands which mode is active. Undo
 * snapshots are taken at input boundaries and after a short quiet period on the undo timer, which
 * many edits here restart.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Caldaren.Core;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace Caldaren.App;

public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    private void Bleed_Changed(object sender, SelectionChangedEventArgs e)
    {
        // _updating guards against the SelectionChanged raised while ShowBleed refills the box,
        // and a negative index means no entry matches, so the document keeps its stored value.
        if (_updating || BleedBox.SelectedIndex < 0) return;
        _document.BleedMm = BleedChoices[BleedBox.SelectedIndex];
        // Bleed is a sheet setting like the others, so every sheet takes it (PageSet.SyncSettings).
        _pages.SyncSettings();
        View.InvalidateVisual();
        ShowWarnings();
    }

    private void ShowBleed()
    {
        // Bleed is a double, so it is matched with a 0.001 tolerance; a stored value not in
        // BleedChoices gives -1 and the box shows no selection, which Bleed_Changed ignores.
        int index = Array.FindIndex(BleedChoices, v => Math.Abs(v - _document.BleedMm) < 0.001);
        // Zero gets a word instead of a measure and other values are formatted in the current
        // display unit, so the labels depend on Unit.
        BleedBox.ItemsSource = BleedChoices.Select(v => v == 0 ? "Ei" : Units.Format(v, Unit)).ToList();
        BleedBox.SelectedIndex = index;
    }

    /// <summary>
    /// A non-empty CALDAREN_RECOVERY_DIR overrides the default recovery folder.
    /// </summary>
    private static string RecoveryRoot =>
        Environment.GetEnvironmentVariable("CALDAREN_RECOVERY_DIR") is { Length: > 0 } path ? path : RecoveryStore.FolderFor(Store.DefaultFolder);

    private void InitRecovery()
    {
        // All startup work waits for Loaded, so the dialogs below can use this window as their
        // owner.
        Loaded += async (_, _) =>
        {
            // If the session cannot be created, _recovery stays null and AutoSaveTick does
            // nothing, but older copies are still offered.
            try { _recovery = RecoveryStore.CreateSession(RecoveryRoot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log.Write("Palautuskansion luonti", ex); }

            await OfferRecoveryAsync();
            // Cleanup runs on a pool thread and is not awaited, so startup is not held up; its IO
            // errors are logged inside the task.
            _ = Task.Run(() => { try { PackageCache.CleanOrphans(PackageCache.DefaultRoot, DateTime.Now); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log.Write("Avattujen töiden siivous", ex); } });
            await OpenStartupFileAsync();

            // The autosave timer starts last, so its first tick sees whatever project startup
            // ended with.
            _autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = AutoSaveInterval };
            _autoSaveTimer.Tick += (_, _) => AutoSaveTick();
            _autoSaveTimer.Start();
        };
    }

    private async Task OfferRecoveryAsync()
    {
        List<RecoveryStore> orphans;
        // Listing the copies can fail on IO or access errors; that is logged and no recovery is
        // offered.
        try { orphans = RecoveryStore.ClaimOrphans(RecoveryRoot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log.Write("Palautuskopioiden haku", ex);
            return;
        }

        bool anyRestored = false;
        foreach (RecoveryStore orphan in orphans)
        {
            // The window holds one project, so at most one copy is restored per start; the rest
            // are released with Dispose rather than Discard, which leaves them for a later start.
            if (anyRestored)
            {
                orphan.Dispose();
                continue;
            }

            string? original = orphan.OriginalPath;
            string what = original == null ? "nimetön työ" : $"”{Path.GetFileNameWithoutExtension(original)}”";
            // With three copies the second is labelled " (2 / 3)"; a single copy gets no counter.
            string position = orphans.Count > 1 ? $" ({orphans.IndexOf(orphan) + 1} / {orphans.Count})" : "";
            var choice = MessageBox.Show(this,
                $"Caldaren sulkeutui odottamatta.\n\n" +
                $"Automaattisesti tallennettu kopio{position}: {what}, {orphan.SavedAt:d.M.yyyy HH:mm}.\n\n" +
                $"Kyllä = palauta työ\nEi = hylkää kopio\nPeruuta = päätä myöhemmin (kysytään seuraavalla käynnistyksellä)",
                "Caldaren – palautus", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            // Yes restores, No deletes the copy through Discard, and Cancel or closing the box
            // releases it with Dispose so it is asked about again.
            if (choice == MessageBoxResult.Yes)
                anyRestored = await RestoreRecoveryAsync(orphan);
            else if (choice == MessageBoxResult.No)
                orphan.Discard();
            else
                orphan.Dispose();
        }

        // The note appears only when a restore happened and some other copy still exists.
        if (anyRestored && orphans.Count(o => o.Exists) > 0)
            SetStatus("Työ palautettu. Muut automaattiset kopiot tarjotaan seuraavalla käynnistyksellä tai avaa Caldaren uuteen ikkunaan.");
    }

    private async Task<bool> RestoreRecoveryAsync(RecoveryStore orphan)
    {
        string? original = orphan.OriginalPath;
        // If the recovered project cannot be opened, the copy is released rather than deleted and
        // the loop goes on to offer the next one.
        if (!await OpenProjectAsync(orphan.ProjectPath))
        {
            orphan.Dispose();
            return false;
        }

        // The project was opened from the recovery folder, so a path set by the open is replaced
        // with the file the copy came from; a null path stays null.
        if (_projectPath != null) _projectPath = original;
        // Clearing _savedState leaves no saved baseline for the restored work.
        _savedState = null;
        Title = original == null ? "Caldaren" : Path.GetFileNameWithoutExtension(original) + " – Caldaren";

        bool restored = false;
        try
        {
            // The restored work is first written into this session's own store; only when that
            // succeeds is the old copy deleted, so a failed write keeps it for a later start.
            if (_recovery != null) { _recovery.Write(BuildProject(), _projectPath); restored = true; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log.Write("Palautetun työn kopiointi", ex); }

        if (restored) orphan.Discard(); else orphan.Dispose();
        SetStatus("Työ palautettu automaattisesta tallennuksesta. Tallenna se vielä.");
        return true;
    }

    private void AutoSaveTick()
    {
        // Skips when there is no session, while a load or restore is running, or while the left
        // button is down, so a drag in progress is not written.
        if (_recovery == null || _loading != null || _restoring || Mouse.LeftButton == MouseButtonState.Pressed) return;

        // With nothing unsaved the copy is deleted, so no stale copy is offered later; IO errors
        // are swallowed and the next tick tries again.
        try { if (HasUnsavedChanges) _recovery.Write(BuildProject(), _projectPath); else _recovery.Delete(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void InitShapes()
    {
        // The panel reads the unit through a delegate, so it formats with whatever unit is current
        // at the time.
        _shapePanel.Unit = () => Unit;
        _shapePanel.Changed += () =>
        {
            View.InvalidateVisual();
            ShowWarnings();
        };
        FramePanel.InsertSection(_shapePanel);

        BackgroundColorButton.Picked += color => SetBackground(color);
    }

    private void AddShape_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = AddShapeButton, Placement = PlacementMode.Bottom };
        // Each item captures its own tuple values, so choosing one adds that preset's style and
        // size.
        foreach ((string label, ShapeStyle style, double width, double height) in ShapeChoices)
            menu.Items.Add(Item(label, () => AddShape(style, width, height)));
        menu.IsOpen = true;
    }

    private void AddShape(ShapeStyle style, double width, double height)
    {
        // Shapes are added only on free-layout sheets; any other layout gets a warning and nothing
        // is added.
        if (!_document.IsFree)
        {
            SetStatus("Muodot ovat käytössä vapaassa sijoittelussa. Valitse pohjaksi ”Vapaa sijoittelu”.", warning: true);
            return;
        }

        // Presets are clamped to 80% of the sheet: a 300 mm wide preset on a 210 mm sheet becomes
        // 168 mm.
        width = Math.Min(width, _document.PageWidth * 0.8);
        height = Math.Min(height, _document.PageHeight * 0.8);
        // New shapes are centred and then shifted diagonally by 0 to 30 mm, cycling with the frame
        // count so repeated additions do not stack exactly: with 7 frames the shift is 7 % 6 * 6 =
        // 6 mm.
        int offset = _document.Frames.Count % 6 * 6;
        var frame = new Frame
        {
            Shape = style,
            Rect = new RectMm((_document.PageWidth - width) / 2 + offset, (_document.PageHeight - height) / 2 + offset, width, height)
        };
        _document.Frames.Add(frame);
        View.Selected = frame;
        RefreshAll();
        RestartUndoTimer();
        View.Focus();
        SetStatus("Muoto lisätty. Siirrä raahaamalla ja muuta kokoa kulmista; värit ja ääriviiva oikealla.");
    }

    /// <summary>Pikavalikon muotoryhmä: muodon vaihto ja kohdistus arkin tai muiden mukaan.</summary>
    private void BuildShapeMenu(ItemCollection items, Frame frame)
    {
        // The style is read once; each Kind item sets a copy that keeps every other style property
        // and changes only Kind.
        ShapeStyle shape = frame.Shape;

        var kind = new MenuItem { Header = "Muoto" };
        kind.Items.Add(Item("Suorakulmio", () => frame.Shape = shape with { Kind = ShapeKind.Rectangle }, check: shape.Kind == ShapeKind.Rectangle));
        kind.Items.Add(Item("Ellipsi", () => frame.Shape = shape with { Kind = ShapeKind.Ellipse }, check: shape.Kind == ShapeKind.Ellipse));
        items.Add(kind);

        var align = new MenuItem { Header = "Kohta" };
        align.Items.Add(Item("Keskitä arkille", () => AlignFrame(frame, center: true, false, false, false, false), !frame.Locked));
        align.Items.Add(Item("Tasaa vasemmalle", () => AlignFrame(frame, false, left: true, false, false, false), !frame.Locked));
        align.Items.Add(Item("Tasaa oikealle", () => AlignFrame(frame, false, false, right: true, false, false), !frame.Locked));
        align.Items.Add(Item("Tasaa ylös", () => AlignFrame(frame, false, false, false, top: true, false), !frame.Locked));
        align.Items.Add(Item("Tasaa alas", () => AlignFrame(frame, false, false, false, false, bottom: true), !frame.Locked));
        align.Items.Add(new Separator());
        align.Items.Add(Item("Käännä 90° (vaaka ↔ pysty)", () => _document.RotateImage(frame, 1), !frame.Locked));
        items.Add(align);

        // Stacking follows list order with the last frame frontmost, so bringing forward is
        // disabled on the last frame and sending back on the first.
        int index = _document.Frames.IndexOf(frame);
        var stack = new MenuItem { Header = "Järjestys" };
        stack.Items.Add(Item("Tuo eteen", () => MoveSelectedInStack(front: true), index < _document.Frames.Count - 1));
        stack.Items.Add(Item("Vie taakse", () => MoveSelectedInStack(front: false), index > 0));
        items.Add(stack);

        items.Add(new Separator());
        items.Add(Item("Kopioi", CopySelected, check: null, gesture: "Ctrl+C"));
        items.Add(Item("Liitä", Paste, CanPaste, gesture: "Ctrl+V"));
        items.Add(Item("Monista", () => PasteFree(frame.Clone())));
        // The item toggles the lock, and its check mark shows the current state.
        items.Add(Item("Lukitse paikalleen", () => frame.Locked = !frame.Locked, check: frame.Locked));
        items.Add(new Separator());
        items.Add(Item("Poista arkilta", RemoveSelected, check: null, gesture: "Del"));
    }

    private void SetBackground(uint? color)
    {
        // Null means no background, which ShowBackground displays as white.
        _document.Background = color;
        ShowBackground();
        View.InvalidateVisual();
        RestartUndoTimer();
    }

    private void NoBackground_Click(object sender, RoutedEventArgs e) => SetBackground(null);

    private void BackgroundAll_Click(object sender, RoutedEventArgs e)
    {
        // Copies the current sheet's colour to every page; the colour is a value, so later changes
        // to one sheet leave the others alone.
        foreach (PageDocument page in _pages.Pages)
            page.Background = _document.Background;
        RestartUndoTimer();
        SetStatus(_document.Background.HasValue ? "Sama tausta kaikille arkeille." : "Tausta poistettu kaikilta arkeilta.");
    }

    private void ShowBackground()
    {
        // The text masks off the top byte, so 0xFF336699 is shown as #336699.
        BackgroundColorButton.Color = _document.Background ?? 0xFFFFFFFF;
        BackgroundText.Text = _document.Background is { } color ? $"#{color & 0xFFFFFF:X6}" : "Valkoinen (ei taustaa)";
        NoBackgroundButton.IsEnabled = _document.Background.HasValue;
        // Applying to all sheets is offered only when there is more than one.
        BackgroundAllButton.IsEnabled = _pages.Count > 1;
    }

    // --- Omat pohjat ---

    /// <summary>Kansio, jonne Caldaren ehdottaa pohjia tallennettavaksi.</summary>
    private static string TemplatesFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Caldaren-pohjat");

    /// <summary>
    /// The comparison ignores case, so an upper-case extension also counts as a template.
    /// </summary>
    private static bool IsTemplateFile(string path) => string.Equals(Path.GetExtension(path), LayoutTemplate.Extension, StringComparison.OrdinalIgnoreCase);

    private void InitLayoutTemplates()
    {
        var menu = new ContextMenu();
        LayoutTemplateList.ContextMenu = menu;
        // The handler receives the one shared menu instance to fill before it is shown.
        LayoutTemplateList.ContextMenuOpening += (_, _) => LayoutTemplate_MenuOpened(menu);
        RefreshLayoutTemplates();
    }

    private void RefreshLayoutTemplates()
    {
        // The list is rebuilt from settings each time, and the whole section is hidden while it is
        // empty.
        LayoutTemplateList.ItemsSource = _settings.LayoutTemplates.Select(p => new TemplateEntry(p)).ToList();
        LayoutTemplateSection.Visibility = _settings.LayoutTemplates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RememberTemplate(string path)
    {
        // Case-insensitive removal keeps one entry per path, and inserting at 0 puts it first as
        // the most recent.
        _settings.LayoutTemplates.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _settings.LayoutTemplates.Insert(0, path);
        SaveSettingsQuietly();
        RefreshLayoutTemplates();
    }

    private void ForgetTemplate(string path)
    {
        _settings.LayoutTemplates.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        SaveSettingsQuietly();
        RefreshLayoutTemplates();
    }

    private void RelocateTemplate(string path)
    {
        // Lets the user point a remembered entry at another file: the old entry is dropped and the
        // chosen file goes to the top.
        var dialog = new OpenFileDialog { Filter = TemplateFilter, Title = "Etsi pohja " + Path.GetFileName(path) };
        if (dialog.ShowDialog(this) != true) return;
        ForgetTemplate(path);
        RememberTemplate(dialog.FileName);
    }

    private void DeleteTemplateFile(string path)
    {
        // Nothing happens without confirmation, and the entry is forgotten only after the delete
        // succeeds, so a failed delete keeps it listed.
        if (MessageBox.Show(this, "Poistetaanko pohjatiedosto pysyvästi levyltä?\n\n" + path + "\n\nTätä ei voi kumota.",
            "Caldaren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowError("Pohjan poisto epäonnistui", ex); return; }
        ForgetTemplate(path);
        // Deleting the template being edited ends editing mode, so a later save goes through Save
        // As rather than to the deleted path.
        if (string.Equals(path, _templatePath, StringComparison.OrdinalIgnoreCase)) SetTemplateEditing(null);
        SetStatus("Pohja poistettu: " + path);
    }

    private void LayoutTemplate_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the element actually clicked; its DataContext is the row's
        // TemplateEntry, and a double-click on empty space finds none and does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TemplateEntry entry) UseTemplate(entry.Path);
    }

    private void LayoutTemplate_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || LayoutTemplateList.SelectedItem is not TemplateEntry entry) return;
        e.Handled = true;
        UseTemplate(entry.Path);
    }

    private void OpenTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = TemplateFilter };
        if (Directory.Exists(TemplatesFolder)) dialog.InitialDirectory = TemplatesFolder;
        if (dialog.ShowDialog(this) == true) UseTemplate(dialog.FileName);
    }

    /// <summary>Uusi työ pohjasta: omat kuvat pois, tilat ja alueet kohdallaan.</summary>
    private async void UseTemplate(string path) => await UseTemplateAsync(path);

    private async Task UseTemplateAsync(string path)
    {
        // A non-null _loading means another load is running, and ConfirmDiscard gets a chance to
        // keep unsaved work before anything is replaced.
        if (_loading != null || !ConfirmDiscard()) return;
        // If the template fails to load, the method returns before any state below is changed.
        if (!await LoadTemplateAsync(path, LayoutTemplate.ForNewWork)) return;

        // The new work has no file and is not in template mode; its loaded state becomes the saved
        // baseline and the undo start point, so it counts as unchanged until edited.
        _projectPath = null;
        SetTemplateEditing(null);
        _savedState = CurrentState();
        Title = "Caldaren";
        ResetUndo();
        RememberTemplate(path);
        SetStatus("Uusi työ pohjasta ”" + Path.GetFileNameWithoutExtension(path) + "”. Lisää kuvat tyhjiin paikkoihin.");
    }

    /// <summary>Muokkaa pohjaa sellaisenaan: siirrä alueiden rajoja, vaihda värit ja tallenna takaisin.</summary>
    private async void EditTemplate(string path)
    {
        if (_loading != null || !ConfirmDiscard()) return;
        // The identity transform keeps the template exactly as stored, images included.
        if (!await LoadTemplateAsync(path, data => data)) return;

        _projectPath = null;
        // Unlike UseTemplateAsync this sets _templatePath, so Save writes back to this file.
        SetTemplateEditing(path);
        _savedState = CurrentState();
        ResetUndo();
        RememberTemplate(path);
        SetStatus("Muokkaat pohjaa. Merkitse pohjaan jäävät kuvat (esim. logo) kuvan valikosta ”Kuuluu pohjaan”.");
    }

    /// <summary>Lataa pohjapakkauksen ja sijoittaa kuvat paikoilleen samalla tavalla kuin muutkin työt.</summary>
    private async Task<bool> LoadTemplateAsync(string path, Func<ProjectData, ProjectData> prepare)
    {
        string folder;
        ProjectData prepared;
        try
        {
            // Each load unpacks into a fresh package folder, and the load itself runs off the UI
            // thread while the wait cursor shows.
            folder = NewPackageFolder();
            using (new WaitCursor())
            {
                ProjectData data = await Task.Run(() => WorkPackage.Load(path, folder));
                // After the await, prepare runs back on the UI thread, still under the wait
                // cursor.
                prepared = prepare(data);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowError("Pohjaa ei voitu avata", ex);
            return false;
        }

        // Images that cannot be read are only counted and reported; the load still counts as a
        // success.
        List<string> failed = await ShowProjectAsync(prepared);
        if (failed.Count > 0)
            MessageBox.Show(this, $"{failed.Count} pohjan kuvaa ei voitu lukea.", "Caldaren", MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    private void SetTemplateEditing(string? path)
    {
        // Null ends editing mode and hides the banner; the title is then left for the caller to
        // set.
        _templatePath = path;
        TemplateBanner.Visibility = path == null ? Visibility.Collapsed : Visibility.Visible;
        if (path == null) return;

        string name = Path.GetFileNameWithoutExtension(path);
        TemplateBannerText.Text = "Muokataan pohjaa ”" + name + "”";
        Title = "Pohja: " + name + " – Caldaren";
    }

    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        // In editing mode Save overwrites the open template; otherwise it acts as Save As.
        if (_templatePath != null) SaveTemplateTo(_templatePath);
        else SaveTemplateAs();
    }

    private void SaveTemplateAs_Click(object sender, RoutedEventArgs e) => SaveTemplateAs();

    private bool SaveTemplateAs()
    {
        // An empty layout is refused before any dialog opens.
        if (!LayoutTemplate.HasSomething(BuildProject()))
        {
            SetStatus("Tee ensin sommittelu: lisää kuvia, tekstejä, muotoja tai tausta.", warning: true);
            return false;
        }

        // Failure to create the default folder is only logged, and the dialog still opens.
        try { Directory.CreateDirectory(TemplatesFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log.Write("Pohjakansion luonti", ex); }

        // The suggested name comes from the edited template, else the project, else a default;
        // when editing, the dialog opens in that template's folder.
        var dialog = new SaveFileDialog
        {
            Title = "Tallenna pohjaksi",
            Filter = TemplateFilter,
            DefaultExt = LayoutTemplate.Extension,
            FileName = Path.GetFileNameWithoutExtension(_templatePath ?? _projectPath ?? "Oma pohja"),
            InitialDirectory = _templatePath != null ? Path.GetDirectoryName(_templatePath) : TemplatesFolder,
        };
        // Cancelling the dialog short-circuits to false without saving.
        return dialog.ShowDialog(this) == true && SaveTemplateTo(dialog.FileName);
    }

    private bool SaveTemplateTo(string path)
    {
        // Counts come from the full work before FromWork converts it, so the message can say how
        // many images stay in the template and how many became empty slots.
        ProjectData work = BuildProject();
        (int kept, int blank) = LayoutTemplate.CountImages(work);
        WorkPackage.SaveResult result;
        try
        {
            using (new WaitCursor())
                result = WorkPackage.Save(path, LayoutTemplate.FromWork(work), null, default, LayoutTemplate.MimeType);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowError("Pohjan tallennus epäonnistui", ex); return false; }

        // Only in editing mode does the saved file become the edited template and the new
        // baseline; saving from ordinary work leaves that work's unsaved state as it was.
        if (_templatePath != null) { SetTemplateEditing(path); _savedState = CurrentState(); }

        RememberTemplate(path);
        string message = "Pohja tallennettu: " + path + ".";
        if (kept > 0) message += $" Pohjaan kuuluvia kuvia: {kept}.";
        // One image uses the singular wording and any other count the plural.
        if (blank > 0) message += " " + (blank == 1 ? "1 kuva" : $"{blank} kuvaa") + " tallentui tyhjänä kuvapaikkana (logo: valikon ”Kuuluu pohjaan”).";
        // Images missing from disk are reported and turn the status into a warning.
        if (result.Missing.Count > 0) message += $" {result.Missing.Count} kuvaa puuttui levyltä.";
        SetStatus(message, warning: result.Missing.Count > 0);
        return true;
    }

    /// <summary>
    /// Closing a template is handled the same way as New.
    /// </summary>
    private void CloseTemplate_Click(object sender, RoutedEventArgs e) => New_Click(sender, e);

    /// <summary>Vapaiden kuvapaikkojen täyttö vielä sijoittamattomilla kuvilla.</summary>
    private void FillSlots(IReadOnlyList<ImageAsset> images)
    {
        // Images already on any sheet are excluded using the hash set's equality.
        var placed = _pages.Pages.SelectMany(page => page.Frames).Select(frame => frame.Image).ToHashSet();
        images = images.Where(image => !placed.Contains(image)).ToList();
        if (images.Count == 0)
        {
            SetStatus("Kaikki kuvat ovat jo arkeilla.");
            return;
        }

        // The selection is cleared before filling, and View.Document is assigned afterwards so the
        // view shows _document as it stands after the fill.
        View.ClearSelection();
        int unplaced = _pages.FillSlots(images);
        View.Document = _document;
        RefreshAll();
        // A result of zero or less means every remaining image found a slot.
        SetStatus(unplaced <= 0
            ? $"Kuvat sijoitettu pohjan paikkoihin ({_pages.Count} {(_pages.Count == 1 ? "caldaren" : "arkkia")})."
            : $"Pohjassa ei ole tyhjiä kuvapaikkoja: {unplaced} kuvaa jäi sijoittamatta.", warning: unplaced > 0);
    }

    private void InitUndo()
    {
        // The first snapshot is the baseline, so the first change can be undone back to the loaded
        // state.
        _history.Reset(Snapshot());

        // Each restart postpones the capture by 450 ms, so a burst of quick edits becomes a single
        // undo step.
        _undoTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(450) };
        _undoTimer.Tick += (_, _) =>
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;   // raahauksen tilaa ei talleteta keskellä
            _undoTimer.Stop();
            CaptureChange();
        };

        // Capturing at the start of a gesture stores any pending change first, so two gestures do
        // not merge into one step.
        PreviewMouseDown += (_, _) => CaptureChange();
        PreviewMouseUp += (_, _) => RestartUndoTimer();
        PreviewMouseWheel += (_, _) => RestartUndoTimer();
        // While an in-place editor is open, key presses do not capture a step.
        PreviewKeyDown += (_, e) =>
        {
            if (!e.IsRepeat && View.Editor == null) CaptureChange();   // toistuvat näppäimet talleteta vain kerran
        };
        PreviewKeyUp += (_, _) => RestartUndoTimer();
        UpdateUndoButtons();
    }

    private void RestartUndoTimer()
    {
        // Stop followed by Start resets the full interval; the null checks let this run before
        // InitUndo has created the timer.
        _undoTimer?.Stop();
        _undoTimer?.Start();
    }
}
