// Replacement for Topten.RichTextKit's GraphemeClusterAlgorithm (see README, "Stand-ins"): grapheme
// boundaries (UAX #29) from .NET's StringInfo.
using System.Globalization;
using System.Text;
using Topten.RichTextKit.Utils;

namespace Topten.RichTextKit;

public static class GraphemeClusterAlgorithm
{
    /// <summary>Whether a grapheme cluster starts at code point index <paramref name="position"/>.</summary>
    public static bool IsBoundary(Slice<int> codePoints, int position)
    {
        var text = new StringBuilder(codePoints.Length);
        int target = 0;
        for (int i = 0; i < codePoints.Length; i++)
        {
            int cp = codePoints[i];
            if (cp is >= 0x10000 and <= 0x10FFFF) text.Append(char.ConvertFromUtf32(cp));
            else text.Append((char)cp);
            if (i < position) target = text.Length;
        }
        string s = text.ToString();
        int at = 0;
        while (at < target) at += StringInfo.GetNextTextElementLength(s, at);
        return at == target;
    }
}
