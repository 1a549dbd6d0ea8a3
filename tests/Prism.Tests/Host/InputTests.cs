/*
 * Tests how input records passed to Calls.Frame turn into panel events, output flags, caret
 * position and cursor. Each test calls Start, which begins a fresh session and lays the panels out
 * in one frame. It then sends cursor, button, key, char and wheel records built with
 * EngineHost.Inputs and checks what later frames return. Box and Hud place absolutely positioned
 * panels in root 1, and Types and Only filter the events by panel or by type. The theories cover
 * root layers, input flags, the mouse and key roots, key-code mapping and what happens when the
 * event buffer is too small.
 */
using EngineHost;
using Prism.Host;
using Prism.Host.Native;
using Prism.UI;
using static EngineHost.Inputs;

namespace Prism.Tests.Host;

[Collection("Exports")]
public class InputTests
{
    /// <summary>
    /// Engine key codes as Calls.Frame takes them; KeyA matches the 11 → UiKey.A case further down.
    /// </summary>
    const int KeyA = 11, Enter = 64, Tab = 67, Escape = 70, LShift = 79;

    /// <summary>A fresh session that has run these commands for one frame, so its panels are laid out.</summary>
    static FrameResult Start(Commands commands)
    {
        Calls.Initialize(Engine.Api());
        return Calls.Frame(commands.ToArray());
    }

    /// <summary>
    /// No commands are sent, so only the input changes any state.
    /// </summary>
    static FrameResult Send(params InputRecord[] inputs) => Calls.Frame([], inputs);

    static Commands Box(Commands c, uint id, uint parent, string type, string css)
        => c.CreatePanel(id, parent, type).SetInlineStyle(id, "position: absolute; " + css);

    static Commands Hud(uint id, string type, string css) => Box(new Commands().CreateRoot(1), id, 1, type, css);

    /// <summary>
    /// One frame gets a cursor move followed by a press and release of button 0; kind is passed to
    /// both button records.
    /// </summary>
    static InputRecord[] Click(int x, int y, int kind = 0) => [Cursor(x, y), Button(0, true, kind), Button(0, false, kind)];

    static List<string> Types(FrameResult r, uint panel) => [.. r.Events.Where(e => e.Panel == panel).Select(e => e.Type)];

    /// <summary>
    /// Fails unless exactly one event of that type was raised.
    /// </summary>
    static Event Only(FrameResult r, string type) => Assert.Single(r.Events, e => e.Type == type);

    [Fact]
    public void ClickOnAButtonInThePanelsUnits()
    {
        Start(Box(new Commands().CreateRoot(1).SetRootOptions(1, 0, 2), 2, 1, "Button", "left: 10px; top: 10px; width: 50px; height: 20px"));
        var r = Send(Click(40, 30));
        Assert.Equal(["mouseenter", "focus", "mousedown", "mouseup", "click"], Types(r, 2));
        var click = Only(r, "click");
        // The click at screen 40,30 comes out as 10,5: half of it is 20,15, minus the panel's
        // 10,10 corner, so one unit under these root options covers two screen pixels.
        Assert.Equal(("left", 10.0, 5.0), (click.Fields["button"], click.Fields["x"], click.Fields["y"]));
    }

    [Fact]
    public void HoverGivesMouseEnterAndLeave()
    {
        Start(Hud(2, "Panel", "width: 50px; height: 50px"));
        var over = Send(Cursor(10, 10));
        Assert.Equal(["mouseenter"], Types(over, 2));
        // WantsMouse is set only while the cursor is over a panel.
        Assert.True(over.Args.OutFlags.HasFlag(FrameOutFlags.WantsMouse));
        var off = Send(Cursor(100, 100));
        Assert.Equal(["mouseleave"], Types(off, 2));
        Assert.False(off.Args.OutFlags.HasFlag(FrameOutFlags.WantsMouse));
    }

    [Fact]
    public void TheWheelGoesToTheHoveredPanel()
    {
        Start(Hud(2, "Panel", "width: 50px; height: 50px"));
        // The cursor is moved first in the same frame, so the wheel goes to panel 2.
        var wheel = Only(Send(Cursor(10, 10), Wheel(-2)), "wheel");
        Assert.Equal((2u, -2.0), (wheel.Panel, wheel.Fields["delta"]));
    }

