/*
 * Tests the host's image path end to end. Each ImageTests case builds panels with Commands, runs
 * them through Calls.Frame against the Engine test double, and checks three things: which handles
 * Engine.Textures gained, which handles the image quads draw, and which handles
 * Engine.ReleasedTextures records. The constructor points Engine.GameFolder at the image data
 * folder and starts a new session, and Dispose restores the folder; the "Exports" collection stops
 * these tests from running in parallel with other classes in that collection. ImageRuleTests calls
 * ImageLibrary, VtfDecoder and NativeTexture directly and builds its VTF files byte by byte.
 */
using System.Buffers.Binary;
using EngineHost;
using Prism.Host.Images;
using Prism.Host.Native;
using Prism.Tests.Text;

namespace Prism.Tests.Host;

[Collection("Exports")]
public class ImageTests : IDisposable
{
    /// <summary>
    /// Internal and static so that ImageRuleTests can read the same files through its ReadFile
    /// delegate.
    /// </summary>
    internal static readonly string Folder = Path.Combine(TextData.Root, "tests", "Prism.Tests", "Data", "Images");
    /// <summary>
    /// Read when the instance is created, before the constructor overwrites it, so Dispose puts
    /// back whatever folder was set before this test.
    /// </summary>
    readonly string _gameFolder = Engine.GameFolder;

    public ImageTests()
    {
        Engine.GameFolder = Folder;
        // Engine.Textures is not reset here, so the tests snapshot its keys before acting and look
        // only at keys added after that.
        Calls.Initialize(Engine.Api());
    }

    public void Dispose() => Engine.GameFolder = _gameFolder;

    /// <summary>A root holding panel 2 of <paramref name="type"/>, 32 px square with its image stretched over it, showing <paramref name="src"/>.</summary>
    static Commands Panel(string src, string type = "Image", string property = "src") => new Commands().CreateRoot(1).CreatePanel(2, 1, type)
        .SetInlineStyle(2, "width: 32px; height: 32px; background-size: 100% 100%").SetProperty(2, property, src);

    /// <summary>The handles the image quads of a frame draw.</summary>
    static int[] Handles(FrameResult frame) => [.. frame.Quads.Where(q => q.Xform1.Z == 4).Select(q => (int)q.BorderTop)];

    /// <summary>
    /// A set difference, so a test sees only the textures it caused, each handle once.
    /// </summary>
    static int[] NewTextures(IEnumerable<int> before) => [.. Engine.Textures.Keys.Except(before)];

    [Theory]
    [InlineData("plain.vtf", 4, 4, new byte[] { 10, 20, 30, 255 })]
    [InlineData("dxt1.vtf", 4, 4, new byte[] { 0, 0, 255, 255 })]
    [InlineData("image.png", 2, 2, new byte[] { 0, 0, 255, 255 })]
    [InlineData("image.jpg", 8, 8, new byte[] { 254, 0, 0, 255 })]
    [InlineData("image.tga", 2, 2, new byte[] { 0, 0, 255, 255 })]
    [InlineData("image.webp", 2, 2, new byte[] { 0, 0, 255, 255 })]
    public void GameFileIsDecodedAndUploadedOnce(string file, int width, int height, byte[] firstPixel)
    {
        // The first frame must decode and upload the file; the empty frame after it must draw that
        // same handle without uploading again.
        int[] before = [.. Engine.Textures.Keys];
        Calls.Frame(Panel(file).ToArray());
        int handle = Assert.Single(NewTextures(before));
        // Frame([]) sends no commands, so any quad it draws comes from panel state kept from the
        // previous frame.
        Assert.Equal([handle], Handles(Calls.Frame([])));
        Assert.Single(NewTextures(before));
        var (w, h, data) = Engine.Textures[handle];
        Assert.Equal((width, height), (w, h));
        // Only the first four bytes are compared, which is the first pixel in the byte order the
        // texture is stored in.
        Assert.Equal(firstPixel, data[..4]);
    }

