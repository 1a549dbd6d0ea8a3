// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct FilterOp
{
    public FilterOpKind Kind;
    public Length OffsetX;
    public Length OffsetY;
    public Length Radius;
    public UiColor Color;
}
