/*
 * Checks how QuadWriter turns one UI quad into shader instances, how GradientAtlas hands out and
 * uploads ramp rows, and how EventWriter lays out event bytes. The Write helper gives QuadWriter
 * an output array of a chosen size and returns only the instances it filled, while `instances`
 * reports how many the quad needs, so tests can probe both full and short room. Each instance's
 * Xform1.Z carries the mode asserted against QuadWriter's Mode constants, and colours come back
 * packed as ARGB words. Glyph tests load a colour font through TextData, and gradient tests build
 * their ramps by parsing CSS through Styles.
 */
using System.Numerics;
using Prism.Host;
using Prism.Host.Images;
using Prism.Host.Native;
using Prism.Host.Shaders;
using Prism.Tests.Text;
using Prism.Text.Glyphs;
using Prism.UI;

namespace Prism.Tests.Host;

public class QuadWriterTests
{
    /// <summary>
    /// Opaque red, which packs to 0xFFFF0000 in the ARGB words asserted below.
    /// </summary>
    static readonly UiColor Red = new(1, 0, 0, 1);

    /// <summary>
    /// A 40 by 20 rect at (10, 20) with an identity transform; each test changes only what it
    /// probes with `with`.
    /// </summary>
    static UiQuad Quad(UiQuadMode mode, object? resource = null) => new()
    {
        Mode = mode, Rect = new(10, 20, 40, 20), Transform = Matrix3x2.Identity, Color = Red, Resource = resource,
        ImageRect = new(0, 0, 40, 20), ImageTint = UiColor.White,
    };

    static QuadInstance[] Write(in UiQuad q, int room, out int instances, GlyphCache? glyphs = null, GradientAtlas? gradients = null)
    {
        var output = new QuadInstance[room];
        // QuadWriter.Write returns how many instances it wrote, so the slice drops unused room;
        // the glyph cache is passed through as given, null for quads that aren't glyphs.
        return output[..QuadWriter.Write(q, output, glyphs!, out instances, gradients)];
    }

    internal static Gradient ParseGradient(string css)
    {
        var styles = new Styles();
        // Set reports whether the value parsed, so a bad gradient fails here rather than as a null
        // further on.
        Assert.True(styles.Set("background-image", css));
        return styles.GetObject<Gradient>(StyleProperty.BackgroundImage)!;
    }

    static (GlyphCache Glyphs, int Font, ushort Glyph) ColorGlyph(int codePoint)
    {
        var library = TextData.Library("PrismColor.ttf");
        var font = library.Select("Prism Color", 400, false)!;
        font.Font.TryGetGlyph((uint)codePoint, out var glyph);
        // Returns a new GlyphCache over the library together with the font id and glyph index that
        // the quad will name.
        return (new GlyphCache(library), font.Id, (ushort)glyph);
    }

    [Fact]
    public void Box_SwapsAndCapsRadii_ColoursAsArgb()
    {
        // Radii (1, 2, 3, 30) come back as (1, 2, 10, 3): the last two trade places and 30 is held
        // to 10, half the rect's 20 px height; the border colour (0, 0, 1, 0.5) packs with 0.5
        // alpha as 0x80, giving 0x800000FF.
        var o = Write(Quad(UiQuadMode.Box) with { Radii = new(1, 2, 3, 30), BorderTopColor = new(0, 0, 1, 0.5f) }, 1, out _)[0];
        Assert.Equal((QuadWriter.ModeBox, new Vector4(10, 20, 40, 20)), (o.Xform1.Z, o.Rect));
        Assert.Equal(new Vector4(1, 2, 10, 3), o.Radii);
        Assert.Equal((0xFFFF0000u, 0x800000FFu), (o.Color, o.BorderTop));
    }

    [Theory]
    [InlineData(UiQuadMode.Shadow, QuadWriter.ModeShadow, 0f)]
    [InlineData(UiQuadMode.InsetShadow, QuadWriter.ModeInsetShadow, 3f)]
    public void Shadows_CarryBlur_InsetOffsetAndSpread(UiQuadMode mode, float shader, float offset)
    {
        var o = Write(Quad(mode) with { Blur = 6, ShadowOffset = new(3, 3), Spread = 3 }, 1, out _)[0];
        Assert.Equal((shader, 6f), (o.Xform1.Z, o.Xform1.W));
        // For the inset shadow, Extra holds the 3 px offset in x and y and the 3 px spread; for
        // the outer shadow all three read 0.
        Assert.Equal(new Vector4(offset, offset, offset, 0), o.Extra);
    }

