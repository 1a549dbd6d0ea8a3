// Replacement for Topten.RichTextKit's LineBreaker and LineBreak (see README, "Stand-ins"): UAX #14 in plain
// form: breaks after spaces and hyphens, around CJK ideographs, mandatory after line breaks, and at the end.
using System.Globalization;
using Topten.RichTextKit.Utils;

namespace Topten.RichTextKit;

/// <summary>A break opportunity, in code point indices: the line measured up to
/// <paramref name="PositionMeasure"/> (before trailing spaces) and the next one starting at
/// <paramref name="PositionWrap"/> (after them).</summary>
public readonly record struct LineBreak(int PositionMeasure, int PositionWrap, bool Required);

public sealed class LineBreaker
{
    private int[] _cps = [];

    public void Reset(Slice<int> codePoints) => _cps = codePoints.ToArray();

    public List<LineBreak> GetBreaks(bool mandatoryOnly = false)
    {
        var breaks = new List<LineBreak>();
        int n = _cps.Length, lastWrap = 0;
        void Add(int at, bool required)
        {
            int measure = at;
            while (measure > lastWrap && (IsSpace(_cps[measure - 1]) || IsMandatory(_cps[measure - 1]))) measure--;
            if (required || !mandatoryOnly) breaks.Add(new LineBreak(measure, at, required));
            lastWrap = at;
        }
        for (int i = 0; i < n; i++)
        {
            int cp = _cps[i];
            if (IsMandatory(cp))
            {
                // CR LF is one line break.
                if (!(cp == '\r' && i + 1 < n && _cps[i + 1] == '\n')) Add(i + 1, true);
                continue;
            }
            if (i + 1 == n) break;
            int next = _cps[i + 1];
            // A break never comes before a space or a line break: the line takes them along.
            if (IsSpace(next) || IsMandatory(next)) continue;
            bool opportunity = IsSpace(cp)
                || cp is 0x2010 or 0x2013 or 0x00AD or 0x200B or 0x3000
                || cp == '-' && !char.IsAsciiDigit((char)next)
                || (IsIdeograph(cp) || IsIdeograph(next)) && !NoBreakBefore(next) && !NoBreakAfter(cp);
            if (opportunity) Add(i + 1, false);
        }
        if (n > 0 && lastWrap != n) Add(n, false);
        return breaks;
    }

    private static bool IsSpace(int cp) => cp is ' ' or '\t';

    private static bool IsMandatory(int cp) => cp is '\n' or '\r' or 0x0B or 0x0C or 0x85 or 0x2028 or 0x2029;

    private static bool IsIdeograph(int cp) => cp is >= 0x2E80 and <= 0x2FFF or >= 0x3040 and <= 0x30FF
        or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xAC00 and <= 0xD7AF
        or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x3FFFF;

    /// <summary>Closing punctuation, joiners and marks stay with what comes before them.</summary>
    private static bool NoBreakBefore(int cp) => cp is ',' or '.' or '!' or '?' or ':' or ';' or 0x3001 or 0x3002
        or 0xFF01 or 0xFF0C or 0xFF0E or 0xFF1A or 0xFF1B or 0xFF1F or 0x30FC or 0x200D or >= 0xFE00 and <= 0xFE0F
        || Category(cp) is UnicodeCategory.ClosePunctuation or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>Opening punctuation stays with what comes after it.</summary>
    private static bool NoBreakAfter(int cp) => Category(cp) is UnicodeCategory.OpenPunctuation
        or UnicodeCategory.InitialQuotePunctuation || cp == 0x200D;

    private static UnicodeCategory Category(int cp) => cp is >= 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF)
        ? CharUnicodeInfo.GetUnicodeCategory(cp) : UnicodeCategory.OtherNotAssigned;
}
