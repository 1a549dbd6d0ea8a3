// Stand-in for the Prism UI engine: the open popovers of a root, and focus navigation.
namespace Prism.UI;

/// <summary>The open popovers of a root (shown, in tree order, the last one topmost).</summary>
public sealed class Overlays
{
    readonly RootPanel _root;

    Overlays(RootPanel root) => _root = root;

    public static Overlays For(RootPanel root) => new(root);

    List<Popover> Open() => [.. _root.Descendants().OfType<Popover>().Where(p => !p.IsDeleting && p.IsVisibleInTree)];

    /// <summary>Places each popover next to its anchor.</summary>
    public void AfterLayout()
    {
        foreach (var popover in Open()) popover.Place(_root);
    }

    /// <summary>A press landed on a panel (or on none of this root's): the popovers it is outside of are dismissed, topmost first.</summary>
    public void PointerDown(Panel? inside)
    {
        var open = Open();
        for (var i = open.Count - 1; i >= 0; i--)
            if (!Panel.IsWithin(inside, open[i])) open[i].RequestDismiss();
    }

    public Popover? Topmost() => Open().LastOrDefault();
}

public static class FocusNavigation
{
    /// <summary>The focusable panel after the focused one in tree order (before it, backwards), wrapping round; null where there is none.</summary>
    public static Panel? Next(RootPanel root, bool backwards)
    {
        var panels = root.Descendants().Where(p => p.Focusable && !p.IsDeleting && p.IsVisibleInTree).ToList();
        if (panels.Count == 0) return null;
        var index = root.FocusedPanel is { } focused ? panels.IndexOf(focused) : -1;
        if (index < 0) return backwards ? panels[^1] : panels[0];
        return panels[(index + (backwards ? panels.Count - 1 : 1)) % panels.Count];
    }
}
