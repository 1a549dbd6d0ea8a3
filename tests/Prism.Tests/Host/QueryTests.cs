/*
 * Drives the exported query entry point after real frames and checks the answer for each query
 * kind. Start initializes Calls with the engine API and runs one frame of commands; later frames
 * and queries act on that same session, so the order of calls inside a test matters. Ask passes a
 * query kind, a panel or handle and an argument string, and gets back text or null, while the
 * byte-buffer form of Calls.Query is probed on its own. The inspect queries take handles read back
 * from the InspectTree JSON rather than panel ids.
 */
using System.Text.Json;
using EngineHost;
using Prism.Host.Native;

namespace Prism.Tests.Host;

/// <summary>
/// Sharing the Exports collection makes xUnit run these tests one at a time against the engine
/// state that the other export tests also use.
/// </summary>
[Collection("Exports")]
public class QueryTests
{
    /// <summary>A fresh session that has run these commands for one frame.</summary>
    static FrameResult Start(Commands commands)
    {
        // Initialize runs first every time, so each test begins a new session.
        Calls.Initialize(Engine.Api());
        return Calls.Frame(commands.ToArray());
    }

    static string? Ask(QueryKind kind, uint panel, string argument = "") => Calls.Query((int)kind, panel, argument);

    /// <summary>
    /// Absolute positioning lets the css alone decide where the box lands.
    /// </summary>
    static Commands Box(Commands c, uint id, uint parent, string type, string css)
        => c.CreatePanel(id, parent, type).SetInlineStyle(id, "position: absolute; " + css);

    [Fact]
    public void ComputedStyleProbesCopiesAndAnswersNone()
    {
        Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel").SetStyle(2, "width", "120px"));
        // With no buffer, the answer is the byte length of the value, 5 for "120px".
        Assert.Equal(5, Calls.Query((int)QueryKind.ComputedStyle, 2, "width", null));
        var small = new byte[4];
        // A 4-byte buffer is too small, so the same length comes back and nothing is copied into
        // it.
        Assert.Equal(5, Calls.Query((int)QueryKind.ComputedStyle, 2, "width", small));
        Assert.All(small, b => Assert.Equal(0, b));
        Assert.Equal("120px", Ask(QueryKind.ComputedStyle, 2, "width"));
        // An unknown property and an unknown panel both answer -1.
        Assert.Equal(-1, Calls.Query((int)QueryKind.ComputedStyle, 2, "no-such", null));
        Assert.Equal(-1, Calls.Query((int)QueryKind.ComputedStyle, 9, "width", null));
    }

    [Fact]
    public void BoundsAreInTheRootsUnits()
    {
        Start(Box(new Commands().CreateRoot(1).SetRootOptions(1, 0, 2), 2, 1, "Panel", "left: 10px; top: 20px; width: 100px; height: 50px"));
        // Bounds answer as "left top width height"; here they match the CSS pixel values that were
        // set.
        Assert.Equal("10 20 100 50", Ask(QueryKind.Bounds, 2));
    }

    [Theory]
    [InlineData("TextEntry", "hello", "hello")]
    [InlineData("Checkbox", "1", "true")]
    [InlineData("Slider", "42.4", "42")]
    [InlineData("Select", "b", "b")]
    [InlineData("Label", "x", null)]
    public void ValueOfAControl(string type, string value, string? answer)
    {
        // SetValue takes text and the answer is the control's value as text: a checkbox's "1"
        // reads "true", a slider's 42.4 reads 42, and a Label has no value so the answer is null.
        Start(new Commands().CreateRoot(1).CreatePanel(2, 1, type).SetValue(2, value));
        Assert.Equal(answer, Ask(QueryKind.Value, 2));
    }

