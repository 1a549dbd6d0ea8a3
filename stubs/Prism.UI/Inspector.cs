// Stand-in for the Prism UI engine: what its debug inspector reads of the panels.
using System.Globalization;
using System.Numerics;

namespace Prism.UI;

/// <summary>One panel as the inspector's tree lists it.</summary>
public struct UiPanelNode
{
    public Panel Panel;
    /// <summary>The index of the parent's node; -1 for the root.</summary>
    public int Parent;
    public int Depth;
    public string TypeName;
    public string ElementName;
    public string? Id;
    public string Classes;
    public PseudoClass PseudoClass;
    public bool Visible;
    public UiRect Rect;
    public string? Text;
}

public static class UiInspector
{
    /// <summary>Adds the root and its panels, parents before their children in draw order, up to limit nodes.</summary>
    public static void Snapshot(RootPanel root, List<UiPanelNode> nodes, int limit) => Add(root, -1, 0, nodes, limit);

    static void Add(Panel panel, int parent, int depth, List<UiPanelNode> nodes, int limit)
    {
        if (nodes.Count >= limit) return;
        var index = nodes.Count;
        nodes.Add(new UiPanelNode
        {
            Panel = panel, Parent = parent, Depth = depth, TypeName = panel.GetType().Name, ElementName = panel.ElementName,
            Id = panel.Id, Classes = string.Join(" ", panel.Classes), PseudoClass = panel.PseudoClass,
            Visible = panel.IsVisibleInTree, Rect = panel.Box.Rect, Text = panel.TextContent,
        });
        foreach (var child in panel.Children) Add(child, index, depth + 1, nodes, limit);
    }

    /// <summary>The topmost panel at a point, the root included.</summary>
    public static Panel? PanelAt(RootPanel root, Vector2 point) => root.Hit(point);

    /// <summary>Marks a panel with a translucent box over it.</summary>
    public static void DrawHighlight(UiDrawList list, Panel panel)
        => list.Add(new UiQuad { Mode = UiQuadMode.Box, Rect = panel.Box.Rect, Transform = Matrix3x2.Identity, Clip = UiDrawList.NoClip, Color = new UiColor(0.25f, 0.55f, 1f, 0.35f) });

    /// <summary>A computed value as CSS text.</summary>
    public static string FormatValue(StylePropertyInfo info, in StyleValue value) => value.Kind switch
    {
        StyleValueKind.Length => FormatLength(value.Length),
        StyleValueKind.Color => value.Color.ToString(),
        StyleValueKind.String => value.String ?? "",
        StyleValueKind.Object => value.Object?.ToString() ?? "none",
        _ => Number(value.Number),
    };

    public static string FormatLength(Length length) => length.Unit switch
    {
        LengthUnit.Auto => "auto",
        LengthUnit.Percent => Number(length.Value) + "%",
        LengthUnit.Em => Number(length.Value) + "em",
        _ => Number(length.Value) + "px",
    };

    static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