    [Fact]
    public void SvgIsRasteredAtTheSizeItIsDrawn()
    {
        int[] before = [.. Engine.Textures.Keys];
        Calls.Frame(Panel("image.svg").ToArray());
        int handle = Assert.Single(NewTextures(before));
        // On the first frame the raster is only 16 wide, not the panel's 32 px.
        Assert.Equal(16, Engine.Textures[handle].Width);
        Calls.Frame([]);
        // After the next frame the same handle holds a 32 by 32 raster, so the redraw at the drawn
        // size updates the texture in place and makes no new handle.
        Assert.Equal((32, 32), (Engine.Textures[handle].Width, Engine.Textures[handle].Height));
        Assert.Equal([0, 0, 255, 255], Engine.Textures[handle].Data[..4]);
    }

    [Fact]
    public void AnimatedGifUploadsEachFrameAndDrawsTheOneShowing()
    {
        int[] before = [.. Engine.Textures.Keys];
        Calls.Frame(Panel("anim.gif").ToArray());
        // Sorting relies on the GIF's frames getting ascending handles in frame order.
        int[] frames = NewTextures(before).Order().ToArray();
        Assert.Equal([0, 0, 255, 255], Engine.Textures[frames[0]].Data[..4]);
        Assert.Equal([255, 0, 0, 255], Engine.Textures[frames[1]].Data[..4]);
        // The times step through the animation: 0.35 shows the first frame again, so playback
        // wraps around instead of stopping on the last frame.
        Assert.Equal([frames[0]], Handles(Calls.Frame([], time: 0.05)));
        Assert.Equal([frames[1]], Handles(Calls.Frame([], time: 0.15)));
        Assert.Equal([frames[0]], Handles(Calls.Frame([], time: 0.35)));
    }

    [Theory]
    [InlineData("missing.png")]
    [InlineData("corrupt.png")]
    public void MissingOrCorruptFileUploadsNothingAndIsLogged(string file)
    {
        int[] before = [.. Engine.Textures.Keys];
        // The frame still completes, but no image quad is drawn for the panel.
        Assert.Empty(Handles(Calls.Frame(Panel(file).ToArray())));
        Assert.Empty(NewTextures(before));
        // Both the missing file and the corrupt file give the same log line, naming the path
        // exactly as the panel gave it.
        Assert.Contains(Engine.Log, l => l.Text.Contains($"image not loaded: {file}"));
    }

    [Fact]
    public void RegisterImageReplacesItAndItsPanelsRepaint()
    {
        byte[] Read(string file) => File.ReadAllBytes(Path.Combine(Folder, file));
        // The bytes are registered under a virtual path before any panel asks for it, so
        // "ui/flag.png" never touches the game folder.
        Calls.Frame(new Commands().RegisterImage("ui/flag.png", Read("image.png")).ToArray());
        int first = Assert.Single(Handles(Calls.Frame(Panel("ui/flag.png").ToArray())));
        // Registering the same path again with JPEG bytes must replace the image that is already
        // in use.
        Calls.Frame(new Commands().RegisterImage("ui/flag.png", Read("image.jpg")).ToArray());
        // A frame with no commands is enough for the panel to switch to the new handle.
        int second = Assert.Single(Handles(Calls.Frame([])));
        Assert.NotEqual(first, second);
        Assert.Contains(first, Engine.ReleasedTextures);
        // Width 8 matches image.jpg in the decoding theory, which shows the new handle holds the
        // JPEG.
        Assert.Equal(8, Engine.Textures[second].Width);
    }

    [Fact]
    public void RemovingPanels_ReleasesTheImagesNoOtherPanelOfTheRootDraws()
    {
        int[] before = [.. Engine.Textures.Keys];
        // Panels 2 and 3 both show image.png; panel 4 holds child 5, which shows anim.gif.
        Calls.Frame(Panel("image.png").CreatePanel(3, 1, "Image").SetProperty(3, "src", "image.png")
            .CreatePanel(4, 1, "Panel").CreatePanel(5, 4, "Image").SetProperty(5, "src", "anim.gif").ToArray());
        // The PNG is loaded first, then the GIF's two frames.
        int[] made = [.. NewTextures(before).Order()];
        int released = Engine.ReleasedTextures.Count;
        // Removing 4 also removes its child 5, so the GIF's two frames are released; the PNG stays
        // because panel 3 still draws it.
        Calls.Frame(new Commands().Remove(2).Remove(4).ToArray());
        Assert.Equal(made[1..], Engine.ReleasedTextures[released..].Order());
        // Once the last panel drawing the PNG is gone, its texture is released as well.
        Calls.Frame(new Commands().Remove(3).ToArray());
        Assert.Equal(made, Engine.ReleasedTextures[released..].Order());
    }

