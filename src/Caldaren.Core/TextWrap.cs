namespace Caldaren.Core;

/// <summary>
/// Size of a text section.
/// </summary>
/// <param name="Width">Section width in millimetres, clamped between 5 mm and 2000 mm by <see cref="Clamped"/>.</param>
/// <param name="Height">Section height in millimetres, clamped between 5 mm and 2000 mm by <see cref="Clamped"/>.</param>
public sealed record TextBoxSize(double Width, double Height)
{
    /// <summary>
    /// Smallest section size in millimetres.
    /// </summary>
    public const double MinMm = 5;

    /// <summary>
    /// Largest section size in millimetres.
    /// </summary>
    public const double MaxMm = 2000;

    /// <summary>
    /// Math.Clamp passes NaN through, so any non-finite value becomes the smallest size.
    /// </summary>
    static double Limit(double value)
        => double.IsFinite(value) ? Math.Clamp(value, MinMm, MaxMm) : MinMm;

    public TextBoxSize Clamped() => new(Limit(Width), Limit(Height));
}

/// <summary>
/// A line within a list of wrapped elements.
/// </summary>
/// <param name="Start">Index of the first element of the line.</param>
/// <param name="Count">Elements in the line, including trailing spaces.</param>
public readonly record struct TextLine(int Start, int Count);

/// <summary>
/// Word wrapping of text into lines that fit a measured width.
/// </summary>
/// <example>
/// <code>
/// IReadOnlyList&lt;string&gt; elements = ["image", " ", "templates"];
/// Func&lt;int, int, double&gt; width = (start, count) => count * 25.0;
/// List&lt;TextLine&gt; lines = TextWrap.Lines(elements, maxWidth: 40, width);
/// // lines = [{ Start = 0, Count = 2 }, { Start = 2, Count = 1 }]
/// </code>
/// </example>
public static class TextWrap
{
    /// <summary>
    /// One width for every line.
    /// </summary>
    public static List<TextLine> Lines(
        IReadOnlyList<string> elements,
        double maxWidth,
        Func<int, int, double> width)
        => Lines(elements, _ => maxWidth, width);

    /// <summary>
    /// Width per paragraph, chosen by paragraph index. <c>"\n"</c> entries always break.
    /// <para>
    /// Greedy: a line takes elements until the next break would exceed the width, breaking
    /// after runs of spaces and after hyphens.
    /// </para>
    /// <para>
    /// Trailing spaces and tabs stay with the line they end and are not measured, so the next
    /// line starts at a word. A word too long for any line is broken after a character.
    /// An empty paragraph gives an empty line.
    /// </para>
    /// </summary>
    /// <param name="width">Measured width in any unit, given the element range of one line.</param>
    public static List<TextLine> Lines(
        IReadOnlyList<string> elements,
        Func<int, double> maxWidth,
        Func<int, int, double> width)
    {
        var lines = new List<TextLine>();
        int paragraphStart = 0;
        int paragraph = 0;
        // The loop runs one past the end, so the last paragraph is wrapped even without a "\n"
        // after it. An empty list, or text ending in "\n", produces one trailing empty line.
        for (int i = 0; i <= elements.Count; i++)
        {
            if (i < elements.Count && elements[i] != "\n")
            {
                continue;
            }

            // The width index counts paragraphs, not lines, so every line of a paragraph gets the
            // same width. The "\n" element belongs to no line.
            Paragraph(elements, paragraphStart, i, maxWidth(paragraph++), width, lines);
            paragraphStart = i + 1;
        }

        return lines;
    }

    /// <summary>
    /// Elements of a line without trailing spaces, for measuring and aligning by width.
    /// </summary>
    public static int Trimmed(IReadOnlyList<string> elements, int start, int count)
    {
        while (count > 0 && IsSpace(elements[start + count - 1]))
        {
            count--;
        }

        return count;
    }

    static bool IsSpace(string element) => element is " " or "\t";

    static void Paragraph(
        IReadOnlyList<string> elements,
        int start,
        int end,
        double maxWidth,
        Func<int, int, double> width,
        List<TextLine> lines)
    {
        // Trailing spaces are not measured, so "fits" means the visible width.
        bool Fits(int from, int to)
        {
            // A line of only spaces always fits, whatever its measured width.
            int count = Trimmed(elements, from, to - from);
            return count == 0 || width(from, count) <= maxWidth;
        }

        if (start == end)
        {
            // The empty line still records its position in the elements.
            lines.Add(new TextLine(start, 0));
            return;
        }

        while (start < end)
        {
            // The last break that fits: after a run of spaces, after a hyphen or at the
            // paragraph end. Trailing spaces stay with the line.
            int lineEnd = start;
            for (int position = start + 1; position <= end; position++)
            {
                // A position is a break only at the paragraph end, where a run of spaces ends, or
                // after a "-" that is followed by a non-space. With ["a", " ", " ", "b"], the only
                // break inside the paragraph is before "b", so both spaces stay on the first line.
                if (position != end && (!IsSpace(elements[position - 1]) || IsSpace(elements[position])) && !(elements[position - 1] == "-" && !IsSpace(elements[position])))
                {
                    continue;
                }

                if (!Fits(start, position))
                {
                    // Wider ranges are assumed never to measure narrower, so the first break that
                    // does not fit ends the search.
                    break;
                }

                lineEnd = position;
            }

            // A word too long for any line is broken after a character instead.
            if (lineEnd == start)
            {
                // At least one element is always taken, so the loop moves forward even when a
                // single element is wider than the line.
                lineEnd = start + 1;
                while (lineEnd < end && Fits(start, lineEnd + 1))
                {
                    lineEnd++;
                }
            }

            lines.Add(new TextLine(start, lineEnd - start));
            start = lineEnd;
        }
    }
}