    [Fact]
    public void FocusedIsTheFocusedPanelOrZero()
    {
        Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "TextEntry").Focus(2));
        // The panel argument is not used here; the answer is the id of the focused panel.
        Assert.Equal("2", Ask(QueryKind.Focused, 0));
        // Focus(0) clears focus, which then reads as "0".
        Calls.Frame(new Commands().Focus(0).ToArray());
        Assert.Equal("0", Ask(QueryKind.Focused, 0));
    }

    [Fact]
    public void AttributeOrNone()
    {
        Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel").SetAttribute(2, "data-x", "7"));
        Assert.Equal("7", Ask(QueryKind.Attribute, 2, "data-x"));
        // A missing attribute answers null, not an empty string.
        Assert.Null(Ask(QueryKind.Attribute, 2, "data-y"));
    }

    [Fact]
    public void HitTestFindsTheTopmostGamePanel()
    {
        var c = Box(new Commands().CreateRoot(1), 2, 1, "Panel", "left: 0; top: 0; width: 100px; height: 100px");
        // Root 3 is given options, and its panel overlaps panel 2 from (50, 50) to (100, 100).
        Start(Box(c.CreateRoot(3).SetRootOptions(3, 1, 1), 4, 3, "Panel", "left: 50px; top: 50px; width: 100px; height: 100px"));
        Assert.Equal("2", Ask(QueryKind.HitTest, 0, "20 20"));
        // At (60, 60) both panels cover the point, and panel 4 on root 3 wins.
        Assert.Equal("4", Ask(QueryKind.HitTest, 0, "60 60"));
        Assert.Equal("0", Ask(QueryKind.HitTest, 0, "500 500"));
        // An argument that isn't two numbers answers null, whereas a miss answers "0".
        Assert.Null(Ask(QueryKind.HitTest, 0, "bad"));
    }

    [Theory]
    [InlineData("A", "keyboard_a")]
    [InlineData("JOY1 playstation", "playstation_button_cross")]
    [InlineData("JOY1", "xbox_button_a")]
    [InlineData("NOPE", null)]
    public void InputGlyphNamesTheArt(string argument, string? glyph)
    {
        Start(new Commands());
        // The argument is an input name, optionally followed by a controller style; without a
        // style JOY1 names the Xbox art, and an unknown input answers null.
        Assert.Equal(glyph, Ask(QueryKind.InputGlyph, 0, argument));
    }

    [Fact]
    public void MaterialImagesDrawnSinceTheLastAsk()
    {
        Start(Box(new Commands().CreateRoot(1), 2, 1, "Image", "width: 100px; height: 50px").SetProperty(2, "src", "material://models/crate"));
        // The id in the answer is the material's index in the engine's list plus one.
        var id = Engine.Materials.IndexOf("models/crate") + 1;
        // Each line reads the id, the material name, then the drawn width and height.
        Assert.Equal($"{id} models/crate 100 50\n", Ask(QueryKind.MaterialImages, 0));
        Calls.Frame(new Commands().Remove(2, true).ToArray());
        // After the image is removed and another frame runs, nothing has been drawn since the last
        // ask, so the answer is empty.
        Assert.Equal("", Ask(QueryKind.MaterialImages, 0));
    }

    /// <summary>
    /// Each node object carries the panel id in n, its handle in h, its parent in p and, for roots,
    /// its layer.
    /// </summary>
    static JsonElement[] Tree() => JsonDocument.Parse(Ask(QueryKind.InspectTree, 0)!).RootElement.GetProperty("nodes").EnumerateArray().ToArray();

    static uint HandleOf(uint panel) => Tree().First(n => n.TryGetProperty("n", out var id) && id.GetUInt32() == panel).GetProperty("h").GetUInt32();

    [Fact]
    public void InspectTreeListsEveryRootInDrawOrderWithStableHandles()
    {
        // Root 3 is created first and given options; root 1 is created second.
        Start(new Commands().CreateRoot(3).SetRootOptions(3, 1, 1).CreatePanel(4, 3, "Panel").CreateRoot(1).CreatePanel(2, 1, "Label").SetText(2, "hi"));
        var nodes = Tree();
        // Nodes come in draw order, root 1 and its panel before root 3 and its panel, whatever
        // order they were created in.
        Assert.Equal([1u, 2, 3, 4], nodes.Select(n => n.GetProperty("n").GetUInt32()));
        // Roots have a negative parent; root 1 is on the hud layer, and root 3, which has options,
        // is on the popup layer.
        Assert.Equal(["hud", "popup"], nodes.Where(n => n.GetProperty("p").GetInt32() < 0).Select(n => n.GetProperty("layer").GetString()));
        Assert.Equal("hi", nodes[1].GetProperty("x").GetString());
        // Asking a second time gives the same handles.
        Assert.Equal(nodes.Select(n => n.GetProperty("h").GetInt32()), Tree().Select(n => n.GetProperty("h").GetInt32()));
    }

    [Fact]
    public void InspectDescribeGivesOnePanelAndNothingForADeadOne()
    {
        Start(new Commands().CreateRoot(1).AddStyleSheetText(1, "a.css", ".big { width: 300px; }").CreatePanel(2, 1, "Label")
            .AddClass(2, "big").SetText(2, "hi"));
        // Describe takes a handle from the tree, not a panel id.
        var handle = HandleOf(2);
        var panel = JsonDocument.Parse(Ask(QueryKind.InspectDescribe, handle)!).RootElement;
        Assert.Equal("big", panel.GetProperty("c").GetString());
        Assert.Equal("300px", panel.GetProperty("styles").GetProperty("width").GetString());
        // Matching rules are listed with their selector text.
        Assert.Contains(panel.GetProperty("rules").EnumerateArray(), r => r.GetProperty("sel").GetString() == ".big");
        Assert.Equal("hi", panel.GetProperty("x").GetString());
        Calls.Frame(new Commands().Remove(2, true).ToArray());
        // Once the panel is removed, its old handle answers null.
        Assert.Null(Ask(QueryKind.InspectDescribe, handle));
    }

    [Fact]
    public void InspectPanelAtFindsTheTopmostPanel()
    {
        var c = Box(new Commands().CreateRoot(1), 2, 1, "Panel", "left: 0; top: 0; width: 100px; height: 100px");
        Start(Box(c.CreateRoot(3).SetRootOptions(3, 1, 1), 4, 3, "Panel", "left: 50px; top: 50px; width: 100px; height: 100px"));
        // Panel-at answers a handle rather than a panel id, and "0" for a miss.
        Assert.Equal(HandleOf(4).ToString(), Ask(QueryKind.InspectPanelAt, 0, "60 60"));
        Assert.Equal(HandleOf(2).ToString(), Ask(QueryKind.InspectPanelAt, 0, "20 20"));
        Assert.Equal("0", Ask(QueryKind.InspectPanelAt, 0, "500 500"));
    }

    [Fact]
    public void InspectHighlightMarksAPanelInTheNextFrame()
    {
        // The first frame's Result is taken as its quad count.
        var quads = Start(Box(new Commands().CreateRoot(1), 2, 1, "Panel", "width: 100px; height: 100px; background-color: red")).Result;
        var handle = HandleOf(2);
        Assert.Equal("ok", Ask(QueryKind.InspectHighlight, handle));
        // The highlight adds one quad to the next frame.
        Assert.Equal(quads + 1, Calls.Frame([]).Result);
        Calls.Frame(new Commands().Remove(2, true).ToArray());
        // Once the panel is gone, the highlight answers "gone".
        Assert.Equal("gone", Ask(QueryKind.InspectHighlight, handle));
    }

    [Fact]
    public void InspectEditSwitchesClassesAndSetsStylesOnPanelsAndRules()
    {
        var c = new Commands().CreateRoot(1).AddStyleSheetText(1, "a.css", ".big { width: 300px; }");
        // Panel 3 has class big from the start; panel 2 gets it only through the edit below.
        Start(Box(Box(c, 2, 1, "Panel", "height: 10px"), 3, 1, "Panel", "height: 10px").AddClass(3, "big"));
        var handle = HandleOf(2);
        // Edits are sent as JSON text against the handle of panel 2.
        string Edit(string json) => Ask(QueryKind.InspectEdit, handle, json)!;

        Assert.Equal("ok", Edit("""{"op":"class","name":"big","on":true}"""));
        Assert.Equal("ok", Edit("""{"op":"style","prop":"height","value":"40px"}"""));
        // The edits show only after the next frame.
        Calls.Frame([]);
        // The width of 300 comes from .big and the height of 40 from the style edit.
        Assert.Equal("0 0 300 40", Ask(QueryKind.Bounds, 2));
        // Rules in the describe answer carry their own handles, which are used to edit the rule
        // itself.
        var rule = JsonDocument.Parse(Ask(QueryKind.InspectDescribe, handle)!).RootElement.GetProperty("rules").EnumerateArray()
            .First(r => r.GetProperty("sel").GetString() == ".big").GetProperty("h").GetUInt32();
        // Editing the rule changes the width of every panel it matches, which is why panel 3 is
        // checked below.
        Assert.Equal("ok", Edit($$"""{"op":"style","rule":{{rule}},"prop":"width","value":"250px"}"""));
        Assert.Equal("ok", Edit("""{"op":"unset","prop":"height"}"""));
        // A class edit without "on" turns the class off.
        Assert.Equal("ok", Edit("""{"op":"class","name":"big"}"""));
        Calls.Frame([]);
        Assert.Equal("250px", Ask(QueryKind.ComputedStyle, 3, "width"));
        // Without the class's width and with its height unset, panel 2 lays out at 0 by 0.
        Assert.Equal("0 0 0 0", Ask(QueryKind.Bounds, 2));
    }

    [Theory]
    [InlineData("{", "error: ")]
    [InlineData("""{"op":"move"}""", "error: unknown edit move")]
    [InlineData("""{"op":"class","name":"a b"}""", "error: not a class name")]
    [InlineData("""{"op":"style","prop":"width","value":"zz"}""", "error: width: zz isn't valid")]
    [InlineData("""{"op":"unset","prop":"no-such"}""", "error: unknown property no-such")]
    [InlineData("""{"op":"style","rule":99999,"prop":"width","value":"1px"}""", "error: the rule is gone")]
    public void InspectEditAnswersErrorsAsText(string json, string error)
    {
        Start(new Commands().CreateRoot(1).CreatePanel(2, 1, "Panel"));
        // Every fault answers text starting with "error: " instead of null.
        Assert.StartsWith(error, Ask(QueryKind.InspectEdit, HandleOf(2), json));
    }
}
