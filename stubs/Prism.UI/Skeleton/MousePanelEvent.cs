// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class MousePanelEvent : PanelEvent
{
    public MouseButton Button { get; set; }
    public Vector2 ScreenPosition { get; set; }
    public float WheelDelta { get; set; }
}