    [Theory]
    [InlineData("A", true)]
    [InlineData("NoSuchKey", false)]
    public void InputGlyphShowsItsArtOrTheKeyName(string key, bool art)
    {
        // Here the panel's key property gets the key name instead of an image path.
        var frame = Calls.Frame(Panel(key, "InputGlyph", "key").ToArray());
        Assert.Equal(art, Handles(frame).Length == 1);
        // When there is no art, no image quad is drawn; a quad whose Xform1.Z is 3 is drawn
        // instead.
        Assert.Equal(!art, frame.Quads.Any(q => q.Xform1.Z == 3));
    }

    [Fact]
    public void AvatarComesFromSteam()
    {
        // The size query parameter sets the texture size, 64 by 64 here.
        int handle = Assert.Single(Handles(Calls.Frame(Panel("avatar://76561198000123456?size=64").ToArray())));
        // The stand-in paints the avatar in the id's low bytes: 0x...602E40 gives B 0x40, G 0x2E, R 0x60.
        Assert.Equal((64, 64), (Engine.Textures[handle].Width, Engine.Textures[handle].Height));
        Assert.Equal([0x40, 0x2E, 0x60, 255], Engine.Textures[handle].Data[..4]);
    }

    [Fact]
    public void MaterialImageIsAskedForAndDrawnFromItsTarget()
    {
        Calls.Frame(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel")
            .SetInlineStyle(2, "width: 32px; height: 32px; background-image: url(material://models/crate)").ToArray());
        // The id is the 1-based position of the path in Engine.Materials.
        int id = Engine.Materials.IndexOf("models/crate") + 1;
        // Query kind 8 answers with one line per request: the id, the material path and the 32 by
        // 32 size the panel is drawn at.
        Assert.Equal($"{id} models/crate 32 32\n", Calls.Query(8, 0));
        // Once the host is given handle 77 for that id, the image quad draws 77 as it is.
        var frame = Calls.Frame(new Commands().SetMaterialImage(id, 77, 64, 64, 32, 32).ToArray());
        Assert.Equal([77], Handles(frame));
    }

    [Fact]
    public void MoviePanelControlsItsMovieAndHearsItsState()
    {
        // Events from each frame are added together, so the play/pause check does not depend on
        // which frame reports them.
        var events = Calls.Frame(Panel("intro.webm", "Movie").SetProperty(2, "loop", "true").SetProperty(2, "volume", "0.5")
            .SetProperty(2, "playing", "true").ToArray()).Events;
        int id = Assert.Single(Handles(Calls.Frame([])));
        // Engine.Movies is keyed by the same value the panel's image quad draws.
        Assert.Equal((1, 1u), (Engine.Movies[id].State, Engine.Movies[id].Loops));
        Assert.Contains((id, MovieOp.Volume, 0.5), Engine.MovieControls);
        events.AddRange(Calls.Frame(new Commands().SetProperty(2, "playing", "false").ToArray()).Events);
        events.AddRange(Calls.Frame([]).Events);
        Assert.Equal(["play", "pause"], events.Select(e => e.Type));
        int released = Engine.ReleasedTextures.Count;
        // "soon" is not a number, so only the 1.5 seek is recorded; removing the panel then stops
        // the movie and releases its texture.
        Calls.Frame(new Commands().SetProperty(2, "seek", "1.5").SetProperty(2, "seek", "soon").Remove(2).ToArray());
        Assert.Equal([(id, MovieOp.Seek, 1.5), (id, MovieOp.Stop, 0)], Engine.MovieControls[^2..]);
        Assert.Equal([id], Engine.ReleasedTextures[released..]);
    }