    [Fact]
    public void TypingIntoAFocusedEntry()
    {
        var before = Start(Hud(2, "TextEntry", "width: 200px; height: 30px").Focus(2));
        Assert.True(before.Args.OutFlags.HasFlag(FrameOutFlags.WantsKeyboard));
        // A Char record produces text separately from the key records; KeyA by itself adds
        // nothing.
        var r = Send(Key(LShift, true), Key(KeyA, true), Char('A'), Key(KeyA, false), Key(LShift, false));
        var down = r.Events.Where(e => e.Type == "keydown").ToList();
        Assert.Equal([(double)LShift, (double)KeyA], down.Select(e => e.Fields["key"]));
        // The second keydown, KeyA, carries shift because LShift is still held down.
        Assert.Equal((true, false, false), (down[1].Fields["shift"], down[1].Fields["ctrl"], down[1].Fields["alt"]));
        Assert.Equal(2, r.Events.Count(e => e.Type == "keyup"));
        Assert.Equal("A", Only(r, "change").Fields["value"]);
        // After one typed character the caret has moved right and has a height.
        Assert.True(r.Args.CaretX > before.Args.CaretX && r.Args.CaretHeight > 0);
        // An uncommitted composition with its caret at 2 pushes the caret further right.
        Assert.True(Calls.Frame([], composition: "ka", compositionCaret: 2).Args.CaretX > r.Args.CaretX);
        Assert.Equal("A", Only(Send(Key(Enter, true)), "submit").Fields["value"]);
        // Focus(0) clears focus, so WantsKeyboard drops.
        Assert.False(Calls.Frame(new Commands().Focus(0).ToArray()).Args.OutFlags.HasFlag(FrameOutFlags.WantsKeyboard));
    }

    [Fact]
    public void TabMovesTheFocusOn()
    {
        Start(Box(Hud(2, "TextEntry", "width: 100px; height: 20px"), 3, 1, "TextEntry", "top: 30px; width: 100px; height: 20px").Focus(2));
        var r = Send(Key(Tab, true), Key(Tab, false));
        Assert.Equal(["blur"], Types(r, 2));
        Assert.Contains("focus", Types(r, 3));
        // The Focused query returns the focused panel's id as text.
        Assert.Equal("3", Calls.Query((int)QueryKind.Focused, 0));
    }

    [Fact]
    public void ControlsChangeWithTheirValues()
    {
        var c = Box(Hud(2, "Checkbox", "width: 20px; height: 20px"), 3, 1, "Slider", "left: 100px; width: 100px; height: 20px");
        c = Box(c, 4, 1, "Select", "left: 300px; width: 100px; height: 40px");
        // Two menu options inside the Select panel: "a" at the top, "b" 20 px below it.
        c = Box(Box(c, 5, 4, "MenuOption", "width: 100px; height: 20px").SetAttribute(5, "value", "a"), 6, 4, "MenuOption", "top: 20px; width: 100px; height: 20px");
        Start(c.SetAttribute(6, "value", "b"));
        // The checkbox at 10,10 turns true; 150 is halfway along the slider's 100 px, giving 50;
        // 310,30 falls in option "b", which covers rows 20 to 40 of the select.
        var r = Send([.. Click(10, 10), .. Click(150, 10), .. Click(310, 30)]);
        Assert.Equal([true, 50.0, "b"], r.Events.Where(e => e.Type == "change").Select(e => e.Fields["value"]));
    }

    [Fact]
    public void APopoverIsDismissedByAPressOutsideAndByEscape()
    {
        var r = Start(Hud(2, "Popover", "left: 100px; top: 100px; width: 50px; height: 50px"));
        Assert.True(r.Args.OutFlags.HasFlag(FrameOutFlags.EscapeDismisses));
        // A click inside the popover does not dismiss it; the click outside on the next line does.
        Assert.Empty(Types(Send(Click(120, 120)), 2).Where(t => t == "dismiss"));
        Assert.Contains("dismiss", Types(Send(Click(10, 10)), 2));
        // A second popover is added in the middle of the session to check Escape on its own.
        Calls.Frame(Box(new Commands(), 3, 1, "Popover", "width: 50px; height: 50px").ToArray());
        r = Send(Key(Escape, true));
        Assert.Equal(["dismiss"], Types(r, 3));
        Assert.False(r.Args.OutFlags.HasFlag(FrameOutFlags.EscapeDismisses));
    }

