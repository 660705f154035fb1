/*
 * Holds an editable text item whose text is kept alongside three sparse per-element tables,
 * indexed by grapheme cluster: letter fills, character formats and paragraph formats. It also
 * defines a record for a user's saved style and a table of named preset styles. Apart from
 * deserialization, Text changes only through SetText and Replace. Both split the old and new text
 * into elements, carry fills over the unchanged head and tail, and call FollowEdit to move formats
 * before Text is assigned, so the tables stay aligned with the new text. The tables are exposed to
 * JSON as Spans and ParagraphFormats, which return null when there is nothing to save.
 */
using System.Text.Json.Serialization;

namespace Caldaren.Core;

/// <summary>Käyttäjän tallentama tyyli: nimi, fontti, koko ja pintatyyli.</summary>
public sealed record UserStyle
{
    /// <summary>
    /// The Font and SizeMm defaults here equal TextItem's own defaults.
    /// </summary>
    public string Name { get; init; } = "";
    public string Font { get; init; } = "Georgia";
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public double SizeMm { get; init; } = 30;
    public TextStyle Style { get; init; } = new();
}
/// <summary>Muokattava tekstiobjekti: sisältö, sijoitus, kaari ja pintatyyli.</summary>
public sealed class TextItem
{
    public const double MinSizeMm = 2;
    public const double MaxSizeMm = 400;

