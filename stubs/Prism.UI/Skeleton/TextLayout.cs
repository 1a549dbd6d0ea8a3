// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class TextLayout
{
    public string Text;
    public TextLine[] Lines;
    public int LineCount;
    public PositionedGlyph[] Glyphs;
    public int GlyphCount;
    public float Width;
    public float Height;
}
