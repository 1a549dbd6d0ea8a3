// Stand-in for the Prism UI engine: its controls (text, buttons, entries, checkboxes, sliders, selects, images, scrolling, windows, popovers).
using System.Globalization;
using System.Numerics;

namespace Prism.UI;

public class Label : Panel
{
    public string? Text { get; set; }

    protected internal override string? TextContent => Text;

    /// <summary>The fonts changed: the text is measured again.</summary>
    public void FontsChanged() => Layout.MarkDirty();
}

public class Button : Panel
{
    public string? Text { get; set; }

    protected internal override string? TextContent => Text;
}

/// <summary>A panel that takes typed text: what the engine's text input (IME) and caret need of it.</summary>
public interface ITextInput
{
    /// <summary>The text being composed, shown at the caret until it is committed.</summary>
    string? Composition { get; set; }
    int CompositionCaret { get; set; }
    /// <summary>The caret in screen pixels.</summary>
    UiRect CaretRect { get; }
}

/// <summary>
/// A one-line text entry: typing, Backspace, Delete, Left, Right, Home and End edit at the caret, Control+C copies the value and
/// Control+V pastes at the caret through UiClipboard; each edit raises "onchange" with the value, Enter "onsubmit".
/// </summary>
public class TextEntry : Panel, ITextInput
{
    string _value = "";

    public string? Value
    {
        get => _value;
        set { _value = value ?? ""; CaretIndex = _value.Length; }
    }

    public string? Placeholder { get; set; }
    public string? Composition { get; set; }
    public int CompositionCaret { get; set; }
    public int CaretIndex { get; private set; }

    /// <summary>The caret where the laid-out text puts it, a pixel wide and a line high.</summary>
    public UiRect CaretRect
    {
        get
        {
            var content = Box.ContentRect;
            var line = LaidOutText is { LineCount: > 0 } text ? text.Lines[0] : new TextLine { Height = FontPx };
            var index = CaretIndex + (string.IsNullOrEmpty(Composition) ? 0 : CompositionCaret);
            var x = Shown.Length == 0 || LaidOutText is null ? 0 : XOf(LaidOutText, index);
            return new UiRect(content.X + x, content.Y + line.Top, 1, line.Height);
        }
    }

    // Where the glyph of a character starts (the end of the text for its length), from the content box's left.
    static float XOf(TextLayout text, int index)
    {
        float x = 0;
        for (var i = 0; i < text.GlyphCount; i++)
        {
            var g = text.Glyphs[i];
            if (g.CharIndex >= index) return g.X;
            x = g.X + g.Advance;
        }
        return x;
    }

    string Shown => string.IsNullOrEmpty(Composition) ? _value : _value.Insert(CaretIndex, Composition);

    protected internal override string? TextContent => Shown.Length == 0 ? Placeholder : Shown;

    protected override void OnEvent(PanelEvent e)
    {
        switch (e)
        {
            case KeyPanelEvent { Name: "onkeydown" } key:
                Key(key.Key, (key.Modifiers & KeyModifiers.Control) != 0);
                break;
            case MousePanelEvent { Name: "onmousedown" } mouse:
                CaretIndex = IndexAt(mouse.ScreenPosition.X - Box.ContentRect.X);
                break;
        }
    }

    // The character boundary nearest x, from the content box's left.
    int IndexAt(float x)
    {
        if (_value.Length == 0 || LaidOutText is not { } text) return _value.Length;
        for (var i = 0; i < text.GlyphCount; i++)
            if (x < text.Glyphs[i].X + text.Glyphs[i].Advance / 2) return Math.Min(text.Glyphs[i].CharIndex, _value.Length);
        return _value.Length;
    }

    void Key(UiKey key, bool control)
    {
        switch (key)
        {
            case UiKey.Backspace when CaretIndex > 0: Edit(_value.Remove(CaretIndex - 1, 1), CaretIndex - 1); break;
            case UiKey.Delete when CaretIndex < _value.Length: Edit(_value.Remove(CaretIndex, 1), CaretIndex); break;
            case UiKey.Left: CaretIndex = Math.Max(0, CaretIndex - 1); break;
            case UiKey.Right: CaretIndex = Math.Min(_value.Length, CaretIndex + 1); break;
            case UiKey.Home: CaretIndex = 0; break;
            case UiKey.End: CaretIndex = _value.Length; break;
            case UiKey.Enter: DeferredEvents.Post(this, new PanelEvent("onsubmit", _value)); break;
            case UiKey.C when control: UiClipboard.Set?.Invoke(_value); break;
            case UiKey.V when control: Insert(UiClipboard.Get?.Invoke() ?? ""); break;
        }
    }

