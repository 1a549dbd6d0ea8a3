// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Popover : Panel
{
    public Panel? Anchor { get; set; }
    public Vector2? AnchorPoint { get; set; }
    public void RequestDismiss() => throw new NotImplementedException();
}
