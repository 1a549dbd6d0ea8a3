using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Prism.Host.Native;
using Prism.Text.Glyphs;
using Prism.UI;

namespace Prism.Host;

/// <summary>The UI for one game: its panels, its roots, and the rendering of them.</summary>
internal sealed partial class Session : IDisposable
{
    // The layers a root is drawn on, as RootEntry.Layer holds them, and the modes of a world root's cursor.
    const int HudLayer = 0, PopupLayer = 1, WorldLayer = 2, OverlayLayer = 3;
    const int CursorNone = 0, CursorHover = 1, CursorClick = 2;

    // A root and what the session keeps about it.
    sealed class RootEntry(PrismRoot root, uint id)
    {
        public readonly PrismRoot Root = root;
        public readonly uint Id = id;
        public readonly UiDrawList DrawList = new();
        public int Layer;                                       // 0 hud, 1 popup, 2 world, 3 overlay.
        public int Serial;
        public int Order;
        public Vector2 WorldSize = new(512, 512);
        public float WorldResolution = 1;
        /// <summary>Where the cursor is on this root's own space (it's -1,-1 when it isn't on it), and what a click there would do.</summary>
        public Vector2 WorldCursor = new(-1, -1);
        public int WorldMode;                                   // 0 none, 1 hover, 2 click.
        // The screen size this root is kept at, where one is set.
        public Vector2? ScreenSize;
        public bool IsWorld => Layer == WorldLayer;
        public bool IsOverlay => Layer == OverlayLayer;
        /// <summary>The panels the last pointer move was over, where the next one is compared with them to show enter and leave.</summary>
        public readonly List<Panel> Hovered = [];
    }

    /// <summary>A root the session made, passing its panels' events on to the session.</summary>
    sealed class PrismRoot : RootPanel, IEventSink
    {
        /// <summary>Where a panel's event goes for the bindings, each root's own, so that events of one root's don't reach another's.</summary>
        public Action<PanelEvent>? Sink;

        protected override void OnEvent(PanelEvent e)
        {
            base.OnEvent(e);
            Sink?.Invoke(e);
        }

        public void Receive(PanelEvent e) => Sink?.Invoke(e);

        // The overlays of this root are placed after every layout.
        protected override void AfterLayout() => Overlays.For(this).AfterLayout();
    }

    /// <summary>The textures a root loads, from the image library, from shaders, or from material images.</summary>
    sealed class TextureView(Host.Images.ImageLibrary library, Session? session) : IUiTextureProvider
    {
        public UiTexture? Load(string path)
        {
            if (session is null) return library.Load(path);
            if (path.StartsWith("prism-shader://", StringComparison.Ordinal)) return session.ShaderTextureFor(path);
            var painting = Panel.PaintingNow;
            if (library.MaterialImages && painting is not null)
            {
                var material = Host.Images.ImageLibrary.MaterialName(path);
                if (material is not null) return library.MaterialImageFor(painting, material);
            }
            if (painting is not null) session.NoteImageUser(path.Trim(), painting);
            return library.Load(path);
        }

        public void Unload(string path)
        {
            if (!path.StartsWith("prism-shader://", StringComparison.Ordinal)) library.Unload(path);
        }
    }

    /// <summary>A paint segment's quads as converted for the renderer, and what they were converted from.</summary>
    sealed class ConvertedSegment
    {
        public int Version;
        public int Generation;
        public int Count;
        public int Needed;
        public int Skipped;
        public int GlyphQuads;
        public GlyphCache? Glyphs;
        public QuadInstance[] Instances = [];
    }

    sealed class CommandException(string message) : Exception(message);

    readonly TextServices? _text;
    readonly Host.Images.ImageLibrary _images;
    readonly Host.Shaders.ShaderLibrary _shaders;
    readonly EventWriter _events = new();
    readonly ConditionalWeakTable<ScreenSpace, Host.Shaders.ShaderTexture> _shaderTextures = new();
    readonly Host.Images.GradientAtlas _gradients = new();
    readonly DragController _drag = new();
    Vector2 _cursor = new(-1, -1);
    KeyModifiers _modifiers;
    RootEntry? _focusRoot;
    int _currentKeyCode;               // The game's code of the key being routed, 0 outside of that.
    bool _currentKeyRepeat;
    bool _routingButton;               // A mouse button is being routed.
    bool _useClick;                    // The button being routed is a click for the world roots.

    public Session(TextServices? text = null, Host.Images.ImageLibrary? images = null, Host.Shaders.ShaderLibrary? shaders = null)
    {
        _text = text;
        _images = images ?? new();
        _shaders = shaders ?? new();
        if (_text is not null)
            _text.Glyphs.BitmapTexture = _images.GlyphTexture;
    }

    /// <summary>The game's sprite and font textures.</summary>
    public Host.Images.ImageLibrary Images => _images;
    /// <summary>The game's shaders, and the textures they fill, which can be used anywhere an image can be.</summary>
    public Host.Shaders.ShaderLibrary Shaders => _shaders;

    /// <summary>Gives a root the texture provider it loads its images through.</summary>
    void RefreshTextures(RootPanel root)
    {
        root.Textures = new TextureView(_images, this);
    }

    /// <summary>Which panels loaded an image while painting, so that replacing the image reaches them.</summary>
    readonly Dictionary<string, HashSet<Panel>> _imageUsers = [];

    void NoteImageUser(string key, Panel panel)
    {
        if (!_imageUsers.TryGetValue(key, out var panels)) _imageUsers[key] = panels = [];
        panels.Add(panel);
    }

    /// <summary>Tells the panels that used a replaced image, and every 1024th paint frame drops deleted panels from the lists.</summary>
    void ImagesChanged()
    {
        foreach (string key in _images.TakeChanged())
            if (_imageUsers.Remove(key, out var panels))
                foreach (var panel in panels)
                    if (!panel.IsDeleted) panel.ImageChanged();
        // _paintFrame is counted elsewhere; the sweep runs when it is a multiple of 1024, which
        // includes frame 0.
        if (_paintFrame % 1024 == 0)
            foreach (var panels in _imageUsers.Values) panels.RemoveWhere(p => p.IsDeleted);
    }

    /// <summary>The texture a shader renders for a `prism-shader://` key, one for each screen space such a key names, kept as long as that is.</summary>
    Host.Shaders.ShaderTexture? ShaderTextureFor(string key)
    {
        var space = ScreenSpace.FromKey(key);
        return space is null ? null
            : _shaderTextures.GetValue(space, e => new Host.Shaders.ShaderTexture(e, _shaders, new TextureView(_images, null)));
    }

    public void Dispose()
    {
        foreach (var r in _roots) r.Root.Delete(true);
        _roots.Clear(); _rootsVersion++;
        _images.Clear();
        _shaders.Clear();
        _text?.Fonts.ClearGlyphOverrides();
        _text?.Fonts.SetEmojiFamily(null);
        _gradients.Clear();
        _panels.Clear(); _ids.Clear();
    }

    static bool Unchanging(in UiQuad q, GlyphCache? glyphs) => q.Mode switch
    {
        UiQuadMode.Solid => q.Resource is null,
        UiQuadMode.Glyph => glyphs is not null && glyphs.Get(q.Glyph.FontId, q.Glyph.GlyphIndex).Bitmap is null,
        _ => false,
    };

    /// <summary>Keeps a segment's converted quads on the segment, with what they were converted from.</summary>
    static void KeepConverted(UiPaintSegment segment, GlyphCache? glyphs, ReadOnlySpan<QuadInstance> instances, int needed, int skipped, int glyphQuads)
    {
        var converted = segment.Cache.RendererState as ConvertedSegment ?? new ConvertedSegment();
        // The array is reused unless it's too small, and is never smaller than 4.
        if (converted.Instances.Length < instances.Length)
            converted.Instances = new QuadInstance[Math.Max(instances.Length, 4)];
        instances.CopyTo(converted.Instances);
        converted.Count = instances.Length;
        converted.Version = segment.Version;
        converted.Glyphs = glyphs;
        converted.Generation = glyphs?.Generation ?? 0;
        converted.Needed = needed;
        converted.Skipped = skipped;
        converted.GlyphQuads = glyphQuads;
        segment.Cache.RendererState = converted;
    }