    /// <summary>Puts typed or pasted text in at the caret.</summary>
    internal void Insert(string text)
    {
        if (text.Length > 0) Edit(_value.Insert(CaretIndex, text), CaretIndex + text.Length);
    }

    void Edit(string value, int caret)
    {
        _value = value;
        CaretIndex = caret;
        DeferredEvents.Post(this, new PanelEvent("onchange", value));
    }
}

/// <summary>A click toggles it, with :checked and "onchange" with the new state.</summary>
public class Checkbox : Panel
{
    bool _checked;

    public bool Checked
    {
        get => _checked;
        set { _checked = value; SetPseudoClass(PseudoClass.Checked, value); }
    }

    protected override void OnEvent(PanelEvent e)
    {
        if (e.Name != "onclick") return;
        Checked = !Checked;
        DeferredEvents.Post(this, new PanelEvent("onchange", Checked));
    }
}

/// <summary>
/// A value between "min" and "max" (0 and 100 unless set) in "step"s (1 unless set; 0 for none): a press or a drag puts it where
/// the pointer is across the slider, the arrow keys step it; a change raises "onchange" with the value.
/// </summary>
public class Slider : Panel
{
    float _value, _min, _max = 100, _step = 1;

    public float Value => _value;

    public override void SetProperty(string name, object? value)
    {
        name = name.ToLowerInvariant();
        if (name is not ("value" or "min" or "max" or "step")) { base.SetProperty(name, value); return; }
        if (!float.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return;
        switch (name)
        {
            case "value": _value = number; break;
            case "min": _min = number; break;
            case "max": _max = number; break;
            default: _step = Math.Max(0, number); break;
        }
        _value = Fit(_value);
    }

    float Fit(float value)
    {
        if (_step > 0) value = _min + MathF.Round((value - _min) / _step) * _step;
        return Math.Clamp(value, _min, Math.Max(_min, _max));
    }

    protected override void OnEvent(PanelEvent e)
    {
        switch (e)
        {
            case MousePanelEvent { Name: "onmousedown", Button: MouseButton.Left } mouse:
                DragTo(mouse.ScreenPosition.X);
                break;
            case KeyPanelEvent { Name: "onkeydown", Key: UiKey.Left or UiKey.Right or UiKey.Up or UiKey.Down } key:
                var step = _step > 0 ? _step : (_max - _min) / 100;
                Change(_value + (key.Key is UiKey.Left or UiKey.Down ? -step : step));
                break;
        }
    }

    /// <summary>Puts the value where x is across the slider.</summary>
    internal void DragTo(float x)
    {
        var rect = Box.Rect;
        if (rect.Width > 0) Change(_min + Math.Clamp((x - rect.X) / rect.Width, 0, 1) * (_max - _min));
    }

    void Change(float value)
    {
        value = Fit(value);
        if (value == _value) return;
        _value = value;
        DeferredEvents.Post(this, new PanelEvent("onchange", value));
    }
}

/// <summary>
/// A choice among its MenuOption children (each one's value is its "value" attribute, else its text): a click on one, or Up
/// and Down, chooses it, with "onchange" with its value.
/// </summary>
public class Select : Panel
{
    public string? Value { get; private set; }

    public override void SetProperty(string name, object? value)
    {
        if (name.Equals("value", StringComparison.OrdinalIgnoreCase)) Value = value?.ToString();
        else base.SetProperty(name, value);
    }

    protected override void OnEvent(PanelEvent e)
    {
        switch (e)
        {
            case { Name: "onclick" } when Nearest<MenuOption>(e.Target) is { } option && option.Parent == this:
                Choose(option);
                break;
            case KeyPanelEvent { Name: "onkeydown", Key: UiKey.Up or UiKey.Down } key:
                var options = Children.OfType<MenuOption>().ToList();
                if (options.Count == 0) break;
                var index = options.FindIndex(o => o.Value == Value) + (key.Key == UiKey.Up ? -1 : 1);
                Choose(options[Math.Clamp(index, 0, options.Count - 1)]);
                break;
        }
    }

    void Choose(MenuOption option)
    {
        if (option.Value == Value) return;
        Value = option.Value;
        DeferredEvents.Post(this, new PanelEvent("onchange", Value));
    }
}

public class Menu : Panel;

public class MenuOption : Panel
{
    /// <summary>The "value" attribute, else the text inside the option.</summary>
    internal string Value => GetAttribute("value") ?? TextOf(this);

    static string TextOf(Panel panel) => panel.TextContent + string.Concat(panel.Children.Select(TextOf));
}

/// <summary>Shows the image its "src" names.</summary>
public class Image : Panel
{
    string? _src;