    [Fact]
    public void Image_FillImageAndBorder_AllStampedWithTheClipRadii()
    {
        var q = Quad(UiQuadMode.Box, new NativeTexture(7, 8, 8) { StraightAlpha = true })
            with { Border = new(2, 2, 2, 2), ImageRepeat = ImageRepeat.RepeatX, ClipRadii = new(1, 2, 3, 4) };
        // A box with a texture and a border needs three instances, in order: the colour fill, the
        // image, then the border.
        var o = Write(q, 3, out var instances);
        Assert.Equal(3, instances);
        Assert.Equal((Vector4.Zero, 0xFFFF0000u), (o[0].Border, o[0].Color));
        // The image instance's BorderTop carries the handle 7 given to NativeTexture.
        Assert.Equal((QuadWriter.ModeImage, 0xFF0000FFu, 7u), (o[1].Xform1.Z, o[1].BorderLeft, o[1].BorderTop));
        // The border instance has the 2 px widths and no fill colour.
        Assert.Equal((new Vector4(2), 0u), (o[2].Border, o[2].Color));
        // Every instance is given the clip radii, with the same swap of the last two components as
        // Radii.
        Assert.All(o, i => Assert.Equal(new Vector4(1, 2, 4, 3), i.ClipRadii));
    }

    [Fact]
    public void Write_AllOrNothingWhenTheRoomIsShort()
    {
        // Three instances are needed but only two fit, so nothing is written while the count still
        // reports 3, which lets a caller grow its buffer and try again.
        Assert.Empty(Write(Quad(UiQuadMode.Box, new NativeTexture(7, 8, 8)) with { Border = new(1) }, 2, out var instances));
        Assert.Equal(3, instances);
    }

    [Theory]
    [InlineData("radial-gradient(circle 20px at 10% 60%, red, blue)", 0x66466666u, 0x00100020u)]
    [InlineData("radial-gradient(circle 800px at 10% 60%, red, blue)", 0x66466666u, 0xFFFFFFFFu)]
    public void Gradient_AtlasRow_CentreAndRadiiPacked16(string css, uint centre, uint radii)
    {
        // With Color cleared, the gradient quad fits in one instance; the atlas is new, so this
        // ramp takes its first row.
        var o = Write(Quad(UiQuadMode.Box, ParseGradient(css)) with { Color = default }, 1, out _, gradients: new GradientAtlas())[0];
        // Extra.X is the V coordinate of the middle of atlas row 0, Extra.Y the ramp angle of 180
        // degrees in radians, and Extra.Z the gradient kind.
        Assert.Equal((QuadWriter.ModeGradient, new Vector4(0.5f / GradientAtlas.Rows, 180f * MathF.PI / 180f, (float)GradientKind.Radial, 0)), (o.Xform1.Z, o.Extra));
        // Centre and radii are packed as 16-bit pairs; for the 800 px circle the radii word reads
        // all ones while the centre word stays the same.
        Assert.Equal((centre, radii), (o.BorderTop, o.BorderRight));
    }

    [Fact]
    public void Backdrop_TwoInstances_NoneWithoutAFilterList()
    {
        // A backdrop with a filter list writes a backdrop instance followed by a data instance.
        var o = Write(Quad(UiQuadMode.Backdrop, new FilterList()) with { Blur = -1 }, 2, out _);
        Assert.Equal((QuadWriter.ModeBackdrop, 0f, QuadWriter.ModeBackdropData, 1f), (o[0].Xform1.Z, o[0].Xform1.W, o[1].Xform1.Z, o[1].Xform1.Y));
        // Without a FilterList resource nothing is written, though the count still asks for two
        // slots.
        Assert.Empty(Write(Quad(UiQuadMode.Backdrop), 2, out var instances));
        Assert.Equal(2, instances);
    }

