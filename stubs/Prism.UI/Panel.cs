// Stand-in for the Prism UI engine: a panel's tree, names, classes, attributes and styles (the core half of Panel).
using System.Numerics;

namespace Prism.UI;

/// <summary>A panel's laid-out box, in screen pixels: Rect is the border box.</summary>
public sealed class PanelBox
{
    public UiRect Rect { get; internal set; }
    public Edges Margin { get; internal set; }
    public Edges Padding { get; internal set; }
    public Edges Border { get; internal set; }
    /// <summary>The border box less border and padding.</summary>
    public UiRect ContentRect => new(Rect.X + Border.Left + Padding.Left, Rect.Y + Border.Top + Padding.Top,
        MathF.Max(0, Rect.Width - Border.Left - Border.Right - Padding.Left - Padding.Right),
        MathF.Max(0, Rect.Height - Border.Top - Border.Bottom - Padding.Top - Padding.Bottom));
}

/// <summary>A panel's layout state. Layout runs over the whole tree each frame; MarkDirty says the panel's inputs changed
/// outside its styles, so its style is computed again too.</summary>
public sealed class PanelLayout
{
    readonly Panel _panel;

    internal PanelLayout(Panel panel) => _panel = panel;

    public void MarkDirty() => _panel.MarkStyleDirty();
}

public partial class Panel
{
    readonly List<Panel> _children = [];
    readonly List<string> _classes = [];
    readonly Dictionary<string, string> _attributes = new(StringComparer.OrdinalIgnoreCase);
    List<StyleSheet>? _sheets;
    List<StyleBlock> _matched = [];
    string? _elementName;
    PseudoClass _pseudo;
    bool _styleDirty = true;

    public Panel()
    {
        Style = new Styles { Owner = this };
        Layout = new PanelLayout(this);
    }

    /// <summary>The panel being painted, while its quads are made.</summary>
    public static Panel? PaintingNow { get; private set; }

    public Panel? Parent { get; private set; }
    public IReadOnlyList<Panel> Children => _children;
    public int ChildrenCount => _children.Count;
    public bool IsDeleting { get; private set; }
    public bool IsDeleted { get; private set; }

    /// <summary>The element name selectors match: the lower-cased type name unless set.</summary>
    public string ElementName
    {
        get => _elementName ??= GetType().Name.ToLowerInvariant();
        set { _elementName = value.ToLowerInvariant(); MarkStyleDirty(); }
    }

    public Styles Style { get; }
    public Styles ComputedStyle { get; } = new();
    public bool StyleComputedOnce { get; private set; }
    public PanelBox Box { get; } = new();
    public PanelLayout Layout { get; }
    /// <summary>The rules that apply to this panel, in cascade order (the last one wins), as of the last style computation.</summary>
    public IReadOnlyList<StyleBlock> MatchedBlocks => _matched;

    public IReadOnlyCollection<string> Classes => _classes;
    public string? Id => GetAttribute("id");

    /// <summary>The pseudo-classes set on the panel, with first-child and last-child from where it stands.</summary>
    public PseudoClass PseudoClass
    {
        get
        {
            var flags = _pseudo;
            if (Parent is { } p)
            {
                if (p._children[0] == this) flags |= PseudoClass.FirstChild;
                if (p._children[^1] == this) flags |= PseudoClass.LastChild;
            }
            return flags;
        }
    }

    public void SetPseudoClass(PseudoClass flag, bool on)
    {
        var flags = on ? _pseudo | flag : _pseudo & ~flag;
        if (flags == _pseudo) return;
        _pseudo = flags;
        MarkStyleDirty();
    }

    /// <summary>Text the core lays out in the content box, measures and paints; null for none.</summary>
    protected internal virtual string? TextContent => null;

    // --- tree ---

    /// <summary>Adds (or moves) a panel among the children at an index; -1 or past the end adds it last.</summary>
    public void AddChild(Panel child, int index)
    {
        if (child == this || IsAncestor(child)) throw new InvalidOperationException("a panel can't be added under itself");
        child.Parent?.Detach(child);
        MarkEnds();
        _children.Insert(index < 0 || index > _children.Count ? _children.Count : index, child);
        child.Parent = this;
        child.IsDeleting = false;
        child.MarkStyleDirty();
        MarkEnds();
    }

    public T AddChild<T>(string classes) where T : Panel, new()
    {
        var child = new T();
        foreach (var name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) child.AddClass(name);
        AddChild(child, -1);
        return child;
    }

    public void SetChildIndex(Panel child, int index)
    {
        if (child.Parent != this) return;
        MarkEnds();
        _children.Remove(child);
        _children.Insert(Math.Clamp(index, 0, _children.Count), child);
        MarkEnds();
    }

    /// <summary>Whether the panel is one of this panel's ancestors.</summary>
    public bool IsAncestor(Panel panel)
    {
        for (var p = Parent; p is not null; p = p.Parent)
            if (p == panel) return true;
        return false;
    }

    /// <summary>The root this panel is under (or is), or null.</summary>
    public RootPanel? FindRootPanel()
    {
        for (Panel? p = this; p is not null; p = p.Parent)
            if (p is RootPanel root) return root;
        return null;
    }

    /// <summary>Deletes the panel and its subtree: at once when instant, else it is deleting until its root's next layout
    /// (there are no outro transitions to wait for). The root then unloads the images no live panel of it uses.</summary>
    public void Delete(bool instant)
    {
        if (IsDeleted) return;
        if (!instant && FindRootPanel() is not null && this is not RootPanel)
        {
            IsDeleting = true;
            return;
        }
        var root = FindRootPanel();
        Parent?.Detach(this);
        MarkDeleted(this);
        root?.UnloadUnused();

        static void MarkDeleted(Panel p)
        {
            p.IsDeleted = true;
            p.IsDeleting = false;
            p.OnDeleted();
            foreach (var c in p._children) MarkDeleted(c);
        }
    }

