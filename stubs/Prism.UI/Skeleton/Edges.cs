// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct Edges
{
    public float Top;
    public float Right;
    public float Bottom;
    public float Left;
}
