using Prism.Text.Glyphs;

namespace Prism.Tests.Text;

public class GlyphCacheTests
{
    private static ushort Glyph(Prism.Text.Fonts.FontInstance font, int codePoint)
    {
        font.Font.TryGetGlyph((uint)codePoint, out uint glyph);
        return (ushort)glyph;
    }

    [Fact]
    public void Get_EncodesOutlineIntoCurvesAndBands()
    {
        using var library = TextData.Library();
        var cache = new GlyphCache(library);
        var inter = library.Select("Inter", 400, false)!;
        var entry = cache.Get(inter.Id, Glyph(inter, 'H'));

        Assert.False(entry.Empty);
        Assert.Equal(12, entry.CurveCount);
        Assert.Equal(entry.CurveCount * 2, cache.CurveSlots);
        // 'H' stands on the baseline, about 0.73 em tall, y-down.
        Assert.InRange(entry.MinY, -0.8f, -0.6f);
        Assert.Equal(0f, entry.MaxY, 3);
        // Each band header counts its members and points past the headers at curve slots.
        var bands = cache.BandData.ToArray();
        Assert.Equal(entry.HBands + entry.VBands + (int)Enumerable.Range(0, entry.HBands * 2).Sum(i => bands[i * 2]), cache.BandSlots);
        Assert.Equal(entry.HBands * 2, bands[1]);
        Assert.All(Enumerable.Range(entry.HBands * 2, cache.BandSlots - entry.HBands * 2),
            i => Assert.True(bands[i * 2] % 2 == 0 && bands[i * 2] < cache.CurveSlots));
        Assert.Same(entry, cache.Get(inter.Id, Glyph(inter, 'H')));
    }

    [Fact]
    public void Get_ColorLayersFromColrV0()
    {
        using var library = TextData.Library("PrismColor.ttf");
        var cache = new GlyphCache(library);
        var font = library.Select("Prism Color", 400, false)!;
        var entry = cache.Get(font.Id, Glyph(font, 0x1F600));

        // Glyph 1 is the square in red, glyph 2 the small square in blue; the bounds are their union.
        Assert.Equal([new GlyphLayer(1, 0xFFFF0000), new GlyphLayer(2, 0xFF0000FF)], entry.Layers);
        Assert.Equal([0.1f, -0.8f, 0.9f, 0f], [entry.MinX, entry.MinY, entry.MaxX, entry.MaxY], (a, b) => MathF.Abs(a - b) < 1e-4f);
    }

    [Fact]
    public void Get_PngBitmapGlyph()
    {
        using var library = TextData.Library("PrismColor.ttf");
        var font = library.Select("Prism Color", 400, false)!;
        var entry = new GlyphCache(library).Get(font.Id, Glyph(font, 0x1F601));

        Assert.False(entry.Bitmap.IsPaint);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], entry.Bitmap.Png(8).Take(4));
        Assert.Equal(1f, entry.MaxX - entry.MinX, 3);
    }

    [Fact]
    public void Get_ColrV1PaintRasterizedToBitmap()
    {
        using var library = TextData.Library("PrismPaint.ttf");
        var font = library.Select("Prism Paint", 400, false)!;
        var entry = new GlyphCache(library).Get(font.Id, Glyph(font, 0x1F602));

        var (bgra, width, height) = entry.Bitmap.Paint(40)!.Value;
        Assert.Equal((32, 32), (width, height));
        byte[] Pixel(int x, int y) => bgra[((y * width + x) * 4)..((y * width + x) * 4 + 4)];
        // The small square is solid blue over the gradient, which runs from red on the left to blue
        // on the right.
        Assert.Equal([255, 0, 0, 255], Pixel(16, 16));
        Assert.True(Pixel(1, 16) is [< 40, 0, > 215, 255]);
        Assert.True(Pixel(30, 16) is [> 215, 0, < 40, 255]);
    }
}