    [Fact]
    public void Layer_BeginMarksPlainLayers_EndCarriesMaskAndShadows()
    {
        // Xform1.X of 1 marks a LayerBegin whose layer has an empty filter and no mask.
        Assert.Equal(1f, Write(Quad(UiQuadMode.LayerBegin, new UiLayer { Filter = new() }), 1, out _)[0].Xform1.X);
        var filter = new FilterList();
        filter.Ops.Add(new() { Kind = FilterOpKind.Shadow, OffsetX = new(2, LengthUnit.Px), OffsetY = new(3, LengthUnit.Px), Radius = new(4, LengthUnit.Px), Color = Red });
        var layer = new UiLayer
        {
            Filter = filter, HasMask = true, MaskTexture = new NativeTexture(9, 4, 4), MaskRect = new(1, 2, 3, 4),
            MaskRepeat = ImageRepeat.RepeatY, Blend = BlendMode.Multiply,
        };
        // The same mark reads 0 for a layer that has a shadow filter, a mask and a multiply blend.
        Assert.Equal(0f, Write(Quad(UiQuadMode.LayerBegin, layer), 1, out _)[0].Xform1.X);
        // LayerEnd writes the layer instance, then a data instance holding the mask rect, then a
        // shadow instance.
        var o = Write(Quad(UiQuadMode.LayerEnd, layer), 3, out var instances);
        Assert.Equal(3, instances);
        // The layer instance holds the blend mode, the mask texture handle 9 and a packed word in
        // BorderRight.
        Assert.Equal((QuadWriter.ModeLayer, (uint)BlendMode.Multiply, 9u, 0x01000101u), (o[0].Xform1.Z, o[0].BorderLeft, o[0].BorderTop, o[0].BorderRight));
        Assert.Equal((QuadWriter.ModeLayerData, new Vector4(1, 2, 3, 4)), (o[1].Xform1.Z, o[1].Rect));
        // The shadow op's 2 and 3 px offsets and its 4 px radius land in Rect, and its red colour
        // in Color.
        Assert.Equal((QuadWriter.ModeLayerShadow, new Vector4(2, 3, 4, 0), 0xFFFF0000u), (o[2].Xform1.Z, o[2].Rect, o[2].Color));
    }

    [Fact]
    public void ScreenSpace_ProgramThenConstantsSixToAnInstance()
    {
        var library = new ShaderLibrary();
        var element = new ScreenSpace();
        var resolved = new ShaderLibrary.Resolved { Program = 5, AutoTime = false, ParamsVersion = element.ParamsVersion, LibraryVersion = library.Version };
        // Seven constants in slots 1 to 7, each vector filled with its own slot number so its
        // place in the output can be told apart.
        for (var i = 1; i <= 7; i++) resolved.Constants.Add((i, new Vector4(i)));
        element.HostState = resolved;
        // The program instance and the data instance come first, then the constants six to an
        // instance, so seven constants take two more, four in all.
        var o = Write(Quad(UiQuadMode.Box, new ShaderTexture(element, library, null!)) with { Color = default }, 4, out var instances);
        Assert.Equal(4, instances);
        Assert.Equal((QuadWriter.ModeScreenSpace, 5u, QuadWriter.ModeScreenSpaceData), (o[0].Xform1.Z, o[0].BorderLeft, o[1].Xform1.Z));
        // The first constant instance holds six: Rect has the first vector and Extra the sixth,
        // while BorderRight and BorderBottom hold their slot numbers a byte each, lowest byte
        // first.
        Assert.Equal((6u, new Vector4(1), new Vector4(6), 0x04030201u, 0x0605u), (o[2].Color, o[2].Rect, o[2].Extra, o[2].BorderRight, o[2].BorderBottom));
        // The second constant instance carries the one left over, slot 7.
        Assert.Equal((1u, new Vector4(7), 7u), (o[3].Color, o[3].Rect, o[3].BorderRight));
    }

    [Fact]
    public void Glyph_OneInstancePerColourLayer_CountedInFullWhenShort()
    {
        var (glyphs, font, glyph) = ColorGlyph(0x1F600);
        var q = Quad(UiQuadMode.Glyph) with { Glyph = new(font, glyph, 20), Color = new(1, 1, 1, 0.5f) };
        // The test font's glyph has two colour layers, one instance each; the quad's 0.5 alpha
        // shows as 0x80 in each layer's colour.
        var o = Write(q, 2, out var instances, glyphs);
        Assert.Equal((2, QuadWriter.ModeGlyph, 0x80FF0000u, 0x800000FFu), (instances, o[0].Xform1.Z, o[0].Color, o[1].Color));
        // With room for only one layer, one instance is written while the count stays 2, so glyph
        // layers are not all-or-nothing the way boxes are.
        Assert.Single(Write(q, 1, out instances, glyphs));
        Assert.Equal(2, instances);
    }

