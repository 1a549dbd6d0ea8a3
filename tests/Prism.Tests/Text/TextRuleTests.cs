/*
 * Tests the rules beneath text drawing: static weight choice by CSS distance, emoji sequence
 * detection over code points, PaintCompositor modes applied to RGBA arrays, and CoverageRaster's
 * nonzero fill. Each test checks one helper on its own, with no layout engine involved.
 */
using System.Numerics;
using Prism.Text.Glyphs;
using Prism.Text.Layout;

namespace Prism.Tests.Text;

public class TextRuleTests
{
    /// <summary>
    /// With only weights 300 and 600 present, CSS matching gives: 500 and 450 find nothing up to
    /// 500 and take 300 below; 550 is above 500, so it looks upward first and takes 600; 200 finds
    /// nothing below and takes 300.
    /// </summary>
    [Theory]
    [InlineData(500, 300)]
    [InlineData(450, 300)]
    [InlineData(550, 600)]
    [InlineData(200, 300)]
    public void Select_StaticWeightByCssDistance(int asked, int chosen)
    {
        using var library = TextData.Library("PrismStatic-Light.ttf", "PrismStatic-SemiBold.ttf");
        Assert.Equal(chosen, library.Select("Prism Static", asked, false)!.Weight);
    }

    /// <summary>
    /// Expected strings are start-end-presentation in code point indices: a flag pair spans 2, a
    /// keycap 3 while the lone '#' is no emoji, a ZWJ family 5, a skin-toned hand 2, and U+FE0E
    /// gives text presentation.
    /// </summary>
    [Theory]
    [InlineData("\U0001F1EF\U0001F1F5", "0-2-True")]
    [InlineData("1\uFE0F\u20E3 #", "0-3-True")]
    [InlineData("\U0001F468\u200D\U0001F469\u200D\U0001F467", "0-5-True")]
    [InlineData("\U0001F44D\U0001F3FD", "0-2-True")]
    [InlineData("\u263A\uFE0E", "0-2-False")]
    [InlineData("a\u263A\uFE0F\u231Ab", "1-3-True 3-4-True")]
    public void EmojiSequences_FindsWholeSequences(string text, string expected)
    {
        var found = EmojiSequences.Find(text.EnumerateRunes().Select(r => r.Value).ToArray());
        Assert.Equal(expected, string.Join(" ", found.Select(s => $"{s.Start}-{s.End}-{s.EmojiPresentation}")));
    }

    [Theory]
    [InlineData(3, new[] { 0.5f, 0, 0, 0.5f }, new[] { 0, 0, 1f, 1 }, new[] { 0.5f, 0, 0.5f, 1 })]
    [InlineData(8, new[] { 0.5f, 0, 0, 0.5f }, new[] { 0, 0, 1f, 1 }, new[] { 0, 0, 0.5f, 0.5f })]
    [InlineData(12, new[] { 0.6f, 0, 0, 0.6f }, new[] { 0.6f, 0, 0, 0.6f }, new[] { 1f, 0, 0, 1 })]
    [InlineData(23, new[] { 1f, 0, 0, 1 }, new[] { 0.5f, 0.5f, 0.5f, 1 }, new[] { 0.5f, 0, 0, 1 })]
    [InlineData(27, new[] { 1f, 0, 0, 1 }, new[] { 0.5f, 0.5f, 0.5f, 1 }, new[] { 0.3f, 0.3f, 0.3f, 1 })]
    public void Composite_AppliesMode(int mode, float[] source, float[] backdrop, float[] expected)
    {
        // Composite blends source into backdrop in place, so backdrop is then checked against the
        // expected colour.
        PaintCompositor.Composite(source, backdrop, (CompositeMode)mode);
        Assert.Equal(expected, backdrop, (a, b) => MathF.Abs(a - b) < 1e-4f);
    }

    [Theory]
    [InlineData(true, 1f)]
    [InlineData(false, 0f)]
    public void CoverageRaster_FillsByNonZeroWinding(bool sameDirection, float inner)
    {
        // Coverage comes back row by row, so pixel (x, y) is at y * 8 + x.
        var raster = new CoverageRaster(8, 8);
        void Square(float a, float b, bool reverse)
        {
            Vector2[] p = [new(a, a), new(b, a), new(b, b), new(a, b)];
            if (reverse) Array.Reverse(p);
            for (int i = 0; i < 4; i++) raster.Line(p[i], p[(i + 1) % 4]);
        }
        Square(1, 7, false);
        // The inner square from 3 to 5 lies inside the outer square from 1 to 7: drawn the same
        // way its winding becomes 2 and stays filled, drawn the other way it becomes 0 and leaves
        // a hole.
        Square(3, 5, !sameDirection);
        float[] coverage = raster.Resolve();
        Assert.Equal(inner, coverage[4 * 8 + 4], 3);
        Assert.Equal(1f, coverage[2 * 8 + 2], 3);
        Assert.Equal(0f, coverage[0], 3);
    }
}