    /// <summary>The text input focused on the root keys go to, if any.</summary>
    ITextInput? FocusedEntry()
    {
        // A focus root that has been removed, or can't receive keys, yields no text input.
        if (_focusRoot is null || !_roots.Contains(_focusRoot) || !ReceivesKeys(_focusRoot)) return null;
        return _focusRoot.Root.FocusedPanel as ITextInput;
    }

    int _imagesVersion;

    int _nextHandle;
    readonly Dictionary<uint, Panel> _panels = [];
    readonly Dictionary<Panel, uint> _ids = new(ReferenceEqualityComparer.Instance);
    readonly List<RootEntry> _roots = [];
    int _rootSerial;
    uint _mouseRoot;                   // Which root takes the mouse beyond the HUD; MaxValue, every root.
    uint _keyRoot;                     // 0, none; one, none but it; MaxValue, the game's own behavior.
    InputFlags _inputFlags;
    Panel? _highlight;                 // The panel the inspector's asked to show where it is, the mark only while it's on a shown root.
    int _paintFrame;                   // Counts painted frames; the stale image users are swept every 1024th.
    bool _glyphOverridesChanged;       // A glyph override or the emoji family changed, the skipped ones get another chance.
    int _rootsVersion;                 // Changes when roots are added, removed or reordered, so the sorted order is rebuilt only then.
    int _sortedVersion = -1;
    RootEntry[] _drawOrder = [];
    RootEntry[] _inputOrder = [];
    RootEntry[] _cursorOrder = [];

    IEnumerable<RootEntry> DrawOrder() { SortRoots(); return _drawOrder; }

    void SortRoots()
    {
        // The three orders are rebuilt only when _rootsVersion has moved on. Any change to a
        // root's Layer or Order, or to the root list, has to bump _rootsVersion, or the draw,
        // input and cursor orders go stale.
        if (_sortedVersion == _rootsVersion) return;
        _sortedVersion = _rootsVersion;
        _drawOrder = _roots.OrderBy(r => r.Layer).ThenBy(r => r.Order).ThenBy(r => r.Serial).ToArray();
        // Only the non-world roots follow draw order, reversed so the topmost is tried first;
        // world roots come after them, newest first. Input therefore reaches a screen root before
        // any world root, whatever layers they are on.
        _inputOrder = [.. _drawOrder.Where(r => !r.IsWorld).Reverse(), .. _roots.Where(r => r.IsWorld).OrderByDescending(r => r.Serial)];
        // The cursor shape is looked up with overlays first, then popups, then the HUD, then world
        // roots; within a layer, a higher Order and then a later root win.
        _cursorOrder = _roots.OrderBy(r => r.Layer is OverlayLayer ? 0 : r.Layer is PopupLayer ? 1 : r.Layer is HudLayer ? 2 : 3)
                             .ThenByDescending(r => r.Order).ThenByDescending(r => r.Serial).ToArray();
    }

    // Whether the mouse isn't pinned to one root.
    bool AnyRoot => _mouseRoot == Abi.AnyRoot;

    /// <summary>
    /// A world root takes the mouse only while its own cursor is set. In click mode it takes the
    /// mouse outside a button's routing, or during a routed click. In any other mode it takes the
    /// mouse only when no click is being routed and the cursor is visible. A screen root needs a
    /// visible cursor and no click in progress. The HUD, or any root when the mouse isn't pinned,
    /// also needs MouseAllowed; otherwise only the pinned root qualifies.
    /// </summary>
    bool MayTakeMouse(RootEntry r) => r.IsWorld ? r.WorldCursor.X >= 0 && (r.WorldMode != CursorClick ? !_useClick && (_inputFlags & InputFlags.CursorVisible) != 0 : !_routingButton || _useClick)
                                      : !_useClick && (_inputFlags & InputFlags.CursorVisible) != 0 && (AnyRoot || r.Layer == HudLayer ? (_inputFlags & InputFlags.MouseAllowed) != 0 : r.Id == _mouseRoot);
    /// <summary>
    /// Overlays never receive keys. A popup that isn't the pinned key root gets keys only when the
    /// key root is MaxValue and keyboard input is allowed. Every other root only needs keyboard
    /// input to be allowed.
    /// </summary>
    bool ReceivesKeys(RootEntry r) => !r.IsOverlay && (_keyRoot == uint.MaxValue || r.Layer != PopupLayer ? (_inputFlags & InputFlags.KeyboardAllowed) != 0 : r.Id == _keyRoot);

    // Where the cursor is over a root, a world root's own space, which to its own input and overlays is its whole screen.
    static Vector2 CursorOf(RootEntry r, Vector2 screen) => r.IsWorld ? r.WorldCursor : screen;

    RootEntry[] InputOrder() { SortRoots(); return _inputOrder; }

    void ProcessInput(ReadOnlySpan<InputRecord> inputs, InputFlags flags)
    {
        _inputFlags = flags;
        var frontToBack = InputOrder();
        foreach (var input in inputs)
        {
            // The events a record raises are held back and applied once it has been routed.
            DeferredEvents.Begin();
            try { Route(input, frontToBack); }
            finally { DeferredEvents.End(); }
        }
        // A final move after all records refreshes hover, since routing may have changed what lies
        // under the cursor.
        MoveMouse(frontToBack, _cursor);
    }

    void RouteButton(InputRecord input, RootEntry[] frontToBack)
    {
        // Button codes above 4 are clamped to 4, so a code of 7 is routed as button 4.
        var button = (MouseButton)Math.Min(input.Code, (ushort)MouseButton.Forward);     // Codes past the last button count as it.
        if (input.A != 0)
        {
            // A press goes to the topmost root the cursor is over, and the other roots lose their focus.
            DismissOutside(frontToBack);
            if (!frontToBack.Any(MayTakeMouse)) return;
            var target = MouseRoot(frontToBack, _cursor);
            foreach (var r in frontToBack)
                if (r != target && target?.IsOverlay != true) r.Root.SetFocus(null);
            // With no target, focus has already been cleared on every root.
            if (target is null) return;
            target.Root.ProcessMouseButton(button, true);
            // Overlays never become the key root, so keys keep going to the root that had them
            // before the overlay was pressed.
            if (!target.IsOverlay) _focusRoot = target;
            // Only a left press on a screen root can start a drag; world roots never drag.
            if (button == MouseButton.Left && !target.IsWorld) _drag.Press(target.Root, target.Root.PressedPanel, _cursor);
        }
        else
        {
            // A release goes to every root with a pressed panel, wherever the cursor is now.
            if (button == MouseButton.Left) _drag.Release(ScreenRoots(frontToBack), _cursor);
            foreach (var r in frontToBack)
                if (r.Root.PressedPanel is not null) r.Root.ProcessMouseButton(button, false);
        }
    }

