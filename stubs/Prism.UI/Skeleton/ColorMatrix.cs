// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct ColorMatrix
{
    public Vector4 R;
    public Vector4 G;
    public Vector4 B;
    public float Alpha;
}
