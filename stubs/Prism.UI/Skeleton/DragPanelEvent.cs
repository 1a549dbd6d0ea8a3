// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class DragPanelEvent : PanelEvent
{
    public Vector2 Screen { get; set; }
    public Panel? Other { get; set; }
    public bool Dropped { get; set; }
}
