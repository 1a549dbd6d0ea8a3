// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public record struct TextSpec
{
    public string FontFamily;
    public float FontSize;
    public int FontWeight;
    public bool Italic;
    public float LineHeight;
    public float LetterSpacing;
    public float WordSpacing;
    public bool TabularNums;
    public bool Ellipsis;
    public WhiteSpace WhiteSpace;
    public WordBreak WordBreak;
    public TextAlign Align;
}
