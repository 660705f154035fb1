namespace Caldaren.Core;

/// <summary>
/// Caret, selection and character-level editing of a text item.
/// Selections are character ranges; edits go through <see cref="TextItem"/>.
/// When there is no selection a format change becomes the style used by
/// the next typed character.
/// </summary>
public sealed class TextEditor
{
    /// <summary>
    /// Ceiling on characters per text item, enforced at the editing entry
    /// points — pasting is the easy way to hit it accidentally.
    /// </summary>
    public const int MaxElements = 3000;

    /// <summary>
    /// Raw positions can fall outside the text when the item changes under the editor, so every
    /// read goes through the clamped Caret and Anchor.
    /// </summary>
    private int _anchor, _caret;

    /// <summary>Style used by typing at a collapsed caret after an explicit change.</summary>
    private CharFormat? _pending;

    public TextEditor(TextItem item) => Item = item;

    public TextItem Item { get; }

    public int Count => TextItem.Elements(Item.Text).Count;
    public int Caret => Math.Clamp(_caret, 0, Count);
    private int Anchor => Math.Clamp(_anchor, 0, Count);

    /// <summary>Selection range in character (grapheme) indices.</summary>
    public int SelectionStart => Math.Min(Anchor, Caret);

    public int SelectionLength => Math.Abs(Caret - Anchor);
    public bool HasSelection => SelectionLength > 0;

    public string SelectedText => string.Concat(TextItem.Elements(Item.Text).Skip(SelectionStart).Take(SelectionLength));

    public void MoveTo(int position, bool extend = false)
    {
        // Any caret move drops the pending style; Insert puts it back afterwards.
        _caret = Math.Clamp(position, 0, Count);
        if (!extend)
            _anchor = _caret;
        _pending = null;
    }

    public void Select(int start, int end)
    {
        // The anchor lands on start and the caret on end, so an end below start gives a backward
        // selection.
        MoveTo(start);
        MoveTo(end, extend: true);
    }

    public void SelectAll() => Select(0, Count);

    private static bool IsWord(string element)
        => element.Length > 0 && char.IsLetterOrDigit(element, 0);

    /// <summary>Position of the next or previous word edge (Ctrl+arrow).</summary>
    public int WordBoundary(int position, int direction)
    {
        var elements = TextItem.Elements(Item.Text);
        var i = Math.Clamp(position, 0, elements.Count);
        // Forward skips the rest of the current word, then the gap, and lands on the next word's
        // start; backward mirrors that. In "ab  cd", 0 goes to 4, and 6 goes back to 4.
        if (direction > 0)
        {
            while (i < elements.Count && IsWord(elements[i])) i++;
            while (i < elements.Count && !IsWord(elements[i])) i++;
        }
        else
        {
            while (i > 0 && !IsWord(elements[i - 1])) i--;
            while (i > 0 && IsWord(elements[i - 1])) i--;
        }

        return i;
    }

    /// <summary>Select the word under <paramref name="position"/> (double-click).</summary>
    public void SelectWord(int position)
    {
        var elements = TextItem.Elements(Item.Text);
        var start = Math.Clamp(position, 0, elements.Count);
        var end = start;
        while (start > 0 && IsWord(elements[start - 1])) start--;
        while (end < elements.Count && IsWord(elements[end])) end++;
        Select(start, end);
    }

    /// <summary>Replace the selection (or insert at the caret) with text.</summary>
    public void Insert(string text)
    {
        if (text.Length == 0)
            return;

        // Only a lone Enter at a collapsed caret ends the list; pasted text containing newlines is
        // inserted normally.
        if (text == "\n" && !HasSelection && ParagraphIsEmptyList())
        {
            EndList();
            return;
        }

        // Respect the ceiling at this entry point, so no callsite has to.
        var room = MaxElements - (Count - SelectionLength);
        var elements = TextItem.Elements(text.Replace("\r\n", "\n"));
        if (elements.Count > room)
            text = string.Concat(elements.Take(Math.Max(0, room)));

        // Captured before MoveTo clears it and restored after, so consecutive keystrokes keep the
        // chosen style.
        var style = _pending;
        var caret = Item.Replace(SelectionStart, SelectionLength, text, style);
        MoveTo(caret);
        _pending = style;
    }

