/*
 * Builds command streams with Commands, runs them through Calls.Frame, and checks the quads, root
 * ranges, events, output flags, caret and log lines that come back. Start points the game folder
 * at the test data, replaces any earlier session with a new one, and runs the first frame with the
 * given quad and event capacities. Later Calls.Frame calls in a test continue that session, and an
 * empty command array just renders again. Glyphs picks out glyph-mode quads by Xform1.Z. Until
 * keeps framing because game fonts load on another thread.
 */
using System.Numerics;
using System.Reflection;
using EngineHost;
using Prism.Host;
using Prism.Host.Images;
using Prism.Host.Native;
using Prism.Tests.Text;
using Prism.UI;

namespace Prism.Tests.Host;

[Collection("Exports")]
public class FrameTests
{
    /// <summary>
    /// A 10 by 10 red box gives a panel exactly one quad whose colour is easy to find.
    /// </summary>
    const string Red = "width: 10px; height: 10px; background-color: #ff0000";
    static readonly string Data = Path.Combine(TextData.Root, "tests", "Prism.Tests", "Data", "Frame");

    static FrameResult Start(Commands commands, int quadCapacity = 16384, int eventCapacity = 65536)
    {
        // This is set before Initialize, so relative paths in later commands, such as
        // styles/frame.css, can come from the Frame data folder.
        Engine.GameFolder = Data;
        Assert.Equal(0, Calls.Initialize(Engine.Api()));
        return Calls.Frame(commands.ToArray(), quadCapacity: quadCapacity, eventCapacity: eventCapacity);
    }

    /// <summary>
    /// Xform1.Z holds the quad's mode.
    /// </summary>
    static QuadInstance[] Glyphs(FrameResult frame) => [.. frame.Quads.Where(q => q.Xform1.Z == QuadWriter.ModeGlyph)];

    /// <summary>Frames until the test holds: game fonts arrive off the frame's thread.</summary>
    static FrameResult Until(Func<FrameResult, bool> test, Commands? first = null)
    {
        var frame = Calls.Frame((first ?? new()).ToArray());
        // Tries at most 200 frames about 10 ms apart, roughly two seconds. If the test never
        // holds, the last frame is returned and the caller's assertion fails on it.
        for (var i = 0; i < 200 && !test(frame); i++) { Thread.Sleep(10); frame = Calls.Frame([]); }
        return frame;
    }

    [Fact]
    public void CommandsBuildAUi_QuadsFollowItsStylesAndText()
    {
        // The gradient atlas texture is dropped first, so the ContainsKey check below shows that
        // this frame created it again.
        Engine.Textures.Remove(GradientAtlas.Handle);
        var frame = Start(new Commands().CreateRoot(1)
            .CreatePanel(2, 1, "Label").SetText(2, "Hi").SetStyle(2, "color", "#00ff00")
            .CreatePanel(3, 1, "Button").SetText(3, "Go")
            .CreatePanel(4, 1, "Panel").SetInlineStyle(4, "width: 100px; height: 50px; background-color: red; border: 2px solid blue; border-radius: 8px; box-shadow: 0 4px 6px black")
            .CreatePanel(5, 1, "Panel").SetInlineStyle(5, "width: 40px; height: 20px; background-image: linear-gradient(red, blue)"));
        var quads = frame.Quads;
        Assert.Equal(quads.Length, frame.Result);
        // The red box is found by mode and colour. Rect Z and W are its 100 by 50 size, Border and
        // Radii hold the 2px border and 8px radius on every side, and BorderTop is the blue
        // border.
        var box = Array.FindIndex(quads, q => q.Xform1.Z == QuadWriter.ModeBox && q.Color == 0xFFFF0000);
        Assert.Equal((100f, 50f, new Vector4(2), new Vector4(8), 0xFF0000FFu), (quads[box].Rect.Z, quads[box].Rect.W, quads[box].Border, quads[box].Radii, quads[box].BorderTop));
        // The shadow is the quad just before its box, and Xform1.W carries the 6 from "0 4px 6px".
        Assert.Equal((QuadWriter.ModeShadow, 6f, 0xFF000000u), (quads[box - 1].Xform1.Z, quads[box - 1].Xform1.W, quads[box - 1].Color));
        Assert.Single(quads, q => q.Xform1.Z == QuadWriter.ModeGradient);
        Assert.True(Engine.Textures.ContainsKey(GradientAtlas.Handle));
        // "Hi" and "Go" make four glyphs, and only the label's two take the green colour style.
        Assert.Equal(4, Glyphs(frame).Length);
        Assert.Equal(2, Glyphs(frame).Count(q => q.Color == 0xFF00FF00));
    }

