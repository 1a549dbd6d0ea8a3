// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public static class UiInspector
{
    public static void DrawHighlight(UiDrawList list, Panel panel) => throw new NotImplementedException();
    public static void Snapshot(RootPanel root, List<UiPanelNode> nodes, int limit) => throw new NotImplementedException();
    public static Panel? PanelAt(RootPanel root, Vector2 point) => throw new NotImplementedException();
    public static string FormatValue(StylePropertyInfo info, in StyleValue value) => throw new NotImplementedException();
    public static string FormatLength(Length length) => throw new NotImplementedException();
}