    /// <summary>
    /// Ends the current list on Enter at an empty list item: the item and
    /// its bullet go, leaving an ordinary paragraph where the list was.
    /// </summary>
    private bool ParagraphIsEmptyList()
    {
        var elements = TextItem.Elements(Item.Text);
        // True when the caret's list paragraph is empty: the caret sits at its start and a newline
        // or the end follows.
        return Item.ParagraphAt(Item.ParagraphOf(Caret)).List != ListKind.None
            && AtParagraphStart()
            && (Caret == elements.Count || elements[Caret] == "\n");
    }

    /// <summary>Delete the selection, or the character before the caret.</summary>
    public void Backspace()
    {
        if (HasSelection)
        {
            Remove(SelectionStart, SelectionLength);
            return;
        }

        // Backspace at the start of a list item ends the list instead of
        // deleting across the paragraph boundary.
        var paragraph = Item.ParagraphOf(Caret);
        if (AtParagraphStart() && Item.ParagraphAt(paragraph).List != ListKind.None)
        {
            EndList();
            return;
        }

        if (Caret > 0)
            Remove(Caret - 1, 1);
    }

    /// <summary>Delete the selection, or the character after the caret.</summary>
    public void Delete()
    {
        if (HasSelection)
        {
            Remove(SelectionStart, SelectionLength);
        }
        else if (Caret < Count)
        {
            Remove(Caret, 1);
        }
    }

    private void Remove(int start, int length)
    {
        Item.Replace(start, length, "", format: null);
        MoveTo(start);
    }

    private bool AtParagraphStart()
        => Caret == 0 || TextItem.Elements(Item.Text)[Caret - 1] == "\n";

    private void EndList()
    {
        var paragraph = Item.ParagraphOf(Caret);
        var format = Item.ParagraphAt(paragraph);
        Item.SetParagraph(paragraph, format with { List = ListKind.None });
    }

    /// <summary>
    /// The style a toggle applies to: the selection's first character, or
    /// the character the next keystroke will follow.
    /// </summary>
    public CharFormat CurrentFormat
    {
        get
        {
            if (HasSelection)
                return Item.FormatAt(SelectionStart);
            if (_pending is not null)
                return _pending;
            // At a paragraph start, the character after the caret supplies the style rather than
            // the newline before it.
            return Item.FormatAt(AtParagraphStart() ? Caret : Caret - 1);
        }
    }

    /// <summary>
    /// Apply a format change: to the selection, or — with a collapsed
    /// caret — as the style the next typed character takes.
    /// </summary>
    public void Format(Func<CharFormat, CharFormat> change)
    {
        if (HasSelection)
            Item.ChangeFormat(SelectionStart, SelectionLength, change);
        else
            _pending = change(CurrentFormat);
    }

    public bool IsBold(CharFormat format) => format.Bold ?? Item.Bold;
    public bool IsItalic(CharFormat format) => format.Italic ?? Item.Italic;

    private bool All(Func<CharFormat, bool> test)
        => !HasSelection
            ? test(CurrentFormat)
            : Enumerable.Range(SelectionStart, SelectionLength).All(i => test(Item.FormatAt(i)));

    /// <summary>
    /// Toggle emphasis. A range already entirely emphasised turns it off;
    /// otherwise the whole range becomes emphasised.
    /// </summary>
    public void ToggleBold()
    {
        // Computed once, so every character gets the same value. A value equal to the item's own
        // setting is stored as null, so the run keeps following later item-level changes.
        var on = !All(IsBold);
        Format(f => f with { Bold = on == Item.Bold ? null : on });
    }

    public void ToggleItalic()
    {
        var on = !All(IsItalic);
        Format(f => f with { Italic = on == Item.Italic ? null : on });
    }

    public void ToggleUnderline()
    {
        // Underline and strike have no item-level value and are stored as plain flags.
        var on = !All(f => f.Underline);
        Format(f => f with { Underline = on });
    }

    public void ToggleStrike()
    {
        var on = !All(f => f.Strike);
        Format(f => f with { Strike = on });
    }

    /// <summary>The paragraph containing the caret.</summary>
    public ParagraphFormat CurrentParagraph => Item.ParagraphAt(Item.ParagraphOf(SelectionStart));

    /// <summary>Apply a paragraph change to every paragraph in the selection.</summary>
    public void ChangeParagraphs(Func<ParagraphFormat, ParagraphFormat> change)
    {
        var first = Item.ParagraphOf(SelectionStart);
        // The last selected character, not the end position, picks the final paragraph. With no
        // selection, only the caret's paragraph changes.
        var last = Item.ParagraphOf(SelectionStart + Math.Max(0, SelectionLength - 1));
        for (var p = first; p <= last; p++)
            Item.SetParagraph(p, change(Item.ParagraphAt(p)));
    }
}
