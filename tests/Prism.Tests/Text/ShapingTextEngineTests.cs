/*
 * Tests that ShapingTextEngine places glyphs, wraps at breaks, ends lines at newlines, orders
 * right-to-left runs, aligns lines, adds an ellipsis, applies white-space modes and spacing, and
 * caches layouts. xUnit makes a new instance for each test, so every test gets a fresh library and
 * engine, and Dispose frees the library. Layout defaults to a NaN width and TextData.Spec, Inter
 * at 16 and weight 400. Lines joins each line's text with '|', so line expectations read as plain
 * strings.
 */
using Prism.Text.Layout;
using Prism.UI;

namespace Prism.Tests.Text;

public class ShapingTextEngineTests : IDisposable
{
    private readonly Prism.Text.Fonts.FontLibrary _library = TextData.Library();
    private readonly ShapingTextEngine _engine;

    public ShapingTextEngineTests() => _engine = new ShapingTextEngine(_library);

    public void Dispose() => _library.Dispose();

    private TextLayout Layout(string text, float width = float.NaN, TextSpec? spec = null)
        => _engine.Layout(text, spec ?? TextData.Spec, width);

    /// <summary>
    /// Lines cuts from layout.Text, not from the input, so collapsed white space or an added
    /// ellipsis shows in the result.
    /// </summary>
    private static string Lines(TextLayout layout)
        => string.Join("|", layout.Lines.Select(l => layout.Text.Substring(l.FirstChar, l.CharCount)));

    [Fact]
    public void Layout_ShapesWithBundledFont()
    {
        var layout = Layout("Hello");
        int inter = _library.Select("Inter", 400, false)!.Id;
        Assert.Equal(5, layout.GlyphCount);
        Assert.All(layout.Glyphs, g => Assert.True(g.Key.FontId == inter && g.Key.GlyphIndex != 0 && g.Key.Size == 16));
        // Width equals both the sum of advances and the last glyph's right edge, so the run starts
        // at x 0 with no gaps.
        Assert.Equal(layout.Glyphs.Sum(g => g.Advance), layout.Width, 3);
        Assert.Equal(layout.Glyphs[4].X + layout.Glyphs[4].Advance, layout.Width, 3);
        // A glyph's Y is its line's baseline, not the line top.
        Assert.Equal(layout.Lines[0].Baseline, layout.Glyphs[0].Y);
        Assert.True(layout.Height > 16 && layout.Height < 24);
    }

    [Fact]
    public void Layout_WrapsAtLastBreakThatFits()
    {
        // The box fits "aaa bbb" plus one unit, so "ccc" must move down; the space at the break
        // shows in neither line's text.
        float width = Layout("aaa bbb").Width + 1;
        var layout = Layout("aaa bbb ccc", width);
        Assert.Equal("aaa bbb|ccc", Lines(layout));
        // The second line's Top equals the first line's height, so lines stack from 0 with no gap.
        Assert.Equal(layout.Lines[0].Height, layout.Lines[1].Top);
    }

    [Fact]
    public void Layout_MandatoryBreaksEndLines()
        => Assert.Equal("a|b|c", Lines(Layout("a\nb\r\nc", spec: TextData.Spec with { WhiteSpace = WhiteSpace.Pre })));

    [Theory]
    [InlineData(WordBreak.Normal, "aaaaaaaaaa")]
    [InlineData(WordBreak.BreakWord, "aaa|aaa|aaa|a")]
    public void Layout_LongWordWrapsUnlessWordBreakNormal(WordBreak mode, string lines)
    {
        // Half a unit of slack fits three 'a's, so BreakWord cuts the word into pieces of three,
        // while Normal lets it overflow on one line.
        float width = Layout("aaa").Width + 0.5f;
        Assert.Equal(lines, Lines(Layout("aaaaaaaaaa", width, TextData.Spec with { WordBreak = mode })));
    }

    [Theory]
    [InlineData("ab \u05D0\u05D1\u05D2", new[] { 0, 1, 2, 5, 4, 3 })]
    [InlineData("\u05D0\u05D1 ab", new[] { 3, 4, 2, 1, 0 })]
    public void Layout_PlacesRightToLeftRunsInVisualOrder(string text, int[] visual)
    {
        var layout = Layout(text);
        Assert.Equal(visual, layout.Glyphs.Select(g => g.CharIndex));
        // Glyphs are listed left to right, so X never falls from one glyph to the next.
        Assert.All(layout.Glyphs.Zip(layout.Glyphs.Skip(1)), p => Assert.True(p.Second.X >= p.First.X));
    }

    [Theory]
    [InlineData(TextAlign.Start, 0f)]
    [InlineData(TextAlign.Center, 0.5f)]
    [InlineData(TextAlign.End, 1f)]
    public void Layout_AlignsLinesInWidth(TextAlign align, float share)
    {
        // In a 200-unit box the first glyph sits at the free space times share, e.g. Center puts
        // it at (200 - Width) / 2.
        var layout = Layout("ab", 200, TextData.Spec with { Align = align });
        Assert.Equal((200 - layout.Width) * share, layout.Glyphs[0].X, 3);
    }

    [Fact]
    public void Layout_EllipsisShortensOverlongLine()
    {
        var layout = Layout("a sentence far too long for its box", 80, TextData.Spec with { Ellipsis = true });
        Assert.EndsWith("…", layout.Text);
        Assert.True(layout.Text.Length < 20 && layout.LineCount == 1 && layout.Width <= 80);
        // The ellipsis is the last glyph and maps to the last character of the shortened text.
        Assert.Equal(layout.Text.Length - 1, layout.Glyphs[^1].CharIndex);
    }

    /// <summary>
    /// Normal collapses spaces and newlines and trims the ends; NoWrap turns the tab into a space;
    /// PreLine collapses spaces but keeps the newline and drops the space before it; Pre keeps
    /// every space; PreWrap keeps the space before the newline.
    /// </summary>
    [Theory]
    [InlineData(WhiteSpace.Normal, " a  b\n c ", "a b c")]
    [InlineData(WhiteSpace.NoWrap, "a\tb", "a b")]
    [InlineData(WhiteSpace.PreLine, " a  b \n c", "a b|c")]
    [InlineData(WhiteSpace.Pre, " a  b\n c", " a  b| c")]
    [InlineData(WhiteSpace.PreWrap, "a \nb", "a |b")]
    public void Layout_AppliesWhiteSpaceMode(WhiteSpace mode, string text, string lines)
        => Assert.Equal(lines, Lines(Layout(text, spec: TextData.Spec with { WhiteSpace = mode })));

    /// <summary>
    /// "a b" has three characters, so letter spacing 2 adds 6, one per character including the
    /// last; word spacing 5 adds 5 for its single space.
    /// </summary>
    [Theory]
    [InlineData(2f, 0f, 6f)]
    [InlineData(0f, 5f, 5f)]
    public void Layout_AddsLetterAndWordSpacing(float letter, float word, float extra)
    {
        float plain = Layout("a b").Width;
        Assert.Equal(plain + extra, Layout("a b", spec: TextData.Spec with { LetterSpacing = letter, WordSpacing = word }).Width, 3);
    }

    [Fact]
    public void Layout_RepeatedLayoutComesFromCacheUntilFontsChange()
    {
        // Widths 100.1 and 100.05 return the same cached layout object, while adding a font makes
        // the next call lay out again.
        var first = Layout("cached", 100.1f);
        Assert.Same(first, Layout("cached", 100.05f));
        _library.AddFont(TextData.Font("PrismStatic-Light.ttf"));
        Assert.NotSame(first, Layout("cached", 100.1f));
    }
}