    [Fact]
    public void MovieDrawnAsAnImagePlaysWhileItIsDrawn()
    {
        // MovieControls is shared across tests, so only entries added after this count are
        // checked.
        int before = Engine.MovieControls.Count;
        Calls.Frame(Panel("intro.webm").ToArray());
        int id = Assert.Single(Handles(Calls.Frame([])));
        Calls.Frame([]);
        // Three frames of drawing give exactly one Play: the movie is started once, not again on
        // every frame it is drawn.
        Assert.Equal([(id, MovieOp.Play, 0.0)], Engine.MovieControls[before..]);
    }

    [Fact]
    public void ColourGlyphBitmapsBecomeTextures()
    {
        // A temporary game folder with both fonts copied under resource/fonts, the relative paths
        // LoadFonts is given below.
        var game = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "resource", "fonts"));
        foreach (var font in new[] { "PrismColor.ttf", "PrismPaint.ttf" })
            File.Copy(Path.Combine(TextData.Root, "tests", "Prism.Tests", "Data", "Fonts", font), Path.Combine(game, "resource", "fonts", font));
        // Dispose restores the previous folder, so pointing at the temporary folder does not leak
        // into later tests.
        Engine.GameFolder = game;
        int[] before = [.. Engine.Textures.Keys];
        Calls.Frame(new Commands().LoadFonts("resource/fonts/PrismColor.ttf", "resource/fonts/PrismPaint.ttf").CreateRoot(1)
            .CreatePanel(2, 1, "Label").SetInlineStyle(2, "font-family: Prism Color").SetText(2, "\U0001F601")
            .CreatePanel(3, 1, "Label").SetInlineStyle(3, "font-family: Prism Paint").SetText(3, "\U0001F602").ToArray());
        FrameResult frame;
        // Polls for up to 200 frames with 10 ms sleeps, since the glyph textures may show up only
        // after later frames; the loop stops once there are two image quads and two new textures.
        for (int i = 0; (frame = Calls.Frame([])).Quads.Count(q => q.Xform1.Z == 4) < 2 || NewTextures(before).Length < 2; i++)
        {
            Assert.True(i < 200, "no glyph textures");
            Thread.Sleep(10);
        }
        // Every texture that was made is drawn by an image quad, one for each font's glyph.
        Assert.Equal(NewTextures(before).Order(), Handles(frame).Order());
    }

    [Fact]
    public void ShutdownReleasesEveryTexture()
    {
        int[] before = [.. Engine.Textures.Keys];
        Calls.Frame(Panel("anim.gif").CreatePanel(3, 1, "Image").SetProperty(3, "src", "image.svg").ToArray());
        int[] made = NewTextures(before);
        Calls.Shutdown();
        // Three textures: two GIF frames plus one SVG raster.
        Assert.Equal(3, made.Length);
        // Checked after Shutdown, so every handle made must be among the released ones.
        Assert.All(made, handle => Assert.Contains(handle, Engine.ReleasedTextures));
    }

    [Fact]
    public void CacheDirectoryKeepsSvgRastersForTheNextLoad()
    {
        var cache = Directory.CreateTempSubdirectory().FullName;
        // The session is started with a cache root, and SetCacheDirectory then picks the game1
        // subfolder inside it.
        Exports.Start(Engine.Api(), cache);
        Calls.Frame(new Commands().SetCacheDirectory("game1").ToArray());
        int[] before = [.. Engine.Textures.Keys];
        // The inline style overrides the 32 px size, so the SVG is rastered at 16 by 16.
        Calls.Frame(Panel("image.svg").SetInlineStyle(2, "width: 16px; height: 16px").ToArray());
        var file = Assert.Single(Directory.GetFiles(Path.Combine(cache, "game1")));
        // Overwrites the cached file with 16 × 16 × 4 = 1024 bytes of 7, the same length as the
        // raster, so a load that uses the cache can be recognized.
        File.WriteAllBytes(file, Enumerable.Repeat((byte)7, 16 * 16 * 4).ToArray());
        // Starting the session again forces the next load to come from disk instead of memory.
        Exports.Start(Engine.Api(), cache);
        Calls.Frame(new Commands().SetCacheDirectory("game1").ToArray());
        before = [.. Engine.Textures.Keys];
        Calls.Frame(Panel("image.svg").SetInlineStyle(2, "width: 16px; height: 16px").ToArray());
        // A first pixel of 7s proves the SVG was read from the cache file rather than rastered
        // again.
        Assert.Equal([7, 7, 7, 7], Engine.Textures[Assert.Single(NewTextures(before))].Data[..4]);
    }
}
public class ImageRuleTests
{
    /// <summary>A VTF 7.<paramref name="minor"/> file: header, then the thumbnail and the image data (7.3: one high-res resource entry).</summary>
    static byte[] Vtf(int format, int width, int height, byte[] data, int mips = 1, int minor = 2, int lowFormat = -1, byte[]? low = null, bool resource = true)
    {
        // The version 7.3 header is 8 bytes longer, to hold its one resource entry.
        var header = new byte[minor >= 3 ? 88 : 80];
        "VTF\0"u8.CopyTo(header);
        var s = header.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], 7);
        BinaryPrimitives.WriteUInt32LittleEndian(s[8..], (uint)minor);
        // The header length field tells the decoder where the data after the header starts.
        BinaryPrimitives.WriteUInt32LittleEndian(s[12..], (uint)header.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(s[16..], (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(s[18..], (ushort)height);
        BinaryPrimitives.WriteUInt16LittleEndian(s[24..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(s[52..], format);
        header[56] = (byte)mips;
        BinaryPrimitives.WriteInt32LittleEndian(s[57..], lowFormat);
        // When a thumbnail is given it is 4 by 4; in DXT1 (format 13) that is one 8-byte block,
        // which matches new byte[8] below.
        header[61] = header[62] = (byte)(low is null ? 0 : 4);
        BinaryPrimitives.WriteUInt16LittleEndian(s[63..], 1);
        if (minor >= 3)
        {
            // One resource entry. Its tag byte is 0x30 when resource is true and 0x01 otherwise,
            // and its offset points just past the header.
            BinaryPrimitives.WriteUInt32LittleEndian(s[68..], 1);
            header[80] = (byte)(resource ? 0x30 : 0x01);
            BinaryPrimitives.WriteUInt32LittleEndian(s[84..], (uint)header.Length);
        }
        // The file layout: header, then the thumbnail if one is given, then the image data.
        return [.. header, .. low ?? [], .. data];
    }

    [Fact]
    public void UnloadReleasesTheImage()
    {
        var released = new List<int>();
        // The first argument of ReadFile is ignored; paths resolve under ImageTests.Folder.
        var library = new ImageLibrary { ReadFile = (_, path) => File.ReadAllBytes(Path.Combine(ImageTests.Folder, path)), Release = released.Add };
        var gif = (NativeTexture)library.Load("anim.gif")!;
        library.Unload("anim.gif");
        // Unload must release each GIF frame handle, in frame order.
        Assert.Equal(gif.FrameHandles, released);
        // After Unload, a new Load must build a new texture instead of returning the old one.
        Assert.NotSame(gif, library.Load("anim.gif"));
    }

    [Theory]
    [InlineData(0, new byte[] { 1, 2, 3, 4 }, new byte[] { 1, 2, 3, 4 })]              // RGBA8888
    [InlineData(1, new byte[] { 4, 3, 2, 1 }, new byte[] { 1, 2, 3, 4 })]              // ABGR8888
    [InlineData(12, new byte[] { 3, 2, 1, 4 }, new byte[] { 1, 2, 3, 4 })]             // BGRA8888
    [InlineData(16, new byte[] { 3, 2, 1, 9 }, new byte[] { 1, 2, 3, 255 })]           // BGRX8888
    [InlineData(3, new byte[] { 3, 2, 1 }, new byte[] { 1, 2, 3, 255 })]               // BGR888
    [InlineData(9, new byte[] { 0, 0, 255 }, new byte[] { 0, 0, 255, 0 })]             // RGB888 bluescreen
    [InlineData(4, new byte[] { 0x1F, 0x00 }, new byte[] { 255, 0, 0, 255 })]          // RGB565: low bits are red
    [InlineData(19, new byte[] { 0x0F, 0xF0 }, new byte[] { 0, 0, 255, 255 })]         // BGRA4444
    [InlineData(6, new byte[] { 7, 8 }, new byte[] { 7, 7, 7, 8 })]                    // IA88
    [InlineData(8, new byte[] { 5 }, new byte[] { 255, 255, 255, 5 })]                 // A8
    [InlineData(13, new byte[] { 0x00, 0xF8, 0x1F, 0x00, 0, 0, 0, 0 }, new byte[] { 255, 0, 0, 255 })] // DXT1, a 1x1 corner of a block
    [InlineData(15, new byte[] { 255, 0, 0, 0, 0, 0, 0, 0, 0x00, 0xF8, 0x1F, 0x00, 0, 0, 0, 0 }, new byte[] { 255, 0, 0, 255 })] // DXT5
    [InlineData(7, new byte[] { 1 }, null)]                                            // P8 has no converter
    public void Vtf_DecodesEachFormatToRgba(int format, byte[] pixel, byte[]? rgba)
    {
        // Each case is a 1 by 1 image; P8 decodes to null because it has no converter.
        Assert.Equal(rgba, VtfDecoder.Decode(Vtf(format, 1, 1, pixel), out _, out _));
    }

    [Fact]
    public void Vtf_DecodesLargestMipPastSmallerMipsAndThumbnail()
    {
        // Mips are stored smallest first: the 1 by 1 mip1 (4 bytes) comes before the 2 by 2 mip0
        // (16 bytes), so the decoder has to skip the 8-byte thumbnail and mip1.
        byte[] mip1 = [9, 9, 9, 9], mip0 = [.. Enumerable.Repeat((byte)1, 16)];
        var file = Vtf(0, 2, 2, [.. mip1, .. mip0], mips: 2, lowFormat: 13, low: new byte[8]);

        Assert.Equal(mip0, VtfDecoder.Decode(file, out int width, out int height));
        Assert.Equal((2, 2), (width, height));
        // 7.3 finds the image through its resource entry.
        Assert.Equal(mip0, VtfDecoder.Decode(Vtf(0, 2, 2, mip0, minor: 3), out _, out _));
    }

    [Fact]
    public void Vtf_RejectsWhatItCannotRead()
    {
        var ok = Vtf(0, 2, 2, new byte[16]);
        // One byte short of the 16 bytes that 2 × 2 RGBA needs.
        Assert.Null(VtfDecoder.Decode(ok[..^1], out _, out _));                          // data cut short
        // Only the first 40 bytes, less than the 80-byte header.
        Assert.Null(VtfDecoder.Decode(ok[..40], out _, out _));                          // header cut short
        Assert.Null(VtfDecoder.Decode(Vtf(0, 8192, 1, new byte[16]), out _, out _));     // wider than 4096
        Assert.Null(VtfDecoder.Decode(Vtf(99, 2, 2, new byte[16]), out _, out _));       // unknown format
        // A 7.3 file whose only resource entry has the 0x01 tag, so there is no image to find.
        Assert.Null(VtfDecoder.Decode(Vtf(0, 2, 2, new byte[16], minor: 3, resource: false), out _, out _));
        Assert.Null(VtfDecoder.Decode("PNG."u8.ToArray(), out int width, out _));
        // When rejected, the out width is 0.
        Assert.Equal(0, width);
    }

    [Theory]
    [InlineData(0.0, 5)]
    [InlineData(0.099, 5)]
    [InlineData(0.1, 6)]
    [InlineData(0.35, 5)]  // 350 ms wraps to 50 ms of the 300 ms loop
    public void HandleAt_PicksTheFrameShowingAtTime(double time, int handle)
    {
        // With delays of 100 and 200 ms the loop is 300 ms; 0.099 s is 99 ms, still frame 5, and
        // 0.1 s is 100 ms, frame 6.
        var texture = new NativeTexture(5, 1, 1) { FrameHandles = [5, 6], FrameDelaysMs = [100, 200] };
        Assert.Equal(handle, texture.HandleAt(time));
        // A texture with no frame list always answers with its own handle.
        Assert.Equal(7, new NativeTexture(7, 1, 1).HandleAt(time));
        // When every delay is zero, the first frame is shown at any time.
        Assert.Equal(8, new NativeTexture(8, 1, 1) { FrameHandles = [8, 9], FrameDelaysMs = [0, 0] }.HandleAt(time));
    }
}
