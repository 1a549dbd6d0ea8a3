// Replacement for Topten.RichTextKit's Bidi and BidiData (see README, "Stand-ins"): UAX #9 in plain form,
// with strong types from the right-to-left script ranges, numbers and neutrals, and no explicit embeddings.
using System.Globalization;
using Topten.RichTextKit.Utils;

namespace Topten.RichTextKit;

/// <summary>The text a <see cref="Bidi"/> pass resolves.</summary>
public sealed class BidiData
{
    internal int[] CodePoints = [];
    internal sbyte ParagraphLevel;

    /// <summary>A paragraph level of 2 takes each paragraph's level from its first strong character.</summary>
    public void Init(Slice<int> codePoints, sbyte paragraphEmbeddingLevel)
    {
        CodePoints = codePoints.ToArray();
        ParagraphLevel = paragraphEmbeddingLevel;
    }
}

public sealed class Bidi
{
    private enum Kind : byte { L, R, EN, AN, N, NSM, B }

    public Slice<sbyte> ResolvedLevels { get; private set; } = new([]);

    public void Process(BidiData data)
    {
        int[] cps = data.CodePoints;
        var kinds = Array.ConvertAll(cps, Classify);
        var levels = new sbyte[cps.Length];
        // P1: each paragraph, ended by a paragraph separator, is resolved on its own.
        for (int start = 0; start < cps.Length;)
        {
            int end = start;
            while (end < cps.Length && kinds[end] != Kind.B) end++;
            if (end < cps.Length) end++;
            ResolveParagraph(cps, kinds, levels, start, end, data.ParagraphLevel);
            start = end;
        }
        ResolvedLevels = new Slice<sbyte>(levels);
    }

    private static void ResolveParagraph(int[] cps, Kind[] kinds, sbyte[] levels, int start, int end, sbyte given)
    {
        // P2/P3: the first strong character sets the level when none is given.
        sbyte level = given;
        if (level is not (0 or 1))
        {
            level = 0;
            for (int i = start; i < end; i++)
                if (kinds[i] is Kind.L or Kind.R) { level = (sbyte)(kinds[i] == Kind.R ? 1 : 0); break; }
        }
        Kind outer = level == 1 ? Kind.R : Kind.L;
        var types = kinds[start..end];

        // W1: a mark takes the type of the character before it. W7: a number after L is L.
        Kind strong = outer;
        for (int i = 0; i < types.Length; i++)
        {
            if (types[i] == Kind.NSM) types[i] = i == 0 ? outer : types[i - 1] == Kind.B ? Kind.N : types[i - 1];
            if (types[i] is Kind.L or Kind.R) strong = types[i];
            else if (types[i] == Kind.EN && strong == Kind.L) types[i] = Kind.L;
        }

        // N1/N2: neutrals between two runs of one direction take it (numbers count as R), others
        // take the paragraph's direction.
        for (int i = 0; i < types.Length; i++)
        {
            if (types[i] is not (Kind.N or Kind.B)) continue;
            int j = i;
            while (j < types.Length && types[j] is Kind.N or Kind.B) j++;
            Kind before = i == 0 ? outer : Direction(types[i - 1]);
            Kind after = j == types.Length ? outer : Direction(types[j]);
            for (int k = i; k < j; k++) types[k] = before == after ? before : outer;
            i = j - 1;
        }

        // I1/I2, then L1: separators and the whitespace before them or at the end go back to the
        // paragraph level.
        for (int i = 0; i < types.Length; i++)
            levels[start + i] = (sbyte)(level + (level == 0
                ? types[i] switch { Kind.R => 1, Kind.EN or Kind.AN => 2, _ => 0 }
                : types[i] == Kind.R ? 0 : 1));
        for (int i = end - 1; i >= start && (kinds[i] == Kind.B || cps[i] is ' ' or '\t'); i--)
            levels[i] = level;
    }

    private static Kind Direction(Kind kind) => kind is Kind.L ? Kind.L : Kind.R;

    private static Kind Classify(int cp)
    {
        if (cp is 0x0A or 0x0D or 0x1C or 0x1D or 0x1E or 0x85 or 0x2029) return Kind.B;
        if (cp == 0x200E) return Kind.L;
        if (cp == 0x200F) return Kind.R;
        if (cp is < 0 or > 0x10FFFF or >= 0xD800 and <= 0xDFFF) return Kind.N;
        bool rtl = cp is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF
            or >= 0x10800 and <= 0x10FFF or >= 0x1E800 and <= 0x1EFFF;
        return CharUnicodeInfo.GetUnicodeCategory(cp) switch
        {
            UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark => Kind.NSM,
            UnicodeCategory.DecimalDigitNumber => cp is >= 0x0660 and <= 0x0669 ? Kind.AN : Kind.EN,
            UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.LetterNumber => rtl ? Kind.R : Kind.L,
            _ => Kind.N,
        };
    }
}
