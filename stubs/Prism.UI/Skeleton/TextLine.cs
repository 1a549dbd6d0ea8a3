// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
namespace Prism.UI;

public struct TextLine
{
    public int FirstGlyph, GlyphCount, FirstChar, CharCount;
    public float Top, Baseline, Height, Width;
}
