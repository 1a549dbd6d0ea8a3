// Stand-in for the Prism UI engine: the text types the engine hands to its text engine and reads back.
using System.Text;

namespace Prism.UI;

/// <summary>Lays out one piece of text; maxWidth NaN means no wrapping width.</summary>
public interface ITextEngine
{
    TextLayout Layout(string text, in TextSpec spec, float maxWidth);
}

public abstract class TextEngineBase
{
    /// <summary>
    /// CSS white-space processing: Pre and PreWrap keep the text; Normal and NoWrap collapse every
    /// run of spaces, tabs and line breaks to one space; PreLine collapses spaces and tabs but keeps
    /// line breaks. Collapsed spaces at the start and end of the text and around kept line breaks go.
    /// </summary>
    public static string ProcessWhiteSpace(string text, WhiteSpace whiteSpace)
    {
        if (whiteSpace is WhiteSpace.Pre or WhiteSpace.PreWrap) return text;
        bool keepLines = whiteSpace == WhiteSpace.PreLine;
        var result = new StringBuilder(text.Length);
        bool space = false;
        foreach (char c in text.Replace("\r\n", "\n"))
        {
            if (keepLines && c is '\n' or '\r')
            {
                result.Append('\n');
                space = false;
            }
            else if (c is ' ' or '\t' or '\n' or '\r' or '\f') space = true;
            else
            {
                if (space && result.Length > 0 && result[^1] != '\n') result.Append(' ');
                space = false;
                result.Append(c);
            }
        }
        return result.ToString();
    }
}

public record struct TextSpec
{
    public string FontFamily;
    public float FontSize;
    public int FontWeight;
    public bool Italic;
    /// <summary>Pixels; NaN or 0 means the font's own line height.</summary>
    public float LineHeight;
    public float LetterSpacing;
    public float WordSpacing;
    public bool TabularNums;
    public bool Ellipsis;
    public WhiteSpace WhiteSpace;
    public WordBreak WordBreak;
    public TextAlign Align;
}

public enum WhiteSpace { Normal, Pre, PreWrap, PreLine, NoWrap }

public enum WordBreak { Normal, BreakAll, BreakWord }

public enum TextAlign { Start, Center, End }

public class TextLayout
{
    public string Text = "";
    public TextLine[] Lines = [];
    public int LineCount;
    public PositionedGlyph[] Glyphs = [];
    public int GlyphCount;
    public float Width;
    public float Height;
}

public struct TextLine
{
    public int FirstGlyph, GlyphCount, FirstChar, CharCount;
    public float Top, Baseline, Height, Width;
}

/// <summary>X is the pen position and Y the baseline, in pixels from the layout's top left.</summary>
public struct PositionedGlyph
{
    public GlyphKey Key;
    public float X;
    public float Y;
    public int CharIndex;
    public float Advance;
}

public readonly record struct GlyphKey(int FontId, ushort GlyphIndex, float Size);

/// <summary>Ascent, descent and line gap, here in em.</summary>
public readonly record struct FontMetrics(float Ascent, float Descent, float LineGap);
