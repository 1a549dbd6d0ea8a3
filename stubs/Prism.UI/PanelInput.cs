// Stand-in for the Prism UI engine: the input half of panels and roots (hit testing, hover, presses, wheel, keys, focus, events).
using System.Numerics;

namespace Prism.UI;

public partial class Panel
{
    /// <summary>Takes the focus and keys like a text entry or a button does.</summary>
    public bool AcceptsKeyInput { get; set; }
    public bool Draggable { get; set; }
    public bool DragGhost { get; set; }
    /// <summary>What a drag of this panel carries; drop targets whose DropTypes hold it take it.</summary>
    public string? DragType { get; set; }
    public string[]? DropTypes { get; set; }
    /// <summary>Which row of a virtual list this panel is; -1 for none.</summary>
    public int VirtualIndex { get; set; } = -1;

    /// <summary>Receives the events raised on this panel and on its descendants.</summary>
    protected virtual void OnEvent(PanelEvent e) { }

    /// <summary>Raises an event on this panel: this panel's OnEvent, then each ancestor's up to the root.</summary>
    public void CreateEvent(PanelEvent e)
    {
        e.Target = this;
        for (var p = this; p is not null; p = p.Parent) p.OnEvent(e);
    }

    /// <summary>Scrolls the scroll panels this panel is in so that it shows, its start first where it doesn't fit.</summary>
    public void ScrollIntoView()
    {
        var rect = Box.Rect;
        for (var scroll = Nearest<ScrollPanel>(Parent); scroll is not null; scroll = Nearest<ScrollPanel>(scroll.Parent))
        {
            var view = scroll.Box.Rect;
            var delta = new Vector2(Into(rect.X, rect.Width, view.X, view.Width), Into(rect.Y, rect.Height, view.Y, view.Height));
            scroll.ScrollOffset += delta;
            rect = new UiRect(rect.X - delta.X, rect.Y - delta.Y, rect.Width, rect.Height);
        }

        static float Into(float start, float size, float viewStart, float viewSize)
            => start < viewStart || size > viewSize ? start - viewStart : Math.Max(0, start + size - (viewStart + viewSize));
    }

    /// <summary>The panels under this one, in tree order.</summary>
    internal IEnumerable<Panel> Descendants()
    {
        foreach (var child in Children)
        {
            yield return child;
            foreach (var descendant in child.Descendants()) yield return descendant;
        }
    }

    /// <summary>Whether clicking or Tab gives this panel the focus.</summary>
    internal bool Focusable => this is TextEntry or Button or Checkbox or Slider or Select or WebView || AcceptsKeyInput;

    /// <summary>The panel or its nearest ancestor that is a T.</summary>
    internal static T? Nearest<T>(Panel? panel) where T : Panel
    {
        for (; panel is not null; panel = panel.Parent)
            if (panel is T found) return found;
        return null;
    }

    /// <summary>Whether the panel is the ancestor or inside it.</summary>
    internal static bool IsWithin(Panel? panel, Panel ancestor)
    {
        for (; panel is not null; panel = panel.Parent)
            if (panel == ancestor) return true;
        return false;
    }

    /// <summary>The topmost panel of this subtree the point is on, this panel included (for a displayed panel; the children
    /// last in tree order first, only where the panel doesn't clip them away).</summary>
    internal Panel? Hit(Vector2 point)
    {
        if (IsDeleted || IsDeleting || !Displayed) return null;
        var s = ComputedStyle;
        var r = Box.Rect;
        var inside = point.X >= r.X && point.Y >= r.Y && point.X < r.X + r.Width && point.Y < r.Y + r.Height;
        if (!inside && s.GetEnumValue(StyleProperty.Overflow, 0) != (int)Overflow.Visible) return null;
        for (var i = Children.Count - 1; i >= 0; i--)
            if (Children[i].Hit(point) is { } hit) return hit;
        return inside && s.GetEnumValue(StyleProperty.Visibility, 0) != (int)Visibility.Hidden ? this : null;
    }

    internal static void SetChain(Panel? panel, PseudoClass flag, bool on)
    {
        for (; panel is not null; panel = panel.Parent) panel.SetPseudoClass(flag, on);
    }
}

public partial class RootPanel
{
    Panel? _focused, _pressed, _hovered;
    MouseButton _pressedButton;

    /// <summary>The modifier keys held, as the host last said.</summary>
    public KeyModifiers Modifiers { get; set; }
    /// <summary>Where the cursor is on this root; -1,-1 when it isn't on it.</summary>
    public Vector2 MousePosition { get; private set; } = new(-1, -1);
    public Panel? FocusedPanel => InTree(_focused);
    public Panel? PressedPanel => InTree(_pressed);
    public Panel? HoveredPanel => InTree(_hovered);

