// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Shadow
{
    public bool Inset { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float Blur { get; set; }
    public float Spread { get; set; }
    public UiColor Color { get; set; }
}
