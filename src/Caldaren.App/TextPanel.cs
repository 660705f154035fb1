/*
 * Builds a side panel of controls that edit one TextItem: its text, font and paragraph settings,
 * size and free transform, cover fill for the whole text or per letter, shadow, bevel, outlines,
 * glow, sparkles, backdrop and opacity, plus the user's saved styles. The constructor builds the
 * sections in display order, and most controls register a refresh action in _sync that copies the
 * item's current value into the control. Show sets the item and runs those actions. User changes
 * go through Edit, or through Format when an inline TextEditor is open; either way the change is
 * applied, the refresh actions rerun and Changed is raised. The _syncing flag lets the refresh
 * actions set control values without the controls' change handlers writing those values back into
 * the item.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldaren.Core;
using Microsoft.Win32;

namespace Caldaren.App;

/// <summary>
/// Settings for the selected text: what it says and how it looks.
/// </summary>
public sealed class TextPanel : StackPanel
{
    /// <summary>Current length unit, so sizes read in the same unit as the rest of the program.</summary>
    public Func<LengthUnit> Unit { get; set; } = () => LengthUnit.Millimetres;

    /// <summary>Images the user has chosen in the left-hand image list.</summary>
    public Func<IReadOnlyList<ImageAsset>> SelectedImages { get; set; } = Array.Empty<ImageAsset>;

    /// <summary>All images, for distributing.</summary>
    public Func<IReadOnlyList<ImageAsset>> AllImages { get; set; } = Array.Empty<ImageAsset>;

    /// <summary>The inline editor if one is open. Formatting then applies to the selection.</summary>
    public Func<TextEditor?> Editor { get; set; } = () => null;

    /// <summary>Fired when anything changed, so the editor repaints.</summary>
    public event Action? Changed;

    /// <summary>Which letter's cover is being edited, or <c>-1</c> for the whole text.</summary>
    public event Action<int>? LetterPicked;

    /// <summary>Fired when the delete button is pressed.</summary>
    public event Action? DeleteRequested;

    /// <summary>Fired when the "write in the box" button is pressed: open the inline editor.</summary>
    public event Action? EditRequested;

    /// <summary>Fired after a formatting change aimed at the inline editor: its focus belongs there.</summary>
    public event Action? EditorUsed;

    /// <summary>
    /// Refresh actions, run in the order they were added (build order) by Sync; each copies part of
    /// _item into a control and may show, hide or rebuild controls.
    /// </summary>
    private readonly List<Action> _sync = [];
    /// <summary>
    /// Assigned in BuildText, which the constructor runs first, so FocusText and the refresh
    /// actions can rely on it being set.
    /// </summary>
    private TextBox _textBox = null!;
    private TextItem? _item;
    /// <summary>
    /// True only while Sync runs the refresh actions; handlers that write to the item check it so
    /// programmatic control updates don't turn into edits.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Element index of the letter whose own cover is being edited, or -1 for the shared cover;
    /// ActiveFill and SetActiveFill take it, so cover controls follow the picked letter.
    /// </summary>
    private int _letter = -1;

    /// <summary>
    /// Outline layers the text can carry. Every layer has its own settings and they all survive
    /// switching between them, so this is a fixed number of rows rather than one that appears.
    /// </summary>
    private const int MaxOutlines = 3;

    /// <summary>Buttons for the user's saved styles.</summary>
    private readonly WrapPanel _userStyleButtons = new();
    /// <summary>
    /// Stays empty until UseStore loads the saved list; saving, replacing and removing change this
    /// list first and then write it through StoreStyles.
    /// </summary>
    private List<UserStyle> _userStyles = [];
    /// <summary>
    /// Null until UseStore is called; while null, StoreStyles writes nothing but still redraws the
    /// buttons.
    /// </summary>
    private Store? _store;

    /// <summary>
    /// Each Build call adds its controls to Children immediately, so the calling order here is the
    /// order the sections appear and the order their refresh actions run.
    /// </summary>
    public TextPanel()
    {
        BuildText();
        BuildShape();
        BuildWarp();
        BuildCover();
        BuildShadow();
        BuildGloss();
        BuildOutlines();
        BuildGlow();
        BuildSparkles();
        BuildBackdrop();
        BuildOpacity();
        Button delete = new() { Content = "Poista teksti", Margin = new(0, 12, 0, 0) };
        delete.Click += (_, _) => DeleteRequested?.Invoke();
        // The delete button's label depends on whether the item is a box, so it is refreshed with
        // everything else on each Sync.
        _sync.Add(() => delete.Content = _item?.Box != null ? "Poista tekstilaatikko" : "Poista teksti");
        Children.Add(delete);
    }

    /// <summary>The character under the caret, or -1 for the whole text. From the inline editor.</summary>
    public void Show(TextItem item, int letter)
    {
        // The item is replaced before Sync so every refresh action reads the new item and the
        // given letter index.
        _item = item;
        _letter = letter;
        Sync();
    }

    /// <summary>Focuses the text box and selects its text.</summary>
    public void FocusText()
    {
        _textBox.Focus();
        _textBox.SelectAll();
    }

    /// <summary>
    /// Without an item the refresh actions can't run, because they dereference _item with the
    /// null-forgiving operator.
    /// </summary>
    private void Sync()
    {
        if (_item is null) return;
        _syncing = true;
        foreach (Action action in _sync) action();
        _syncing = false;
    }

    /// <summary>Applies an edit to the item and tells the editor. Ignored while syncing the controls.</summary>
    private void Edit(Action<TextItem> change)
    {
        // Returning while _syncing stops a slider or combo box from feeding the value Sync just
        // assigned back into the item; after the change, Sync redraws every control and Changed
        // lets the editor repaint.
        if (_syncing || _item is null) return;
        change(_item);
        Sync();
        Changed?.Invoke();
    }

    /// <summary>
    /// The style records are replaced, not mutated: each Edit* helper builds a new record with
    /// "with" and assigns it back to the item's Style, so nested edits such as shadow or bevel
    /// funnel through this one assignment.
    /// </summary>
    private void EditStyle(Func<TextStyle, TextStyle> change) => Edit(t => t.Style = change(t.Style));

    private void EditShadow(Func<TextShadow, TextShadow> change) =>
        EditStyle(s => s with { Shadow = change(s.Shadow) });

    private void EditBevel(Func<TextBevel, TextBevel> change) =>
        EditStyle(s => s with { Bevel = change(s.Bevel) });

    /// <summary>Shows the element only for a box, or only for a single text.</summary>
    private void ShowFor(UIElement element, bool box)
    {
        // Registered as a refresh action, so visibility is recomputed on each Sync; an element
        // shown for boxes is collapsed for a single text and the other way round.
        _sync.Add(() => element.Visibility = (_item!.Box != null) == box ? Visibility.Visible : Visibility.Collapsed);
    }

    // --- Text ---------------------------------------------------------------------------------

    private void BuildText()
    {
        _textBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 44,
            MaxHeight = 100,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 500,
        };
        // Typing edits the item's text directly, but only for a single text, since the box is
        // hidden for boxes.
        _textBox.TextChanged += (_, _) =>
        {
            if (_syncing || _item is null) return;
            _item.SetText(_textBox.Text);
            // Changing the text can shift element indexes, so any picked letter is dropped and the
            // listener is told the cover selection is back to the whole text.
            _letter = -1;
            LetterPicked?.Invoke(-1);
            Sync();
            Changed?.Invoke();
        };
        _sync.Add(() =>
        {
            // The TextBox reports line breaks as CRLF, so they are turned into LF before
            // comparing. Writing only on a real difference keeps the caret where it is while the
            // user types, because the TextChanged handler runs this same action through Sync.
            if (_item!.Box == null && _textBox.Text.Replace("\r\n", "\n") != _item.Text)
                _textBox.Text = _item.Text;
        });
        Children.Add(_textBox);
        ShowFor(_textBox, box: false);

        // In a box the text is written in place instead.
        StackPanel boxShortcut = new();
        Button open = new() { Content = "Kirjoita laatikkoon" };
        open.Click += (_, _) => EditRequested?.Invoke();
        boxShortcut.Children.Add(open);
        boxShortcut.Children.Add(new TextBlock
        {
            Text = "Tai kaksoisnapsauta laatikkoa. Muotoilut koskevat valittua tekstiä; ilman valintaa koko laatikkoa. Esc lopettaa.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Margin = new(0, 4, 0, 0),
        });
        Children.Add(boxShortcut);
        ShowFor(boxShortcut, box: true);

        // Ready-made styles, scaled to the text's size.
        WrapPanel presets = new() { Margin = new(0, 6, 0, 0) };
        // Each preset gets a button showing the preset drawn on "Aa" at 20 mm over the sample
        // backdrop; a null render leaves the image empty.
        foreach (var (name, style) in TextPresets.All)
        {
            TextItem sample = new() { Font = "Georgia", Bold = true, SizeMm = 20, Style = style };
            sample.SetText("Aa");
            Button button = new()
            {
                // Light styles get a dark chip so they stay visible.
                Padding = new(2),
                Margin = new(0, 0, 3, 3),
                ToolTip = name,
                Background = name is "Valkoinen" or "Neon" or "Lasi" ? Brushes.SlateGray : Brushes.White,
                Content = new Image { Source = TextRenderer.Render(sample, 3, print: false, backdrop: SampleBackdrop)?.Bitmap, Width = 44, Height = 28 },
            };
            button.Click += (_, _) => Edit(t =>
            {
                // The preset is scaled by the text size over 30, for example a 60 mm text gets the
                // preset at factor 2. Per-letter covers are switched off and box character colors
                // cleared so the preset's fill shows everywhere.
                t.Style = style.Scaled(t.SizeMm / 30);
                t.PerLetter = false;
                ChangeAll(t, f => f with { Color = null });   // a style colors the text, not single letters
            });
            presets.Children.Add(button);
        }
        Children.Add(presets);
        BuildUserStyles();

        // Every font on the machine.
        ComboBox fonts = new() { MaxDropDownHeight = 420 };
        // A font dropdown lists every typeface on the machine; without virtualization its panel
        // measures the whole list up front and the overflow covers the window.
        fonts.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        // Each dropdown entry is a TextBlock bound to the font name string twice: once as its text
        // and once as its FontFamily, so every name is drawn in its own face.
        FrameworkElementFactory item = new(typeof(TextBlock));
        item.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        item.SetBinding(TextBlock.FontFamilyProperty, new System.Windows.Data.Binding());
        item.SetValue(TextBlock.FontSizeProperty, 15.0);
        fonts.ItemTemplate = new DataTemplate { VisualTree = item };
        fonts.SelectionChanged += (_, _) =>
        {
            // A null or non-string selection, such as the cleared index during sync, makes no
            // change.
            if (_syncing || fonts.SelectedItem is not string font) return;
            Format(editor =>
            {
                // Picking the item's base font stores null in the selected characters' format so
                // they inherit the base font again instead of holding an override equal to it.
                editor.Format(f => f with { Font = font == editor.Item.Font ? null : font });
            }, t =>
            {
                t.Font = font;
                // Without an inline editor the item's font changes and any per-character font
                // overrides in a box are cleared.
                ChangeAll(t, f => f with { Font = null });   // a parent font wins otherwise
            });
        };
        _sync.Add(() =>
        {
            // The font list is assigned only on the first Sync, so the Lazy enumeration of system
            // fonts runs only when the panel first shows an item.
            if (fonts.ItemsSource is null)
            {
                fonts.ItemsSource = FontNames.Value;
            }
            fonts.SelectedIndex = -1;
            // With an editor open this shows the font at its caret or selection; otherwise the
            // item's base font.
            fonts.SelectedItem = Editor()?.CurrentFormat.Font ?? _item!.Font;
        });
        Children.Add(Row("Fontti", fonts));

        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        // Builds a toggle for the style row. Click rather than Checked is handled, so setting
        // IsChecked from a refresh action never triggers the change.
        ToggleButton StyleToggle(object content, string tip, Func<bool> get, Action<bool> click)
        {
            ToggleButton b = new()
            {
                Content = content,
                ToolTip = tip,
                Width = 28,
                Margin = new(0, 0, 4, 0),
                Focusable = false,   // the selection has to stay drawn while a button is pressed
            };
            b.Click += (_, _) => click(b.IsChecked == true);
            _sync.Add(() => b.IsChecked = get());
            buttons.Children.Add(b);
            return b;
        }

        // With an inline editor open these apply to the selected characters. Without one
        // they change the whole text.
        StyleToggle(new TextBlock { Text = "B", FontWeight = FontWeights.Bold }, "Lihavointi (Ctrl+B)",
            () => Editor() is { } e ? e.IsBold(e.CurrentFormat) : _item!.Bold,
            on => Format(e => e.ToggleBold(), t => { t.Bold = on; ChangeAll(t, f => f with { Bold = null }); }));
        StyleToggle(new TextBlock { Text = "I", FontStyle = FontStyles.Italic }, "Kursiivi (Ctrl+I)",
            () => Editor() is { } e ? e.IsItalic(e.CurrentFormat) : _item!.Italic,
            on => Format(e => e.ToggleItalic(), t => { t.Italic = on; ChangeAll(t, f => f with { Italic = null }); }));
        // Underline and strikethrough are character formats only, so these toggles are shown only
        // for a box; without an editor they set the flag on every character.
        ShowFor(StyleToggle(new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline },
            "Alleviivaus (Ctrl+U)",
            () => Editor() is { } e ? e.CurrentFormat.Underline : _item!.FormatAt(0).Underline,
            on => Format(e => e.ToggleUnderline(), t => ChangeAll(t, f => f with { Underline = on }))), box: true);
        ShowFor(StyleToggle(new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough }, "Yliviivaus",
            () => Editor() is { } e ? e.CurrentFormat.Strike : _item!.FormatAt(0).Strike,
            on => Format(e => e.ToggleStrike(), t => ChangeAll(t, f => f with { Strike = on }))), box: true);
        Children.Add(Row("Tyyli", buttons));

        // A box can also justify its lines.
        string[] plain = new[] { "Vasen", "Keski", "Oikea" };
        // The fourth option exists only for a box; the combo box index is cast straight to
        // TextAlign, so the entries must stay in the enum's order.
        string[] boxed = new[] { "Vasen", "Keski", "Oikea", "Tasattu" };
        ComboBox align = new();
        align.SelectionChanged += (_, _) =>
        {
            if (_syncing || align.SelectedIndex < 0) return;
            var value = (TextAlign)align.SelectedIndex;
            // With an editor the alignment goes to the selected paragraphs; without one the item's
            // alignment is set and every paragraph's own alignment is cleared so the item value
            // applies.
            Format(e => e.ChangeParagraphs(p => p with { Align = value }),
                   t => { t.Align = value; ChangeAllParagraphs(t, p => p with { Align = null }); });
        };
        _sync.Add(() =>
        {
            string[] offered = _item!.Box != null ? boxed : plain;
            // The source is swapped only when the item type changes, because assigning ItemsSource
            // resets the selection.
            if (align.ItemsSource != offered) align.ItemsSource = offered;
            ParagraphFormat cursor = Editor()?.CurrentParagraph ?? _item.ParagraphAt(0);
            // For a box the paragraph at the caret, or the first paragraph, wins over the item
            // alignment when it has one; a single text always shows the item alignment.
            align.SelectedIndex = (int)(_item.Box != null ? cursor.Align ?? _item.Align : _item.Align);
        });
        Children.Add(Row("Tasaus", align));

        // The entries' order must match ListKind, because the selected index is cast to it.
        ComboBox list = new()
        {
            ItemsSource = new[] { "Ei luetteloa", "•  Pallot", "–  Viivat", "✓  Rastit", "➤  Nuolet", "1.  Numerot", "a.  Kirjaimet" },
        };
        list.SelectionChanged += (_, _) =>
        {
            if (_syncing || list.SelectedIndex < 0) return;
            ListKind kind = (ListKind)list.SelectedIndex;
            Format(e => e.ChangeParagraphs(p => p with { List = kind }),
                   t => ChangeAllParagraphs(t, p => p with { List = kind }));
        };
        // Shows the list kind of the editor's current paragraph, or of the first paragraph when no
        // editor is open.
        _sync.Add(() => list.SelectedIndex = (int)(Editor()?.CurrentParagraph ?? _item!.ParagraphAt(0)).List);
        DockPanel listRow = Row("Luettelo", list);
        Children.Add(listRow);
        ShowFor(listRow, box: true);

        // In a box, color belongs to characters and the row picks it.
        ColorButton color = new();
        // Without an editor the color becomes a solid cover for the whole text, turns off
        // per-letter covers and clears per-character colors in a box.
        color.Picked += picked => Format(e => e.Format(f => f with { Color = picked }),
            t => { t.Style = t.Style with { Fill = t.Style.Fill with { Kind = FillKind.Solid, Color = picked } }; t.PerLetter = false; ChangeAll(t, f => f with { Color = null }); });
        // Once the picker closes, keyboard focus goes back to an open inline editor.
        color.Closed += () => Dispatcher.BeginInvoke(() => { if (Editor() != null) EditorUsed?.Invoke(); },
            System.Windows.Threading.DispatcherPriority.Input);
        StackPanel colorRow = new() { Orientation = Orientation.Horizontal };
        colorRow.Children.Add(color);
        // Clearing a character color, in the selection or everywhere in a box, lets those
        // characters fall back to the box's cover.
        Button resetColor = Small("Palauta", () => Format(e => e.Format(f => f with { Color = null }),
                t => ChangeAll(t, f => f with { Color = null })),
            "Poistaa oman värin, jolloin teksti käyttää laatikon peitettä");
        resetColor.Margin = new(6, 0, 0, 0);
        resetColor.Focusable = false;
        colorRow.Children.Add(resetColor);
        // Shows the color at the editor's caret when it has one, else the color of the item's
        // cover fill.
        _sync.Add(() => color.Color = Editor()?.CurrentFormat.Color ?? _item!.Style.Fill.Color);
        DockPanel showsColor = Row("Väri", colorRow);
        Children.Add(showsColor);
        ShowFor(showsColor, box: true);
    }

    /// <summary>Changes every character's format. Only a box carries character formats.</summary>
    private static void ChangeAll(TextItem item, Func<CharFormat, CharFormat> change)
    {
        // The range from 0 to int.MaxValue reaches every character, however long the text; a
        // single text is left unchanged.
        if (item.Box != null) item.ChangeFormat(0, int.MaxValue, change);
    }

    /// <summary>Changes every paragraph's format. Only a box carries paragraph formats.</summary>
    private static void ChangeAllParagraphs(TextItem item, Func<ParagraphFormat, ParagraphFormat> change)
    {
        if (item.Box == null) return;
        // Each paragraph's format is read, transformed and written back in turn; a single text is
        // left unchanged.
        for (int i = 0; i < item.ParagraphCount; i++)
            item.SetParagraph(i, change(item.ParagraphAt(i)));
    }

    /// <summary>Applies a change to the inline editor's selection if one is open, otherwise to the whole text.</summary>
    private void Format(Action<TextEditor> selection, Action<TextItem> whole)
    {
        // Like Edit, ignored during a refresh or before an item is shown.
        if (_syncing || _item is null) return;
        TextEditor? editor = Editor();
        if (editor != null)
        {
            // The editor path bypasses Edit, so it refreshes the controls and raises Changed
            // itself, then EditorUsed so focus returns to the editor.
            selection(editor);
            Sync();
            Changed?.Invoke();
            EditorUsed?.Invoke();
            return;
        }
        Edit(whole);
    }

    /// <summary>Buttons for the user's saved styles, and a button to save one.</summary>
    private void BuildUserStyles()
    {
        // The style buttons go into their own WrapPanel placed here, so ShowUserStyles can rebuild
        // them without moving the rest of the panel.
        Children.Add(_userStyleButtons);

        Button save = Small("Tallenna oma tyyli…", AskAndSaveStyle,
            "Tallentaa tämän tekstin fontin, peitteen ja tehosteet. Muotoilu ja kirjainkohtaiset peitteet eivät kuulu tyyliin.");
        save.HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(save);
    }

    private void ShowUserStyles()
    {
        // The buttons are rebuilt from the list each time, so any change to _userStyles needs a
        // call here to show.
        _userStyleButtons.Children.Clear();
        foreach (UserStyle saved in _userStyles)
        {
            // The sample is drawn at 20 mm, so the saved style is scaled by 20 over its saved
            // size; for a style saved at 40 mm that factor is 0.5.
            TextItem sample = new()
            {
                Font = saved.Font, Bold = saved.Bold, Italic = saved.Italic,
                SizeMm = 20, Style = saved.Style.Scaled(20 / saved.SizeMm),
            };
            sample.SetText("Aa");
            Button button = new()
            {
                Padding = new(2),
                Margin = new(0, 0, 3, 3),
                Background = Brushes.LightGray,
                ToolTip = saved.Name + " (oma tyyli, poisto hiiren oikealla)",
                Content = new Image { Source = TextRenderer.Render(sample, 3, print: false, backdrop: SampleBackdrop)?.Bitmap, Width = 44, Height = 28 },
            };
            MenuItem remove = new() { Header = $"Poista tyyli ”{saved.Name}”" };
            remove.Click += (_, _) =>
            {
                // Removal needs confirmation from the user; answering No leaves the list
                // unchanged.
                if (MessageBox.Show($"Poistetaanko tyyli ”{saved.Name}” pysyvästi?", "Caldaren",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    RemoveStyle(saved.Name);
            };
            button.ContextMenu = new ContextMenu { Items = { remove } };
            button.Click += (_, _) => ApplyUserStyle(saved);
            _userStyleButtons.Children.Add(button);
        }
    }

    /// <summary>Everything the style captured, and no more, whatever is selected now.</summary>
    private void ApplyUserStyle(UserStyle saved) => Edit(t =>
    {
        t.Font = saved.Font;
        t.Bold = saved.Bold;
        t.Italic = saved.Italic;
        // Style measures scale with the ratio of sizes; a style saved at 10 mm and applied to a 30
        // mm text is scaled by 3.
        t.Style = saved.Style.Scaled(t.SizeMm / saved.SizeMm);
        ChangeAll(t, f => f with { Color = null });
        t.PerLetter = false;
    });

    private void AskAndSaveStyle()
    {
        // Nothing happens without a shown item or before the panel sits in a window, because the
        // name dialog needs an owner.
        if (_item is null || Window.GetWindow(this) is not { } owner) return;
        string? name = Dialogs.AskName(owner, "Tyylin nimi", "Oma tyyli");
        if (name is null) return;
        // An existing name, compared ignoring case, asks before replacing; declining cancels the
        // save.
        if (_userStyles.Any(s => s.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) &&
            MessageBox.Show(owner, $"Korvataanko tyyli ”{name}”?", "Caldaren",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SaveStyle(name);
    }

    private void SaveStyle(string name)
    {
        if (_item is null) return;
        // Only the font, bold, italic, size and Style are captured; per-character formatting and
        // per-letter covers stay out.
        UserStyle style = new()
        {
            Name = name, Font = _item.Font, Bold = _item.Bold, Italic = _item.Italic,
            SizeMm = _item.SizeMm, Style = _item.Style,
        };
        // A name matching ignoring case replaces that entry in place, keeping its position, and
        // takes the new name's casing; otherwise the style is added at the end.
        int existing = _userStyles.FindIndex(s => s.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        if (existing >= 0) _userStyles[existing] = style; else _userStyles.Add(style);
        StoreStyles();
    }

    /// <summary>Loads the saved styles from the store and shows them.</summary>
    public void UseStore(Store store)
    {
        // Replaces the in-memory list with the stored one and redraws the buttons.
        _store = store;
        _userStyles = store.LoadStyles();
        ShowUserStyles();
    }

    private void RemoveStyle(string name)
    {
        // Removes entries whose name equals this one exactly, then writes and redraws.
        _userStyles.RemoveAll(s => s.Name == name);
        StoreStyles();
    }

    private void StoreStyles()
    {
        // A write failure is reported and the in-memory list keeps the change, so the buttons
        // still show it until the program reloads the store.
        try { _store?.SaveStyles(_userStyles); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Tyylien tallennus epäonnistui.\n\n" + ex.Message, "Caldaren",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Runs after a success or a reported failure, so the buttons always match _userStyles.
        ShowUserStyles();
    }

    // --- Shape --------------------------------------------------------------------------------

    /// <summary>Free transform of the text: skew, bulge, perspective and wave.</summary>
    private void BuildWarp()
    {
        // Starts collapsed; the whole section is hidden for boxes.
        StackPanel section = Section("VAPAA MUOTOILU", open: false);
        // The section panel is the Expander's content, so its Parent is the Expander and hiding
        // that hides the header too.
        ShowFor((UIElement)section.Parent, box: false);
        // Small tilts snap to zero before rounding: 1.7 degrees becomes 0, 2.4 becomes 2.
        Slider(section, "Kallistus", -45, 45, t => t.Warp.Skew,
            v => EditWarp(w => w with { Skew = Math.Round(ZeroBelow(v, 2)) }), Degrees);
        Slider(section, "Pullistus", -0.8, 1.5, t => t.Warp.Bulge,
            v => EditWarp(w => w with { Bulge = ZeroBelow(v, 0.04) }), Percent);
        Slider(section, "Perspektiivi ↔", -1.2, 1.2, t => t.Warp.PerspectiveX,
            v => EditWarp(w => w with { PerspectiveX = ZeroBelow(v, 0.05) }), Percent);
        Slider(section, "Perspektiivi ↕", -1.2, 1.2, t => t.Warp.PerspectiveY,
            v => EditWarp(w => w with { PerspectiveY = ZeroBelow(v, 0.05) }), Percent);
        Slider(section, "Aallon koko", 0, 0.6, t => t.Warp.WaveHeight,
            v => EditWarp(w => w with { WaveHeight = ZeroBelow(v, 0.01) }), Percent);
        // The wave count snaps to quarters: 2.6 becomes Round(10.4) / 4 = 2.5.
        Slider(section, "Aaltoja", 0.5, 6, t => t.Warp.WaveCount,
            v => EditWarp(w => w with { WaveCount = Math.Round(v * 4) / 4 }), v => $"{v:0.##}");
        Slider(section, "Aallon kohta", 0, 360, t => t.Warp.WavePhase,
            v => EditWarp(w => w with { WavePhase = Math.Round(v) }), Degrees);

        // Resets the warp to a new default TextWarp and also sets the arc to zero, although the
        // arc slider lives in the shape section.
        section.Children.Add(Small("Suorista muotoilu", () => Edit(t => { t.Warp = new(); t.Curve = 0; }),
            "Poistaa vapaan muotoilun ja kaaren"));
    }

    /// <summary>
    /// Same pattern as EditStyle, but for the item's Warp record.
    /// </summary>
    private void EditWarp(Func<TextWarp, TextWarp> change) => Edit(t => t.Warp = change(t.Warp));

    /// <summary>Snaps values closer to zero than the limit to exactly zero.</summary>
    internal static double ZeroBelow(double v, double limit) => Math.Abs(v) < limit ? 0 : v;

    /// <summary>
    /// The size row works on a logarithmic slider; width and height rows appear only for a box,
    /// stretch and arc only for a single text.
    /// </summary>
    private void BuildShape()
    {
        StackPanel section = Section("KOKO JA MUOTO", open: true);
        // With an editor and a selection, the row shows the base size times the selection's scale,
        // so it reads the size actually drawn there.
        Length(section, "Kirjainkoko", TextItem.MinSizeMm, TextItem.MaxSizeMm, t => Editor() is { } e && e.HasSelection
            ? t.SizeMm * e.CurrentFormat.Scale : t.SizeMm,
            v =>
            {
                // With an inline editor open the size applies to what is selected; the base size
                // stays as it was. Without a selection the whole text changes.
                if (Editor() is { } editor && editor.HasSelection)
                {
                    // The selected characters store a scale relative to the base size: base 20 mm
                    // and a slider at 30 mm give Scale 1.5.
                    editor.Format(f => f with { Scale = v / editor.Item.SizeMm });
                    Sync();
                    Changed?.Invoke();
                }
                else Edit(t => t.SizeMm = v);
            }, log: true);

        // The box rows are hidden for a single text, but sync still reads them. The fallback
        // is their minimum. The `!` on Box only runs from a row that is shown for a box.
        Length(section, "Leveys", TextBoxSize.MinMm, TextBoxSize.MaxMm, t => t.Box?.Width ?? TextBoxSize.MinMm,
            v => Edit(t => t.Box = t.Box! with { Width = v }), log: true);
        // Children[^1] is the row the Length call just added, so the visibility rule attaches to
        // that row only.
        ShowFor(section.Children[^1], true);
        Length(section, "Korkeus", TextBoxSize.MinMm, TextBoxSize.MaxMm, t => t.Box?.Height ?? TextBoxSize.MinMm,
            v => Edit(t => t.Box = t.Box! with { Height = v }), log: true);
        ShowFor(section.Children[^1], true);

        // Stretch factors between 0.2 and 4, shown as percentages, for example 1.5 as 150 %.
        Slider(section, "Leveys", 0.2, 4, t => t.ScaleX, v => Edit(t => t.ScaleX = v), Percent);
        ShowFor(section.Children[^1], false);
        Slider(section, "Korkeus", 0.2, 4, t => t.ScaleY, v => Edit(t => t.ScaleY = v), Percent);
        ShowFor(section.Children[^1], false);
        // Arcs under 4 degrees either way snap to a straight line.
        Slider(section, "Kaari", -270, 270, t => t.Curve, v => Edit(t => t.Curve = Math.Abs(v) < 4 ? 0 : v), Degrees);
        ShowFor(section.Children[^1], false);
        Slider(section, "Kääntö", -180, 180, t => t.Rotation, v => Edit(t => t.Rotation = Math.Round(v)), Degrees);

        Slider(section, "Kirjainväli", -0.15, 0.6, t => t.LetterSpacing, v => Edit(t => t.LetterSpacing = v), Percent);
        Slider(section, "Riviväli", 0.6, 2, t => t.LineSpacing, v => Edit(t => t.LineSpacing = v), Percent);
    }

    // --- Cover --------------------------------------------------------------------------------

    private void BuildCover()
    {
        // Fill controls for all kinds are built once and switched by visibility according to the
        // active fill's kind.
        StackPanel section = Section("PEITE", open: true);

        // The cover can apply to the whole text or letter by letter.
        StackPanel scope = new() { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 4) };
        RadioButton whole = new() { Content = "Koko teksti", GroupName = "CoverScope" };
        RadioButton each = new() { Content = "Kirjaimittain", GroupName = "CoverScope", Margin = new(12, 0, 0, 0) };
        whole.Click += (_, _) =>
        {
            // The letter is dropped before the edit, so the Sync inside Edit already shows the
            // shared cover.
            PickLetter(-1);
            Edit(t => t.PerLetter = false);
        };
        // Turning per-letter on keeps the current letter choice, which is -1 unless one was
        // picked.
        each.Click += (_, _) => Edit(t => t.PerLetter = true);
        _sync.Add(() =>
        {
            whole.IsChecked = !_item!.PerLetter;
            each.IsChecked = _item.PerLetter;
        });
        scope.Children.Add(whole);
        scope.Children.Add(each);
        section.Children.Add(scope);

        StackPanel perLetter = new();
        WrapPanel letters = new();
        TextBlock hint = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11 };
        perLetter.Children.Add(letters);
        perLetter.Children.Add(hint);
        section.Children.Add(perLetter);
        // The letter buttons are rebuilt on every Sync, because the text and the picked letter can
        // both change between refreshes.
        _sync.Add(() =>
        {
            perLetter.Visibility = _item!.PerLetter ? Visibility.Visible : Visibility.Collapsed;
            letters.Children.Clear();
            if (!_item.PerLetter) return;
            // Buttons use element indexes from TextItem.Elements, the same indexes SetLetterFill
            // and OwnFill use, so whitespace is skipped without shifting the indexes of later
            // letters.
            var chars = TextItem.Elements(_item.Text);
            for (int i = 0; i < chars.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(chars[i])) continue;
                int index = i;
                ToggleButton letter = new()
                {
                    Content = chars[i],
                    MinWidth = 24,
                    Margin = new(0, 0, 2, 2),
                    IsChecked = index == _letter,
                    FontWeight = _item.OwnFill(index) != null ? FontWeights.Bold : FontWeights.Normal,
                };
                // Clicking the picked letter again returns to the shared cover; any other letter
                // becomes the one edited.
                letter.Click += (_, _) =>
                {
                    PickLetter(index == _letter ? -1 : index);
                    Sync();
                };
                letters.Children.Add(letter);
            }
            // The hint tells which cover the controls now edit: the shared one when no letter is
            // picked, otherwise that letter's.
            hint.Text = _letter < 0
                ? "Valitse kirjain tästä tai arkilta. Nyt muokkaat yhteistä peitettä."
                : "Muokkaat valitun kirjaimen peitettä. Lihavoiduilla kirjaimilla on oma peite.";
        });

        // The entries' order must match FillKind, because the index is cast to it.
        ComboBox kind = new() { ItemsSource = new[] { "Väri", "Liukuväri", "Oma kuva…", "Glitter", "Timantit", "Hologrammi" } };
        kind.SelectionChanged += (_, _) =>
        {
            if (kind.SelectedIndex < 0 || _syncing) return;
            FillKind selected = (FillKind)kind.SelectedIndex;

            // An image cover without an image is not applied. The picker opens after this event
            // has finished, and the Sync that follows resets the combo box to the real kind if the
            // user cancels.
            if (selected == FillKind.Image && Fill.ImagePath is null)
            {
                // Nothing to show until one arrives: the first click opens the picker, not a
                // disabled cover.
                Dispatcher.BeginInvoke(() => { PickFile(); Sync(); });
                return;
            }
            // Each kind gets a starting grain: 0.075 for diamonds, 0.028 for glitter, 0.03
            // otherwise; every other fill setting is kept.
            EditFill(f => f with
            {
                Kind = selected,
                Grain = selected == FillKind.Diamonds ? 0.075
                      : selected == FillKind.Glitter ? 0.028 : 0.03,
                // Diamonds start white; glitter on a black cover starts gold.
                Color = selected == FillKind.Diamonds ? 0xFFFFFFFF
                      : selected == FillKind.Glitter && f.Color == 0xFF000000 ? 0xFFD9A323 : f.Color,
            });
        };
        // Shows the kind of the active fill, which is the picked letter's when one is picked.
        _sync.Add(() => kind.SelectedIndex = (int)Fill.Kind);
        section.Children.Add(Row("Laji", kind));

        StackPanel solid = new();
        // Color and grain rows read and write through the active fill, so with a letter picked
        // they edit that letter's cover.
        Color(solid, "Väri", t => t.ActiveFill(_letter).Color,
            c => EditFill(f => f with { Color = c }));
        section.Children.Add(solid);

        StackPanel surface = new();
        StackPanel tint = new();
        Color(tint, "Sävy", t => t.ActiveFill(_letter).Color,
            c => EditFill(f => f with { Color = c }));
        surface.Children.Add(tint);
        Slider(surface, "Rakeen koko", 0.01, 0.2, t => t.ActiveFill(_letter).Grain,
            v => EditFill(f => f with { Grain = v }), Fine);
        section.Children.Add(surface);
        _sync.Add(() =>
        {
            // The grain row applies to glitter, diamonds and hologram; the tint row is hidden for
            // hologram.
            surface.Visibility = Visible(Fill.Kind is FillKind.Glitter or FillKind.Diamonds or FillKind.Hologram);
            tint.Visibility = Visible(Fill.Kind != FillKind.Hologram);
        });

        StackPanel gradient = new();
        WrapPanel stops = new();
        gradient.Children.Add(Row("Värit", stops));
        Slider(gradient, "Suunta", 0, 360, t => t.ActiveFill(_letter).Angle,
            v => EditFill(f => f with { Angle = Math.Round(v) }), Degrees);
        section.Children.Add(gradient);

        // Holds the color buttons of the stops in order; they are rebuilt only when the stop count
        // differs.
        List<ColorButton> stopButtons = [];
        _sync.Add(() =>
        {
            IReadOnlyList<GradientPoint> list = Fill.Stops;

            // The buttons follow the stops' count; repainting keeps their place in the panel.
            if (stopButtons.Count != list.Count)
            {
                // Rebuilding happens only when the count changes, so a color picker open on a stop
                // is not torn down by an ordinary refresh.
                stopButtons.Clear();
                stops.Children.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    int index = i;
                    ColorButton button = new() { Margin = new(0, 0, 2, 2) };
                    // Each button replaces only the stop at its own index, keeping that stop's
                    // position.
                    button.Picked += color => EditFill(f => f with
                    {
                        Stops = f.Stops.Select((s, n) => n == index ? s with { Color = color } : s).ToList(),
                    });
                    stopButtons.Add(button);
                    stops.Children.Add(button);
                }
                stops.Children.Add(Small("+", () => EditFill(f =>
                {
                    // At most 8 stops; the new one repeats the last color, and Evenly respaces
                    // them, so 3 colors become 4 evenly spaced.
                    if (f.Stops.Count >= 8) return f;
                    return f with { Stops = TextFill.Evenly([.. f.Stops.Select(s => s.Color), f.Stops[^1].Color]) };
                }), "Lisää väri"));
                // The last color is dropped and the rest respaced, but never below 2 stops.
                stops.Children.Add(Small("−", () => EditFill(f =>
                    f.Stops.Count > 2 ? f with { Stops = TextFill.Evenly([.. f.Stops.Take(f.Stops.Count - 1).Select(s => s.Color)]) } : f),
                    "Poista viimeinen väri"));
            }
            // After any rebuild, each button takes the color of its stop.
            for (int i = 0; i < list.Count; i++) stopButtons[i].Color = list[i].Color;
        });

        StackPanel image = new();
        Image thumbnail = new() { Height = 54, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock name = new() { TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.DimGray };
        image.Children.Add(thumbnail);
        image.Children.Add(name);
        image.Children.Add(Wide("Valitse kuva tiedostosta…", PickFile));
        image.Children.Add(Wide("Käytä kuvalistassa valittua", () =>
        {
            ImageAsset? chosen = SelectedImages().FirstOrDefault();
            if (chosen is not null) UseImage(chosen);
            else MessageBox.Show("Valitse ensin kuva vasemman reunan kuvalistasta.", "Caldaren");
        }));
        // The scale slider runs on the logarithm from 0.1 to 8, so its middle doubles or halves
        // evenly; position 0 means scale 1, shown as 100 %.
        Slider(image, "Kuvan koko", Math.Log(0.1), Math.Log(8), t => Math.Log(t.ActiveFill(_letter).ImageScale),
            v => EditFill(f => f with { ImageScale = Math.Exp(v) }), v => Percent(Math.Exp(v)));
        Slider(image, "Siirto ↔", -1, 1, t => t.ActiveFill(_letter).ImageX,
            v => EditFill(f => f with { ImageX = v }), Percent);
        Slider(image, "Siirto ↕", -1, 1, t => t.ActiveFill(_letter).ImageY,
            v => EditFill(f => f with { ImageY = v }), Percent);
        Slider(image, "Kuvan kääntö", -180, 180, t => t.ActiveFill(_letter).ImageRotation,
            v => EditFill(f => f with { ImageRotation = Math.Round(v) }), Degrees);
        Check(image, "Peilaa toistot", t => t.ActiveFill(_letter).Mirror,
            v => EditFill(f => f with { Mirror = v }));
        image.Children.Add(new TextBlock
        {
            Text = "Arkilla: Ctrl + raahaus siirtää kuvaa kirjaimissa, Ctrl + rulla muuttaa sen kokoa.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            FontSize = 11,
        });
        section.Children.Add(image);

        BuildLetterActions(section);
        // Only the panel for the active kind shows; the image details are read only for an image
        // cover.
        _sync.Add(() =>
        {
            solid.Visibility = Visible(Fill.Kind == FillKind.Solid);
            gradient.Visibility = Visible(Fill.Kind == FillKind.Gradient);
            image.Visibility = Visible(Fill.Kind == FillKind.Image);
            if (Fill.Kind != FillKind.Image) return;

            // A registered path yields its thumbnail and file name; the label tells apart no image
            // chosen yet from one that could not be opened.
            var asset = CoverImages.Get(Fill.ImagePath);
            thumbnail.Source = asset?.Thumbnail;
            name.Text = asset?.FileName ?? (Fill.ImagePath is null ? "Kuvaa ei ole vielä valittu." : "Kuvaa ei voitu avata.");
            name.ToolTip = Fill.ImagePath;
        });
    }

    // --- Per-letter covers --------------------------------------------------------------------

    private void BuildLetterActions(Panel parent)
    {
        // These actions appear only while per-letter covers are on.
        StackPanel actions = new() { Margin = new(0, 10, 0, 0) };
        actions.Children.Add(new TextBlock { Text = "Kirjainten peitteet", FontWeight = FontWeights.SemiBold });
        // Card adds a wide button and its explanation below it, in that order.
        Button Card(string text, string explanation, Action click)
        {
            Button button = Wide(text, click);
            actions.Children.Add(button);
            actions.Children.Add(Note(explanation));
            return button;
        }
        Card("Eri kuva joka kirjaimeen",
            "Kuvalistan kuvat jaetaan kirjaimille järjestyksessä: valitut, tai kaikki jos mitään ei ole valittu.",
            Distribute);
        Card("Tämä peite joka kirjaimeen", "Yllä näkyvä peite sovitetaan jokaiseen kirjaimeen erikseen.",
            () => Edit(t =>
            {
                // The active fill is read once, then copied to every non-whitespace letter.
                TextFill chosen = t.ActiveFill(_letter);
                var chars = TextItem.Elements(t.Text);
                for (int i = 0; i < chars.Count; i++)
                    if (!string.IsNullOrWhiteSpace(chars[i])) t.SetLetterFill(i, chosen);
            }));
        // Enabled only while a letter is picked and it has its own cover.
        Button removeOne = Card("Poista valitun kirjaimen peite", "Valittu kirjain saa taas saman peitteen kuin muu teksti.",
            () => Edit(t => t.SetLetterFill(_letter, null)));
        Button removeAll = Card("Poista kaikki kirjainpeitteet", "Koko teksti saa taas yhteisen peitteen.",
            () => Edit(t => t.Letters.Clear()));
        parent.Children.Add(actions);
        // Enabled states are recomputed on each Sync from the item's letters.
        _sync.Add(() =>
        {
            actions.Visibility = Visible(_item!.PerLetter);
            removeOne.IsEnabled = _letter >= 0 && _item.OwnFill(_letter) != null;
            // Remove-all is enabled when any element index has its own cover.
            removeAll.IsEnabled = Enumerable.Range(0, TextItem.Elements(_item.Text).Count)
                .Any(i => _item.OwnFill(i) != null);
        });
    }

    /// <summary>
    /// A Small button with margins changed for the full-width stacked layout.
    /// </summary>
    private static Button Wide(string text, Action click)
    {
        Button button = Small(text, click, null);
        button.Margin = new(0, 3, 0, 1);
        return button;
    }

    private static TextBlock Note(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11 };

    /// <summary>
    /// Updates the letter index and tells listeners; it does not refresh the controls, so callers
    /// run Sync themselves or go through Edit.
    /// </summary>
    private void PickLetter(int letter)
    {
        _letter = letter;
        LetterPicked?.Invoke(letter);
    }

    private void UseImage(ImageAsset asset)
    {
        // The asset is registered before the fill refers to its path, so CoverImages.Get finds it
        // when the cover is drawn or refreshed.
        CoverImages.Register(asset);
        // A new image starts with no offset.
        EditFill(f => f with { Kind = FillKind.Image, ImagePath = asset.Path, ImageX = 0, ImageY = 0 });
    }

    private void PickFile()
    {
        // Each extension becomes a wildcard pattern; ".png" becomes "*.png", joined with
        // semicolons for the dialog filter.
        string filter = string.Join(";", ImageAsset.Extensions.Select(x => "*" + x));
        OpenFileDialog dialog = new() { Filter = $"Kuvat|{filter}|Kaikki tiedostot|*.*", Title = "Valitse peitekuva" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Get returns null for a file that can't be opened, which is reported instead of applied.
        ImageAsset? asset = CoverImages.Get(dialog.FileName);
        if (asset is not null) UseImage(asset);
        else MessageBox.Show("Kuvaa ei voitu avata.", "Caldaren", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Distribute()
    {
        // Selected images are used first; with none selected, every image in the list is used.
        IReadOnlyList<ImageAsset> images = SelectedImages();
        if (images.Count == 0) images = AllImages();
        if (images.Count == 0)
        {
            MessageBox.Show("Lisää ensin kuvia vasemman reunan kuvalistaan.", "Caldaren");
            return;
        }
        Edit(t =>
        {
            t.PerLetter = true;
            var chars = TextItem.Elements(t.Text);
            int n = 0;
            for (int i = 0; i < chars.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(chars[i])) continue;
                // Images cycle over non-whitespace letters only: 3 images over five letters give
                // images 0, 1, 2, 0, 1.
                ImageAsset asset = images[n++ % images.Count];
                CoverImages.Register(asset);
                t.SetLetterFill(i, new TextFill { Kind = FillKind.Image, ImagePath = asset.Path });
            }
        });
    }

    /// <summary>
    /// Reads and writes the cover chosen by _letter: the shared fill at -1, or that letter's fill.
    /// </summary>
    private void EditFill(Func<TextFill, TextFill> change) => Edit(t => t.SetActiveFill(_letter, change(t.ActiveFill(_letter))));

    /// <summary>
    /// The fill shown by the cover controls; it is only read after Sync has confirmed an item.
    /// </summary>
    private TextFill Fill => _item!.ActiveFill(_letter);

    // --- Shadow -------------------------------------------------------------------------------

    private void BuildShadow()
    {
        // The settings box is hidden while the shadow is off; the on/off check sits outside it.
        StackPanel section = Section("VARJO", open: false);
        StackPanel box = new();
        Check(section, "Varjo käytössä", t => t.Style.Shadow.Enabled,
            v => EditShadow(s => s with { Enabled = v }));
        Slider(box, "Suunta", 0, 360, t => t.Style.Shadow.Angle,
            v => EditShadow(s => s with { Angle = Math.Round(v) }), Degrees);
        Length(box, "Etäisyys", 0, 100, t => t.Style.Shadow.DistanceMm,
            v => EditShadow(s => s with { DistanceMm = v }));
        Color(box, "Väri", t => t.Style.Shadow.Color, c => EditShadow(s => s with { Color = c }));
        // The slider shows transparency, the inverse of opacity: a slider at 0.3 stores Opacity
        // 0.7.
        Slider(box, "Läpinäkyvyys", 0, 1, t => 1 - t.Style.Shadow.Opacity,
            v => EditShadow(s => s with { Opacity = 1 - v }), Percent);
        Length(box, "Pehmeys", 0, 30, t => t.Style.Shadow.BlurMm,
            v => EditShadow(s => s with { BlurMm = v }));
        section.Children.Add(box);
        _sync.Add(() => box.Visibility = Visible(_item!.Style.Shadow.Enabled));
    }

    /// <summary>
    /// Maps a condition to Visible or Collapsed; Collapsed also gives up the element's layout
    /// space.
    /// </summary>
    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    // --- Gloss --------------------------------------------------------------------------------

    private void BuildGloss()
    {
        // Like the shadow section: the check enables the bevel, and the box of settings shows only
        // while it is on.
        StackPanel section = Section("VIISTE JA KIILTO", open: false);
        StackPanel box = new();
        Check(section, "Viiste käytössä", t => t.Style.Bevel.Enabled,
            v => EditBevel(b => b with { Enabled = v }));
        Slider(box, "Leveys", 0.01, 0.15, t => t.Style.Bevel.Width,
            v => EditBevel(b => b with { Width = v }), Fine);
        Slider(box, "Kiilto", 0, 1, t => t.Style.Bevel.Gloss,
            v => EditBevel(b => b with { Gloss = v }), Percent);
        Slider(box, "Valon suunta", 0, 360, t => t.Style.Bevel.LightAngle,
            v => EditBevel(b => b with { LightAngle = Math.Round(v) }), Degrees);
        Slider(box, "Reunaviiva", 0, 1, t => t.Style.Bevel.Edge,
            v => EditBevel(b => b with { Edge = v }), Percent);
        Color(box, "Reunan väri", t => t.Style.Bevel.EdgeColor, c => EditBevel(b => b with { EdgeColor = c }));
        section.Children.Add(box);
        _sync.Add(() => box.Visibility = Visible(_item!.Style.Bevel.Enabled));
    }

    /// <summary>
    /// One decimal after multiplying by 100: 0.0375 reads "3.8 %".
    /// </summary>
    private static string Fine(double v) => $"{v * 100:0.0} %";

    /// <summary>Up to three outlines, each with its own color, width and finish.</summary>
    private void BuildOutlines()
    {
        // The outline rows are created up to MaxOutlines here, each tied to its index.
        StackPanel section = Section("ÄÄRIVIIVAT", open: false);

        // All fixed rows exist once and only their visibility changes. Building a row per layer
        // on demand would rebuild the whole panel under a clicked slider and swallow the change.
        for (int i = 0; i < MaxOutlines; i++)
        {
            int index = i;

            // Only the outline at this row's index is replaced; if the style has fewer outlines,
            // the list comes back unchanged.
            void change(Func<TextOutline, TextOutline> f) => EditStyle(s => s with
            {
                Outlines = s.Outlines.Select((o, n) => n == index ? f(o) : o).ToList(),
            });

            // Hidden rows still refresh, so a missing outline yields a default value instead of an
            // index error.
            TextOutline Get(TextItem t) => index < t.Style.Outlines.Count
                ? t.Style.Outlines[index] : new(0xFF000000, 0.02, false);

            StackPanel group = new() { Margin = new(0, 0, 0, 6) };
            group.Children.Add(new TextBlock { Text = $"Viiva {index + 1}", Foreground = Brushes.DimGray });
            Color(group, "Väri", t => Get(t).Color, c => change(o => o with { Color = c }));
            Slider(group, "Leveys", 0.005, 0.12, t => Get(t).Width, v => change(o => o with { Width = v }), Fine);
            Check(group, "Metallipinta", t => Get(t).Metal, v => change(o => o with { Metal = v }));
            section.Children.Add(group);
            // A row shows only while the style has an outline at its index.
            _sync.Add(() => group.Visibility = Visible(index < _item!.Style.Outlines.Count));
        }

        WrapPanel buttons = new();
        // Adding stops at MaxOutlines; the new outline's color alternates with the count's parity.
        Button add = Small("Lisää viiva", () => EditStyle(s => s with
        {
            Outlines = s.Outlines.Count >= MaxOutlines ? s.Outlines
                : [.. s.Outlines, new(s.Outlines.Count % 2 == 0 ? 0xFF1F2937 : 0xFFFFFFFF, 0.025, false)],
        }), "Uusi viiva edellisten ulkopuolelle");
        // Drops the last outline; with none left the list stays empty.
        Button remove = Small("Poista viiva", () => EditStyle(s => s with
        {
            Outlines = [.. s.Outlines.SkipLast(1)],
        }), null);
        buttons.Children.Add(add);
        buttons.Children.Add(remove);
        section.Children.Add(buttons);
        _sync.Add(() =>
        {
            // The buttons are enabled only when their change is possible.
            add.IsEnabled = _item!.Style.Outlines.Count < MaxOutlines;
            remove.IsEnabled = _item.Style.Outlines.Count > 0;
        });
    }

    /// <summary>
    /// The check turns glow on or off; the settings box shows only while it is enabled.
    /// </summary>
    private void BuildGlow()
    {
        StackPanel section = Section("HEHKU", open: false);
        StackPanel box = new();

        void change(Func<TextGlow, TextGlow> f) => EditStyle(s => s with { Glow = f(s.Glow) });

        Check(section, "Hehku käytössä", t => t.Style.Glow.Enabled,
            v => change(g => g with { Enabled = v }));
        Color(box, "Väri", t => t.Style.Glow.Color, c => change(g => g with { Color = c }));
        Slider(box, "Leveys", 0.02, 0.4, t => t.Style.Glow.Size, v => change(g => g with { Size = v }), Percent);
        Slider(box, "Voimakkuus", 0.1, 1, t => t.Style.Glow.Strength, v => change(g => g with { Strength = v }), Percent);
        section.Children.Add(box);
        _sync.Add(() => box.Visibility = Visible(_item!.Style.Glow.Enabled));
    }

    /// <summary>
    /// Same layout as glow: a check, then a box shown only while sparkles are enabled.
    /// </summary>
    private void BuildSparkles()
    {
        StackPanel section = Section("KIMALLUKSET", open: false);
        StackPanel box = new();

        void change(Func<TextSparkles, TextSparkles> f) => EditStyle(s => s with { Sparkles = f(s.Sparkles) });

        Check(section, "Tähtikimallukset", t => t.Style.Sparkles.Enabled,
            v => change(k => k with { Enabled = v }));
        // The count is rounded to a whole number before it is stored.
        Slider(box, "Määrä", 1, 80, t => t.Style.Sparkles.Count, v => change(k => k with { Count = (int)Math.Round(v) }), v => $"{v:0}");
        Slider(box, "Koko", 0.03, 0.4, t => t.Style.Sparkles.Size, v => change(k => k with { Size = v }), Percent);
        Color(box, "Väri", t => t.Style.Sparkles.Color, c => change(k => k with { Color = c }));
        // Adds 1 to the seed, giving the renderer a new seed value while other settings stay.
        box.Children.Add(Small("Arvo uudet paikat", () => change(k => k with { Seed = k.Seed + 1 }), null));
        section.Children.Add(box);
        _sync.Add(() => box.Visibility = Visible(_item!.Style.Sparkles.Enabled));
    }

    /// <summary>
    /// The mode combo box order must match BackdropMode, because the index is cast to it.
    /// </summary>
    private void BuildBackdrop()
    {
        StackPanel section = Section("LASI JA HEIJASTUS", open: false);
        ComboBox mode = new() { ItemsSource = new[] { "Ei käytössä", "Lasi", "Heijastus" } };
        section.Children.Add(Row("Tausta", mode));
        StackPanel box = new();
        mode.SelectionChanged += (_, _) =>
        {
            // No _syncing check is needed here: EditBackdrop goes through Edit, which ignores
            // changes during a refresh.
            if (mode.SelectedIndex >= 0) EditBackdrop(b => b with { Mode = (BackdropMode)mode.SelectedIndex });
        };
        Slider(box, "Voimakkuus", 0, 1, t => t.Style.Backdrop.Strength, v => EditBackdrop(b => b with { Strength = v }), Percent);
        Slider(box, "Sumennus", 0, 0.08, t => t.Style.Backdrop.Blur, v => EditBackdrop(b => b with { Blur = v }), Fine);
        Slider(box, "Taittuminen", 0, 0.3, t => t.Style.Backdrop.Refraction, v => EditBackdrop(b => b with { Refraction = v }), Percent);
        box.Children.Add(new TextBlock
        {
            Text = "Näkyy, kun tekstin takana on kuva. Lasin sävy tulee peitteestä, reunojen kiilto viisteestä.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            FontSize = 11,
        });
        section.Children.Add(box);
        _sync.Add(() =>
        {
            // The settings box shows only when a backdrop mode other than None is set.
            mode.SelectedIndex = (int)_item!.Style.Backdrop.Mode;
            box.Visibility = Visible(_item.Style.Backdrop.Mode != BackdropMode.None);
        });
    }

    private void EditBackdrop(Func<TextBackdrop, TextBackdrop> change) =>
        EditStyle(s => s with { Backdrop = change(s.Backdrop) });

    // --- Opacity ------------------------------------------------------------------------------

    private void BuildOpacity()
    {
        // Both sliders show transparency, so a slider at 1 stores opacity 0; one acts on the whole
        // text, the other on its fill only.
        StackPanel section = Section("LÄPINÄKYVYYS", open: false);
        Slider(section, "Koko teksti", 0, 1, t => 1 - t.Style.Opacity,
            v => EditStyle(s => s with { Opacity = 1 - v }), Percent);
        Slider(section, "Vain täyttö", 0, 1, t => 1 - t.Style.FillOpacity,
            v => EditStyle(s => s with { FillOpacity = 1 - v }), Percent);
    }

    // --- Helpers ------------------------------------------------------------------------------

    /// <summary>A collapsible section with a title; returns the panel its rows go into.</summary>
    private StackPanel Section(string title, bool open = false)
    {
        // The Expander is added to this panel at once, so sections appear in call order; callers
        // fill the returned panel.
        StackPanel content = new() { Margin = new(0, 4, 0, 0) };
        Children.Add(new Expander
        {
            Header = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
            },
            Content = content,
            IsExpanded = open,
            Margin = new(0, 8, 0, 0),
        });
        return content;
    }

    /// <summary>A label on the left and the control filling the rest.</summary>
    private static DockPanel Row(string label, UIElement control)
    {
        // The label is fixed at 76 units wide and docked left; the control, added last, fills the
        // rest.
        DockPanel row = new() { Margin = new(0, 2, 0, 2) };
        TextBlock text = new() { Text = label, Width = 76, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        row.Children.Add(text);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Builds a labelled slider with a value label on the right. Values are passed raw; any
    /// rounding is done by the set callback.
    /// </summary>
    private void Slider(Panel parent, string label, double min, double max,
        Func<TextItem, double> get, Action<double> set, Func<double, string> format)
    {
        TextBlock value = new() { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Slider slider = new()
        {
            Minimum = min,
            Maximum = max,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
        };
        DockPanel row = new();
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(value);
        row.Children.Add(slider);
        parent.Children.Add(Row(label, row));
        slider.ValueChanged += (_, e) =>
        {
            // The slider feeds set on every move, but not while a refresh is setting it.
            if (!_syncing) set(e.NewValue);
        };
        _sync.Add(() =>
        {
            // The value label is rewritten only here, so it updates after each edit through the
            // Sync that Edit runs.
            double v = get(_item!);
            slider.Value = v;
            value.Text = format(v);
        });
    }

    /// <summary>A length with a slider and a number box in the current unit.</summary>
    private void Length(Panel parent, string label, double min, double max,
        Func<TextItem, double> get, Action<double> set, bool log = false)
    {
        // Builds a labelled length row with a slider, a number box and a unit suffix.
        TextBlock suffix = new() { Width = 26, Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        TextBox box = new() { Width = 52, VerticalContentAlignment = VerticalAlignment.Center };
        DockPanel row = new();
        DockPanel.SetDock(suffix, Dock.Right);
        DockPanel.SetDock(box, Dock.Right);
        row.Children.Add(suffix);
        row.Children.Add(box);
        // With log true the slider runs on the logarithm of the range, so min must be above zero.
        Slider slider = new()
        {
            Minimum = log ? Math.Log(min) : min,
            Maximum = log ? Math.Log(max) : max,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
            Margin = new(0, 0, 6, 0),
        };
        row.Children.Add(slider);
        parent.Children.Add(Row(label, row));

        slider.ValueChanged += (_, e) =>
        {
            if (_syncing || _item is null) return;
            double v = log ? Math.Exp(e.NewValue) : e.NewValue;
            // The value is rounded to a step that grows with size: 0.5 under 20, 1 under 100, 5
            // above; 37.3 becomes 37, 143 becomes 145.
            double step = v < 20 ? 0.5 : v < 100 ? 1 : 5;
            v = Math.Clamp(Math.Round(v / step) * step, min, max);
            // Moves that round to the current value are dropped, so a drag within one step makes
            // no edit.
            if (Math.Abs(v - get(_item)) > 1e-9) set(v);
        };

        void Commit()
        {
            // Text that still equals the formatted current value was not edited, so nothing is
            // written.
            if (_syncing || _item is null || box.Text == Units.Number(get(_item), Unit())) return;
            // The parsed number is checked against the same range as the slider.
            if (Units.TryParse(box.Text, Unit(), out double v) && v >= min && v <= max)
            {
                set(v);
                return;
            }
            // Unparsable or out-of-range input is dropped, and Sync puts back the item's current
            // value.
            Sync();
        }

        box.LostKeyboardFocus += (_, _) => Commit();
        // Enter commits without leaving the box and selects the text so the next value can be
        // typed over it.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                box.SelectAll();
            }
        };
        _sync.Add(() =>
        {
            double v = get(_item!);
            box.Text = Units.Number(v, Unit());
            // Values under min are raised to min before the logarithm, so the slider stays in
            // range and Log never gets zero.
            slider.Value = log ? Math.Log(Math.Max(v, min)) : v;
            suffix.Text = Units.Suffix(Unit());
        });
    }

    /// <summary>
    /// Click is handled rather than Checked, so the refresh setting IsChecked never calls set.
    /// </summary>
    private CheckBox Check(Panel parent, string label, Func<TextItem, bool> get, Action<bool> set)
    {
        CheckBox check = new() { Content = label, Margin = new(0, 2, 0, 2) };
        check.Click += (_, _) => set(check.IsChecked == true);
        parent.Children.Add(check);
        _sync.Add(() => check.IsChecked = get(_item!));
        return check;
    }

    /// <summary>
    /// Builds a labelled color button whose picks go straight to set, and registers a refresh of
    /// its color.
    /// </summary>
    private void Color(Panel parent, string label, Func<TextItem, uint> get, Action<uint> set)
    {
        ColorButton button = new() { HorizontalAlignment = HorizontalAlignment.Left };
        button.Picked += set;
        parent.Children.Add(Row(label, button));
        _sync.Add(() => button.Color = get(_item!));
    }

    /// <summary>
    /// Builds a button with the shared margins and padding; a null tip leaves no tooltip.
    /// </summary>
    private static Button Small(string text, Action click, string? tip = null)
    {
        Button button = new()
        {
            Content = text,
            Margin = new(0, 2, 4, 2),
            Padding = new(8, 2, 8, 2),
            ToolTip = tip,
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Every font family on the machine, sorted, read once.</summary>
    private static readonly Lazy<List<string>> FontNames = new(() =>
    {
        // A sorted set compared ignoring case, so names differing only in case appear once.
        SortedSet<string> names = new(StringComparer.CurrentCultureIgnoreCase);
        var english = CultureInfo.GetCultureInfo("en-US");
        foreach (var family in Fonts.SystemFontFamilies)
        {
            names.Add(family.Source);
            // A face's own English family name is listed as well.
            try
            {
                // Each face may add its English family name; a face that throws one of the listed
                // exceptions is left out of the list.
                foreach (Typeface type in family.GetTypefaces())
                    if (type.TryGetGlyphTypeface(out var glyph) && glyph.Win32FamilyNames.TryGetValue(english, out string? name))
                        names.Add(name);
            }
            catch (Exception ex) when (ex is IOException or FileFormatException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A face the machine cannot open simply stays out of the list.
            }
        }
        // The sorted names are copied into the list shared by every panel.
        return [.. names];
    });

    /// <summary>
    /// Draws the sample backdrop behind preset and saved-style previews, so glass and reflection
    /// styles have a picture to show.
    /// </summary>
    private static void SampleBackdrop(DrawingContext dc)
    {
        GradientStopCollection stops = [];
        stops.Add(new(Colors.SkyBlue, 0));
        stops.Add(new(Colors.ForestGreen, 0.5));
        stops.Add(new(Colors.Orange, 1));
        // The gradient runs from (-14,-10) to (14,10) and reflects beyond, filling a 200 by 200
        // square centred on the origin.
        LinearGradientBrush background = new(stops, 45) { MappingMode = BrushMappingMode.Absolute, StartPoint = new(-14, -10), EndPoint = new(14, 10), SpreadMethod = GradientSpreadMethod.Reflect };
        dc.DrawRectangle(background, null, new(-100, -100, 200, 200));
    }

    /// <summary>
    /// Multiplies by 100 and shows no decimals: 0.25 reads "25 %".
    /// </summary>
    private static string Percent(double v) => $"{v * 100:0} %";
    /// <summary>
    /// Shows degrees rounded to whole numbers, for example 12.6 as "13°".
    /// </summary>
    private static string Degrees(double v) => $"{v:0}°";
}