    [JsonInclude] public string Text { get; private set; } = "Teksti";
    public string Font { get; set; } = "Georgia";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double SizeMm { get; set; } = 30;
    /// <summary>Kirjainvälin lisä kirjainkeskiarvon osana.</summary>
    public double LetterSpacing { get; set; }
    /// <summary>Rivien välin kerroin.</summary>
    public double LineSpacing { get; set; } = 1;
    public TextAlign Align { get; set; } = TextAlign.Center;
    public double X { get; set; }
    public double Y { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double Rotation { get; set; }
    /// <summary>Kaaren kaarevuus; 0 = suora rivi, 1 = täysi ympyrä, negatiivinen kääntää.</summary>
    public double Curve { get; set; }
    public TextStyle Style { get; set; } = new();
    /// <summary>Kirjainkohtaiset täytöt tekstielementtien järjestyksessä; null = ei omaa täyttöä.</summary>
    [JsonInclude] public List<TextFill?> Letters { get; private set; } = [];
    public TextWarp Warp { get; set; } = new();
    public bool PerLetter { get; set; }

    /// <summary>Tekstilaatikon koko, rajattuna sallittuihin mittoihin.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TextBoxSize? Box { get => _box; set => _box = value?.Clamped(); }
    TextBoxSize? _box;
    /// <summary>
    /// Caps the highest index that the Spans setter and SetParagraph will write, so stored data
    /// with a huge start or paragraph index cannot grow the lists without bound.
    /// </summary>
    const int MaxFormatted = 20000;

    /// <summary>
    /// Entry i is the format of text element i; null stands for CharFormat.None, and any index past
    /// the end also reads as None through FormatAt.
    /// </summary>
    List<CharFormat?> _formats = [];
    /// <summary>
    /// One entry per '\n'-separated paragraph; missing trailing entries read as
    /// ParagraphFormat.Default through ParagraphAt.
    /// </summary>
    List<ParagraphFormat> _paragraphs = [];

    /// <summary>Muuttaa laatikon kokoa raahatusta reunasta tai kulmasta; side kertoo reunan ja suunnan.</summary>
    public void ResizeBox(TextItem start, int sideX, int sideY, double dx, double dy)
    {
        // Every value is taken from start, the state when the drag began, so repeated calls during
        // one drag do not pile up; an item without a box is left unchanged.
        if (start.Box is not { } box) return;
        Box = new TextBoxSize(box.Width + sideX * dx, box.Height + sideY * dy);
        // The shift uses the clamped Box, so the centre moves by half of the real size change and
        // the opposite edge stays put. Example: sideX 1, dx 10, width 100 to 110 gives shiftX 5,
        // so X moves 5 along the box's own x axis.
        double shiftX = sideX * (Box.Width - box.Width) / 2;
        double shiftY = sideY * (Box.Height - box.Height) / 2;
        // Rotation is in degrees; the local shift is rotated into page axes. At 90 degrees that
        // shiftX of 5 moves Y by 5 and leaves X unchanged.
        double θ = start.Rotation * Math.PI / 180;
        X = start.X + shiftX * Math.Cos(θ) - shiftY * Math.Sin(θ);
        Y = start.Y + shiftX * Math.Sin(θ) + shiftY * Math.Cos(θ);
    }

    /// <summary>Jakaa tekstin tekstielementeiksi (grafeemiklustereiksi).</summary>
    public static List<string> Elements(string text)
    {
        var list = new List<string>();
        // A base letter followed by a combining mark comes back as one element, so every index
        // used by fills and formats counts these clusters.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) list.Add(e.GetTextElement());
        return list;
    }

    public void SetText(string text)
    {
        // Rivinvaihdot yhdenmukaistetaan muotoon '\n'.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // Both texts are compared element by element to find the unchanged head and tail, whose
        // letter fills keep their letters.
        var old = Elements(Text);
        var now = Elements(text);
        int common = Math.Min(old.Count, now.Count);
        int prefix = 0;
        while (prefix < common && old[prefix] == now[prefix]) prefix++;
        int suffix = 0;
        // Yhteinen loppu ei saa mennä päällekkäin yhteisen alun kanssa.
        while (suffix < common - prefix
               && old[old.Count - suffix - 1] == now[now.Count - suffix - 1]) suffix++;

        var letters = new List<TextFill?>(new TextFill?[now.Count]);
        for (int i = 0; i < prefix; i++) letters[i] = LetterFill(i);
        // Tail fills are copied from the end of the old list, so they follow their letters when
        // the changed middle grows or shrinks.
        for (int k = 1; k <= suffix; k++) letters[letters.Count - k] = LetterFill(old.Count - k);

        // Saman pituisessa muutoksessa kirjaimet vaihtuvat paikallaan, joten täytöt säilyvät.
        if (old.Count == now.Count)
            for (int i = prefix; i < now.Count - suffix; i++) letters[i] = LetterFill(i);

        // Merkki- ja kappalemuotoilut seuraavat muokkausta.
        FollowEdit(old, now, prefix, suffix);

        // Assigned only after FollowEdit and the fill copies, which read the old Letters and
        // formats.
        Text = text;
        Letters = letters;
    }

    /// <summary>Merkkimuotoilut yhtenäisinä jaksoina tallennusta varten; null, jos muotoiluja ei ole.</summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TextSpan>? Spans
    {
        get
        {
            // Consecutive indexes with equal formats merge into one span. Example: [A, A, null, A]
            // gives (0, 2, A) and (3, 1, A).
            var list = new List<TextSpan>();
            for (int i = 0; i < _formats.Count; i++)
            {
                if (_formats[i] is not { } format) continue;
                if (list.Count > 0 && list[^1].Start + list[^1].Length == i && list[^1].Format == format)
                    list[^1] = list[^1] with { Length = list[^1].Length + 1 };
                else list.Add(new(i, 1, format));
            }
            // Null rather than an empty list lets the serializer leave the property out.
            return list.Count > 0 ? list : null;
        }
        private set
        {
            _formats = [];
            foreach (var span in value ?? [])
            {
                // Spans with a null format or a negative start are skipped. A negative length
                // writes nothing.
                if (span?.Format == null || span.Start < 0) continue;
                // The long sum keeps a huge Start plus Length from overflowing before the
                // MaxFormatted cap is applied.
                int end = (int)Math.Min((long)span.Start + span.Length, MaxFormatted);
                for (int i = span.Start; i < end; i++) SetFormat(i, span.Format);
            }
        }
    }

    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ParagraphFormat>? ParagraphFormats
    {
        // The getter returns a copy, so callers cannot change the stored list through it.
        get => _paragraphs.Any(p => p != ParagraphFormat.Default) ? [.. _paragraphs] : null;
        // Puuttuvat kappalemuotoilut korvataan oletusmuotoilulla.
        private set => _paragraphs = value is null ? [] : [.. value.Select(p => p ?? ParagraphFormat.Default)];
    }

    public CharFormat FormatAt(int index)
        => index >= 0 && index < _formats.Count ? _formats[index] ?? CharFormat.None : CharFormat.None;
    void SetFormat(int index, CharFormat format)
    {
        while (_formats.Count <= index) _formats.Add(null);
        // CharFormat.None is stored as null, so Spans leaves it out and the list stays sparse.
        _formats[index] = format == CharFormat.None ? null : format;
    }
    public void ChangeFormat(int start, int length, Func<CharFormat, CharFormat> change)
    {
        // The range is clipped to the current text elements, so formats are never written past the
        // end of the text.
        int end = Math.Min(start + length, Elements(Text).Count);
        for (int i = Math.Max(0, start); i < end; i++)
        {
            var f = change(FormatAt(i));
            // Whatever the change function returns, Scale is forced into the MinScale to MaxScale
            // range.
            SetFormat(i, f with { Scale = Math.Clamp(f.Scale, CharFormat.MinScale, CharFormat.MaxScale) });
        }
    }

    public ParagraphFormat ParagraphAt(int paragraph) => paragraph >= 0 && paragraph < _paragraphs.Count ? _paragraphs[paragraph] : ParagraphFormat.Default;
    public void SetParagraph(int paragraph, ParagraphFormat format)
    {
        // Indexes outside 0 to MaxFormatted - 1 are silently ignored; gaps below the index are
        // filled with Default.
        if (paragraph < 0 || paragraph >= MaxFormatted) return;
        while (_paragraphs.Count <= paragraph) _paragraphs.Add(ParagraphFormat.Default);
        _paragraphs[paragraph] = format;
    }
    /// <summary>
    /// Counts '\n' chars, which match the '\n' elements because both edit paths turn "\r\n" and
    /// '\r' into '\n'.
    /// </summary>
    public int ParagraphCount => Text.Count(c => c == '\n') + 1;

    /// <summary>Mihin kappaleeseen kirjain kuuluu. Rivinvaihto kuuluu siihen kappaleeseen, jonka jatkoksi se sisältyy.</summary>
    public int ParagraphOf(int index) => Elements(Text).Take(Math.Max(0, index)).Count(e => e == "\n");
    /// <summary>
    /// Korvaa kohdasta start alkavan length-mittaisen jakson uudella tekstillä ja palauttaa
    /// kursorin paikan lisätyn tekstin jälkeen.
    /// </summary>
    public int Replace(int start, int length, string insert, CharFormat? format = null)
    {
        // Newlines are normalized the same way as in SetText.
        insert = insert.Replace("\r\n", "\n").Replace('\r', '\n');
        var before = Elements(Text);
        // Start and length are clamped to the current element count, so out-of-range requests
        // shrink instead of throwing.
        start = Math.Clamp(start, 0, before.Count);
        length = Math.Clamp(length, 0, before.Count - start);
        string head = string.Concat(before.Take(start)) + insert;
        string text = head + string.Concat(before.Skip(start + length));
        // The new text is split again because an inserted mark can merge with a neighbour into one
        // cluster; the Math.Min guards below allow for that.
        var now = Elements(text);

        var letters = new List<TextFill?>(new TextFill?[now.Count]);
        for (int i = 0; i < Math.Min(start, now.Count); i++) letters[i] = LetterFill(i);
        int suffix = before.Count - start - length;
        // Example: "abcd" with Replace(1, 2, "XY") becomes "aXYd"; fill 0 stays and old fill 3
        // moves to new index 3.
        for (int k = 1; k <= Math.Min(suffix, now.Count); k++) letters[^k] = LetterFill(before.Count - k);

        // The suffix passed in is limited so that prefix plus suffix never exceeds the new element
        // count.
        FollowEdit(before, now, Math.Min(start, now.Count), Math.Min(suffix, Math.Max(0, now.Count - start)), format);

        Text = text;
        Letters = letters;
        // For the example above, head "aXY" has 3 elements, so the cursor goes after "Y".
        return Math.Min(now.Count, Elements(head).Count);
    }

    /// <remarks>
    /// Siirtää merkki- ja kappalemuotoilut muokatun tekstin mukaisiksi. Lisätty teksti saa
    /// annetun muotoilun tai perii korvatun tai viereisen merkin muotoilun.
    /// </remarks>
    void FollowEdit(List<string> before, List<string> after, int prefix, int suffix, CharFormat? format = null)
    {
        // Removed and inserted are the sizes of the changed middle, before and after the edit.
        int removed = Math.Max(0, before.Count - prefix - suffix);
        int inserted = Math.Max(0, after.Count - prefix - suffix);
        var old = Enumerable.Range(0, before.Count).Select(FormatAt).ToList();
        // An explicit format wins. A same-length replacement copies formats position by position;
        // another replacement uses the first removed element's format. A pure insertion takes the
        // previous element's format unless that is a newline, then the next one, then the
        // previous, then None.
        var changed = Enumerable.Range(0, inserted).Select(offset => format ?? (removed > 0
                            ? old[prefix + (removed == inserted ? offset : 0)]
                            : prefix > 0 && before[prefix - 1] != "\n" ? old[prefix - 1]
                            : prefix < old.Count ? old[prefix] : prefix > 0 ? old[prefix - 1] : CharFormat.None)).ToList();
        // The unchanged head and tail keep their formats around the formats chosen for the new
        // middle.
        var next = old.Take(prefix).Concat(changed).Concat(old.Skip(prefix + removed)).ToList();
        _formats = [];
        // Rebuilding from scratch drops None entries, so the list holds nothing past the last
        // formatted element.
        for (int i = 0; i < next.Count; i++) if (next[i] != CharFormat.None) SetFormat(i, next[i]);

        // First is the paragraph in which the edit starts.
        int first = before.Take(prefix).Count(e => e == "\n");
        int removedParagraphs = before.Skip(prefix).Take(removed).Count(e => e == "\n");
        int insertedParagraphs = after.Skip(prefix).Take(inserted).Count(e => e == "\n");
        // Every paragraph of the old text is given a format here, with Default padding any missing
        // entries.
        var paragraphs = Enumerable.Range(0, before.Count(e => e == "\n") + 1).Select(ParagraphAt).ToList();
        var firstFormat = paragraphs[first];
        // Each removed newline merges the following paragraph into the first one, so its format is
        // lost; Math.Min keeps the range inside the list.
        paragraphs.RemoveRange(first + 1, Math.Min(removedParagraphs, paragraphs.Count - first - 1));
        // Each inserted newline opens a paragraph with the first paragraph's format, so splitting
        // a paragraph keeps its format on both halves.
        paragraphs.InsertRange(first + 1, Enumerable.Repeat(firstFormat, insertedParagraphs));
        // All-default lists are stored empty, so ParagraphFormats returns null.
        _paragraphs = paragraphs.Any(p => p != ParagraphFormat.Default) ? paragraphs : [];
    }

    TextFill? LetterFill(int index) => index >= 0 && index < Letters.Count ? Letters[index] : null;
    /// <summary>
    /// Stored letter fills are kept but ignored while PerLetter is off.
    /// </summary>
    public TextFill? OwnFill(int index) => PerLetter ? LetterFill(index) : null;
    public void SetLetterFill(int index, TextFill fill)
    {
        // Negative indexes are ignored; gaps up to the index are filled with null, meaning no own
        // fill.
        if (index < 0) return;
        while (Letters.Count <= index) Letters.Add(null);
        Letters[index] = fill;
    }
    public TextFill ActiveFill(int letter) => OwnFill(letter) ?? Style.Fill;
    public void SetActiveFill(int letter, TextFill fill)
    {
        // With PerLetter off, or with a negative letter, the whole item's fill changes through a
        // new Style.
        if (PerLetter && letter >= 0) SetLetterFill(letter, fill);
        else Style = Style with { Fill = fill };
    }

    public TextItem Clone()
    {
        // MemberwiseClone copies the fields shallowly; the three lists are copied again so that
        // edits on the copy do not change the original's letter fills or formats.
        var copy = (TextItem)MemberwiseClone();
        copy.Letters = [.. Letters];
        copy._formats = [.. _formats];
        copy._paragraphs = [.. _paragraphs];
        return copy;
    }
}

/// <summary>Valmiit tekstityylit nimineen; kukin on kokonainen TextStyle.</summary>
public static class TextPresets
{
    /// <summary>
    /// The colours are passed to TextFill.Evenly to form the gradient stops.
    /// </summary>
    static TextFill Gradient(params uint[] colors) => new() { Kind = FillKind.Gradient, Stops = TextFill.Evenly(colors) };
    /// <summary>
    /// Gives the metal presets a shared bevel and shadow; edge colours the bevel edge and the other
    /// colours form the gradient.
    /// </summary>
    static TextStyle Metal(uint edge, params uint[] colors) => new()
    {
        Fill = Gradient(colors),
        Bevel = new() { Enabled = true, Width = .055, Gloss = .9, EdgeColor = edge, Edge = .85 },
        Shadow = new() { Enabled = true, DistanceMm = .8, BlurMm = 1, Opacity = .45 },
    };
    /// <summary>
    /// Each entry pairs a display name with a complete style; "Musta" uses an unchanged default
    /// TextStyle.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, TextStyle Style)> All =
    [
        ("Kulta", new() {
            Fill = Gradient(0xFFFFF3A6, 0xFFFFD83D, 0xFFF4B410, 0xFFD99400, 0xFFFFD94A, 0xFFFFF0A0),
            Bevel = new() { Enabled = true, Width = .055, Gloss = .9, EdgeColor = 0xFF8A3F00, Edge = .85 },
            Shadow = new() { Enabled = true, DistanceMm = .8, BlurMm = 1, Opacity = .45, Color = 0xFF3A2000 } }),
        ("Musta", new()),
        ("Valkoinen", new() { Fill = new() { Color = 0xFFFFFFFF }, Shadow = new() { Enabled = true, DistanceMm = 1.2, BlurMm = 1.2, Opacity = .7 } }),
        ("Punainen kiilto", new() {
            Fill = Gradient(0xFFFF6B6B, 0xFFD90429, 0xFF7A0010),
            Bevel = new() { Enabled = true, Width = .05, Gloss = .8, EdgeColor = 0xFF40000A, Edge = .6 },
            Shadow = new() { Enabled = true } }),
        ("Sateenkaari", new() {
            Fill = Gradient(0xFFE40303, 0xFFFF8C00, 0xFFFFED00, 0xFF008026, 0xFF24408E, 0xFF732982) with { Angle = 0 },
            Shadow = new() { Enabled = true } }),
        ("Hopea", Metal(0xFF4B5058, 0xFFFFFFFF, 0xFFD6DBE2, 0xFFA7AEB8, 0xFFC9CFD8, 0xFFF4F6F9)),
        ("Kromi", new() {
            Fill = new() { Kind = FillKind.Gradient, Stops = [
                new(0, 0xFFFFFFFF), new(.3, 0xFFB9D7F2), new(.49, 0xFFEAF6FF), new(.52, 0xFF2B303B),
                new(.68, 0xFF7C6A58), new(.86, 0xFFD9C9B0), new(1, 0xFFFFFFFF)] },
            Bevel = new() { Enabled = true, Width = .05, Gloss = 1, EdgeColor = 0xFF1F242D, Edge = .8 },
            Shadow = new() { Enabled = true, DistanceMm = .8, BlurMm = 1, Opacity = .45 } }),
        ("Ruusukulta", Metal(0xFF7A3A30, 0xFFFFE3D6, 0xFFF0B7A0, 0xFFD08A74, 0xFFB76E5C, 0xFFF3C3AE)),
        ("Pronssi", Metal(0xFF3D2008, 0xFFE8B57A, 0xFFB9783A, 0xFF8A5220, 0xFF6B3D14, 0xFFC98C4C)),
        ("Glitter", new() {
            Fill = new() { Kind = FillKind.Glitter, Color = 0xFFD92B8A, Grain = .028 },
            Bevel = new() { Enabled = true, Width = .04, Gloss = .4, EdgeColor = 0xFF5A0C38, Edge = .6 }, Shadow = new() { Enabled = true },
            Sparkles = new() { Enabled = true, Count = 12 } }),
        ("Kultaglitter", new() {
            Fill = new() { Kind = FillKind.Glitter, Color = 0xFFE5AC1C, Grain = .028 },
            Outlines = [new(0xFFD9A323, .025, true)],
            Shadow = new() { Enabled = true },
            Sparkles = new() { Enabled = true, Count = 14, Color = 0xFFFFF7D6 } }),
        ("Timantit", new() {
            Fill = new() { Kind = FillKind.Diamonds, Color = 0xFFFFFFFF, Grain = .075 },
            Outlines = [new(0xFFD9A323, .04, true), new(0xFF4A3000, .008, false)],
            Shadow = new() { Enabled = true, DistanceMm = 1.2, BlurMm = 1.5 },
            Sparkles = new() { Enabled = true, Count = 16 } }),
        ("Hologrammi", new() {
            Fill = new() { Kind = FillKind.Hologram, Grain = .03 },
            Bevel = new() { Enabled = true, Width = .05, Gloss = .9, EdgeColor = 0xFF5B5F8A, Edge = .5 },
            Shadow = new() { Enabled = true },
            Sparkles = new() { Enabled = true, Count = 8 } }),
        ("Lasi", new() {
            Fill = new() { Color = 0xFFCDEBFF },
            Bevel = new() { Enabled = true, Width = .09, Gloss = 1, EdgeColor = 0xFFFFFFFF, Edge = .55 },
            Shadow = new() { Enabled = true, DistanceMm = 1.5, BlurMm = 2, Opacity = .35 },
            Backdrop = new() { Mode = BackdropMode.Glass, Strength = .82, Blur = .008, Refraction = .1 } }),
        ("Peili", new() {
            Fill = Gradient(0xFFF4F7FA, 0xFF9AA4B2, 0xFFE8ECF2),
            Bevel = new() { Enabled = true, Width = .08, Gloss = 1, EdgeColor = 0xFF222831, Edge = .7 },
            Shadow = new() { Enabled = true },
            Backdrop = new() { Mode = BackdropMode.Reflection, Strength = .75, Blur = .006, Refraction = .12 } }),
        ("Neon", new() {
            Fill = new() { Color = 0xFFFFFFFF },
            Outlines = [new(0xFFFF2BD6, .025, false)],
            Glow = new() { Enabled = true, Color = 0xFFFF2BD6, Size = .18, Strength = 1 } }),
    ];
}
