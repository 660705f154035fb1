/*
 * Builds the main window and keeps the sheet layout in step with the paper, printer and template
 * controls. The constructor loads settings and user templates, then wires the view, text panel,
 * look panel and frame panel together, mostly through delegates that read current state at call
 * time and events that trigger refreshes. Paper, orientation, cell rotation, printer, driver and
 * template edits all end in ApplyLayout, which updates the print setup, rebuilds the pages,
 * restores the selection and refreshes the window. The shared _updating flag makes
 * selection-changed handlers return early while code itself fills a list or combo box. User
 * template edits are saved at once and rolled back in memory if the save fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Caldaren.Core;

namespace Caldaren.App;

public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    private readonly List<Action> _menuRefresh = new();
    private readonly ShapePanel _shapePanel = new ShapePanel();
    /// <summary>
    /// Snapshots are compared with ContentEquals, so two snapshots with equal content count as
    /// equal even when they are different objects.
    /// </summary>
    private readonly UndoHistory<ProjectSnapshot> _history = new UndoHistory<ProjectSnapshot>(
        (a, b) => a.ContentEquals(b), 100);
    /// <summary>
    /// Keys are compared ordinally without regard to case, so two keys that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, ImageAsset> _knownAssets =
        new Dictionary<string, ImageAsset>(StringComparer.OrdinalIgnoreCase);
    private readonly ModelStore _models = new ModelStore(ModelStore.DefaultFolder);
    /// <summary>
    /// Unlike _knownAssets, this set uses the default string comparer, so its lookups are
    /// case-sensitive.
    /// </summary>
    private readonly HashSet<string> _verifiedModels = new HashSet<string>();
    private readonly Store _store = new Store(Store.DefaultFolder);
    private readonly PageSet _pages = new PageSet();
    private readonly TextPanel _textPanel = new TextPanel();
    private readonly LookPanel _lookPanel = new LookPanel();

    public MainWindow()
    {
        InitializeComponent();
        // Settings must be loaded before the paper size, grid and snapping values below are read
        // from them.
        _settings = _store.LoadSettings();
        _userTemplates = _store.LoadTemplates();
        _document.Paper = PaperSize.ByName(_settings.PaperName);
        View.Document = _document;
        View.Unit = Unit;
        View.SelectionChanged += ShowSelection;
        View.FrameChanged += () => { ShowSelection(); ShowWarnings(); };
        View.DeleteRequested += RemoveSelected;
        View.TextEdited += () => { ShowSelection(); ShowWarnings(); };
        View.LetterChanged += ShowSelection;
        // Panels get Unit as a delegate rather than a value, so each read sees the unit in force
        // at that moment.
        _textPanel.Unit = () => Unit;
        _textPanel.Editor = () => View.Editor;
        // Editing starts only when the view has a text selected; otherwise the request is ignored.
        _textPanel.EditRequested += () => { if (View.SelectedText is { } text) View.BeginTextEdit(text); };
        _textPanel.EditorUsed += () => View.Focus();
        _textPanel.SelectedImages = () => ImageList.SelectedItems.OfType<ImageAsset>().ToList();
        _textPanel.AllImages = () => ImageList.Items.OfType<ImageAsset>().ToList();
        _textPanel.Changed += () => { View.InvalidateVisual(); ShowWarnings(); };
        _textPanel.LetterPicked += letter => View.SelectedLetter = letter;
        _textPanel.DeleteRequested += RemoveSelected;
        TextHost.Content = _textPanel;
        _textPanel.UseStore(_store);
        _lookPanel.Unit = () => Unit;
        _lookPanel.Changed += () => { View.InvalidateVisual(); ShowWarnings(); };
        _lookPanel.ApplyToAll += ApplyLookToPage;
        InitEnhance();
        InitOrder();
        InitLookTools();
        InitImageMenu();
        InitMenu();
        FramePanel.Unit = () => Unit;
        FramePanel.Document = () => _document;
        FramePanel.Selected = () => View.Selected;
        FramePanel.SelectionCount = () => View.SelectionCount;
        FramePanel.Changed += RefreshFrame;
        FramePanel.ShowRequested += ShowSelection;
        FramePanel.RemoveRequested += RemoveSelected;
        FramePanel.LockAspectChanged += locked => View.LockAspect = locked;
        FramePanel.UpscaleRequested += Upscale;
        FramePanel.PassportRequested += FitPassport;
        FramePanel.IsUpscaled = IsUpscaledAsset;
        FramePanel.InsertSection(_lookPanel);
        InitShapes();
        View.ZoomChanged += () => { ZoomLabel.Text = $"{View.Zoom * 100.0:0} %"; };
        // The import is awaited first, and only then are the imported assets placed at the drop
        // target and point.
        View.FilesDropped += async (files, target, x, y) =>
            PlaceAssets(await ImportFilesAsync(files), target, x, y);
        SubfoldersCheck.IsChecked = _settings.IncludeSubfolders;
        View.AssetDropped += (asset, target, x, y) =>
            PlaceAssets(new[] { asset }, target, x, y);
        // With _updating set, filling the paper list cannot run Paper_Changed and rebuild the
        // layout before startup is complete.
        _updating = true;
        RefreshPaperChoices();
        _updating = false;
        // RefreshTemplateList sets _updating itself, so selecting the first built-in template here
        // does not run Template_Changed.
        RefreshTemplateList(Caldaren.Core.Template.BuiltIn[0]);
        LoadPrinters();
        RefreshAll();
        // PreviewKeyDown lets the window see shortcuts before the focused control does, and
        // setting Handled stops that control from acting on them too.
        PreviewKeyDown += (_, e) =>
        {
            // While a load is running, every key is swallowed so no shortcut can change the
            // document underneath it; only Escape has an effect, cancelling the load.
            if (_loading != null)
            {
                if (e.Key == Key.Escape) _loading.Cancel();
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.None
                && (e.Key == Key.PageUp || e.Key == Key.PageDown) && View.Editor == null)
            {
                // Paging only works with no modifiers and no letter editor open. ShowPage gets the
                // current index plus or minus one; for example, on page index 2, PageUp asks for
                // index 1.
                ShowPage(_pages.Index + (e.Key == Key.PageUp ? -1 : 1));
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                && e.Key == Key.S) { SaveAs(); e.Handled = true; }
            else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                && e.Key == Key.Z && Keyboard.FocusedElement is not TextBox) { Redo(); e.Handled = true; }
            else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                && Keyboard.FocusedElement is not TextBox && View.Editor == null)
            {
                // Look copy and paste and print preview are only reachable outside text boxes and
                // the letter editor, where these keys keep their usual meaning.
                if (e.Key == Key.C) { CopyLookShortcut(); e.Handled = true; }
                else if (e.Key == Key.V) { PasteLookShortcut(); e.Handled = true; }
                else if (e.Key == Key.P) { PrintPreview_Click(this, e); e.Handled = true; }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.P) { Print_Click(this, e); e.Handled = true; }
                else if (e.Key == Key.S) { Save(); e.Handled = true; }
                else if (e.Key == Key.O) { Open_Click(this, e); e.Handled = true; }
                else if (e.Key == Key.N) { New_Click(this, e); e.Handled = true; }
                else if (e.Key == Key.Add || e.Key == Key.OemPlus) { View.ZoomIn(); e.Handled = true; }
                else if (e.Key == Key.Subtract || e.Key == Key.OemMinus) { View.ZoomOut(); e.Handled = true; }
                else if (e.Key == Key.D0 || e.Key == Key.NumPad0) { View.ZoomToFit(); e.Handled = true; }
                else if (e.Key == Key.M)
                {
                    ToggleMeasure();
                    e.Handled = true;
                }
                else if (e.Key == Key.Z && Keyboard.FocusedElement is not TextBox)
                {
                    Undo();
                    e.Handled = true;
                }
                else if (e.Key == Key.Y && Keyboard.FocusedElement is not TextBox)
                {
                    Redo();
                    e.Handled = true;
                }
                else if (Keyboard.FocusedElement is TextBox || View.Editor != null) { }
                else if (e.Key == Key.C) { CopySelected(); e.Handled = true; }
                else if (e.Key == Key.V) { Paste(); e.Handled = true; }
            }
        };
        GridCheck.IsChecked = _settings.ShowGrid;
        View.ShowGrid = _settings.ShowGrid;
        View.SnapEnabled = _settings.Snapping;
        View.MeasureModeChanged += OnMeasureModeChanged;
        InitLayoutTemplates();
        Closing += OnClosingWindow;
        InitUpdates();
        MarkSaved(null);
        InitUndo();
        InitRecovery();
    }
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => View.ZoomIn();
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => View.ZoomOut();
    private void ZoomFit_Click(object sender, RoutedEventArgs e) => View.ZoomToFit();
    /// <summary>
    /// Lists the installed printers. Defaults to the printer from
    /// settings, then the Windows default, then the first one installed.
    /// </summary>
    private void LoadPrinters()
    {
        try
        {
            // Only errors that PrinterService.IsPrinterError accepts are caught below; any other
            // exception leaves this method.
            var printers = PrinterService.InstalledPrinters();
            // The flag keeps Printer_Changed from firing while the list and selection are being
            // set; SelectPrinter is then called once, explicitly, after the flag is cleared.
            _updating = true;
            PrinterBox.ItemsSource = printers;
            // The choice falls back in order. A saved printer that is no longer installed gives
            // way to the Windows default, then to the first installed printer, and the result is
            // null when none are installed.
            PrinterBox.SelectedItem = new[] { _settings.PrinterName, PrinterService.DefaultPrinter() }
                                          .FirstOrDefault(n => n != null && printers.Contains(n))
                                      ?? printers.FirstOrDefault();
            _updating = false;
            SelectPrinter(PrinterBox.SelectedItem as string);
        }
        catch (Exception ex) when (PrinterService.IsPrinterError(ex))
        {
            // The flag is reset here too; if it stayed set, later printer and paper changes would
            // be ignored.
            _updating = false;
            ShowError("Tulostimien haku epäonnistui", ex);
        }
    }

    private void SelectPrinter(string name)
    {
        _print.Select(name);
        // The copies box is filled from the printer only when one is selected; otherwise it keeps
        // its text.
        if (_print.Printer is { } p) CopiesBox.Text = p.Copies.ToString();
    }

    private void Printer_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic changes made by LoadPrinters are ignored.
        if (_updating) return;
        SelectPrinter(PrinterBox.SelectedItem as string);
        RefreshAll();
    }

    private void UpdateSetup() => _print.UpdateSetup();

    private void Driver_Click(object sender, RoutedEventArgs e)
    {
        // Nothing changes when EditDriverSettings returns false.
        if (!_print.EditDriverSettings()) return;
        // TicketPaper is read after the driver dialog, so this reflects the paper size the user
        // just chose in the driver.
        bool wasSupported = _print.Printer.TicketPaper != null;
        CopiesBox.Text = _print.Printer.Copies.ToString();
        ApplyLayout();
        // The warning is set after ApplyLayout so any status message from the layout rebuild
        // cannot overwrite it.
        if (!wasSupported)
            SetStatus($"Ajurissa valittu paperikoko ei ole A6–A3; ohjelma käyttää kokoa {_document.Paper.Name}.", true);
    }

    /// <summary>
    /// Recalculates the layout after any change of template or print setting.
    /// </summary>
    private void ApplyLayout()
    {
        UpdateSetup();
        // The selection is kept by position, not by reference, so the same slot stays selected
        // after the rebuild. If the old index is past the new frame count, for example index 4
        // when only 3 frames remain, the selection is cleared.
        int selected = View.Selected == null ? -1 : _document.Frames.IndexOf(View.Selected);
        int pagesBefore = _pages.Count;
        // Rebuild returns how many images did not fit on the sheet.
        int overflowing = _pages.Rebuild();
        // The document is assigned again so the view picks up the rebuilt pages.
        View.Document = _document;
        View.Selected = selected >= 0 && selected < _document.Frames.Count
            ? _document.Frames[selected] : null;
        // Keep the letter editor alive while paper sizes, printer options or
        // column counts change. The editor is tied to its text item, not to
        // whichever page happens to be displayed after the layout rebuild.
        if (View.SelectedText is { } text && !_document.Texts.Contains(text))
            View.SelectedText = null;
        RefreshAll();
        // The overflow warning takes priority; the page-count note is shown only when nothing
        // overflowed and the number of sheets changed.
        if (overflowing > 0)
            SetStatus($"{overflowing} kuvaa ei mahtunut arkille. Ne ovat yhä kuvalistassa.", true);
        else if (_pages.Count != pagesBefore)
            SetStatus($"Kuvat jaettiin uudelleen: {_pages.Count} arkkia.", false);
    }

    private void Paper_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns early during programmatic list fills and when the selected item is not a
        // PaperSize.
        if (_updating || PaperBox.SelectedItem is not PaperSize size) return;
        _document.Paper = size;
        ApplyLayout();
    }

    private void Orientation_Click(object sender, RoutedEventArgs e)
    {
        _document.Landscape = LandscapeRadio.IsChecked == true;
        ApplyLayout();
    }

    private void RotateCells_Click(object sender, RoutedEventArgs e)
    {
        _document.RotateCells = !_document.RotateCells;
        ApplyLayout();
    }

    /// <summary>
    /// Picks the orientation and cell layout that fits the most frames on the
    /// paper.
    /// </summary>
    private void Auto_Click(object sender, RoutedEventArgs e)
    {
        // BestOrientation checks the current template on the current paper and reports whether
        // landscape and rotated cells give the most frames.
        var fit = LayoutEngine.BestOrientation(_document.Template, _document.Paper);
        // A capacity of zero means nothing fits in any orientation, so the document is left
        // unchanged.
        if (fit.Capacity <= 0) return;
        _document.Landscape = fit.Landscape;
        _document.RotateCells = fit.RotateCells;
        ApplyLayout();
        var setup = _print.Setup;
        // The capacity message is skipped when the driver's paper is unsupported, so that
        // situation's warning is not replaced. A capacity of 1 gets the singular wording.
        if (setup == null || setup.PaperSupported)
            SetStatus(fit.Capacity == 1 ? "Arkille mahtuu 1 kuva." : $"Arkille mahtuu {fit.Capacity} kuvaa.", false);
    }

    private void Option_Click(object sender, RoutedEventArgs e)
    {
        // All four options are read back from their checkboxes on every click, so one handler
        // serves each of them.
        _document.Rotate180 = Rotate180Check.IsChecked == true;
        _document.Borderless = BorderlessCheck.IsChecked == true;
        _document.FitToPrintableArea = FitCheck.IsChecked == true;
        _document.CropMarks = CropMarksCheck.IsChecked == true;
        // Only the print setup is updated and the view refreshed; unlike ApplyLayout, the pages
        // are not rebuilt.
        UpdateSetup();
        RefreshAll();
        // The rotation note is shown only for the rotate checkbox, and only when no warning is on
        // screen, so an existing warning stays visible.
        if (sender == Rotate180Check && !_statusWarning)
            SetStatus(_document.Rotate180
                ? "Tulosta ylösalaisin: tuloste käännetään 180°. Näkymä, PDF ja kuvat pysyvät oikein päin."
                : "Tuloste tulostuu taas normaalisti päin.", false);
    }

    private void RefreshTemplateList(Template select)
    {
        _updating = true;
        // Built-in templates come first in the list, then the user's own.
        TemplateList.ItemsSource = Caldaren.Core.Template.BuiltIn.Concat(_userTemplates).ToList();
        TemplateList.SelectedItem = select;
        _updating = false;
    }

    private void Template_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_updating
            || TemplateList.SelectedItem is not Template template) return;
        // Read before the new template is assigned, because IsFree reflects the document's current
        // template.
        bool wasFree = _document.IsFree;
        _document.Template = template;
        // Cell rotation is reset because it belonged to the previous template's fit.
        _document.RotateCells = false;
        View.ClearSelection();
        // Custom templates bring their own paper and orientation. Fixed-size templates get the
        // best orientation for the current paper. Grid templates keep the current paper and
        // orientation.
        if (template.Kind == TemplateKind.Custom)
        {
            _document.Paper = PaperSize.ByName(template.PaperName);
            _document.Landscape = template.Landscape;
        }
        else if (template.Kind == TemplateKind.FixedSize)
        {
            var fit = LayoutEngine.BestOrientation(template, _document.Paper);
            _document.Landscape = fit.Landscape;
            _document.RotateCells = fit.RotateCells;
        }
        // When switching to a free layout, drop the empty frames the previous
        // layout left on each page.
        if (template.Kind == TemplateKind.Free && !wasFree)
            foreach (PageDocument page in _pages.Pages)
                page.Frames.RemoveAll(f => !f.HasContent);
        ApplyLayout();
        // A non-free layout with zero frames means the cells do not fit on the chosen paper.
        if (!_document.IsFree && _document.Frames.Count == 0)
            SetStatus($"Valittu kuvakoko ei mahdu paperille {_document.Paper.Name}.", true);
    }

    /// <summary>Editors shown for the chosen kind of template.</summary>
    private void BuildTemplatePanel()
    {
        // The panel is rebuilt from scratch. Each field's callback captures t as it was at build
        // time and returns a new template made with with, leaving t itself unchanged.
        TemplatePanel.Children.Clear();
        var t = _document.Template;
        if (t.Kind == TemplateKind.Grid)
        {
            AddTemplateField("Sarakkeet", t.Columns.ToString(), "",
                s => ParseCount(s) is { } n ? t with { Columns = n } : null);
            AddTemplateField("Rivit", t.Rows.ToString(), "",
                s => ParseCount(s) is { } n ? t with { Rows = n } : null);
        }
        if (t.Kind == TemplateKind.FixedSize)
        {
            // Cell sizes have a lower limit of 5, while margin and gap below may be 0.
            AddLengthField("Kuvan lev.", t.CellWidthMm, 5,
                mm => t with { CellWidthMm = mm });
            AddLengthField("Kuvan kork.", t.CellHeightMm, 5,
                mm => t with { CellHeightMm = mm });
        }
        if (t.Kind == TemplateKind.Grid || t.Kind == TemplateKind.FixedSize)
        {
            AddLengthField("Reunus", t.MarginMm, 0,
                mm => t.WithUniformSpacing(mm, t.GapMm));
            AddLengthField("Väli", t.GapMm, 0,
                mm => t.WithUniformSpacing(t.MarginMm, mm));
            // Per-side margins or gaps are replaced by the uniform Reunus and
            // Väli values; tell the user when the template has them.
            bool hasSeparateSpacing = t.MarginLeftMm != null || t.MarginTopMm != null
                || t.MarginRightMm != null || t.MarginBottomMm != null
                || t.GapXMm != null || t.GapYMm != null;
            TemplatePanel.Children.Add(new TextBlock
            {
                Text = $"Arkilla {_document.Frames.Count} ruutua"
                    + (hasSeparateSpacing
                        ? "\nPohjassa on erilliset reunukset tai välit; Reunus ja Väli korvaavat ne."
                        : ""),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Brushes.DimGray
            });
        }
        else
        {
            TemplatePanel.Children.Add(new TextBlock
            {
                Text = t.Kind == TemplateKind.Free
                    ? "Sijoita kuvat haluamallasi tavalla. Asettelun voi tallentaa pohjaksi."
                    : "Oma asettelu tallennetuilla paikoilla.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray
            });
        }
    }

    /// <summary>
    /// Accepts whole numbers from 1 to 20; for example, "0", "21" and "abc" all give null, and a
    /// null result makes the field revert.
    /// </summary>
    internal static int? ParseCount(string text)
        => int.TryParse(text, out int n) && n >= 1 && n <= 20 ? n : null;

    /// <summary>One length field in the current unit.</summary>
    private void AddLengthField(string label, double mm, double min, Func<double, Template> change)
        => AddTemplateField(label, Units.Number(mm, Unit), Units.Suffix(Unit), s =>
            Units.TryParse(s, Unit, out double v) && v >= min && v <= 500
                ? change(v) : null);

    private void AddTemplateField(string label, string value, string suffix,
        Func<string, Template> change)
    {
        // The change callback turns text into a new template, and null means the input is
        // rejected.
        TextBox box = new TextBox { Text = value };
        DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock
        {
            Text = label, Width = 80, VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = suffix, Width = 23, Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Children[^1] is still the suffix here because the box has not been added yet. The box is
        // added last so the DockPanel stretches it over the space between label and suffix.
        DockPanel.SetDock(row.Children[0], Dock.Left);
        DockPanel.SetDock(row.Children[^1], Dock.Right);
        row.Children.Add(box);
        // Edits are committed when focus leaves the box, and Enter clears focus to trigger this.
        box.LostKeyboardFocus += (_, _) =>
        {
            // Unchanged text, rejected input or a template equal to the current one puts the
            // original text back and changes nothing.
            if (box.Text == value || change(box.Text) is not { } template || template.Equals(_document.Template))
            { box.Text = value; return; }
            _document.Template = template;
            _document.RotateCells = false;
            View.ClearSelection();
            ApplyLayout();
            if (_document.Frames.Count == 0)
            {
                // With no frames at all, the message names the likely cause. For example, a 60 mm
                // margin on 105 mm wide paper gives 120 ≥ 104.95, so the margins are blamed;
                // otherwise the cell size is.
                if (_document.Template.CellWidthMm + 2 * _document.Template.MarginMm
                    > _document.Paper.WidthMm + 0.05
                    || _document.Template.MarginMm * 2 >= _document.Paper.WidthMm - 0.05)
                    SetStatus($"Reunus ja välit eivät mahdu paperilla {_document.Paper.Name}; "
                        + "pienennä niitä tai valitse isompi paperi.", true);
                else
                    SetStatus($"Paperi {_document.Paper.Name} on niin pieni, että kuva"
                        + $" {Units.Number(_document.Template.CellWidthMm, Unit)} x"
                        + $" {Units.Number(_document.Template.CellHeightMm, Unit)}"
                        + $" {Units.Suffix(Unit)} ei mahdu sille.", true);
                return;
            }
            // Counts the frames that extend past the paper; they stay in the layout and get a raw
            // outline, as the status message says.
            int rejected = _document.Frames.Where(f => f.Overflows(_document.Paper)).Count();
            if (rejected > 0)
                SetStatus($"{rejected} kuvaa ei mahtunut paperille {_document.Paper.Name} "
                    + "ja sai raa’an ääriviivan.", true);
        };
        box.KeyDown += (_, k) => { if (k.Key == Key.Enter) Keyboard.ClearFocus(); };
        TemplatePanel.Children.Add(row);
    }

    private void NewTemplate_Click(object sender, RoutedEventArgs e)
    {
        // A fixed-size template is used as the starting draft; any other kind starts from a 2 × 3
        // grid with a 10 mm margin and a 5 mm gap.
        Template draft = _document.Template.Kind == TemplateKind.FixedSize
            ? _document.Template
            : new Template { Kind = TemplateKind.Grid, Columns = 2, Rows = 3, MarginMm = 10, GapMm = 5 };
        // The name is blanked so the user must type one, and the validator rejects names of
        // built-in templates, ignoring case under the current culture.
        var created = Dialogs.AskTemplate(this, draft with { Name = "" },
            _document.Paper, _document.Landscape, Unit,
            name => Caldaren.Core.Template.BuiltIn.Any(t => t.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                ? "Nimi on jo valmiin pohjan käytössä." : null);
        if (created == null) return;
        // A user template with the same name, ignoring case, is replaced in place after the user
        // confirms; otherwise the new template is appended.
        int existing = _userTemplates.FindIndex(t =>
            t.Name.Equals(created.Name, StringComparison.CurrentCultureIgnoreCase));
        var replaced = existing >= 0 ? _userTemplates[existing] : null;
        if (existing >= 0)
        {
            if (MessageBox.Show(this, $"Korvataanko pohja ”{created.Name}”?", "Caldaren",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _userTemplates[existing] = created;
        }
        else _userTemplates.Add(created);
        // If saving fails, the document keeps its current template, and the list gets back the
        // template it had, so it still matches the file.
        if (!TrySaveTemplates())
        {
            if (replaced != null) _userTemplates[existing] = replaced;
            else _userTemplates.Remove(created);
            return;
        }
        // The document switches to the new template only after the save succeeds.
        _document.Template = created;
        _document.RotateCells = false;
        View.ClearSelection();
        RefreshTemplateList(created);
        ApplyLayout();
        SetStatus($"Pohja ”{created.Name}” luotu ({_document.Frames.Count} ruutua).", false);
    }

    private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Only user templates can be deleted; built-in ones return here.
        if (TemplateList.SelectedItem is not Template t || !_userTemplates.Contains(t)) return;
        if (MessageBox.Show(this, $"Poistetaanko pohja ”{t.Name}” pysyvästi?", "Caldaren",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The index is remembered so a failed save can put the template back at the same position.
        int index = _userTemplates.IndexOf(t);
        _userTemplates.RemoveAt(index);
        // If saving fails, the template goes back, so the list still matches the file.
        if (!TrySaveTemplates()) { _userTemplates.Insert(index, t); return; }
        RefreshTemplateList(Caldaren.Core.Template.BuiltIn[0]);
        // RefreshTemplateList selects with _updating set, so Template_Changed did not run.
        // Clearing and reselecting raises a real change, so the document actually switches to the
        // first built-in template.
        TemplateList.SelectedItem = null;
        TemplateList.SelectedItem = Caldaren.Core.Template.BuiltIn[0];
    }

    /// <summary>Saves user templates; returns false if the file is not writable.</summary>
    private bool TrySaveTemplates()
    {
        try
        {
            _store.SaveTemplates(_userTemplates);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Pohjien tallennus epäonnistui", ex);
            return false;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        View.ClearSelection();
        // In a free layout, frames are removed outright; in other layouts, the frames stay and
        // only their images are emptied, so the grid keeps its slots. Texts are cleared in both
        // cases.
        if (_document.IsFree) _document.Frames.Clear();
        else _document.Frames.ForEach(f => f.SetImage(null));
        _document.Texts.Clear();
        RefreshAll();
    }
}