    Panel? InTree(Panel? panel) => panel is not null && !panel.IsDeleted && panel.FindRootPanel() == this ? panel : null;

    /// <summary>Moves the focus, with :focus, "onblur" on the panel that had it and "onfocus" on the one that gets it.</summary>
    public void SetFocus(Panel? panel)
    {
        var old = FocusedPanel;
        _focused = panel;
        if (panel == old) return;
        if (old is not null)
        {
            old.SetPseudoClass(PseudoClass.Focus, false);
            old.CreateEvent(new PanelEvent("onblur"));
        }
        if (panel is not null)
        {
            panel.SetPseudoClass(PseudoClass.Focus, true);
            panel.CreateEvent(new PanelEvent("onfocus"));
        }
    }

    /// <summary>The topmost panel at a point, not counting the root itself; null where there is none.</summary>
    public Panel? HitTest(Vector2 point)
    {
        var hit = Hit(point);
        return hit == this ? null : hit;
    }

    public void ProcessMouseMove(Vector2 position)
    {
        MousePosition = position;
        UpdateHover();
        Nearest<Slider>(PressedPanel)?.DragTo(position.X);
        Nearest<WebView>(PressedPanel ?? HoveredPanel)?.Mouse(WebInputKind.MouseMove, position, 0);
    }

    /// <summary>Hovers the panel under the cursor, :hover on it and its ancestors.</summary>
    public void UpdateHover()
    {
        var hit = MousePosition.X < 0 ? null : HitTest(MousePosition);
        if (hit == _hovered) return;
        SetChain(_hovered, PseudoClass.Hover, false);
        _hovered = hit;
        SetChain(hit, PseudoClass.Hover, true);
    }

    /// <summary>
    /// A press focuses the nearest focusable panel under the cursor (or none) and presses the panel under it, with :active and
    /// "onmousedown"; its release raises "onmouseup" on the pressed panel and, when the cursor is still on it, the click.
    /// </summary>
    public void ProcessMouseButton(MouseButton button, bool pressed)
    {
        if (pressed)
        {
            if (PressedPanel is not null) return;
            UpdateHover();
            var target = HoveredPanel;
            var focus = target;
            while (focus is not null && !focus.Focusable) focus = focus.Parent;
            SetFocus(focus);
            if (target is null) return;
            _pressed = target;
            _pressedButton = button;
            SetChain(target, PseudoClass.Active, true);
            target.CreateEvent(new MousePanelEvent("onmousedown", button, MousePosition, 0));
            return;
        }
        if (button != _pressedButton || _pressed is null) return;
        var released = _pressed;
        _pressed = null;
        SetChain(released, PseudoClass.Active, false);
        if (InTree(released) is null) return;
        released.CreateEvent(new MousePanelEvent("onmouseup", button, MousePosition, 0));
        var click = button switch { MouseButton.Left => "onclick", MouseButton.Right => "onrightclick", MouseButton.Middle => "onmiddleclick", _ => null };
        if (click is not null && IsWithin(HitTest(MousePosition), released))
            released.CreateEvent(new MousePanelEvent(click, button, MousePosition, 0));
    }

    /// <summary>"onmousewheel" on the hovered panel; the scroll panel it is in scrolls 50 units a notch.</summary>
    public void ProcessMouseWheel(int delta)
    {
        var target = HoveredPanel;
        if (target is null) return;
        target.CreateEvent(new MousePanelEvent("onmousewheel", MouseButton.Left, MousePosition, delta));
        if (Nearest<ScrollPanel>(target) is { } scroll) scroll.ScrollOffset -= new Vector2(0, delta * 50 * Scale);
    }

    /// <summary>"onkeydown" or "onkeyup" on the focused panel, or on the root when none is.</summary>
    public void ProcessKey(UiKey key, bool pressed, bool repeat)
    {
        (FocusedPanel ?? this).CreateEvent(new KeyPanelEvent(pressed ? "onkeydown" : "onkeyup", key, Modifiers));
    }

    // A high surrogate waiting for its low half.
    char _high;

    /// <summary>A typed character, for the focused text entry or web view; a high surrogate and the low half that follows go as one.</summary>
    public void ProcessChar(char c)
    {
        if (char.IsHighSurrogate(c)) { _high = c; return; }
        var text = _high != 0 && char.IsLowSurrogate(c) ? $"{_high}{c}" : c.ToString();
        _high = '\0';
        switch (FocusedPanel)
        {
            case TextEntry entry: entry.Insert(text); break;
            case WebView web: web.Input?.Invoke(WebInputKind.Char, 0, 0, text.Length == 2 ? char.ConvertToUtf32(text[0], text[1]) : c, text); break;
        }
    }
}