    [Fact]
    public void TheNextIdenticalFrame_ReusesTheConvertedSegments()
    {
        var first = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel").SetInlineStyle(2, Red).CreatePanel(3, 1, "Label").SetText(3, "Hi"));
        // The kept quads live inside the session: mark them, and the next frame hands the marked ones back.
        var session = typeof(Exports).GetField("s_session", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var entry = ((System.Collections.IList)typeof(Session).GetField("_roots", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!)[0]!;
        foreach (var segment in ((UiDrawList)entry.GetType().GetField("DrawList")!.GetValue(entry)!).Segments)
        {
            var kept = segment.Cache.RendererState!;
            var instances = (QuadInstance[])kept.GetType().GetField("Instances")!.GetValue(kept)!;
            // Overwriting the kept colours is the marker: if the next frame rebuilt its quads, the
            // original colours would come back.
            for (var i = 0; i < instances.Length; i++) instances[i].Color = 0x12345678;
        }
        // A frame with no commands returns the same number of quads, all with the marker colour,
        // so they were copied from the kept segments.
        var next = Calls.Frame([]);
        Assert.Equal(first.Quads.Length, next.Quads.Length);
        Assert.All(next.Quads, q => Assert.Equal(0x12345678u, q.Color));
    }

    [Fact]
    public void RemovingAPanel_RemovesItsQuads()
    {
        var frame = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel").SetInlineStyle(2, Red)
            .CreatePanel(3, 2, "Panel").SetInlineStyle(3, "width: 5px; height: 5px; background-color: #00ff00").CreatePanel(4, 1, "Label").SetText(4, "Hi"));
        // Four quads: panel 2's box, its child 3's box, and the two glyphs of "Hi".
        Assert.Equal(4, frame.Quads.Length);
        // Removing panel 2 takes its child with it, which leaves only the label's two glyph quads.
        frame = Calls.Frame(new Commands().Remove(2).ToArray());
        Assert.Equal(2, frame.Quads.Length);
        Assert.All(frame.Quads, q => Assert.Equal(QuadWriter.ModeGlyph, q.Xform1.Z));
    }

    [Fact]
    public void RootsOnEachLayer_ComeOutInDrawOrderWithTheirRangesAndFlags()
    {
        var commands = new Commands();
        // Roots 1 to 5 are created, and roots 2 to 5 each get one red panel with id times 10. Root
        // 1 has no panel, so its range counts 0 quads.
        foreach (uint id in new uint[] { 1, 2, 3, 4, 5 }) commands.CreateRoot(id);
        foreach (uint id in new uint[] { 2, 3, 4, 5 }) commands.CreatePanel(id * 10, id, "Panel").SetInlineStyle(id * 10, Red);
        var frame = Start(commands.SetRootOptions(2, 3, 1).SetRootOptions(3, 2, 1).SetWorldOptions(3, 200, 100, 2).SetWorldCursor(3, 5, 5, 1)
            .SetStyle(30, "width", "100%").SetRootOptions(4, 1, 2).SetRootOrder(5, -1));
        // Root 5's order of -1 puts it first. The expected flags then mark root 4 as the popup,
        // root 3 as the world root and root 2 as the overlay.
        Assert.Equal([5u, 1, 4, 3, 2], frame.Ranges.Select(r => r.Id));
        // The ranges tile the quad array in draw order: root 5 takes quad 0, root 1 is empty at 1,
        // and roots 4, 3 and 2 take quads 1, 2 and 3.
        Assert.Equal([0, 1, 1, 2, 3], frame.Ranges.Select(r => r.First));
        Assert.Equal([1, 0, 1, 1, 1], frame.Ranges.Select(r => r.Count));
        const RootFlags Shown = RootFlags.Displays | RootFlags.Draws;
        Assert.Equal([Shown, RootFlags.None, RootFlags.Popup | Shown, RootFlags.World | Shown, RootFlags.Overlay | Shown], frame.Ranges.Select(r => r.Flags));
        // The popup at scale 2; the world root in its own 200 by 100 at resolution 2, its cursor over its panel.
        Assert.Equal([10f, 20f, 200f, 10f], frame.Quads.Select(q => q.Rect.Z));
        // Quad 2 is root 3's panel; its height of 10 comes out as 20.
        Assert.Equal(20f, frame.Quads[2].Rect.W);
        // The world cursor set over root 3's panel makes the frame ask for the mouse.
        Assert.True(frame.Args.OutFlags.HasFlag(FrameOutFlags.WantsMouse));
    }

    [Fact]
    public void StyleSheets_ByPathByTextAndRegistered_StyleThePanelsTheySelect()
    {
        var frame = Start(new Commands().CreateRoot(1)
            .CreatePanel(2, 1, "Panel").AddClass(2, "a").CreatePanel(3, 1, "Panel").AddClass(3, "b").CreatePanel(4, 1, "Panel").AddClass(4, "c")
            .AddStyleSheet(1, "styles/frame.css")
            .AddStyleSheetText(1, "b.css", ".b { width: 10px; height: 10px; background-color: #00ff00; }")
            .RegisterStyles("frame/c.css", ".c { width: 10px; height: 10px; background-color: #0000ff; }").AddStyleSheet(1, "frame/c.css"));
        // Each of the three sources styles only its own class, and the quads come back in panel
        // order: red, green, blue.
        Assert.Equal([0xFFFF0000u, 0xFF00FF00u, 0xFF0000FFu], frame.Quads.Select(q => q.Color));
    }

    [Fact]
    public void EveryOp_RunsOnRealPanelsWithoutAWarning()
    {
        // Only lines logged after this count are checked, so warnings from earlier tests do not
        // count.
        var logged = Engine.Log.Count;
        var frame = Start(new Commands().CreateRoot(1).SetRootOptions(1, 0, 0).SetRootOrder(1, 2)
            .CreateRoot(9).SetRootOptions(9, 2, 1).SetWorldOptions(9, 100, 100, 1).SetWorldCursor(9, 1, 1, 1)
            .CreatePanel(2, 1, "Label").SetText(2, "a").AddClass(2, "x").RemoveClass(2, "x").SetClass(2, "y", true)
            .SetStyle(2, "color", "red").ClearStyle(2, "color").SetInlineStyle(2, "width: 5px").SetAttribute(2, "title", "t").SetProperty(2, "acceptkeys", "1")
            .AddStyleSheet(1, "styles/frame.css").AddStyleSheetText(1, "s.css", ".y { }").RegisterStyles("frame/r.css", ".z { }")
            .CreatePanel(3, 1, "TextEntry").SetValue(3, "v").Focus(3).SetParent(3, 2, 0)
            .CreatePanel(4, 1, "Panel+paint").SetPaint(4, new byte[20]).RegisterImage("frame/a.png", [1]).RegisterShader("s", "pixshader=x")
            .SetMaterialImage(0, 0, 0, 0, 0, 0).SetGlyphOverride('a', "Inter").SetEmojiFont("Inter").SetCacheDirectory("frame")
            .SetOption("animated_avatars", "1").LoadFonts().Remove(4));
        // A positive result shows the frame succeeded after every op ran.
        Assert.True(frame.Result > 0);
        Assert.DoesNotContain(Engine.Log.Skip(logged), l => l.Text.StartsWith("prism: "));
    }

    [Fact]
    public void BadCommands_AreLogged_AndTheNextOneStillRuns()
    {
        var logged = Engine.Log.Count;
        var frame = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel")
            .Op(99, 2, []).SetStyle(2, "width", "10px")
            .SetText(42, "x").SetStyle(2, "height", "10px")
            .SetStyle(2, "color", "bogus").SetStyle(2, "background-color", "red"));
        // The good SetStyle after each bad command still applies, so panel 2 ends up 10 by 10 with
        // a red background and one quad.
        Assert.Equal(0xFFFF0000u, Assert.Single(frame.Quads).Color);
        var lines = string.Concat(Engine.Log.Skip(logged).Select(l => l.Text));
        Assert.Contains("unknown command 99", lines);
        Assert.Contains("SetText on panel 42: no such panel", lines);
        Assert.Contains("bad value: color: bogus", lines);
    }