    [Fact]
    public void AWindowGivesClose()
    {
        Start(Box(Hud(2, "Window", "width: 200px; height: 200px"), 3, 2, "Button", "width: 20px; height: 20px").AddClass(3, "close"));
        // Only "close" is picked out, because the click also raises pointer and focus events.
        Assert.Equal(["close"], Types(Send(Click(10, 10)), 2).Where(t => t == "close"));
    }

    [Fact]
    public void AVirtualListGivesRange()
    {
        var c = Hud(2, "VirtualList", "width: 100px; height: 100px; flex-direction: column");
        for (uint i = 0; i < 5; i++) c = c.CreatePanel(10 + i, 2, "Panel").SetInlineStyle(10 + i, "height: 40px; flex-shrink: 0").SetProperty(10 + i, "vindex", $"{i}");
        // Start's single layout frame already raises range for the list.
        var range = Only(Start(c), "range");
        Assert.Equal((2u, 1.0, 3.0), (range.Panel, range.Fields["first"], range.Fields["last"]));
    }

    [Fact]
    public void DraggingOntoADropTarget()
    {
        var c = Hud(2, "Panel", "width: 50px; height: 50px").SetProperty(2, "draggable", "true").SetProperty(2, "dragtype", "card");
        // droptypes is a space-separated list; "card" in it matches the source's dragtype.
        Start(Box(c, 3, 1, "Panel", "left: 200px; width: 50px; height: 50px").SetProperty(3, "droptypes", "deck card"));
        var r = Send(Cursor(10, 10), Button(0, true), Cursor(220, 20), Button(0, false));
        // The repeated "drag" events from movement are filtered out, so only the lifecycle events
        // in order are compared.
        Assert.Equal(["dragstart", "dragenter", "drop", "dragend"], r.Events.Select(e => e.Type).Where(t => t.StartsWith("drag") && t != "drag" || t == "drop"));
        Assert.Equal(2.0, Only(r, "drop").Fields["panel:source"]);
        var end = Only(r, "dragend");
        // dragend goes to the source panel and reports the drop target's id as a number.
        Assert.Equal((2u, true, 3.0), (end.Panel, end.Fields["dropped"], end.Fields["panel:dropTarget"]));
    }

    [Fact]
    public void EscapeCancelsADrag()
    {
        Start(Hud(2, "Panel", "width: 50px; height: 50px").SetProperty(2, "draggable", "true"));
        var r = Send(Cursor(10, 10), Button(0, true), Cursor(100, 100));
        // An ongoing drag sets EscapeDismisses, just as an open popover does.
        Assert.True(r.Args.OutFlags.HasFlag(FrameOutFlags.EscapeDismisses));
        // Escape comes before the release, so the drag ends with no drop even though the button is
        // let go.
        var end = Only(Send(Key(Escape, true), Button(0, false)), "dragend");
        Assert.Equal(false, end.Fields["dropped"]);
    }

    [Fact]
    public void AWorldRootTakesTheMouseOnlyThroughItsWorldCursor()
    {
        var c = new Commands().CreateRoot(1).SetRootOptions(1, 2, 1).SetWorldOptions(1, 256, 256, 1);
        Start(Box(c, 2, 1, "Button", "left: 100px; top: 100px; width: 50px; height: 50px"));
        // A screen click at the button's position does not reach a world root.
        Assert.DoesNotContain("click", Types(Send(Click(120, 120)), 2));
        Calls.Frame(new Commands().SetWorldCursor(1, 120, 120, 2).ToArray());
        // Once a world cursor is set, a UseKey click counts at any screen position, here 5,5.
        Assert.Contains("click", Types(Send(Click(5, 5, MouseButtonKind.UseKey)), 2));
    }

