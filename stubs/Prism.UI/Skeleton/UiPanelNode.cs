// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct UiPanelNode
{
    public Panel Panel;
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
