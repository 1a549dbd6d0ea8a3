// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public abstract class UiTexture
{
    public abstract int Width { get; }
    public abstract int Height { get; }
}
