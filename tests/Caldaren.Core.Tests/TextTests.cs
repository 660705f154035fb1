/*
 * Tests text items: line wrapping over element indices, the warp that maps points of a text box,
 * and shadow, glow, bevel and backdrop effects on premultiplied BGRA 20 × 20 layers. It also tests
 * the TextEditor, which changes a TextItem's text, its per-character formats and its paragraph
 * lists.
 */
using Caldaren.Core;

namespace Caldaren.Core.Tests;

/// <summary>Text styling (I2) and writing on the page (I3).</summary>
public sealed class TextTests
{
    /// <summary>Lines as "start+count", each element 10 wide; widths per paragraph, the last repeating.</summary>
    [Theory]
    [InlineData("ab cd", "25", "0+3 3+2")]            // the space stays with its line, unmeasured
    [InlineData("abcdef", "25", "0+2 2+2 4+2")]       // a word too long for the line breaks after a character
    [InlineData("ab-cd", "35", "0+3 3+2")]            // after a hyphen
    [InlineData("ab\n\ncd", "100", "0+2 3+0 4+2")]    // every newline breaks; an empty paragraph is an empty line
    [InlineData("abcd\nabcd", "100,25", "0+4 5+2 7+2")]
    public void Wrap_BreaksLinesToTheirWidth(string text, string widths, string expected)
    {
        var max = widths.Split(',').Select(double.Parse).ToArray();
        // Widths are picked per paragraph, and past the list the last width repeats. The measure
        // ignores the start and counts 10 per element, so in "ab cd" the line "ab " stays within
        // 25 because the trailing space is not measured.
        var lines = TextWrap.Lines(TextItem.Elements(text), p => max[Math.Min(p, max.Length - 1)], (_, count) => count * 10.0);
        Assert.Equal(expected, string.Join(" ", lines.Select(l => $"{l.Start}+{l.Count}")));
    }

    [Theory]
    [InlineData(0, 0, 0, 0, 10, 5, 10, 5)]
    [InlineData(45, 0, 0, 0, 10, 5, 5, 5)]       // skew shears x by y
    [InlineData(0, 0.2, 0, 0, 0, 10, 0, 12)]     // bulge lifts the centre
    [InlineData(0, 0, 0.5, 0, 0, 10, 0, 0)]      // 1.5 waves across: a trough at the centre
    [InlineData(0, 0, 0, 0.4, 10, 20, 12, 20)]   // perspective widens the bottom
    public void Warp_MapsPointsOfTheTextBox(double skew, double bulge, double wave, double perspective,
        double x, double y, double expectedX, double expectedY)
    {
        var warp = new TextWarp { Skew = skew, Bulge = bulge, WaveHeight = wave, PerspectiveY = perspective };
        // Each case maps one point: with skew 45, x 10 at y 5 becomes 5, and with perspective 0.4,
        // x 10 at y 20 becomes 12.
        var (mx, my) = warp.Map(x, y, 100, 40, 20);
        Assert.Equal(expectedX, mx, 9);
        Assert.Equal(expectedY, my, 9);
    }

    /// <summary>An opaque red premultiplied square of size n at (at, at) on a 20 × 20 layer.</summary>
    static byte[] Square(int at, int n, uint bgr = 0xFF0000)
    {
        // The low byte of bgr is blue, so the default 0xFF0000 gives an opaque red.
        var pixels = new byte[20 * 20 * 4];
        for (int y = at; y < at + n; y++)
            for (int x = at; x < at + n; x++)
                (pixels[(y * 20 + x) * 4], pixels[(y * 20 + x) * 4 + 1], pixels[(y * 20 + x) * 4 + 2], pixels[(y * 20 + x) * 4 + 3])
                    = ((byte)bgr, (byte)(bgr >> 8), (byte)(bgr >> 16), 255);
        return pixels;
    }

    /// <summary>
    /// A range on an array copies the pixel's four bytes out.
    /// </summary>
    static byte[] Pixel(byte[] layer, int x, int y) => layer[((y * 20 + x) * 4)..((y * 20 + x) * 4 + 4)];

    [Fact]
    public void Compose_LaysShadowGlowAndOpacityUnderTheText()
    {
        var fill = Square(5, 4);
        // The square covers 5–8; the 2, 2 shadow covers 7–10, so (10, 10) shows only shadow, black
        // at half of 255 = 128 alpha, with colour bytes 0 because they are premultiplied.
        var shadowed = TextEffects.Compose(fill, 20, 20, new TextShadow { Enabled = true, Opacity = 0.5 }, 2, 2, 0, 1, 1);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(shadowed, 5, 5));
        Assert.Equal(new byte[] { 0, 0, 0, 128 }, Pixel(shadowed, 10, 10));
        Assert.Equal(new byte[4], Pixel(shadowed, 4, 4));

