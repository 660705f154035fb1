/*
 * Builds the main window's menu bar and keeps it in step with the toolbar. Most menu rows either
 * call the toolbar's click handlers directly or raise Click on toolbar buttons and checkboxes, so
 * both paths run the same handler code. Every row made by Entry runs CaptureChange before its
 * action and RestartUndoTimer after it. Rows whose state can change register delegates in
 * _menuRefresh, and these delegates run whenever any submenu opens. The same code keeps the
 * image-list order in sync between OrderBox, OrderDescButton, the order menu and _settings, with
 * _updating suppressing re-entry. FixPrintArea moves frames into the printable area, and the
 * explicit IPrintHost members give the lazily created PrintController access to window state.
 */
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Caldaren.Core;
using Microsoft.Win32;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Caldaren.App;

/// <summary>Pääikkuna: arkin editori, kuvalista, asetukset, tulostus ja esikatselu.</summary>
public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    /// <summary>Tuo arkin kuvat tulostusalueelle; palauttaa, muuttuiko jotain.</summary>
    private bool FixPrintArea(PageDocument doc)
    {
        // A non-free layout has no individual frame positions to adjust, so the fix is to switch
        // on FitToPrintableArea. It returns true only when the flag was off before, so a second
        // call reports no change.
        if (!doc.IsFree)
        {
            if (doc.FitToPrintableArea)
            {
                return false;
            }
            doc.FitToPrintableArea = true;
            return true;
        }

        // In free layout, only frames that hold an image and are not locked are considered. Locked
        // or empty frames stay where they are, even when they reach outside Printable.
        bool fixedAny = false;
        foreach (Frame frame in doc.Frames.Where(f => f.Image != null && !f.Locked))
        {
            // Frames with no visible image rectangle are skipped by the pattern match. The test
            // uses the visible image area, but the move below shifts the whole frame.Rect, with
            // 0.2 passed to Contains as its second argument.
            if (doc.VisibleImageRect(frame) is { } visible && !doc.Printable.Contains(visible, 0.2))
            {
                RectMm fitted = PrintFit.MoveInside(frame.Rect, doc.Printable);
                // A frame counts as fixed only when MoveInside returned a different rectangle. If
                // MoveInside returns the same rect, nothing is written and the result stays false.
                if (fitted != frame.Rect)
                {
                    frame.Rect = fitted;
                    fixedAny = true;
                }
            }
        }
        return fixedAny;
    }

    /// <summary>Päävalikon rakennus; osa riveistä painaa ohjauspalkin painikkeita.</summary>
    private void InitMenu()
    {
        // Each lambda calls a toolbar handler with this as sender and a fresh RoutedEventArgs.
        // Those handlers must therefore not depend on the real sender or event source.
        MainMenu.Items.Add(TopMenu("_Tiedosto",
            Entry("Uusi työ", () => New_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+N"),
            Entry("Avaa työ…", () => Open_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+O"),
            RecentMenu(),
            Entry("Tallenna", () => Save_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+S"),
            Entry("Tallenna nimellä…", () => SaveAs_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+Shift+S"),
            Entry("Vie kuvat kansioon…", () => ExportImages_Click(this, new System.Windows.RoutedEventArgs())),
            new System.Windows.Controls.Separator(),
            Entry("Tallenna pohjaksi…", () => SaveTemplateAs()),
            Entry("Uusi työ pohjasta…", () => OpenTemplate_Click(this, new System.Windows.RoutedEventArgs())),
            new System.Windows.Controls.Separator(),
            Entry("Lisää kuvia…", () => AddImages_Click(this, new System.Windows.RoutedEventArgs())),
            Entry("Avaa kuvakansio…", () => OpenFolder_Click(this, new System.Windows.RoutedEventArgs())),
            OrderMenu(),
            Entry("Automaattinen sommittelu…", () => AutoLayout_Click(this, new System.Windows.RoutedEventArgs()),
                enabled: () => AutoLayoutButton.IsEnabled),
            new System.Windows.Controls.Separator(),
            Entry("Tallenna PDF…", () => Pdf_Click(this, new System.Windows.RoutedEventArgs())),
            Entry("Tallenna kuvana…", () => ImageExport_Click(this, new System.Windows.RoutedEventArgs())),
            new System.Windows.Controls.Separator(),
            Entry("Lopeta", Close, "Alt+F4")));

        // Enabled delegates read the matching toolbar button's IsEnabled, so a row is usable
        // exactly when its button is. The value is read only when a submenu opens, not
        // continuously.
        MainMenu.Items.Add(TopMenu("_Muokkaa",
            Entry("Kumoa", Undo, "Ctrl+Z", enabled: () => UndoButton.IsEnabled),
            Entry("Tee uudelleen", Redo, "Ctrl+Y", enabled: () => RedoButton.IsEnabled),
            new System.Windows.Controls.Separator(),
            Entry("Kopioi", CopySelected, "Ctrl+C"),
            Entry("Liitä", Paste, "Ctrl+V"),
            Entry("Valitse kaikki kuvat", () => { View.SelectAll(); View.Focus(); }, "Ctrl+A", () => _document.IsFree),
            Entry("Poista valittu", RemoveSelected, "Del", () => View.Selected != null || View.SelectedText != null),
            new System.Windows.Controls.Separator(),
            Entry("Lisää teksti", () => AddText_Click(this, new System.Windows.RoutedEventArgs())),
            Entry("Lisää tekstilaatikko", () => AddTextBox_Click(this, new System.Windows.RoutedEventArgs())),
            ShapesMenu(),
            Entry("Tyhjennä caldaren", () => Clear_Click(this, new System.Windows.RoutedEventArgs()))));

        // Rows built with Press fire the button's Click handlers rather than calling code
        // directly. Their tooltips are copied once, when the menu is built, so a later change to a
        // button's ToolTip does not reach these rows.
        MainMenu.Items.Add(TopMenu("_Caldaren",
            Entry("Uusi caldaren", () => AddPage_Click(this, new System.Windows.RoutedEventArgs())),
            Entry("Poista caldaren", () => RemovePage_Click(this, new System.Windows.RoutedEventArgs()), enabled: () => RemovePageButton.IsEnabled),
            Entry("Edellinen caldaren", () => Previous_Click(this, new System.Windows.RoutedEventArgs()), "Page Up", () => PreviousButton.IsEnabled),
            Entry("Seuraava caldaren", () => Next_Click(this, new System.Windows.RoutedEventArgs()), "Page Down", () => NextButton.IsEnabled),
            new System.Windows.Controls.Separator(),
            Entry("Sovita caldaren kuvaan", () => Press(FitPaperButton), enabled: () => FitPaperButton.IsEnabled, tip: FitPaperButton.ToolTip),
            PaperSizeEntry(),
            Entry("Käännä kuvakoko", () => Press(RotateCellsButton), enabled: () => RotateCellsButton.IsEnabled, tip: RotateCellsButton.ToolTip),
            Entry("Paras suunta", () => Press(AutoButton), enabled: () => AutoButton.IsEnabled, tip: AutoButton.ToolTip),
            new System.Windows.Controls.Separator(),
            ArrangeMenu(),
            Toggle("Tulosta ylösalaisin", Rotate180Check),
            Toggle("Reunaton", BorderlessCheck),
            Toggle("Sovita tulostusalueelle", FitCheck),
            Toggle("Leikkuumerkit", CropMarksCheck),
            BleedMenu()));

        MainMenu.Items.Add(TopMenu("_Näytä",
            Toggle("Ruudukko", GridCheck),
            Entry("Tartu reunoihin ja apuviivoihin", () =>
            {
                // The snap setting is flipped on View, stored in _settings and saved at once. No
                // checkbox backs this row, so its check mark comes only from the isChecked
                // delegate.
                View.SnapEnabled = !View.SnapEnabled;
                _settings.Snapping = View.SnapEnabled;
                SaveSettings();
                SetStatus(View.SnapEnabled
                    ? "Kuvat tarttuvat reunoihin ja toisiinsa (Alt = ei tarttumista)."
                    : "Tarttuminen pois käytöstä.");
            }, isChecked: () => View.SnapEnabled),
            Entry("Mittaa etäisyyksiä", ToggleMeasure, "Ctrl+M",
                isChecked: () => View.MeasureMode,
                tip: MeasureButton.ToolTip),
            new System.Windows.Controls.Separator(),
            Entry("Lähennä", () => ZoomIn_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl++"),
            Entry("Loitonna", () => ZoomOut_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+−"),
            Entry("Koko caldaren", () => ZoomFit_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+0")));

        // Printing all sheets requires PrintAllButton to be both visible and enabled. A hidden but
        // enabled button leaves the row disabled.
        MainMenu.Items.Add(TopMenu("T_ulosta",
            Entry("Tulosta", () => Print_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+P", () => PrintButton.IsEnabled),
            Entry("Tulosta kaikki arkit", () => PrintAll_Click(this, new System.Windows.RoutedEventArgs()), enabled: () => PrintAllButton.Visibility == Visibility.Visible && PrintAllButton.IsEnabled),
            Entry("Esikatselu…", () => PrintPreview_Click(this, new System.Windows.RoutedEventArgs()), "Ctrl+Shift+P"),
            new System.Windows.Controls.Separator(),
            Entry("Ajurin asetukset…", () => Press(DriverButton), enabled: () => DriverButton.IsEnabled),
            Entry("Testiarkki", () => Press(TestButton), enabled: () => TestButton.IsEnabled),
            Entry("Kalibroi tulostin…", () => Press(CalibrateButton), enabled: () => CalibrateButton.IsEnabled)));

        MainMenu.Items.Add(TopMenu("T_yökalut",
            Entry("Asetukset…", () => Settings_Click(this, new System.Windows.RoutedEventArgs())),
            Entry("Tarkista päivitykset…", () => CheckUpdates_Click(this, new System.Windows.RoutedEventArgs())),
            new System.Windows.Controls.Separator(),
            Entry("Tietoja Arkista…", ShowAbout)));

        // SubmenuOpened bubbles up from every nested menu, so opening any submenu re-runs every
        // refresh delegate. This is how Entry, ArrangeMenu, BleedMenu and the other builders keep their
        // enabled, checked and header state current without listening to each control.
        MainMenu.AddHandler(MenuItem.SubmenuOpenedEvent, new System.Windows.RoutedEventHandler((_, _) =>
        {
            // Delegates run in the order they were registered. Each one only reads state and
            // writes to menu items, so the order does not affect the result.
            foreach (var refresh in _menuRefresh)
            {
                refresh();
            }
        }));
    }

    /// <summary>Ylätason valikko annetuista riveistä.</summary>
    private static MenuItem TopMenu(string header, params System.Windows.Controls.Control[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items)
        {
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Valikon tavallinen rivi; käytettävyys ja valinta päivittyvät, kun alavalikko avataan.</summary>
    private MenuItem Entry(string header, Action action, string? gesture = null, Func<bool>? enabled = null,
        Func<bool>? isChecked = null, object? tip = null)
    {
        // InputGestureText is display text only in WPF. The shortcut shown here does nothing
        // unless a key binding elsewhere handles that key.
        var item = new MenuItem { Header = header, InputGestureText = gesture, ToolTip = tip };
        item.Click += (_, _) =>
        {
            // The action is bracketed the same way whatever it does, including opening dialogs or
            // changing only view state.
            CaptureChange();
            action();
            RestartUndoTimer();
        };
        // Rows without delegates add nothing to _menuRefresh. Nothing is ever removed from it, so
        // running InitMenu again would append a second set of menus and a second set of delegates.
        if (enabled != null || isChecked != null)
        {
            _menuRefresh.Add(() =>
            {
                if (enabled != null)
                {
                    item.IsEnabled = enabled();
                }
                if (isChecked != null)
                {
                    item.IsChecked = isChecked();
                }
            });
        }
        return item;
    }

    /// <summary>Valintalaatikkoa vastaava valikkorivi: kääntää sen arvon ja painaa sitä.</summary>
    private MenuItem Toggle(string header, System.Windows.Controls.CheckBox box)
    {
        // A null IsChecked counts as unchecked, so null becomes true. Press is still needed
        // afterwards, because setting IsChecked in code raises Checked or Unchecked but not Click.
        return Entry(header, () =>
        {
            box.IsChecked = !(box.IsChecked == true);
            Press(box);
        }, isChecked: () => box.IsChecked == true, enabled: () => box.IsEnabled, tip: box.ToolTip);
    }

    /// <summary>"Tallenna koko" tallentaa tuoreimman paperikoon, jolloin valikkorivin pitää seurata painiketta.</summary>
    private MenuItem PaperSizeEntry()
    {
        // The row has no delegates of its own. Its visibility, header and tooltip are copied from
        // SavePaperButton in a separate delegate, because that button's Content and Visibility
        // change at run time.
        var item = Entry("Tallenna koko", () => Press(SavePaperButton));
        _menuRefresh.Add(() =>
        {
            // Header takes SavePaperButton.Content as it is, so whatever object the button shows
            // becomes the menu header.
            item.Visibility = SavePaperButton.Visibility;
            item.Header = SavePaperButton.Content;
            item.ToolTip = SavePaperButton.ToolTip;
        });
        return item;
    }

    private void Measure_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Here the toolbar toggle button is the source of the mode. OnMeasureModeChanged copies
        // the mode back onto the button.
        View.MeasureMode = MeasureButton.IsChecked == true;
    }

    private void ToggleMeasure()
    {
        // The menu path flips View directly. MeasureButton is brought in line only where
        // OnMeasureModeChanged runs.
        View.MeasureMode = !View.MeasureMode;
    }

    private void OnMeasureModeChanged()
    {
        // Setting IsChecked in code does not raise Click, so Measure_Click is not re-entered from
        // here.
        MeasureButton.IsChecked = View.MeasureMode;
        if (View.MeasureMode)
        {
            // Focus moves to the sheet view, where the Esc mentioned in the status text is
            // pressed.
            View.Focus();
            SetStatus("Mittaus: vie hiiri kuvien väliin tai kuvan päälle. Esc lopettaa.");
        }
        else
        {
            SetStatus("Mittaus lopetettu.");
        }
    }

    /// <summary>Laukaisee painikkeen Click-tapahtuman kuten hiiren klikkaus.</summary>
    private static void Press(ButtonBase button)
    {
        // Raising ClickEvent runs only the Click handlers. It does not toggle a ToggleButton or
        // CheckBox and does not execute a bound Command, which is why Toggle flips IsChecked
        // itself first.
        button.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>Valittujen kuvien tasaus, jako ja koon yhtenäistäminen; käytössä vapaassa sommittelussa, kun valittuna on vähintään kaksi.</summary>
    private MenuItem ArrangeMenu()
    {
        // The child rows are built by Entry without enabled delegates. All enabling is therefore
        // done by the single delegate below.
        var top = new MenuItem { Header = "Tasaa ja jaa valitut" };
        top.Items.Add(Entry("Tasaa vasemmalle", () => AlignGroup(AlignMode.Left)));
        top.Items.Add(Entry("Tasaa keskelle (vaaka)", () => AlignGroup(AlignMode.CenterHorizontal)));
        top.Items.Add(Entry("Tasaa oikealle", () => AlignGroup(AlignMode.Right)));
        top.Items.Add(Entry("Tasaa ylös", () => AlignGroup(AlignMode.Top)));
        top.Items.Add(Entry("Tasaa keskelle (pysty)", () => AlignGroup(AlignMode.CenterVertical)));
        top.Items.Add(Entry("Tasaa alas", () => AlignGroup(AlignMode.Bottom)));
        top.Items.Add(new System.Windows.Controls.Separator());
        top.Items.Add(Entry("Jaa tasavälein vaakasuunnassa", () => DistributeGroup(true)));
        top.Items.Add(Entry("Jaa tasavälein pystysuunnassa", () => DistributeGroup(false)));
        top.Items.Add(new System.Windows.Controls.Separator());
        top.Items.Add(Entry("Sama leveys", () => MatchGroupSize(SameSize.Width)));
        top.Items.Add(Entry("Sama korkeus", () => MatchGroupSize(SameSize.Height)));
        // Entry does not redraw, and these rows move frames: Click bubbles up here from every row,
        // so the sheet and the panel show the new places, as the right-click menu's rows do.
        top.Click += (_, _) => RefreshFrame();
        // Separators are skipped by OfType, and the parent row is switched along with its
        // children. For example, in free layout with one frame selected, enabled is false and the
        // whole submenu is greyed out.
        _menuRefresh.Add(() =>
        {
            bool enabled = _document.IsFree && View.SelectionCount >= 2;
            foreach (MenuItem item in top.Items.OfType<MenuItem>())
            {
                item.IsEnabled = enabled;
            }
            top.IsEnabled = enabled;
        });
        return top;
    }

    /// <summary>Muotojen alavalikko; käytössä vain vapaassa sommittelussa.</summary>
    private MenuItem ShapesMenu()
    {
        var top = new MenuItem { Header = "Lisää muoto" };
        // Each row's lambda captures its own tuple values, so each adds its own shape and size.
        foreach (var (name, style, width, height) in ShapeChoices)
        {
            top.Items.Add(Entry(name, () => AddShape(style, width, height)));
        }
        // Only the parent's enabled state is managed here. Its child rows stay enabled but cannot
        // be reached while the parent is disabled.
        _menuRefresh.Add(() => top.IsEnabled = _document.IsFree);
        return top;
    }

    /// <summary>Leikkausvaran valinta; valittu rivi seuraa leikkausvaran valintalaatikkoa.</summary>
    private MenuItem BleedMenu()
    {
        // The tooltip is set once on the parent row; the child rows have none.
        const string menuTip = "Kuva jatkuu ruudun reunan yli, jolloin leikkausvirhe ei jätä valkoista reunaa. "
            + "Ei koske ruutuja, joissa on pyöristys tai reunaviiva, eikä Sovita-tilaa.";
        var top = new MenuItem { Header = "Leikkausvara", ToolTip = menuTip };
        for (int i = 0; i < BleedChoices.Length; i++)
        {
            // The loop variable is copied so that each Click lambda keeps its own index. Capturing
            // i directly would make every lambda see the final value, BleedChoices.Length.
            int index = i;
            var child = new MenuItem { Header = BleedChoices[i] == 0 ? "Ei" : Units.Format(BleedChoices[i], Unit) };
            // Clicking only sets BleedBox.SelectedIndex and leaves the rest to BleedBox's
            // selection handling. These rows are not built through Entry, so they are not
            // bracketed by CaptureChange and RestartUndoTimer.
            child.Click += (_, _) => BleedBox.SelectedIndex = index;
            top.Items.Add(child);
        }
        // Headers are formatted again on every open so they follow the current Unit. Index i
        // matches BleedChoices because the children were added in the same order and nothing else
        // is added to top.
        _menuRefresh.Add(() =>
        {
            for (int i = 0; i < top.Items.Count; i++)
            {
                var child = (MenuItem)top.Items[i];
                child.Header = BleedChoices[i] == 0 ? "Ei" : Units.Format(BleedChoices[i], Unit);
                child.IsChecked = BleedBox.SelectedIndex == i;
            }
        });
        return top;
    }

    private MenuItem RecentMenu()
    {
        var top = new MenuItem { Header = "Viimeksi avatut" };
        // SubmenuOpened also bubbles up from child rows, so the list is refilled only when this
        // item itself opens.
        top.SubmenuOpened += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, top))
            {
                return;
            }
            FillRecentItems(top);
        };
        // The placeholder child makes WPF treat the row as a submenu with an arrow and raise
        // SubmenuOpened; a MenuItem with no items is a leaf. FillRecentItems receives the menu and
        // fills in the entries.
        top.Items.Add(new MenuItem { Header = "…" });
        return top;
    }

    private void InitOrder()
    {
        // While _updating is true, the SelectedIndex change below does not make
        // OrderBox_SelectionChanged save settings or sort again.
        _updating = true;
        OrderBox.ItemsSource = OrderChoices.Select(ImageOrdering.Describe).ToList();
        // If the stored order is not in OrderChoices, IndexOf gives -1 and Math.Max falls back to
        // index 0, the first choice.
        OrderBox.SelectedIndex = Math.Max(0, Array.IndexOf(OrderChoices, _settings.ImageOrder));
        OrderDescButton.IsChecked = _settings.ImageOrderDescending;
        _updating = false;
    }

    /// <summary>Valintalaatikon vaihto tallentaa järjestyksen ja järjestää kuvalistan.</summary>
    private void OrderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 occurs when the selection is cleared, for example when ChooseOrder
        // receives an order that is not listed.
        if (_updating || OrderBox.SelectedIndex < 0)
        {
            return;
        }
        _settings.ImageOrder = OrderChoices[OrderBox.SelectedIndex];
        SaveSettings();
        SortImageList();
    }

    private void OrderDirection_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _settings.ImageOrderDescending = OrderDescButton.IsChecked == true;
        SaveSettings();
        SortImageList();
    }

    /// <summary>Järjestää kuvalistan rivit asetusten mukaan; valinnat säilyvät.</summary>
    private void SortImageList()
    {
        // With zero or one image there is nothing to reorder, so no status message is shown
        // either.
        var assets = ImageList.Items.OfType<ImageAsset>().ToList();
        if (assets.Count < 2)
        {
            return;
        }
        // Selected assets are remembered by reference before Items.Clear drops the selection. They
        // are then re-selected in their new sorted order.
        var selected = ImageList.SelectedItems.OfType<ImageAsset>().ToHashSet();
        // Only path, dates and pixel size are passed to the sort, which applies the order and
        // direction from _settings.
        var sorted = ImageOrdering.Sort(assets, a => new ImageSortInfo(a.Path, a.Taken, a.Modified, a.PixelWidth, a.PixelHeight),
            _settings.ImageOrder, _settings.ImageOrderDescending).ToList();
        ImageList.Items.Clear();
        foreach (var asset in sorted)
        {
            ImageList.Items.Add(asset);
        }
        foreach (var asset in sorted.Where(selected.Contains))
        {
            ImageList.SelectedItems.Add(asset);
        }
        UpdateListButtons();
        SetStatus("Kuvat järjestetty: " + ImageOrdering.Describe(_settings.ImageOrder)
            + (_settings.ImageOrderDescending ? " (käänteinen)" : "") + ". Automaattinen sommittelu käyttää tätä järjestystä.");
    }

    /// <summary>Asettaa järjestyksen ja halutessa suunnan, päivittää ohjauspalkin ja järjestää kuvalistan.</summary>
    private void ChooseOrder(ImageOrder order, bool? descending = null)
    {
        // When descending is null, the stored direction stays as it is. This is what order rows
        // do, while the reverse row passes a value.
        _settings.ImageOrder = order;
        if (descending is { } value)
        {
            _settings.ImageOrderDescending = value;
        }
        _updating = true;
        // Both controls are updated under _updating, so the save and sort below run only once.
        OrderBox.SelectedIndex = Array.IndexOf(OrderChoices, order);
        OrderDescButton.IsChecked = _settings.ImageOrderDescending;
        _updating = false;
        SaveSettings();
        SortImageList();
    }

    /// <summary>Kuvien järjestys: sama valinta kuin ohjauspalkin järjestysvalinnassa.</summary>
    private MenuItem OrderMenu()
    {
        var top = new MenuItem { Header = "Järjestä kuvalista" };
        foreach (var order in OrderChoices)
        {
            // The foreach variable is fresh on each pass, so each row keeps its own order. The
            // check mark shows whichever order is stored in _settings when the submenu opens.
            top.Items.Add(Entry(ImageOrdering.Describe(order), () => ChooseOrder(order), isChecked: () => _settings.ImageOrder == order));
        }
        top.Items.Add(new System.Windows.Controls.Separator());
        // The current direction is read at click time and its negation is passed. For example, an
        // ascending list becomes descending while the same order is kept.
        top.Items.Add(Entry("Käänteinen järjestys", () => ChooseOrder(_settings.ImageOrder, !_settings.ImageOrderDescending),
            isChecked: () => _settings.ImageOrderDescending));
        return top;
    }

    // Tulostustoiminnot luodaan ensimmäisellä käytöllä.
    private PrintController _print => _printField ??= new PrintController(this);

    private void Calibrate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The first use of _print creates the PrintController with this window as its host.
        _print.Calibrate();
    }

    // === IPrintHost ===

    Window IPrintHost.Owner => this;
    /// <summary>
    /// IPrintHost is implemented explicitly, so these members are reachable only through the
    /// interface, which is how PrintController sees the window. Each member forwards to a field or
    /// method of the window.
    /// </summary>
    AppSettings IPrintHost.Settings => _settings;
    PageDocument IPrintHost.Document => _document;
    BackgroundWork IPrintHost.Work => _work;
    void IPrintHost.SetStatus(string text, bool warning) => SetStatus(text, warning);
    void IPrintHost.ShowError(string title, Exception error) => ShowError(title, error);
    void IPrintHost.SaveSettings() => SaveSettings();
    /// <summary>
    /// Unlike the other members, this one forwards to _pages rather than to the window itself.
    /// </summary>
    void IPrintHost.SyncPageSettings() => _pages.SyncSettings();
    void IPrintHost.RefreshAll() => RefreshAll();
    int IPrintHost.ReadCopies() => ReadCopies();
    bool IPrintHost.ConfirmResolution(IEnumerable<PageDocument> pages, string question) => ConfirmResolution(pages, question);
}
