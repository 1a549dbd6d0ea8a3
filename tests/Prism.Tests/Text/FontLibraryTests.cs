/*
 * Tests that a FontLibrary built by TextData.Library registers the families named in font files,
 * resolves a family list to the first registered family, instances variable Inter at the asked
 * weight and picks italic faces. They also check that ShapingTextEngine layout routes single code
 * points to an override, emoji or fallback family. Each test builds and disposes its own library,
 * so a SetGlyphOverride, SetEmojiFamily or AddFallback call stays inside its test.
 */
using Prism.Text.Layout;

namespace Prism.Tests.Text;

public class FontLibraryTests
{
    [Fact]
    public void AddFont_ReturnsFamilyFromNameTable()
    {
        using var library = TextData.Library();
        // AddFont answers with the family names it read from the added file, here exactly one.
        Assert.Equal(["Prism Static"], library.AddFont(TextData.Font("PrismStatic-Light.ttf")));
        // Both bundled Inter files yield one "Inter" entry; Order sorts the names so the check
        // does not rest on registration order.
        Assert.Equal(["Inter", "Prism Static"], library.Families.Order());
    }

    /// <summary>
    /// The first case skips an unknown name and strips the quotes around "Prism Static"; the
    /// generic name and a lone missing name both end on Inter in this library.
    /// </summary>
    [Theory]
    [InlineData("Missing, 'Prism Static', Inter", "Prism Static")]
    [InlineData("sans-serif", "Inter")]
    [InlineData("Missing", "Inter")]
    public void Select_TakesFirstRegisteredFamilyOfList(string list, string family)
    {
        using var library = TextData.Library("PrismStatic-Light.ttf");
        Assert.Equal(family, library.Select(list, 400, false)!.File.Family);
    }

    [Fact]
    public void Select_VariableFontIsInstancedAtAskedWeight()
    {
        using var library = TextData.Library();
        var regular = library.Select("Inter", 400, false)!;
        var bold = library.Select("Inter", 700, false)!;
        Assert.Equal(700, bold.Weight);
        // The glyph index from the regular instance is reused for bold; the test expects both to
        // come from the same roman Inter file.
        regular.Font.TryGetGlyph('H', out uint glyph);
        Assert.True(bold.Font.GetHorizontalGlyphAdvance(glyph) > regular.Font.GetHorizontalGlyphAdvance(glyph));
    }

    [Fact]
    public void Select_ItalicPicksItalicFace()
    {
        using var library = TextData.Library();
        Assert.True(library.Select("Inter", 400, true)!.File.Italic);
        Assert.False(library.Select("Inter", 400, false)!.File.Italic);
    }

    [Fact]
    public void GlyphOverride_DrawsCodePointFromOverrideFamily()
    {
        using var library = TextData.Library("PrismColor.ttf");
        Assert.True(library.SetGlyphOverride('A', "Prism Color"));
        // As in the engine tests, a NaN width lays the text out with no box width.
        var glyphs = new ShapingTextEngine(library).Layout("AB", TextData.Spec, float.NaN).Glyphs;
        // Each glyph key carries a FontId, which GetInstance maps back to the instance and its
        // file.
        Assert.Equal("Prism Color", library.GetInstance(glyphs[0].Key.FontId)!.File.Family);
        Assert.Equal("Inter", library.GetInstance(glyphs[1].Key.FontId)!.File.Family);
    }

    [Fact]
    public void EmojiFamily_DrawsEmoji()
    {
        using var library = TextData.Library("PrismColor.ttf");
        var engine = new ShapingTextEngine(library);
        // With no emoji family set, the smiley stays on the primary family, Inter.
        Assert.Equal("Inter", library.GetInstance(engine.Layout("\U0001F600", TextData.Spec, float.NaN).Glyphs[0].Key.FontId)!.File.Family);
        library.SetEmojiFamily("Prism Color");
        var glyph = engine.Layout("\U0001F600", TextData.Spec, float.NaN).Glyphs[0].Key;
        Assert.Equal("Prism Color", library.GetInstance(glyph.FontId)!.File.Family);
        // A nonzero index shows the color font really holds a glyph for the smiley.
        Assert.NotEqual(0, glyph.GlyphIndex);
    }

    [Fact]
    public void Fallback_DrawsCharacterThePrimaryLacks()
    {
        using var library = TextData.Library("PrismColor.ttf");
        library.AddFallback("Prism Color");
        // 'a' stays on Inter, while U+4E00, which Inter lacks, goes to the fallback.
        var glyphs = new ShapingTextEngine(library).Layout("a\u4E00", TextData.Spec, float.NaN).Glyphs;
        Assert.Equal("Inter", library.GetInstance(glyphs[0].Key.FontId)!.File.Family);
        Assert.Equal("Prism Color", library.GetInstance(glyphs[1].Key.FontId)!.File.Family);
    }
}
