// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct PositionedGlyph
{
    public GlyphKey Key;
    public float X;
    public float Y;
    public int CharIndex;
    public float Advance;
}