    /// <summary>The panel was deleted, before the images no live panel uses are unloaded.</summary>
    protected virtual void OnDeleted() { }

    void Detach(Panel child)
    {
        MarkEnds();
        _children.Remove(child);
        child.Parent = null;
        MarkEnds();
    }

    // The first and last children change their :first-child / :last-child.
    void MarkEnds()
    {
        if (_children.Count == 0) return;
        _children[0].MarkStyleDirty();
        _children[^1].MarkStyleDirty();
    }

    /// <summary>Shown: not deleted, under a root, neither it nor an ancestor display: none, and not visibility: hidden.</summary>
    public bool IsVisibleInTree
    {
        get
        {
            if (ComputedStyle.GetEnumValue(StyleProperty.Visibility, 0) == (int)Visibility.Hidden) return false;
            for (Panel? p = this; p is not null; p = p.Parent)
            {
                if (p.IsDeleted || !p.Displayed) return false;
                if (p.Parent is null) return p is RootPanel;
            }
            return false;
        }
    }

    internal bool Displayed => ComputedStyle.GetEnumValue(StyleProperty.Display, 0) != (int)Display.None;

    // --- classes and attributes ---

    public bool HasClass(string name) => _classes.Contains(name);

    public void AddClass(string name) => SetClass(name, true);

    public void RemoveClass(string name) => SetClass(name, false);

    public void SetClass(string name, bool on)
    {
        name = name.Trim();
        if (name.Length == 0 || HasClass(name) == on) return;
        if (on) _classes.Add(name); else _classes.Remove(name);
        MarkStyleDirty();
    }

    public string? GetAttribute(string name) => _attributes.GetValueOrDefault(name);

    /// <summary>Sets an attribute, or removes it when the value is null.</summary>
    public void SetAttribute(string name, string? value)
    {
        if (value is null) _attributes.Remove(name); else _attributes[name] = value;
        if (name.Equals("id", StringComparison.OrdinalIgnoreCase)) MarkStyleDirty();
    }

    /// <summary>class (the whole list), id and style (the whole inline style) are handled here; anything else is an attribute.</summary>
    public virtual void SetProperty(string name, object? value)
    {
        var text = value?.ToString();
        switch (name.ToLowerInvariant())
        {
            case "class":
                foreach (var c in _classes.ToList()) RemoveClass(c);
                foreach (var c in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) AddClass(c);
                break;
            case "style":
                foreach (var (p, _) in Style.Values.ToList()) Style.Unset(p);
                Style.CustomProperties = null;
                Style.Deferred?.Clear();
                Style.SetInline(text ?? "");
                break;
            default:
                SetAttribute(name.ToLowerInvariant(), text);
                break;
        }
    }

    // --- styles ---

    /// <summary>Adds a sheet whose rules apply to this panel and every panel under it.</summary>
    public void AddStyleSheet(StyleSheet sheet)
    {
        _sheets ??= [];
        if (_sheets.Contains(sheet)) return;
        _sheets.Add(sheet);
        MarkStyleDirty();
    }

    /// <summary>The panel's style is computed again (with its subtree) before the next layout.</summary>
    internal void MarkStyleDirty() => _styleDirty = true;

    /// <summary>A replaced image reaches the panel: its paint segment moves on even where its quads look the same.</summary>
    public void ImageChanged() => _repaint = true;

    /// <summary>Computes the styles of this subtree where they changed (all of a subtree under a change), and finishes
    /// panels that were deleting.</summary>
    internal void UpdateStyles(bool force)
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (_children[i].IsDeleting) _children[i].Delete(true);
        if (force || _styleDirty)
        {
            ComputeStyle();
            force = true;
        }
        foreach (var child in _children) child.UpdateStyles(force);
    }

    void ComputeStyle()
    {
        _styleDirty = false;
        StyleComputedOnce = true;
        var parent = Parent?.ComputedStyle;
        var matched = new List<(StyleBlock Block, int Specificity)>();
        for (Panel? p = this; p is not null; p = p.Parent)
            foreach (var sheet in p._sheets ?? [])
                foreach (var block in sheet.Nodes)
                {
                    int best = -1;
                    foreach (var selector in block.Selectors)
                        if (selector.Specificity > best && selector.Matches(this)) best = selector.Specificity;
                    if (best >= 0) matched.Add((block, best));
                }
        _matched = [.. matched.Distinct().OrderBy(m => m.Specificity).ThenBy(m => m.Block.LoadOrder).Select(m => m.Block)];

        var computed = ComputedStyle;
        computed.Clear();
        var sources = _matched.Select(b => b.Styles).Append(Style).ToList();
        Dictionary<string, string>? custom = parent?.CustomProperties is { } inherited ? new(inherited) : null;
        foreach (var s in sources)
            foreach (var (name, value) in s.CustomProperties ?? [])
                (custom ??= [])[name] = value;
        computed.CustomProperties = custom;
        foreach (var s in sources)
        {
            computed.CopyValuesFrom(s);
            foreach (var d in s.Deferred ?? [])
                if (Styles.ResolveVars(d.Value, custom) is { } resolved) computed.Set(d.Property, resolved);
        }
        if (parent is null) return;
        foreach (var info in StylePropertyInfo.All)
            if (info.Inherited && !computed.TryGet(info.Property, out _) && parent.TryGet(info.Property, out var value))
                computed.SetValue(info.Property, value);
    }
}