        // An opacity of 0.5 halves the premultiplied red and the alpha together, to 128.
        var faded = TextEffects.Compose(fill, 20, 20, new TextShadow(), 0, 0, 0, 1, 0.5,
            glow: new TextGlow { Enabled = true }, glowPixels: 6);
        Assert.Equal(new byte[] { 0, 0, 128, 128 }, Pixel(faded, 6, 6));
        Assert.True(Pixel(faded, 3, 3)[3] > 0, "the glow spreads around the text");
    }

    [Fact]
    public void Bevel_ColoursTheRimAndLeavesTheFlatTop()
    {
        var fill = Square(0, 20, 0x808080);
        var mask = Enumerable.Repeat((byte)255, 400).ToArray();
        // A 4-pixel bevel on a gray layer that fills the mask: the centre (10, 10) lies more than
        // 4 pixels from any edge and keeps its gray, while the rim takes the red edge colour.
        TextEffects.ApplyBevel(fill, mask, 20, 20, 4, new TextBevel { Enabled = true, EdgeColor = 0xFFFF0000, Edge = 1 });
        Assert.Equal(new byte[] { 128, 128, 128, 255 }, Pixel(fill, 10, 10));
        var rim = Pixel(fill, 0, 10);
        Assert.True(rim[2] > rim[1] && rim[1] < 128, string.Join(",", rim));
    }

    [Theory]
    [InlineData(BackdropMode.None, false)]
    [InlineData(BackdropMode.Glass, true)]
    [InlineData(BackdropMode.Reflection, true)]
    public void Backdrop_ShowsWhatIsBehindTheText(BackdropMode mode, bool changes)
    {
        var fill = Square(5, 10, 0xFFFFFF);
        // The mask is the square's alpha channel, every fourth byte from index 3.
        var mask = fill.Where((_, i) => i % 4 == 3).ToArray();
        var blue = Square(0, 20, 0x0000FF);
        // Behind the white square lies an opaque blue layer; blue has no red, so any show-through
        // lowers the centre's red below 255.
        TextEffects.ApplyBackdrop(fill, mask, blue, 20, 20, 3, mode, 0.8, 0, 2);
        Assert.Equal(changes, Pixel(fill, 10, 10)[2] < 255);
    }

    [Fact]
    public void Editor_TypesOverTheSelectionDeletesAndFormatsTheNextCharacters()
    {
        var item = new TextItem();
        var editor = new TextEditor(item);
        editor.SelectAll();
        editor.Insert("Hei");
        // "Hei" less its last character is "He"; Delete at position 0 then removes "H".
        editor.Backspace();
        editor.MoveTo(0);
        editor.Delete();
        Assert.Equal("e", item.Text);

        editor.MoveTo(1);
        // With nothing selected, bold applies to what is typed next, so x and y are bold and e is
        // not.
        editor.ToggleBold();
        editor.Insert("x");
        editor.Insert("y");
        Assert.Equal("exy", item.Text);
        Assert.Equal([false, true, true], Enumerable.Range(0, 3).Select(i => editor.IsBold(item.FormatAt(i))));

        editor.SelectAll();
        editor.ToggleBold();     // partly bold: all become bold
        Assert.True(Enumerable.Range(0, 3).All(i => editor.IsBold(item.FormatAt(i))));
        editor.ToggleBold();     // all bold: off again, nothing left to store
        // With no formatting left, the spans are set to null rather than kept empty.
        Assert.Null(item.Spans);

        editor.SelectAll();
        // The insert is cut at MaxElements.
        editor.Insert(new string('a', TextEditor.MaxElements + 5));
        Assert.Equal(TextEditor.MaxElements, editor.Count);
    }

    [Fact]
    public void Editor_ContinuesAListOnEnterAndEndsItOnAnEmptyItemOrBackspace()
    {
        var item = new TextItem();
        var editor = new TextEditor(item);
        editor.SelectAll();
        editor.Insert("osta");
        editor.ChangeParagraphs(p => p with { List = ListKind.Bullet });
        // Enter on a bullet item starts a new bullet item. Enter again on that empty item ends the
        // list and takes the extra newline back, leaving "osta\n".
        editor.Insert("\n");
        Assert.Equal(ListKind.Bullet, item.ParagraphAt(1).List);
        editor.Insert("\n");
        Assert.Equal(("osta\n", ListKind.None), (item.Text, item.ParagraphAt(1).List));

        editor.Insert("x");
        editor.ChangeParagraphs(p => p with { List = ListKind.Number });
        // Position 5 is the start of the second paragraph. The first Backspace only removes its
        // numbering, and the second joins it to "osta", which keeps its bullet.
        editor.MoveTo(5);
        editor.Backspace();
        Assert.Equal(("osta\nx", ListKind.None), (item.Text, item.ParagraphAt(1).List));
        editor.Backspace();
        Assert.Equal(("ostax", ListKind.Bullet), (item.Text, item.ParagraphAt(0).List));
    }
}