    [Fact]
    public void APinnedPopupKeyRootTakesTheKeys()
    {
        var c = Hud(2, "TextEntry", "width: 100px; height: 20px").Focus(2).CreateRoot(5).SetRootOptions(5, 1, 1);
        Start(Box(c, 6, 5, "Panel", "width: 10px; height: 10px"));
        // The key root is root 5, so its root panel gets the keydown even though entry 2 in root 1
        // is focused.
        var r = Calls.Frame([], [Key(KeyA, true)], keyRoot: 5);
        Assert.Equal([5u], r.Events.Where(e => e.Type == "keydown").Select(e => e.Panel));
        Assert.True(r.Args.OutFlags.HasFlag(FrameOutFlags.PopupActive));
    }

    [Fact]
    public void TheCursorFollowsTheHoveredPanel()
    {
        Start(Hud(2, "Panel", "width: 50px; height: 50px; cursor: pointer"));
        Assert.Equal(14, Send(Cursor(10, 10)).Args.Cursor);
        Assert.Equal(0, Send(Cursor(100, 100)).Args.Cursor);
    }

    [Fact]
    public void AWebViewsInputGoesOutAsWebInput()
    {
        Start(Hud(2, "WebView", "left: 10px; top: 10px; width: 100px; height: 100px"));
        var r = Send([.. Click(30, 40), Key(KeyA, true)]);
        var web = r.Events.Where(e => e.Type == "webinput").ToList();
        Assert.Equal([(double)WebInputKind.MouseDown, (double)WebInputKind.MouseUp, (double)WebInputKind.KeyDown],
            web.Where(e => (double)e.Fields["kind"] != (double)WebInputKind.MouseMove).Select(e => e.Fields["kind"]));
        // web[^3] is the MouseDown; its 20,30 is the click at 30,40 minus the panel's 10,10
        // corner.
        Assert.Equal((20.0, 30.0), (web[^3].Fields["x"], web[^3].Fields["y"]));
        Assert.Equal((double)KeyA, web[^1].Fields["key"]);
        // A page's text field: its caret comes back from the panel's corner, and a character beyond U+FFFF goes as one.
        r = Calls.Frame(new Commands().SetProperty(2, "webtextinput", "1 10 20 16").ToArray(), [Char(0x1F600)]);
        // The caret is the panel corner plus the given offset: 10 + 10 = 20 and 10 + 20 = 30, with
        // height 16.
        Assert.Equal((20f, 30f, 16f), (r.Args.CaretX, r.Args.CaretY, r.Args.CaretHeight));
        Assert.True(r.Args.OutFlags.HasFlag(FrameOutFlags.WantsKeyboard));
        var c = Only(r, "webinput");
        Assert.Equal(((double)0x1F600, "\U0001F600"), (c.Fields["data"], c.Fields["text"]));
    }

    [Theory]
    [InlineData(0, InputFlags.CursorVisible | InputFlags.MouseAllowed, uint.MaxValue, 0, true)]
    [InlineData(0, InputFlags.MouseAllowed, uint.MaxValue, 0, false)]          // no cursor showing
    [InlineData(0, InputFlags.CursorVisible, uint.MaxValue, 0, false)]         // the mouse isn't allowed on the HUD
    [InlineData(0, InputFlags.CursorVisible | InputFlags.MouseAllowed, uint.MaxValue, MouseButtonKind.UseKey, false)]
    [InlineData(1, InputFlags.CursorVisible, 1u, 0, true)]                     // the pinned popup needs no MouseAllowed
    [InlineData(1, InputFlags.CursorVisible | InputFlags.MouseAllowed, 7u, 0, false)]
    public void AScreenRootMayTakeTheMouse(byte layer, InputFlags flags, uint mouseRoot, int kind, bool clicks)
    {
        Start(Hud(2, "Button", "width: 50px; height: 50px").SetRootOptions(1, layer, 1));
        // The click and the flags go into the same frame, so only this frame's flags and mouseRoot
        // decide it.
        var r = Calls.Frame([], Click(10, 10, kind), flags: flags, mouseRoot: mouseRoot);
        Assert.Equal(clicks, Types(r, 2).Contains("click"));
    }