    void Route(InputRecord input, RootEntry[] frontToBack)
    {
        switch ((InputKind)input.Kind)
        {
            case InputKind.Cursor:
                _cursor = new(input.A, input.B);
                break;

            case InputKind.MouseButton:
                MoveMouse(frontToBack, _cursor);     // The roots learn where the cursor is before the button reaches them.
                // An input B value of 2 marks the button as a click meant for world roots. Both
                // flags are cleared again in the finally block, even when routing throws.
                _routingButton = true; _useClick = input.B == MouseButtonKind.UseKey;
                try { RouteButton(input, frontToBack); }
                finally { _routingButton = _useClick = false; }
                break;

            case InputKind.Wheel:
                MoveMouse(frontToBack, _cursor);
                MouseRoot(frontToBack, _cursor)?.Root.ProcessMouseWheel(input.A);
                break;

            case InputKind.Key:
            {
                var modifier = SourceKeys.ModifierOf(input.Code);
                if (modifier != KeyModifiers.None)
                    _modifiers = input.A != 0 ? _modifiers | modifier : _modifiers & ~modifier;
                if (input.A != 0 && SourceKeys.ToUiKey(input.Code) == UiKey.Escape && _drag.Dragging)
                {
                    _drag.Cancel();                              // Escape ends a drag rather than reaching what it was dragged over.
                    break;
                }
                // Escape, on a press, asks the topmost open popover to go.
                if (input.A != 0 && SourceKeys.ToUiKey(input.Code) == UiKey.Escape &&
                    EscapeTarget(frontToBack) is { } popover) { popover.RequestDismiss(); break; }
                var root = KeyRoot(frontToBack);
                if (root is null) break;
                root.Root.Modifiers = _modifiers;
                // Tab with Control or Alt held falls through as an ordinary key.
                if (input.A != 0 && SourceKeys.ToUiKey(input.Code) == UiKey.Tab && (_modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == 0 &&
                    root.Root.FocusedPanel is not WebView)   // A key goes to a webview's document ahead of the page's own navigation of it.
                {
                    // Tab, and Shift+Tab backwards, moves the focus on.
                    var next = FocusNavigation.Next(root.Root, (_modifiers & KeyModifiers.Shift) != 0);
                    // When FocusNavigation finds no next panel, the Tab press is dropped rather
                    // than sent as a key.
                    if (next is not null) { root.Root.SetFocus(next); _focusRoot = root; }
                }
                else
                {
                    // _currentKeyCode stays set only while ProcessKey runs, so key events raised
                    // at any other time aren't reported to the game.
                    _currentKeyCode = input.Code; _currentKeyRepeat = input.B != 0;
                    root.Root.ProcessKey(SourceKeys.ToUiKey(input.Code), input.A != 0, input.B != 0);
                    // This reset is skipped if ProcessKey throws.
                    _currentKeyCode = 0;
                }
                break;
            }

            case InputKind.Char:
            {
                var root = KeyRoot(frontToBack);
                // Control characters below U+0020 and DEL are dropped. The code point is then
                // sanitized: surrogates become U+FFFD, and out-of-range values are clamped. For
                // example, 0x1F600 becomes two UTF-16 chars, which are passed in order.
                if (root?.Root.FocusedPanel is not null && input.A >= 0x20 && input.A != 0x7f)
                {
                    root.Root.Modifiers = _modifiers;
                    foreach (char c in char.ConvertFromUtf32(input.A is >= 0xD800 and <= 0xDFFF ? 0xFFFD : Math.Clamp(input.A, 0, 0x10FFFF)))
                        root.Root.ProcessChar(c);
                }
                break;
            }
        }
    }

    /// <summary>Tells every root's overlays of a press, and which of their panels it landed on, if any.</summary>
    void DismissOutside(RootEntry[] frontToBack)
    {
        // The press only counts as landing on a panel when some root may take the mouse.
        var target = frontToBack.Any(MayTakeMouse) ? MouseRoot(frontToBack, _cursor) : null;
        var point = target is not null ? CursorOf(target, _cursor) : new(-1, -1);
        var inside = target is not null && point.X >= 0 ? target.Root.HitTest(point) : null;
        foreach (var r in frontToBack)
            Overlays.For(r.Root).PointerDown(r == target ? inside : null);
    }

    /// <summary>The topmost open popover Escape dismisses, where a cursor is showing.</summary>
    Popover? EscapeTarget(RootEntry[] frontToBack)
    {
        // With the cursor hidden, Escape never dismisses a popover.
        if ((_inputFlags & InputFlags.CursorVisible) == 0) return null;
        foreach (var r in frontToBack)
            if (Overlays.For(r.Root).Topmost() is { } popover) return popover;
        return null;
    }

    /// <summary>The root the mouse goes to: one that has a pressed panel, to keep the press going, else the topmost one the cursor's over.</summary>
    RootEntry? MouseRoot(RootEntry[] frontToBack, Vector2 cursor)
    {
        // A root holding a pressed panel keeps the mouse even when the cursor is elsewhere, so a
        // drag or held button keeps reporting to the panel it started on.
        foreach (var root in frontToBack)
            if (root.Root.PressedPanel is not null) return root;
        foreach (var root in frontToBack)
        {
            // A world root without a cursor on it can't be over the cursor.
            var at = CursorOf(root, cursor);
            if (at.X >= 0 && MayTakeMouse(root) && root.Root.HitTest(at) is not null) return root;
        }
        return null;
    }

    static RootPanel[] ScreenRoots(RootEntry[] frontToBack) => frontToBack.Where(r => !r.IsWorld).Select(r => r.Root).ToArray();

    void MoveMouse(RootEntry[] frontToBack, Vector2 cursor)
    {
        var root = MouseRoot(frontToBack, cursor);
        foreach (var r in frontToBack)
        {
            // Every root that isn't the mouse root is told the cursor is at -1,-1, so it loses its
            // hover.
            var at = r == root ? CursorOf(r, cursor) : new(-1, -1);
            // When the position is unchanged, hover is still updated, because panels may have
            // moved underneath the cursor.
            if (r.Root.MousePosition != at) r.Root.ProcessMouseMove(at);
            else r.Root.UpdateHover();
            TrackHover(r);
        }
        _drag.Move(ScreenRoots(frontToBack), cursor);
    }

    /// <summary>Works out which panels a root's pointer enters and leaves since the last move, and sends the game their events.</summary>
    void TrackHover(RootEntry r)
    {
        // Where the hovered chain still matches the last one from the bottom up.
        int common = 0;
        var at = r.Root.HoveredPanel;
        // This walks down from the hovered panel, comparing it with the last list. Both lists run
        // from the innermost panel out towards the root.
        while (at is not null and not RootPanel)
        {
            if (common >= r.Hovered.Count || r.Hovered[common] != at) break;
            at = at.Parent; common++;
        }
        // The return is taken only when both chains were walked to the end together.
        if (at is null or RootPanel && common == r.Hovered.Count) return;       // The hovered chain didn't change.
        var now = new List<Panel>();
        for (var p = r.Root.HoveredPanel; p is not null and not RootPanel; p = p.Parent) now.Add(p);
        // A mouseleave goes to each panel that was left, innermost first. A mouseenter then goes
        // to each panel entered, outermost first. Panels the game didn't make are skipped.
        foreach (var old in r.Hovered)
            if (!now.Contains(old) && _ids.TryGetValue(old, out var id))
                _events.Begin(id, "mouseleave").Bool("bubbles", false);
        for (var i = now.Count - 1; i >= 0; i--)
            if (!r.Hovered.Contains(now[i]) && _ids.TryGetValue(now[i], out var id))
                _events.Begin(id, "mouseenter").Bool("bubbles", false);
        r.Hovered.Clear(); r.Hovered.AddRange(now);
    }

    /// <summary>The root a key goes to: the popup the game pinned, else the one with a focused panel, else, by default, a showing popup.</summary>
    RootEntry? KeyRoot(RootEntry[] frontToBack)
    {
        if (_keyRoot != 0 && _keyRoot != uint.MaxValue)
            return _roots.Find(r => r.Id == _keyRoot && r.Layer == PopupLayer);
        if ((_inputFlags & InputFlags.KeyboardAllowed) == 0) return null;
        if (_focusRoot is not null && _roots.Contains(_focusRoot) && _focusRoot.Root.FocusedPanel is not null && ReceivesKeys(_focusRoot))
            return _focusRoot;
        // The first root found with focus becomes the focus root, so later keys go to the same
        // place.
        foreach (var r in frontToBack) if (r.Root.FocusedPanel is not null && ReceivesKeys(r)) { _focusRoot = r; return r; }
        if (_keyRoot == uint.MaxValue)
            foreach (var r in frontToBack) if (r.Layer == PopupLayer && Displays(r.Root)) return r;
        return null;
    }

    FrameOutFlags OutFlags()
    {
        FrameOutFlags flags = FrameOutFlags.None;
        bool popupVisible = _roots.Any(r => r.Layer == PopupLayer && Displays(r.Root));
        // World roots count here only in hover mode. Screen roots count when they are on the HUD
        // or the mouse isn't pinned.
        bool InputRoot(RootEntry r) => r.IsWorld ? r.WorldMode == CursorHover : AnyRoot || r.Layer == HudLayer;
        bool WantsMouse(RootEntry r) => r.Root.PressedPanel is not null
            || CursorOf(r, _cursor).X >= 0 && MayTakeMouse(r) && r.Root.HitTest(CursorOf(r, _cursor)) is not null;
        if (popupVisible) flags |= FrameOutFlags.PopupActive;
        if (_roots.Any(r => InputRoot(r) && WantsMouse(r))) flags |= FrameOutFlags.WantsMouse;
        // The game is told it should pass on the keyboard when an unpinned popup is showing, or
        // when a focused text input sits on an input root.
        if (AnyRoot && popupVisible || _focusRoot is not null && _roots.Contains(_focusRoot) && InputRoot(_focusRoot) && _focusRoot.Root.FocusedPanel is ITextInput)
            flags |= FrameOutFlags.WantsKeyboard;
        if ((_inputFlags & InputFlags.CursorVisible) != 0 && (_drag.Dragging || _roots.Any(r => Overlays.For(r.Root).Topmost() is not null)))
            flags |= FrameOutFlags.EscapeDismisses;
        return flags;
    }

    // The cursor shape for the panel pressed or under the pointer, topmost root first; 0 where there's none.
    int CursorCode()
    {
        Panel? panel = null; { SortRoots(); foreach (var r in _cursorOrder) { panel = r.Root.PressedPanel ?? r.Root.HoveredPanel; if (panel is not null) break; } }
        if (panel is null) return 0;
        // A webview uses the cursor its page reports rather than its computed style.
        string? cursor = panel is WebView web ? web.PageCursor : panel.ComputedStyle.GetObject<string>(StyleProperty.Cursor);
        // A missing or unknown cursor name maps to 2; 0 is returned only when no panel is pressed
        // or hovered.
        return (cursor ?? "").Trim().ToLowerInvariant() switch
        {
            "pointer"                                   => 14,
            "text" or "vertical-text"                   => 3,
            "wait"                                      => 4,
            "progress"                                  => 5,
            "cell" or "crosshair"                       => 6,
            "nw-resize" or "se-resize" or "nwse-resize" => 8,
            "ne-resize" or "sw-resize" or "nesw-resize" => 9,
            "e-resize" or "w-resize" or "ew-resize" or "col-resize" => 10,
            "n-resize" or "s-resize" or "ns-resize" or "row-resize" => 11,
            "move" or "grab" or "grabbing" or "all-scroll" => 12,
            "no-drop" or "not-allowed"                  => 13,
            _                                           => 2,
        };
    }

    /// <summary>Whether a root has a child that is neither being deleted nor hidden.</summary>
    static bool Displays(RootPanel root) => root.Children.Any(c => !c.IsDeleting && !c.IsDeleted
        && c.ComputedStyle.GetEnumValue(StyleProperty.Visibility, 0) != (int)Visibility.Hidden);

    // Passes a panel's event on to the game, addressed to the nearest panel the game made, with the popover that
    // panel is in, if any, as its boundary.
    void OnRootEvent(PanelEvent e)
    {
        var panel = e.Target;
        while (panel is not null && !_ids.ContainsKey(panel)) panel = panel.Parent;        // Up to the nearest panel the game made.
        if (panel is null || !_ids.TryGetValue(panel, out var panelId)) return;
        uint boundary = 0;
        // Only the innermost popover the game made is used as the boundary.
        for (var p = panel; p is not null && boundary == 0; p = p.Parent)
            if (p is Popover && _ids.TryGetValue(p, out var popoverId)) boundary = popoverId;

        switch (e.Name)
        {
            case "ondismiss":
                _events.Begin(panelId, "dismiss").Bool("bubbles", false); break;
            case "onclose":
                _events.Begin(panelId, "close").Bool("bubbles", false); break;
            // A range's change, with its first row counted from one.
            case "onrange":
            {
                var range = (RangePanelEvent)e;
                // "first" has one added so it counts from one; "last" is passed through unchanged.
                // For example, First 0 and Last 9 are sent as 1 and 9.
                _events.Begin(panelId, "range").Num("first", range.First + 1).Num("last", range.Last).Bool("bubbles", false);
                break;
            }
            // A drag's event, where it was relative to the panel and on the screen, and the panel at its other end: the drop
            // target for dragend, the source for the others.
            case "ondragstart": case "ondragend": case "ondrag": case "ondragenter": case "ondragleave": case "ondrop":
            {
                var drag = (DragPanelEvent)e;
                var name = e.Name.Substring(2);
                // The position is made relative to the panel and divided by its root's scale. For
                // example, screen x 300 on a panel at x 100 with scale 2 gives x 100.
                var result = Begin(name).Num("x", (drag.Screen.X - panel.Box.Rect.X) / Scale(panel)).Num("y", (drag.Screen.Y - panel.Box.Rect.Y) / Scale(panel))
                    .Num("screenx", drag.Screen.X).Num("screeny", drag.Screen.Y);
                var target = drag.Other;
                while (target is not null && !_ids.ContainsKey(target)) target = target.Parent;
                // The other panel is reported as its nearest game-made ancestor. If there is none,
                // the field is left out.
                if (target is not null) result.Num(name == "dragend" ? "panel:dropTarget" : "panel:source", _ids[target]);
                if (name == "dragend") result.Bool("dropped", drag.Dropped);
                if (name is "dragenter" or "dragleave" or "drop") result.Bool("bubbles", false);
                break;
            }
            case "onmouseup": case "onclick": case "onmousedown": case "onrightclick": case "onmiddleclick":
            {
                var mouse = (MousePanelEvent)e;
                Begin(e.Name.Substring(2)).Str("button", mouse.Button is MouseButton.Right ? "right" : mouse.Button is MouseButton.Middle ? "middle"
                                    : mouse.Button is MouseButton.Back ? "back" : mouse.Button is MouseButton.Forward ? "forward" : "left")
                                 .Num("x", (mouse.ScreenPosition.X - panel.Box.Rect.X) / Scale(panel))
                                 .Num("y", (mouse.ScreenPosition.Y - panel.Box.Rect.Y) / Scale(panel));
                break;
            }
            case "onmousewheel":
                Begin("wheel").Num("delta", ((MousePanelEvent)e).WheelDelta);
                break;

            case "onkeydown": case "onkeyup":
            {
                var key = (KeyPanelEvent)e;
                // Panel-generated key events, tooltip dismissal, FocusNavigation, may exist without a physical key.
                if (_currentKeyCode == 0) break;
                Begin(e.Name.Substring(2)).Num("key", _currentKeyCode).Bool("ctrl", (key.Modifiers & KeyModifiers.Control) != 0)
                    .Bool("shift", (key.Modifiers & KeyModifiers.Shift) != 0).Bool("alt", (key.Modifiers & KeyModifiers.Alt) != 0)
                    .Bool("repeating", _currentKeyRepeat);
                break;
            }

            case "onfocus": case "onblur":
                Begin(e.Name.Substring(2)).Bool("bubbles", false); break;

            case "onchange":
            {
                var change = Begin("change");
                switch (e.Value)
                {
                    case bool on: change.Bool("value", on); break;
                    // Every numeric kind is sent as a double, converted with the invariant
                    // culture.
                    case float or double or int: change.Num("value", Convert.ToDouble(e.Value, CultureInfo.InvariantCulture)); break;
                    case null: break;
                    default: change.Str("value", e.Value.ToString() ?? ""); break;
                }
                break;
            }

            case "onpause": case "onended": case "onplay":
                Begin(e.Name.Substring(2)).Bool("bubbles", false); break;

            case "onsubmit":
                Begin("submit").Str("value", e.Value?.ToString() ?? ""); break;
        }

        EventWriter Begin(string name)
        {
            var writer = _events.Begin(panelId, name);
            // The boundary field appears only when the panel sits inside a game-made popover.
            return boundary == 0 ? writer : writer.Num("__boundary", boundary);
        }
    }

    static string Kebab(string name)
    {
        var text = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) text.Append('-');
            text.Append(char.ToLowerInvariant(name[i]));
        }
        return text.ToString();
    }

    static float Scale(Panel p) { var scale = p.FindRootPanel()?.Scale; return scale is > 0 ? scale.Value : 1f; }

    // --- commands ---

    void Apply(ReadOnlySpan<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // Each command has a 12-byte header: op (u16), an unused u16, id (u32) and payload
            // size (u32). A header or payload that runs past the end throws, which stops the whole
            // buffer.
            if (offset + 12 > buffer.Length) throw new InvalidOperationException($"command stream truncated at byte {offset}");
            var header = new CommandReader(buffer.Slice(offset, 12));
            var op = (Op)header.U16();
            _ = header.U16();
            var id = header.U32();
            // A size of 2³¹ or more wraps to a negative number and is rejected.
            var size = (int)header.U32();
            if (size < 0 || offset + 12 + size > buffer.Length) throw new InvalidOperationException($"command stream truncated at byte {offset}");

            var r = new CommandReader(buffer.Slice(offset + 12, size));
            // The offset is advanced before the command runs, so a failing command still leaves
            // the stream aligned on the next one.
            offset += 12 + size;

            try { Execute(op, id, ref r); }
            catch (Exception e) { Prism.Diagnostics.Log.Warning($"prism: {op} on panel {id}: {e.Message}\n"); }
        }
    }

    /// <summary>The panel a handle names, or null.</summary>
    internal Panel? PanelFor(uint id) => _panels.GetValueOrDefault(id);

    Panel Get(uint id) => _panels.TryGetValue(id, out var panel) ? panel : throw new CommandException("no such panel");

    void Execute(Op op, uint id, ref CommandReader r)
    {
        switch (op)
        {
            case Op.CreateRoot:
                CreateRoot(id);
                break;

            case Op.SetRootOptions:
            {
                var root = _roots.Find(x => x.Id == id) ?? throw new CommandException("not a root");
                // An unknown layer value becomes the HUD. _rootsVersion is bumped because the
                // layer affects all three orders.
                var layer = r.U8(); root.Layer = layer is HudLayer or PopupLayer or WorldLayer or OverlayLayer ? layer : HudLayer; _rootsVersion++;
                var scale = r.F32();
                // A world root scales by its resolution; a scale of 0 makes any other root scale itself to fit.
                root.Root.AutoScale = scale == 0 && !root.IsWorld;
                // This reads IsWorld after the layer was just set, so a root moved onto the world
                // layer takes its WorldResolution rather than the given scale.
                root.Root.ScaleMultiplier = root.IsWorld ? root.WorldResolution : scale > 0 ? scale : 1f;
                break;
            }

            case Op.SetRootOrder:
            {
                var root = _roots.Find(x => x.Id == id && x.Layer is HudLayer or OverlayLayer) ?? throw new CommandException("not a hud or overlay root");
                root.Order = r.I32(); _rootsVersion++;
                break;
            }

            case Op.SetWorldOptions:        // width, height, resolution: the size of a world root's space and the scale it's
            {                               // laid out at.
                var root = _roots.Find(x => x.Id == id && x.IsWorld) ?? throw new CommandException("not a world root");
                var width = r.F32(); var height = r.F32(); var resolution = r.F32();
                // The world size is clamped to 1 through 4096 on each axis, and the resolution to
                // 0.25 through 4. For example, a resolution of 10 becomes 4.
                root.WorldSize = new(Math.Clamp(width, 1, 4096), Math.Clamp(height, 1, 4096));
                root.WorldResolution = Math.Clamp(resolution, 0.25f, 4);
                root.Root.AutoScale = false; root.Root.ScaleMultiplier = root.WorldResolution;
                break;
            }

            case Op.SetWorldCursor:         // Where the cursor is on a world root's own space, or not at all, and what a click there would do.
            {
                var root = _roots.Find(x => x.Id == id && x.IsWorld) ?? throw new CommandException("not a world root");
                var x = r.F32(); var y = r.F32(); root.WorldMode = r.U8();
                // A negative coordinate or mode none puts the cursor off the root at -1,-1. Only
                // an x of -1 or more is treated as on the root elsewhere.
                root.WorldCursor = x >= 0 && y >= 0 && root.WorldMode != CursorNone ? new(x, y) : new(-1, -1);
                break;
            }

            case Op.CreatePanel:
            {
                var parent = r.U32(); var panel = Create(r.Str());
                // The panel is tracked before being attached. If the parent handle is bad, the
                // throw leaves the new panel tracked but without a parent.
                Track(id, panel);
                if (panel is ICustomPainted painted) _painted[id] = painted;
                Get(parent).AddChild(panel, -1);
                break;
            }

            case Op.SetParent:
            {
                var panel = Get(id); var parent = Get(r.U32()); var index = r.I32();
                // Without this check the tree could form a cycle, or a root could end up nested
                // inside another root.
                if (panel is RootPanel || panel == parent || parent.IsAncestor(panel))
                    throw new CommandException("can't parent a panel to itself, its descendant, or move a root");
                // A negative index means the end. For a move within the same parent, the last
                // valid index is one less, because the panel already counts among the children.
                if (panel.Parent == parent) parent.SetChildIndex(panel, index < 0 ? parent.ChildrenCount - 1 : Math.Min(index, parent.ChildrenCount - 1));
                else parent.AddChild(panel, index < 0 ? -1 : Math.Min(index, parent.ChildrenCount));
                break;
            }

            case Op.Remove:
            {
                var instant = r.U8() != 0;
                var panel = Get(id); Forget(panel);
                // Forget runs before Delete, so no handle is left pointing to a deleted panel.
                if (panel is RootPanel gone) { _roots.RemoveAll(x => x.Root == gone); _rootsVersion++; }
                panel.Delete(instant);
                break;
            }

            case Op.AddClass: Get(id).AddClass(r.Str()); break;
            case Op.RemoveClass: Get(id).RemoveClass(r.Str()); break;
            case Op.SetClass: { var name = r.Str(); Get(id).SetClass(name, r.U8() != 0); break; }

            case Op.SetStyle:
            {
                var property = r.Str(); var value = r.Str();
                if (!Get(id).Style.Set(property, value)) throw new CommandException($"unknown style property or bad value: {property}: {value}");
                break;
            }
            case Op.ClearStyle: Get(id).Style.Set(r.Str(), "unset"); break;       // unset puts a property back to inheritance, the same path a stylesheet's unset does.
            case Op.SetInlineStyle: Get(id).Style.SetInline(r.Str()); break;

            case Op.AddStyleSheet:
            {
                var path = r.Str();
                var sheet = StyleSheetLibrary.Load(path);
                if (sheet is null) throw new CommandException($"style sheet not found: {path}");
                Get(id).AddStyleSheet(sheet);
                break;
            }
            case Op.AddStyleSheetText:                   // A sheet given as text, registered under a path of this panel's own.
            {
                // The sheet is registered under the panel's id, so the same name on different
                // panels doesn't collide.
                var key = $"panel/{id}/{r.Str()}";
                if (!StyleSheetLibrary.RegisterVirtual(key, r.Str())) throw new CommandException($"bad sheet name: {key}");
                Get(id).AddStyleSheet(StyleSheetLibrary.Load(key)!);
                break;
            }

            // A sheet the game registers under a path, for loading by that path later.
            case Op.RegisterStyles:
            {
                var path = r.Str(); var content = r.Str();
                if (!StyleSheetLibrary.RegisterVirtual(path, content)) throw new CommandException($"invalid style sheet path: {path}");
                break;
            }

            // One of the game's own images, named by the same absolute path a stylesheet names another by.
            case Op.RegisterImage:
            {
                var path = r.Str(); var bytes = r.Bytes().ToArray();
                if (!_images.Register(path, bytes)) throw new CommandException($"invalid image path: {path}");
                break;
            }

            // A shader the game defines by name, for panels to use through `prism-shader://` keys.
            case Op.RegisterShader:
            {
                var name = r.Str(); var source = r.Str();
                // Shader names must be 1 to 128 characters.
                if (name.Length == 0 || name.Length > Host.Shaders.ShaderLibrary.MaxNameLength) throw new CommandException($"invalid shader name: {name}");
                _shaders.Define(name, source);
                break;
            }

            // Which material texture a material image backs.
            case Op.SetMaterialImage:
            {
                var imageId = r.I32(); var handle = r.I32(); var targetWidth = r.I32(); var targetHeight = r.I32(); var viewWidth = r.I32(); var viewHeight = r.I32();
                _images.SetMaterialTarget(imageId, handle, targetWidth, targetHeight, viewWidth, viewHeight);
                break;
            }

            // A character pinned to a family of its own, ahead of every other; an empty family removes the pin.
            case Op.SetGlyphOverride:
            {
                var codepoint = r.I32(); var family = r.Str();
                if (_text is not null)
                {
                    if (!_text.Fonts.SetGlyphOverride(codepoint, family.Length == 0 ? null : family))
                        throw new CommandException($"glyph override not set: U+{codepoint:X4} (a character from U+0020, a family name of at most 256 characters, at most 4096 overrides)");
                    _glyphOverridesChanged = true;
                }
                break;
            }

            // The family colored emoji are drawn from; an empty one removes it.
            case Op.SetEmojiFont:
            {
                var family = r.Str();
                if (_text is not null)
                {
                    if (!_text.Fonts.SetEmojiFamily(family.Length == 0 ? null : family))
                        throw new CommandException("emoji font not set: a family name of at most 256 characters expected");
                    _glyphOverridesChanged = true;
                }
                break;
            }

            // The folder name the image cache goes under; an empty one means none.
            case Op.SetCacheDirectory:
            {
                var name = r.Str();
                if (!_images.SetCacheName(name.Length == 0 ? null : name)) throw new CommandException("cache directory not set: one folder name expected (at most 64 letters, digits, '.', '_' or '-')");
                break;
            }

            case Op.SetPaint:
            {
                var data = r.Bytes();
                var panel = Get(id) as ICustomPainted ?? throw new CommandException("panel was not created for custom painting");
                panel.Painting.SetShapes(data);
                break;
            }

            case Op.LoadFonts:
            {
                var count = r.U32(); var paths = new List<string>();
                // At most 256 paths are read, whatever count is given.
                for (uint i = 0; i < count && i < 256; i++) paths.Add(r.Str());
                _text?.LoadGameFonts(paths, Prism.Host.Native.Exports.ReadFile);
                break;
            }

            case Op.SetOption:
            {
                var name = r.Str(); var value = r.Str();
                if (name == "animated_avatars") _images.AnimatedAvatars = value == "1" || value == "true";
                break;
            }

            case Op.SetText:
            {
                var text = r.Str();
                switch (Get(id))
                {
                    case Label label: label.Text = text; break;
                    case Button button: button.Text = text; break;
                    default: throw new CommandException("not a text panel");
                }
                break;
            }

            case Op.SetValue:
            {
                var value = r.Str();
                switch (Get(id))
                {
                    case TextEntry entry: entry.Value = value; break;
                    case Checkbox box: box.Checked = value == "true" || value == "1"; break;
                    case Slider slider: slider.SetProperty("value", value); break;
                    case Select select: select.SetProperty("value", value); break;
                    default: throw new CommandException("panel has no value");
                }
                break;
            }

            case Op.SetAttribute:
            case Op.SetProperty:
            {
                var name = r.Str();
                var value = r.Str();
                var panel = Get(id);
                if (op == Op.SetProperty && panel is TextEntry entry && name == "placeholder") { entry.Placeholder = value; break; }
                if (op == Op.SetProperty && panel is WebView webInput && name == "webtextinput") { SetWebTextInput(webInput, value); break; }
                if (op == Op.SetProperty && panel is WebView web && name == "webcursor") { web.PageCursor = value; break; }
                if (op == Op.SetProperty && name == "acceptkeys") { panel.AcceptsKeyInput = value == "true" || value == "1"; break; }
                if (op == Op.SetProperty && panel is Popover popover && name == "anchor")
                {
                    // Setting an anchor panel clears the anchor point; a handle that can't be
                    // parsed or isn't known leaves the popover unanchored.
                    popover.AnchorPoint = null;          // Anchoring to a panel drops an anchor point given before.
                    popover.Anchor = uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var anchor) && _panels.TryGetValue(anchor, out var target) ? target : null;
                    break;
                }
                // With no cursor on screen, the anchor point is cleared.
                if (op == Op.SetProperty && panel is Popover point && name == "anchorpoint" && value == "cursor") { point.AnchorPoint = _cursor.X >= 0 ? _cursor : null; break; }
                if (op == Op.SetProperty && name is "draggable" or "dragghost")
                {
                    var on = value == "true" || value == "1";
                    if (name == "draggable") { panel.Draggable = on; panel.SetAttribute("draggable", on ? "" : null); }
                    else panel.DragGhost = on;
                    break;
                }
                if (op == Op.SetProperty && name == "scrollintoview") { panel.ScrollIntoView(); break; }
                if (op == Op.SetProperty && name == "vindex") { panel.VirtualIndex = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ? index : -1; break; }
                if (op == Op.SetProperty && name == "dragtype") { panel.DragType = value.Trim(); break; }
                // An empty list sets DropTypes to null. The drag controller is told either way, so
                // it picks up the change.
                if (op == Op.SetProperty && name == "droptypes") { var names = value.Split(' ', StringSplitOptions.RemoveEmptyEntries); panel.DropTypes = names.Length == 0 ? null : [.. names]; _drag.NoteTarget(panel); break; }
                panel.SetProperty(name, value);
                break;
            }

            case Op.Focus:
                // Focus for id 0 clears focus on every root but leaves _focusRoot unchanged.
                if (id == 0) foreach (var entry in _roots) entry.Root.SetFocus(null);      // No one's focus.
                else
                {
                    var panel = Get(id);
                    var root = _roots.Find(x => x.Root == panel.FindRootPanel());
                    // Focus requires the single-focus invariant, a panel focused in one root while another keeps one is the state
                    // that delivers a key to the wrong place, so the roots that aren't getting it let theirs go.
                    foreach (var other in _roots)
                        if (other != root) other.Root.SetFocus(null);
                    if (root is not null) root.Root.SetFocus(panel);
                    // A panel that isn't under a tracked root sets _focusRoot to null.
                    _focusRoot = root;
                }
                break;

            default:
                // An unknown op throws, which Apply logs; the rest of the buffer still runs.
                throw new CommandException($"unknown command {(ushort)op}");
        }
    }

    // --- panels ---

    /// <summary>A new root on the HUD layer with the default sheets, tracked under the id.</summary>
    PrismRoot CreateRoot(uint id)
    {
        // A root carries its own stylesheet, panels nested anywhere inside find it and its element styles the way the game's
        // own UI's do, nothing of the game's theme arrives beyond what it set itself.
        var root = new PrismRoot();
        root.AddStyleSheet(PrismDefaultStyles.Sheet);
        root.AddStyleSheet(Prism.Host.Input.InputGlyph.DefaultSheet);
        RefreshTextures(root);
        root.Sink = OnRootEvent;
        root.PlaySound = sound => _events.Begin(0, "sound").Str("sound", sound);
        if (_text is not null) root.TextEngine = _text.Engine;
        Track(id, root);
        // The serial only ever increases, so when layer and order are equal, a later root sorts
        // above an earlier one.
        _roots.Add(new(root, id) { Serial = ++_rootSerial }); _rootsVersion++;
        return root;
    }

    /// <summary>A new root on the popup layer, with AutoScale off and the given scale.</summary>
    internal RootPanel AddRoot(uint id, float scale)
    {
        var root = CreateRoot(id);
        // _roots[^1] is the entry that CreateRoot just added.
        _roots[^1].Layer = PopupLayer; _rootsVersion++;
        SetRootScale(root, scale);
        return root;
    }

    /// <summary>Keeps a root at this screen size.</summary>
    internal void SetRootSize(RootPanel root, Vector2 size)
    {
        var entry = _roots.Find(x => x.Root == root);
        if (entry is not null) entry.ScreenSize = size;
    }

    /// <summary>Forgets a root and its panels, takes it out of the sort and the focus, and deletes it.</summary>
    internal void RemoveRoot(RootPanel root)
    {
        Forget(root);
        _roots.RemoveAll(x => x.Root == root); _rootsVersion++;
        // The focus root is cleared here; otherwise keys would keep going to the removed root.
        if (_focusRoot is not null && _focusRoot.Root == root) _focusRoot = null;
        root.Delete(true);
    }

    /// <summary>The scale a root with AutoScale off runs at this many pixels per unit.</summary>
    internal static void SetRootScale(RootPanel root, float scale)
    {
        root.AutoScale = false;
        root.ScaleMultiplier = scale > 0 ? scale : 1f;
    }

    static Panel Create(string type) => type switch
    {
        // Each kind of element's own class, not a Panel with stylesheet selectors stacked on it by the game.
        "Label" => new PrismLabel(),
        "Image" => new Image(),
        "TextEntry" => new TextEntry(),
        "Button" => new PrismButton(),
        "ScrollPanel" => new ScrollPanel(),
        "Checkbox" => new Checkbox(),
        "Slider" => new Slider(),
        "Movie" => new Movie(),
        "ModelPanel" => new ModelPanel(),
        "WebView" => new WebView(),
        "Popover" => new Popover(),
        "Menu" => new Menu(),
        "MenuOption" => new MenuOption(),
        "Select" => new Select(),
        "VirtualList" => new VirtualList(),
        "Window" => new Window(),
        "ScreenSpace" => new ScreenSpace(),
        "InputGlyph" => new Prism.Host.Input.InputGlyph(),
        // Panels the game paints itself.
        "Panel+paint" => new PaintedPanel(),
        "Label+paint" => new PaintedLabel(),
        "Button+paint" => new PaintedButton(),
        _ => new Panel(),
    };

    /// <summary>Reports a size change on every custom-painted panel, the way the game's own custom layout catches up with where its panel is now.</summary>
    void ReportPaintSizes()
    {
        foreach (var (id, painted) in _painted)
        {
            var panel = (Panel)painted;
            if (panel.IsDeleted || !panel.StyleComputedOnce) continue;
            var scale = Scale(panel);
            // The size is converted to the game's units and rounded to the nearest half. For
            // example, 301 pixels at scale 2 reports 150.5. An event is sent only when this
            // rounded size changes.
            var size = new Vector2(MathF.Round(panel.Box.Rect.Width / scale * 2) / 2, MathF.Round(panel.Box.Rect.Height / scale * 2) / 2);
            if (size == painted.Painting.ReportedSize) continue;
            painted.Painting.ReportedSize = size;
            _events.Begin(id, "paint").Num("w", size.X).Num("h", size.Y).Bool("bubbles", false);
        }
    }

    static void FontsChanged(Panel p)
    {
        if (p is Label label) label.FontsChanged();
        foreach (var child in p.Children) FontsChanged(child);
    }

    /// <summary>The game's panels that it paints itself, by handle.</summary>
    readonly Dictionary<uint, ICustomPainted> _painted = [];

    void Track(uint id, Panel panel)
    {
        _panels[id] = panel;
        _ids[panel] = id;
        // The callback holds on to the handle, so the web view's input stays tied to the id it was
        // tracked under.
        if (panel is WebView web) web.Input = (kind, x, y, data, text) => WebInput(id, kind, x, y, data, text);
    }

    /// <summary>A web view's own input, passed on to the game with the key being handled and the modifiers held.</summary>
    void WebInput(uint id, WebInputKind kind, int x, int y, int data, string? text)
    {
        // A key event only goes on while a key is being routed.
        if ((kind is WebInputKind.KeyDown or WebInputKind.KeyUp) && _currentKeyCode == 0) return;
        // Mouse events go out with key 0, whereas key events always carry the key being routed.
        var writer = _events.Begin(id, "webinput").Num("kind", (int)kind).Num("x", x).Num("y", y).Num("data", data)
            .Num("key", _currentKeyCode).Num("mods", (int)_modifiers).Bool("repeating", _currentKeyRepeat);
        if (text is not null) writer.Str("text", text);
    }

    /// <summary>Whether a web view's page has a text field focused, and, where four parts are given, where its caret is.</summary>
    static void SetWebTextInput(WebView web, string value)
    {
        var parts = value.Split(' ');
        // A part that is missing or can't be parsed reads as 0.
        int Part(int i) => i < parts.Length && int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        web.WantsTextInput = Part(0) != 0;
        // The caret is set only when four parts are present; otherwise it keeps its last value.
        if (parts.Length >= 4) web.PageCaret = new(Part(1), Part(2), Part(3));
    }

    void Forget(Panel panel)
    {
        var stack = new Stack<Panel>([panel]);
        while (stack.Count > 0)
        {
            var p = stack.Pop();
            // Every descendant is forgotten along with the panel, so no handle outlives its
            // subtree.
            if (_ids.Remove(p, out var id)) { _panels.Remove(id); _painted.Remove(id); }
            foreach (var child in p.Children) stack.Push(child);
        }
    }

    // The handles the inspector names objects by: each object keeps one number as long as it lives, and the session holds it
    // only weakly, so handing out a handle never keeps anything alive.
    readonly ConditionalWeakTable<object, StrongBox<int>> _handleOf = new();
    readonly Dictionary<int, WeakReference<object>> _handles = [];

    int HandleOf(object o)
    {
        if (_handleOf.TryGetValue(o, out var box)) return box.Value;
        box = new StrongBox<int>(++_nextHandle);
        _handleOf.Add(o, box);
        _handles[box.Value] = new WeakReference<object>(o);
        return box.Value;
    }

    T? FromHandle<T>(uint handle) where T : class
        => _handles.TryGetValue((int)handle, out var weak) && weak.TryGetTarget(out var o) ? o as T : null;

    /// <summary>Drops the handles of objects that are gone, once there are many; the table of the objects' boxes is weak
    /// itself and needs no sweep.</summary>
    void PruneHandles()
    {
        // Dead weak references are swept only once there are 4096 handles, so the table stays
        // small without sweeping on every query.
        if (_handles.Count < 4096) return;
        foreach (var handle in _handles.Where(h => !h.Value.TryGetTarget(out _)).Select(h => h.Key).ToList())
            _handles.Remove(handle);
    }

    static bool IsInspectorQuery(QueryKind kind) => kind >= QueryKind.InspectTree && kind <= QueryKind.InspectEdit;

    /// <summary>One of the debug inspector's queries: the tree of panels, a panel's state, the panel at a point, the panel to
    /// mark, or an edit; null for what isn't one of these or can't be answered.</summary>
    string? Inspect(QueryKind kind, uint handle, string argument)
    {
        switch (kind)
        {
            case QueryKind.InspectTree:
                return InspectTree();
            case QueryKind.InspectDescribe:
            {
                var panel = FromHandle<Panel>(handle);
                return panel is not null && !panel.IsDeleted ? Describe(panel) : null;
            }
            case QueryKind.InspectPanelAt:
                return InspectPanelAt(argument);
            case QueryKind.InspectHighlight:
                return InspectHighlight(handle);
            case QueryKind.InspectEdit:
                return InspectEdit(handle, argument);
            default:
                return null;
        }
    }

    /// <summary>Sets the panel to mark, or none for handle 0; "gone" where the handle's panel no longer exists.</summary>
    string InspectHighlight(uint handle)
    {
        _highlight = handle == 0 ? null : FromHandle<Panel>(handle) is { IsDeleted: false } panel ? panel : null;
        // Handle 0 clears the mark and returns "ok"; a stale handle returns "gone".
        return _highlight is null && handle != 0 ? "gone" : "ok";
    }

    /// <summary>An edit from the inspector: a class switched on a panel, or a style property set or unset on the panel or on
    /// one of its rules; "ok", or the error's text.</summary>
    string InspectEdit(uint handle, string argument)
    {
        var panel = FromHandle<Panel>(handle);
        if (panel is null || panel.IsDeleted) return "error: the panel is gone";
        JsonElement json;
        try { json = JsonDocument.Parse(argument).RootElement; }
        catch (JsonException e) { return "error: " + e.Message; }
        var op = json.TryGetProperty("op", out var opEl) ? opEl.GetString() ?? "" : "";
        if (op == "class")
        {
            var name = json.GetProperty("name").GetString() ?? "";
            if (name.Length == 0 || name.Contains(' ')) return "error: not a class name";
            // A missing or false "on" removes the class.
            if (json.TryGetProperty("on", out var on) && on.GetBoolean()) panel.AddClass(name);
            else panel.RemoveClass(name);
            return "ok";
        }
        if (op != "style" && op != "unset") return "error: unknown edit " + op;
        // A rule of 0, or no rule given, edits the panel's own inline styles.
        var rule = json.TryGetProperty("rule", out var ruleEl) ? ruleEl.GetUInt32() : 0;
        StyleBlock? block = null;
        if (rule != 0)
        {
            block = FromHandle<StyleBlock>(rule);
            if (block is null) return "error: the rule is gone";
        }
        Styles where = block?.Styles ?? panel.Style;
        var property = (json.TryGetProperty("prop", out var propEl) ? propEl.GetString() ?? "" : "").Trim();
        if (property.Length == 0) return "error: no property";
        bool touched;
        if (op == "style")
        {
            var value = json.TryGetProperty("value", out var valueEl) ? valueEl.GetString() ?? "" : "";
            touched = where.Set(property, value);
            if (!touched) return $"error: {property}: {value} isn't valid";
        }
        else touched = Unset(where, property);
        if (!touched) return "error: unknown property " + property;
        // A change of a rule reaches every panel its sheet styles, not only the one it was handled on.
        if (block is not null) foreach (var r in _roots) r.Root.InvalidateSheets();
        return "ok";
    }

    /// <summary>Takes a property out of a set of styles: a custom property, a shorthand's longhands, or a single property;
    /// false where there's nothing of that name.</summary>
    static bool Unset(Styles styles, string property)
    {
        if (property.StartsWith("--", StringComparison.Ordinal))
            return styles.CustomProperties is { } custom && custom.Remove(property) && Touched(styles);
        property = StyleSheetParser.GetPropertyFromAlias(property.ToLowerInvariant());
        // Any deferred value for the property is dropped too, so it can't come back the next time
        // styles are applied.
        styles.Deferred?.RemoveAll(d => string.Equals(d.Property, property, StringComparison.OrdinalIgnoreCase));
        var longhands = Styles.LonghandsOf(property);
        if (longhands is not null)
        {
            foreach (var longhand in longhands) styles.Unset(longhand);
            return Touched(styles);
        }
        var info = StylePropertyInfo.Find(property);
        if (info is null) return false;
        styles.Unset(info.Property);
        return Touched(styles);
    }

    static bool Touched(Styles styles)
    {
        styles.Touch();
        return true;
    }

    /// <summary>Draws the inspector's mark over the panel a query said to show, where that's on this root and visible.</summary>
    void DrawInspectorHighlight(RootEntry entry)
    {
        if (_highlight is null) return;
        // A deleted panel clears the mark for good, so it isn't looked up again.
        if (_highlight.IsDeleted) { _highlight = null; return; }
        if (_highlight.FindRootPanel() != entry.Root || !_highlight.IsVisibleInTree) return;
        UiInspector.DrawHighlight(entry.DrawList, _highlight);
    }

    /// <summary>Every panel of every root in draw order, parents before their children, as JSON for the inspector.</summary>
    string InspectTree()
    {
        PruneHandles();
        var nodes = new List<UiPanelNode>();
        var buffer = new ArrayBufferWriter<byte>(64 * 1024);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("nodes");
            foreach (var entry in DrawOrder())
            {
                nodes.Clear();
                // Each root's snapshot is limited to 50000 nodes.
                UiInspector.Snapshot(entry.Root, nodes, 50000);
                foreach (var node in nodes)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("h", HandleOf(node.Panel));
                    writer.WriteNumber("p", node.Parent);
                    writer.WriteNumber("d", node.Depth);
                    writer.WriteString("t", node.TypeName);
                    writer.WriteString("e", node.ElementName);
                    if (!string.IsNullOrEmpty(node.Id)) writer.WriteString("id", node.Id);
                    if (node.Classes.Length > 0) writer.WriteString("c", node.Classes);
                    var pseudo = Pseudo(node.PseudoClass);
                    if (pseudo.Length > 0) writer.WriteString("ps", pseudo);
                    writer.WriteBoolean("v", node.Visible);
                    WriteRect(writer, "r", node.Rect);
                    if (_ids.TryGetValue(node.Panel, out var id)) writer.WriteNumber("n", id);
                    // Text longer than 80 characters is cut to 80 and an ellipsis is added.
                    if (!string.IsNullOrEmpty(node.Text)) writer.WriteString("x", node.Text.Length > 80 ? node.Text[..80] + "…" : node.Text);
                    if (node.Parent < 0)
                    {
                        writer.WriteNumber("root", entry.Id);
                        writer.WriteString("layer", entry.Layer == PopupLayer ? "popup" : entry.Layer == WorldLayer ? "world" : entry.Layer == OverlayLayer ? "overlay" : "hud");
                        writer.WriteNumber("s", entry.Root.Scale);
                    }
                    writer.WriteEndObject();
                }
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    static string Pseudo(PseudoClass flags)
    {
        if (flags == PseudoClass.None) return "";
        var text = new StringBuilder();
        foreach (var flag in Enum.GetValues<PseudoClass>())
            if (flag != PseudoClass.None && (flags & flag) == flag && BitOperations.IsPow2((uint)flag))
                text.Append(text.Length > 0 ? " " : "").Append(Kebab(flag.ToString()));
        return text.ToString();
    }

    // Coordinates go out rounded to two decimals.
    static void WriteRect(Utf8JsonWriter w, string name, UiRect r)
    {
        w.WriteStartArray(name); w.WriteNumberValue(MathF.Round(r.X, 2)); w.WriteNumberValue(MathF.Round(r.Y, 2));
        w.WriteNumberValue(MathF.Round(r.Width, 2)); w.WriteNumberValue(MathF.Round(r.Height, 2)); w.WriteEndArray();
    }
    static void WriteEdges(Utf8JsonWriter w, string name, Edges e)
    {
        w.WriteStartArray(name); w.WriteNumberValue(MathF.Round(e.Top, 2)); w.WriteNumberValue(MathF.Round(e.Right, 2));
        w.WriteNumberValue(MathF.Round(e.Bottom, 2)); w.WriteNumberValue(MathF.Round(e.Left, 2)); w.WriteEndArray();
    }

    static string Format(StylePropertyInfo info, in StyleValue value)
    {
        if (info.Kind == StyleValueKind.Enum && info.EnumType is not null)
            return Kebab(Enum.ToObject(info.EnumType, (int)value.Number)?.ToString() ?? "");
        return value.Object switch
        {
            ShadowList shadows => shadows.Items.Count == 0 ? "none" : string.Join(", ", shadows.Items.Select(s =>
                FormattableString.Invariant($"{(s.Inset ? "inset " : "")}{s.OffsetX:0.##}px {s.OffsetY:0.##}px {s.Blur:0.##}px {s.Spread:0.##}px {s.Color}"))),
            TransformList t => t.Ops.Count == 0 ? "none" : string.Join(" ", t.Ops.Select(Transform)),
            TransitionList transitions => string.Join(", ", transitions.Items.Select(t => FormattableString.Invariant($"{t.Property} {t.Duration / 1000f:0.###}s {t.TimingFunction}{(t.Delay != 0 ? $" {t.Delay / 1000f:0.###}s" : "")}"))),
            _ => UiInspector.FormatValue(info, value),
        };
    }

    static string Transform(TransformOp op) => op.Kind switch
    {
        TransformOpKind.Translate => $"translate({UiInspector.FormatLength(op.X)}, {UiInspector.FormatLength(op.Y)})",
        TransformOpKind.Scale => FormattableString.Invariant($"scale({op.ScaleX:0.###}, {op.ScaleY:0.###})"),
        TransformOpKind.Rotate => FormattableString.Invariant($"rotate({op.Angle:0.##}deg)"),
        _ => FormattableString.Invariant($"skew({op.X.Value:0.##}deg, {op.Y.Value:0.##}deg)"),
    };

    string? InspectPanelAt(string argument)
    {
        var parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return null;
        // The topmost root first, the way the renderer stacks them.
        foreach (var entry in DrawOrder().Reverse())
        {
            var panel = UiInspector.PanelAt(entry.Root, new(x, y));
            // A hit on the root itself doesn't count, so a transparent root lets the search go on
            // to the roots below it.
            if (panel is not null && panel != entry.Root) return Invariant(HandleOf(panel));
        }
        // "0" means no panel was found; null means the argument wasn't two numbers.
        return "0";
    }
}
