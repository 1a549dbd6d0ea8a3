// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct UiRect
{
    public UiRect(float x, float y, float width, float height) { }
    public float X;
    public float Y;
    public float Width;
    public float Height;
}