    [Fact]
    public void ATruncatedBuffer_StopsTheFrameWithAnError()
    {
        Start(new Commands().CreateRoot(1));
        // Cutting the last two bytes leaves the only command incomplete. The frame fails with -1
        // and names offset 0, where that command starts.
        Assert.Equal(-1, Calls.Frame(new Commands().CreatePanel(2, 1, "Panel").ToArray()[..^2]).Result);
        Assert.Contains("command stream truncated at byte 0", Calls.LastError());
    }

    [Fact]
    public void ShortBuffers_TakeWholeSegments_AndKeepTheEventsForTheNextFrame()
    {
        var frame = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel").SetInlineStyle(2, Red + "; box-shadow: 0 0 4px black")
            .CreatePanel(3, 1, "Panel+paint").SetInlineStyle(3, Red), quadCapacity: 1, eventCapacity: 8);
        // The shadow and box of the first panel are one segment, which does not fit; nor does anything after it.
        Assert.Equal((0, 3), (frame.Args.QuadCount, frame.Args.QuadsNeeded));
        Assert.Equal((0, 0), (frame.Args.EventBytes, frame.Events.Count));
        // The paint event does not fit in 8 bytes, so nothing is written and the needed size is
        // reported.
        Assert.True(frame.Args.EventsNeeded > 8);
        // It was kept rather than dropped: the next frame, called without the small capacities,
        // delivers it.
        Assert.Equal("paint", Assert.Single(Calls.Frame([]).Events).Type);
    }

    [Fact]
    public void TheComposition_GoesToTheFocusedEntry_TheCaretComesBack()
    {
        var frame = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "TextEntry").SetValue(2, "ab").Focus(2));
        var (x, height) = (frame.Args.CaretX, frame.Args.CaretHeight);
        // The composition "xy" is drawn in the focused entry after "ab", which makes four glyphs,
        // and the caret it reports moves right of where it was.
        frame = Calls.Frame([], composition: "xy", compositionCaret: 2);
        Assert.Equal(4, Glyphs(frame).Length);
        Assert.True(height > 0 && frame.Args.CaretX > x);
    }

    [Fact]
    public void LabelText_GlyphQuads_WhoseCurvesAndBandsReachGlyphDataOnce()
    {
        // Uploads are cleared first, so only those made after this start are counted.
        Engine.GlyphUploads.Clear();
        var frame = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Label").SetText(2, "Hello"));
        var glyphs = Glyphs(frame);
        Assert.Equal(5, glyphs.Length);
        // The glyph quads of "Hello" come out left to right.
        Assert.Equal(glyphs.OrderBy(q => q.Rect.X), glyphs);
        // After a start everything goes again, from slot 0.
        Assert.Equal([(0, 0), (1, 0)], Engine.GlyphUploads.Select(u => (u.Kind, u.First)));
        // Each upload holds Count times 4 values for kind 0 and Count times 2 for kind 1.
        Assert.All(Engine.GlyphUploads, u => Assert.Equal(u.Count * (u.Kind == 0 ? 4 : 2), u.Data.Length));
        // Each glyph's Border.X is a slot in the kind 1 upload.
        Assert.All(glyphs, q => Assert.InRange(q.Border.X, 0, Engine.GlyphUploads[1].Count - 1));
        Calls.Frame([]);
        // A second frame with the same text uploads nothing more.
        Assert.Equal(2, Engine.GlyphUploads.Count);
    }

    [Fact]
    public void LoadFonts_AddsAGameFontFromResourceFonts()
    {
        // "Prism Static" is not loaded yet, so the first glyph is drawn from another face, and its
        // Radii are kept to compare against.
        var frame = Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Label").SetText(2, "A").SetStyle(2, "font-family", "Prism Static"));
        var inter = Glyphs(frame)[0].Radii;
        // Frames repeat until the first glyph's Radii change, which shows the loaded face has
        // taken over.
        frame = Until(f => Glyphs(f)[0].Radii != inter, new Commands().LoadFonts("resource/fonts/PrismStatic-Light.ttf"));
        Assert.NotEqual(inter, Glyphs(frame)[0].Radii);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AGlyphOverrideOrTheEmojiFont_ChangesTheFontACharacterIsDrawnWith(bool glyphOverride)
    {
        var start = Start(new Commands().LoadFonts("resource/fonts/PrismColor.ttf").CreateRoot(1).CreatePanel(2, 1, "Label").SetText(2, "\U0001F600"));
        // Until then the bundled chain draws it in Twemoji Mozilla's colour layers.
        Assert.Equal(3, Glyphs(start).Select(q => q.Color).Distinct().Count());
        // The Prism Color face draws it in two coloured layers.
        static bool Layers(FrameResult f) => Glyphs(f).Select(q => q.Color).SequenceEqual([0xFFFF0000u, 0xFF0000FFu]);
        // The same check runs two ways, by a glyph override for U+1F600 or by the emoji font.
        var family = (string name) => glyphOverride ? new Commands().SetGlyphOverride(0x1F600, name) : new Commands().SetEmojiFont(name);
        Assert.True(Layers(Until(Layers, family("Prism Color"))));
        // An empty name gives up the choice, and the character is no longer drawn in the two Prism
        // Color layers.
        Assert.False(Layers(Calls.Frame(family("").ToArray())));
    }

    [Fact]
    public void CustomPaint_ShapesBecomeBoxesInThePanel_ThePaintEventReportsItsSize()
    {
        // Two shapes of 20 bytes each: four floats for x, y, width and height, then the ARGB
        // colour.
        var shapes = new byte[40];
        void Shape(int at, float x, float y, float w, float h, uint argb)
        {
            foreach (var (i, v) in new[] { x, y, w, h }.Index()) BitConverter.TryWriteBytes(shapes.AsSpan(at + i * 4), v);
            BitConverter.TryWriteBytes(shapes.AsSpan(at + 16), argb);
        }
        Shape(0, 5, 5, 10, 10, 0xFF00FF00);
        Shape(20, 0, 0, 4, 4, 0x800000FF);
        var frame = Start(new Commands().CreateRoot(1).SetRootOptions(1, 0, 2)
            .CreatePanel(2, 1, "Panel+paint").SetInlineStyle(2, "width: 100px; height: 50.3px; margin-left: 20px").SetPaint(2, shapes));
        // Root 1 draws at scale 2, and shapes sit inside the panel after its 20px left margin. For
        // the first shape, x is (20 + 5) × 2 = 50, y is 5 × 2 = 10, and its 10 by 10 size becomes
        // 20 by 20. The second shape, at 0,0 with size 4, gives 40, 0, 8, 8.
        Assert.Equal([new Vector4(50, 10, 20, 20), new Vector4(40, 0, 8, 8)], frame.Quads.Select(q => q.Rect));
        Assert.Equal([0xFF00FF00u, 0x800000FFu], frame.Quads.Select(q => q.Color));
        var paint = Assert.Single(frame.Events);
        // The height 50.3 at scale 2 is 100.6 device pixels, and it is reported as 101 / 2 = 50.5.
        Assert.Equal((2u, "paint", 100.0, 50.5), (paint.Panel, paint.Type, paint.Fields["w"], paint.Fields["h"]));
    }
}