    [Fact]
    public void BitmapGlyph_DrawnAsAnImageAtItsPixelSize()
    {
        var (glyphs, font, glyph) = ColorGlyph(0x1F601);
        var asked = 0;
        // The hook records the pixel size it is asked for and returns texture 3 at that size.
        glyphs.BitmapTexture = (_, size) => { asked = size; return new NativeTexture(3, size, size); };
        // A 16 px glyph under a 1.5 scale is asked for at 24 px and then drawn as an image of
        // texture 3.
        var o = Write(Quad(UiQuadMode.Glyph) with { Glyph = new(font, glyph, 16), Transform = Matrix3x2.CreateScale(1.5f) }, 1, out _, glyphs)[0];
        Assert.Equal((24, QuadWriter.ModeImage, 3u), (asked, o.Xform1.Z, o.BorderTop));
    }
}

public class GradientAtlasTests
{
    [Fact]
    public void EvictsTheLeastRecentlyDrawnRow_UploadsOnlyWhenChanged()
    {
        var atlas = new GradientAtlas();
        // One ramp more than the atlas has rows, each differing only in the red channel of its end
        // colour, so each needs its own row.
        var ramps = Enumerable.Range(0, GradientAtlas.Rows + 1)
            .Select(i => QuadWriterTests.ParseGradient($"linear-gradient(rgba(255, 0, 0, 0.5), rgb({i}, 0, 0))")).ToArray();
        var uploads = new List<byte[]>();
        void Upload(int handle, int width, int rows, byte[] pixels) => uploads.Add(pixels);
        // Fills every row with the first Rows ramps.
        foreach (var ramp in ramps[..^1]) atlas.RowV(ramp);
        // A flush with no callback uploads nothing, and the changes stay pending for the next
        // callback.
        atlas.Flush(null);
        atlas.Flush(Upload);
        // Nothing changed since the previous upload, so this flush sends nothing.
        atlas.Flush(Upload);
        // Premultiplied BGRA; the callback that finally came sent it once.
        Assert.Equal([0, 0, 128, 128], Assert.Single(uploads)[..4]);
        // Drawing ramps 1 onward again leaves ramp 0 as the least recently drawn.
        foreach (var ramp in ramps[1..^1]) atlas.RowV(ramp);
        // The extra ramp evicts ramp 0 and takes row 0, whose centre V is 0.5 / Rows, while ramp 1
        // keeps row 1.
        Assert.Equal(0.5f / GradientAtlas.Rows, atlas.RowV(ramps[^1]));
        Assert.Equal(1.5f / GradientAtlas.Rows, atlas.RowV(ramps[1]));
        atlas.Flush(Upload);
        // The eviction changed a row, so this flush uploads again.
        Assert.Equal(2, uploads.Count);
    }
}

public class EventWriterTests
{
    [Fact]
    public void EachEvent_PanelThenPayloadLengthThenFields()
    {
        var events = new EventWriter();
        // Calls chain: Begin opens an event for panel 7 with its type, and each field call appends
        // to that event.
        events.Begin(7, "click").Num("x", 1.5).Bool("b", true);
        events.Begin(8, "k").Str("s", "é");
        events.End();
        var bytes = events.Bytes.ToArray();
        // type "click" 15 bytes, x 11, b 4; then type "k" 11, s 9.
        Assert.Equal((7u, 30u), (BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt32(bytes, 4)));
        // The double for x sits after the 8-byte head, the 15-byte type field and 3 bytes of x's
        // own field; the bool's byte is at 8 + 15 + 11 + 3 = 37.
        Assert.Equal((1.5, (byte)1), (BitConverter.ToDouble(bytes, 8 + 15 + 3), bytes[37]));
        // The second event starts at 8 + 30 = 38 with 11 + 9 = 20 payload bytes, so the buffer
        // ends at 38 + 8 + 20 = 66.
        Assert.Equal((8u, 20u, 66), (BitConverter.ToUInt32(bytes, 38), BitConverter.ToUInt32(bytes, 42), bytes.Length));
    }
}