    [Theory]
    [InlineData(1, 0, true)]                                                   // hover mode: ordinary clicks
    [InlineData(1, MouseButtonKind.UseKey, false)]
    [InlineData(2, 0, false)]                                                  // click mode: only the use key
    public void AWorldRootTakesClicksByItsCursorMode(byte mode, int kind, bool clicks)
    {
        var c = new Commands().CreateRoot(1).SetRootOptions(1, 2, 1).SetWorldCursor(1, 10, 10, mode);
        Start(Box(c, 2, 1, "Button", "width: 50px; height: 50px"));
        Assert.Equal(clicks, Types(Send(Click(500, 500, kind)), 2).Contains("click"));
    }

    [Theory]
    [InlineData(0, true, InputFlags.CursorVisible, uint.MaxValue, 0u)]          // keyboard not allowed
    [InlineData(3, true, Calls.AllInput, uint.MaxValue, 0u)]                   // overlays never take keys
    [InlineData(1, true, Calls.AllInput, uint.MaxValue, 2u)]
    [InlineData(1, true, Calls.AllInput, 0u, 0u)]                              // a popup needs the key root to be open or its own
    [InlineData(1, true, InputFlags.CursorVisible, 1u, 2u)]                    // the pinned popup needs no KeyboardAllowed
    [InlineData(1, false, Calls.AllInput, uint.MaxValue, 1u)]                  // a showing popup takes keys with nothing focused
    [InlineData(1, false, Calls.AllInput, 0u, 0u)]
    public void KeysGoToTheKeyRoot(byte layer, bool focus, InputFlags flags, uint keyRoot, uint panel)
    {
        var c = Hud(2, "TextEntry", "width: 50px; height: 20px").SetRootOptions(1, layer, 1);
        Start(focus ? c.Focus(2) : c);
        var r = Calls.Frame([], [Key(KeyA, true)], flags: flags, keyRoot: keyRoot);
        // A panel value of 0 means no keydown is expected at all.
        Assert.Equal(panel == 0 ? [] : [panel], r.Events.Where(e => e.Type == "keydown").Select(e => e.Panel));
    }

    [Theory]
    [InlineData(0x41, "A")]
    [InlineData(0x1F, null)]
    [InlineData(0x7F, null)]
    [InlineData(0xD800, "\uFFFD")]
    [InlineData(0x1F600, "\U0001F600")]
    [InlineData(0x110000, "\U0010FFFF")]
    public void CharactersAreSanitised(int codepoint, string? value)
    {
        Start(Hud(2, "TextEntry", "width: 50px; height: 20px").Focus(2));
        // One change at most: a character beyond U+FFFF goes in whole.
        Assert.Equal(value is null ? [] : [value], Send(Char(codepoint)).Events.Where(e => e.Type == "change").Select(e => (string)e.Fields["value"]));
    }

    [Theory]
    [InlineData(1, UiKey.D0)]
    [InlineData(10, UiKey.D9)]
    [InlineData(11, UiKey.A)]
    [InlineData(36, UiKey.Z)]
    [InlineData(51, UiKey.Enter)]
    [InlineData(57, UiKey.GraveAccent)]
    [InlineData(95, UiKey.F4)]
    [InlineData(103, UiKey.F12)]
    [InlineData(84, UiKey.Control)]
    [InlineData(0, UiKey.Unknown)]
    public void SourceKeysMapTheEnginesCodes(int code, UiKey key) => Assert.Equal(key, SourceKeys.ToUiKey(code));

    [Theory]
    [InlineData(80, KeyModifiers.Shift)]
    [InlineData(83, KeyModifiers.Control)]
    [InlineData(82, KeyModifiers.Alt)]
    [InlineData(11, KeyModifiers.None)]
    public void SourceKeysModifiers(int code, KeyModifiers modifier) => Assert.Equal(modifier, SourceKeys.ModifierOf(code));

    [Fact]
    public void EventsWaitForABufferWithRoom()
    {
        Start(Hud(2, "Button", "width: 50px; height: 50px"));
        // A 16-byte buffer is too small, so no events are written and EventsNeeded reports the
        // size required.
        var small = Calls.Frame([], Click(10, 10), eventCapacity: 16);
        Assert.Equal(0, small.Args.EventBytes);
        Assert.True(small.Args.EventsNeeded > 16);
        var next = Send();
        // The next frame delivers the held events, exactly as many bytes as were asked for,
        // including the click.
        Assert.Equal(small.Args.EventsNeeded, next.Args.EventBytes);
        Assert.Contains("click", Types(next, 2));
    }
}
