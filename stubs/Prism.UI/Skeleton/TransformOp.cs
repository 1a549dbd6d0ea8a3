// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct TransformOp
{
    public TransformOpKind Kind;
    public Length X;
    public Length Y;
    public float ScaleX;
    public float ScaleY;
    public float Angle;
}