    public override void SetProperty(string name, object? value)
    {
        name = name.ToLowerInvariant();
        if (name == "src") _src = value?.ToString();
        else base.SetProperty(name, value);
        if (name is "src" or "style") Show(this, _src);
    }

    /// <summary>Shows an image as the panel's background image, or none (again after "style" replaced the inline styles).</summary>
    internal static void Show(Panel panel, string? url)
    {
        if (string.IsNullOrEmpty(url)) panel.Style.Unset(StyleProperty.BackgroundImage);
        else panel.Style.SetObject(StyleProperty.BackgroundImage, new ImageSource(url));
    }
}

/// <summary>Clips and scrolls its content; the mouse wheel and ScrollIntoView scroll it.</summary>
public class ScrollPanel : Panel
{
    public ScrollPanel() => AddStyleSheet(ControlStyles.Sheet);
}

/// <summary>A scroll panel whose rows are its children with a VirtualIndex; "onrange" tells which rows show when that changes.</summary>
public class VirtualList : ScrollPanel
{
    (int First, int Last) _range = (-1, -1);

    protected override void OnPaint(UiDrawList list)
    {
        var view = Box.Rect;
        int first = int.MaxValue, last = -1;
        foreach (var row in Children)
        {
            var r = row.Box.Rect;
            if (row.VirtualIndex < 0 || r.Y + r.Height <= view.Y || r.Y >= view.Y + view.Height || r.X + r.Width <= view.X || r.X >= view.X + view.Width) continue;
            first = Math.Min(first, row.VirtualIndex);
            last = Math.Max(last, row.VirtualIndex);
        }
        if (last < 0 || _range == (first, last)) return;
        _range = (first, last);
        DeferredEvents.Post(this, new RangePanelEvent(first, last + 1));
    }
}

/// <summary>A window: a click on a Button of class "close" inside it raises "onclose".</summary>
public class Window : Panel
{
    protected override void OnEvent(PanelEvent e)
    {
        if (e.Name == "onclick" && Nearest<Button>(e.Target) is { } button && button.HasClass("close") && Nearest<Window>(button) == this)
            DeferredEvents.Post(this, new PanelEvent("onclose"));
    }
}

/// <summary>
/// A panel shown over the others next to its anchor panel or point (placed by Overlays after layout); a press outside it or
/// Escape dismisses it.
/// </summary>
public class Popover : Panel
{
    public Popover() => AddStyleSheet(ControlStyles.Sheet);

    public Panel? Anchor { get; set; }
    /// <summary>A point on the screen to show at, where there is no anchor panel.</summary>
    public Vector2? AnchorPoint { get; set; }

    /// <summary>Raises "ondismiss" and closes the popover.</summary>
    public void RequestDismiss()
    {
        if (IsDeleting || IsDeleted) return;
        CreateEvent(new PanelEvent("ondismiss"));
        Delete(false);
    }

    /// <summary>Puts the popover below its anchor panel (above it where it doesn't fit below) or at its anchor point, inside the root.</summary>
    internal void Place(RootPanel root)
    {
        var box = Box.Rect;
        var screen = root.Box.Rect;
        Vector2 at;
        if (Anchor is { IsDeleted: false } anchor && anchor.FindRootPanel() == root)
        {
            var a = anchor.Box.Rect;
            at = new(a.X, a.Y + a.Height);
            if (at.Y + box.Height > screen.Y + screen.Height && a.Y - box.Height >= screen.Y) at.Y = a.Y - box.Height;
        }
        else if (AnchorPoint is { } point) at = point;
        else return;
        at = Vector2.Clamp(at, new(screen.X, screen.Y),
            new(Math.Max(screen.X, screen.X + screen.Width - box.Width), Math.Max(screen.Y, screen.Y + screen.Height - box.Height)));
        Offset(at - new Vector2(box.X, box.Y));
    }
}

/// <summary>The controls' own default styles, behind any other rule of the same specificity.</summary>
static class ControlStyles
{
    internal static readonly StyleSheet Sheet = Load();

    static StyleSheet Load()
    {
        var sheet = StyleSheet.Parse("""
            scrollpanel, virtuallist { overflow: scroll; }
            popover { position: absolute; }
            screenspace { background-size: 100% 100%; }
            """, "controls.css");
        foreach (var block in sheet.Nodes) block.LoadOrder -= 100_000;
        return sheet;
    }
}

/// <summary>The system clipboard, as the host gives it.</summary>
public static class UiClipboard
{
    public static Func<string?>? Get { get; set; }
    public static Action<string>? Set { get; set; }
}
