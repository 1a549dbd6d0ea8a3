using System.Collections.Concurrent;
using HarfBuzzSharp;
using Prism.Text.Fonts;
using Prism.UI;
using Topten.RichTextKit;
using Topten.RichTextKit.Utils;
using Buffer = HarfBuzzSharp.Buffer;

namespace Prism.Text.Layout;

/// <summary>
/// A complete text engine: font fallback (per code point, with emoji sequences
/// taken whole), bidi run segmentation, UAX#14 line breaking with grapheme-aware
/// emergency wrapping, and HarfBuzz shaping of each run. Results are cached in
/// two generations under a lock. A font registration changes which fonts answer,
/// so the cache clears when the font library's version moves.
/// </summary>
public sealed class ShapingTextEngine(FontLibrary fonts) : ITextEngine
{
    private readonly FontLibrary _fonts = fonts;

    private const int GenerationSize = 8192;
    private Dictionary<(string, TextSpec, float), TextLayout> _cache = new();
    private Dictionary<(string, TextSpec, float), TextLayout> _previous = new();
    private readonly Lock _lock = new();
    private int _fontVersion = -1;
    private readonly ConcurrentDictionary<(int, string), Coverage> _coverage = new();

    [ThreadStatic] private static Bidi? t_bidi;
    [ThreadStatic] private static BidiData? t_bidiData;
    [ThreadStatic] private static LineBreaker? t_breaker;

    public TextLayout Layout(string text, in TextSpec spec, float maxWidth)
    {
        // The width key is rounded to a quarter unit, so widths that differ by less than that
        // share one cache entry. For example, 100.13 becomes round(400.52) / 4 = 100.25. NaN,
        // meaning no wrapping width, stays NaN, which as a key equals only NaN.
        float key = float.IsNaN(maxWidth) ? float.NaN : MathF.Round(maxWidth * 4f) / 4f;
        lock (_lock)
        {
            // Fallback choices and the emoji coverage results both depend on which fonts are
            // registered, so all three caches must be dropped together when the version moves.
            if (_fontVersion != _fonts.Version)
            {
                _cache.Clear();
                _previous.Clear();
                _coverage.Clear();
                _fontVersion = _fonts.Version;
            }
            if (_cache.TryGetValue((text, spec, key), out var hit)) return hit;
            // A hit in the older generation is moved into the current one, so entries still in use
            // survive the next flip.
            if (_previous.Remove((text, spec, key), out hit))
            {
                Store((text, spec, key), hit);
                return hit;
            }
        }
        // The layout runs outside the lock, so two threads can both miss and both lay out the same
        // key; the later Store simply overwrites the earlier one. The layout uses the rounded key
        // rather than maxWidth, so the cached result is exactly what any width in that bucket
        // would get.
        var layout = DoLayout(text, spec, key);
        lock (_lock)
            Store((text, spec, key), layout);
        return layout;
    }

    /// <summary>Caller holds the lock. </summary>
    private void Store((string, TextSpec, float) key, TextLayout layout)
    {
        // Flip the two generations rather than clearing one: the working set
        // survives a sweep.
        if (_cache.Count >= GenerationSize)
        {
            (_previous, _cache) = (_cache, _previous);
            _cache.Clear();
        }
        _cache[key] = layout;
    }

    // ------------------------------------------------------------------

    private TextLayout DoLayout(string rawText, TextSpec spec, float maxWidth)
    {
        string text = TextEngineBase.ProcessWhiteSpace(rawText, spec.WhiteSpace);
        var autoBreak = !float.IsNaN(maxWidth) && !spec.Ellipsis
            && spec.WhiteSpace is WhiteSpace.Normal or WhiteSpace.PreWrap or WhiteSpace.PreLine;
        float size = spec.FontSize;
        var primary = _fonts.Select(spec.FontFamily, spec.FontWeight, spec.Italic);
        // When no primary font resolves, the metrics fall back to 0.8 em of ascent and 0.2 em of
        // descent.
        float ascent = (primary?.MetricsEm.Ascent ?? 0.8f) * size;
        float descent = (primary?.MetricsEm.Descent ?? 0.2f) * size;
        float gap = (primary?.MetricsEm.LineGap ?? 0f) * size;
        float lineHeight = float.IsNaN(spec.LineHeight) || spec.LineHeight <= 0f
            ? ascent + descent + gap : spec.LineHeight;
        // This is the distance from the top of the line to the baseline, with the extra line
        // height split evenly above and below. For example, with a line height of 24, an ascent of
        // 12.8 and a descent of 3.2, the result is (24 - 16) / 2 + 12.8 = 16.8.
        float baseline = (lineHeight - (ascent + descent)) * 0.5f + ascent;

        if (primary is null || text.Length == 0)
            return Empty(text, lineHeight, text.Length == 0 ? 0 : 1);

        var (codepoints, cpStart) = CodePoints(text);
        var levels = BidiLevels(codepoints);
        var runs = Itemize(text, codepoints, cpStart, levels, primary, in spec);

        var glyphs = new List<ShapedGlyph>(text.Length);
        var features = Features(in spec);
        for (int r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            run.FirstGlyph = glyphs.Count;
            Shape(text, ref run, r, size, features, glyphs);
            run.GlyphCount = glyphs.Count - run.FirstGlyph;
            runs[r] = run;
        }
        ApplySpacing(text, in spec, glyphs);

        // Per-character advance, for line breaking.
        var charAdvance = new float[text.Length + 1];
        // Every glyph's advance is added at its cluster's first UTF-16 index. The other characters
        // of a multi-character cluster keep 0, so summing over any character range gives the width
        // of whole clusters only.
        foreach (var g in glyphs) charAdvance[g.Cluster] += g.Advance;

        var lines = BreakLines(text, codepoints, cpStart, charAdvance,
            autoBreak ? maxWidth : float.NaN, spec.WordBreak,
            keepSpaces: spec.WhiteSpace is WhiteSpace.Pre or WhiteSpace.PreWrap);

        if (spec.Ellipsis && !float.IsNaN(maxWidth) && lines.Count == 1 && lines[0].Width > maxWidth + 0.01f)
            (text, glyphs, runs, lines) = Ellipsize(text, glyphs, runs, charAdvance, maxWidth,
                primary, size, features);

        float width = lines.Count == 0 ? 0f : lines.Max(l => l.Width);
        // Alignment is measured against maxWidth when one is given, otherwise against the widest
        // line. A negative width counts as 0.
        float boxWidth = float.IsNaN(maxWidth) ? width : MathF.Max(maxWidth, 0f);

        // ----- emit -----
        var layout = new TextLayout
        {
            Text = text,
            Lines = new TextLine[lines.Count],
            LineCount = lines.Count,
        };
        var positioned = new List<PositionedGlyph>(glyphs.Count);
        float top = 0f;
        for (int li = 0; li < lines.Count; li++)
        {
            var (first, limit, lineWidth) = lines[li];
            float x = spec.Align switch
            {
                TextAlign.Center => (boxWidth - lineWidth) * 0.5f,
                TextAlign.End => boxWidth - lineWidth,
                _ => 0f,
            };
            int lineStart = positioned.Count;

            // Visual order: a line holds runs from several embedding levels, and
            // reversing a right-to-left run alone would reorder Latin-with-Arabic
            // as badly as no reordering at all.
            foreach (var (runIndex, fragmentFirst, fragmentLimit) in VisualFragments(runs, glyphs, first, limit))
            {
                var run = runs[runIndex];
                bool rtl = (run.Level & 1) != 0;
                // Fragment glyphs are in logical order, so a right-to-left fragment is walked
                // backwards to place its glyphs from left to right.
                for (int i = 0; i < fragmentLimit - fragmentFirst; i++)
                {
                    var g = glyphs[rtl ? fragmentLimit - 1 - i : fragmentFirst + i];
                    positioned.Add(new PositionedGlyph
                    {
                        Key = new GlyphKey(run.Font.Id, g.Glyph, size),
                        X = x + g.OffsetX,
                        Y = top + baseline - g.OffsetY,
                        CharIndex = g.Cluster,
                        Advance = g.Advance,
                    });
                    x += g.Advance;
                }
            }
            layout.Lines[li] = new TextLine
            {
                FirstGlyph = lineStart, GlyphCount = positioned.Count - lineStart,
                FirstChar = first, CharCount = limit - first,
                Top = top, Baseline = top + baseline, Height = lineHeight, Width = lineWidth,
            };
            top += lineHeight;
        }
        layout.Glyphs = positioned.ToArray();
        layout.GlyphCount = layout.Glyphs.Length;
        layout.Width = width;
        layout.Height = top;
        return layout;
    }

    private static TextLayout Empty(string text, float lineHeight, int lines)
    {
        var layout = new TextLayout { Text = text, LineCount = lines, Lines = new TextLine[lines], Height = lineHeight * lines };
        if (lines > 0) layout.Lines[0] = new TextLine { CharCount = text.Length, Height = lineHeight };
        return layout;
    }

    // ---------------- text preparation ----------------

    /// <summary>Code points, and the UTF-16 index where each starts.</summary>
    private static (int[] Codepoints, int[] Starts) CodePoints(string text)
    {
        var cps = new List<int>(text.Length);
        var starts = new List<int>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            starts.Add(i);
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                cps.Add(char.ConvertToUtf32(text[i], text[i + 1]));
                i++;
            }
            else cps.Add(text[i]);
        }
        return (cps.ToArray(), starts.ToArray());
    }

    private static sbyte[] BidiLevels(int[] cps)
    {
        t_bidi ??= new Bidi();
        t_bidiData ??= new BidiData();
        t_bidiData.Init(new Slice<int>(cps), 2);
        t_bidi.Process(t_bidiData);
        return t_bidi.ResolvedLevels.ToArray();
    }

    /// <summary>A code point that has no glyph of its own and joins its neighbour
    /// — a combining mark, a variation selector, a skin tone, a joiner, a tag.</summary>
    private static bool Attaches(int cp)
    {
        if (cp == 0x200C || cp == EmojiSequences.Zwj
            || cp is >= 0xFE00 and <= 0xFE0F or >= 0xE0100 and <= 0xE01EF
                    or >= 0x1F3FB and <= 0x1F3FF or >= 0xE0020 and <= 0xE007F)
            return true;
        var category = UnicodeFunctions.Default.GetGeneralCategory(cp);
        return category is UnicodeGeneralCategory.NonSpacingMark
            or UnicodeGeneralCategory.SpacingMark
            or UnicodeGeneralCategory.EnclosingMark;
    }

    // ---------------- font fallback ----------------

    /// <summary>Splits the text into runs of one font, one bidi level and one
    /// script: attaching code points ride with the one before them, emoji
    /// sequences take the font found for them whole, and every other code point
    /// takes an override, the primary font or a fallback.</summary>
    private List<Run> Itemize(string text, int[] cps, int[] cpStart, sbyte[] levels,
        FontInstance primary, in TextSpec spec)
    {
        var fontOf = EmojiSequenceFonts(text, cps, cpStart, primary, in spec);
        var runs = new List<Run>();
        FontInstance? prev = null;
        Script prevScript = Script.Unknown;
        for (int i = 0; i < cps.Length; i++)
        {
            int cp = cps[i];
            FontInstance font;
            // The order of precedence is: emoji-sequence font, then the font of the previous code
            // point for attaching marks, then the primary font for tab and line breaks, then an
            // override, then the primary font, and finally a fallback.
            if (fontOf?[i] is { } whole) font = whole;
            else if (prev != null && Attaches(cp)) font = prev;
            else if (cp is 0x09 or 0x0A or 0x0D) font = primary;
            else
            {
                if (_fonts.Override(cp, spec.FontWeight, spec.Italic) is { } chosen) font = chosen;
                else if (primary.HasGlyph(cp)) font = primary;
                else font = _fonts.Fallback(cp, spec.FontWeight, spec.Italic, primary) ?? primary;
            }

            var script = UnicodeFunctions.Default.GetScript(cp);
            // Common, Inherited and Unknown code points take the script of the previous code
            // point, so punctuation and spaces do not split a run.
            if (script == Script.Common || script == Script.Inherited || script == Script.Unknown) script = prevScript;

            int start = cpStart[i];
            int end = i + 1 < cps.Length ? cpStart[i + 1] : text.Length;
            // A newline, and whatever follows one, starts a new run.
            bool newRun = runs.Count == 0 || cp == 0x0A
                || text[runs[^1].End - 1] == '\n' || font != runs[^1].Font
                || levels[i] != runs[^1].Level
                || (script != runs[^1].Script && runs[^1].Script != Script.Unknown && script != Script.Unknown);
            if (newRun)
                runs.Add(new Run { Start = start, End = end, Font = font, Level = levels[i], Script = script });
            else
            {
                var last = runs[^1];
                last.End = end;
                // A run that began with an unresolved script takes the first real script that
                // joins it.
                if (last.Script == Script.Unknown) last.Script = script;
                runs[^1] = last;
            }
            prev = font;
            prevScript = script;
        }
        return runs;
    }

    /// <summary>Each code point of a recognized emoji sequence gets one font: an
    /// override, else the first emoji candidate that draws the sequence as one
    /// glyph, else the first that draws it in parts, else the primary font or a
    /// fallback for the sequence's first code point.</summary>
    private FontInstance[]? EmojiSequenceFonts(string text, int[] cps, int[] cpStart,
        FontInstance primary, in TextSpec spec)
    {
        var sequences = EmojiSequences.Find(cps);
        if (sequences.Count == 0) return null;

        var fontOf = new FontInstance[cps.Length];
        List<FontInstance>? candidates = null;
        foreach (var sequence in sequences)
        {
            var font = _fonts.Override(cps[sequence.Start], spec.FontWeight, spec.Italic);
            if (font == null && sequence.EmojiPresentation)
            {
                int from = cpStart[sequence.Start];
                // The sequence end is an exclusive code point index; at the end of the array it
                // maps to the end of the text.
                int to = sequence.End < cps.Length ? cpStart[sequence.End] : text.Length;
                var whole = text[from..to];
                if (candidates == null)
                {
                    candidates = _fonts.EmojiCandidates(spec.FontWeight, spec.Italic);
                    // A color primary font is tried first, so its own emoji are preferred to those
                    // of other candidates.
                    if (primary.File.IsColor && !candidates.Contains(primary))
                        candidates.Insert(0, primary);
                }
                FontInstance? parts = null;
                foreach (var candidate in candidates)
                {
                    // Coverage is cached per font id and sequence string until the font library's
                    // version changes.
                    var coverage = _coverage.GetOrAdd((candidate.Id, whole),
                        key => Measure(candidate, key.Item2));
                    if (coverage == Coverage.Whole) { font = candidate; break; }
                    if (coverage == Coverage.Parts) parts ??= candidate;
                }
                font ??= parts;
            }
            font ??= primary.HasGlyph(cps[sequence.Start])
                ? primary
                : _fonts.Fallback(cps[sequence.Start], spec.FontWeight, spec.Italic, primary) ?? primary;
            for (int i = sequence.Start; i < sequence.End; i++) fontOf[i] = font;
        }
        return fontOf;
    }

    /// <summary>Joiners, variation selectors and tags. Coverage of a sequence
    /// counts only the glyphs of its other code points.</summary>
    private static bool IsInvisible(int cp) =>
        cp is 0x200C or EmojiSequences.Zwj or EmojiSequences.Vs15 or EmojiSequences.Vs16
            or EmojiSequences.CancelTag || EmojiSequences.IsTag(cp);

    private static Coverage Measure(FontInstance font, string sequence)
    {
        using var buffer = new Buffer();
        buffer.AddUtf16(sequence);
        buffer.GuessSegmentProperties();
        font.Font.Shape(buffer);
        int letters = 0;
        foreach (var info in buffer.GlyphInfos)
        {
            var offset = (int)info.Cluster;
            int cp = char.IsSurrogatePair(sequence, offset)
                ? char.ConvertToUtf32(sequence, offset)
                : sequence[offset];
            if (IsInvisible(cp)) continue;
            // Glyph 0 is the missing-glyph glyph. If any visible code point maps to it, the font
            // cannot draw the sequence at all.
            if (info.Codepoint == 0) return Coverage.None;
            letters++;
        }
        // Exactly one visible glyph means the font drew the whole sequence as a ligature. More
        // than one means it drew the sequence as separate pieces.
        return letters == 1 ? Coverage.Whole : letters > 1 ? Coverage.Parts : Coverage.None;
    }

    /// <summary>How much of a sequence one font can draw.</summary>
    private enum Coverage : byte { None, Parts, Whole }

    // ---------------- shaping ----------------

    private static Feature[] Features(in TextSpec spec)
    {
        var list = new List<Feature>();
        if (spec.TabularNums) list.Add(Feature.Parse("tnum"));
        if (spec.LetterSpacing != 0f)
        {
            // Ligatures must not survive a letter-spacing change (CSS rule).
            list.Add(Feature.Parse("liga=0"));
            list.Add(Feature.Parse("clig=0"));
        }
        return list.ToArray();
    }

    private static void Shape(string text, ref Run run, int runIndex, float size,
        Feature[] features, List<ShapedGlyph> output)
    {
        // A lone newline is not shaped.
        if (run.End - run.Start == 1 && text[run.Start] == '\n') return;

        using var buffer = new Buffer();
        buffer.AddUtf16(text, run.Start, run.End - run.Start);
        buffer.Direction = (run.Level & 1) != 0 ? Direction.RightToLeft : Direction.LeftToRight;
        if (run.Script != Script.Unknown) buffer.Script = run.Script;
        buffer.GuessSegmentProperties();
        // The direction is set again after guessing, so the resolved bidi level decides the
        // direction rather than the guess from the text.
        buffer.Direction = (run.Level & 1) != 0 ? Direction.RightToLeft : Direction.LeftToRight;
        run.Font.Font.Shape(buffer, features);

        var infos = buffer.GlyphInfos;
        var positions = buffer.GlyphPositions;
        // HarfBuzz reports positions in font units; this scales them to the requested size. For
        // example, at size 16 with 2048 units per em, the scale is 0.0078125, and an advance of
        // 1229 units becomes about 9.6.
        float scale = size / run.Font.UnitsPerEm;
        int count = infos.Length;
        bool rtl = buffer.Direction == Direction.RightToLeft;
        for (int i = 0; i < count; i++)
        {
            // Output in logical order regardless of direction.
            int src = rtl ? count - 1 - i : i;
            output.Add(new ShapedGlyph
            {
                Glyph = (ushort)infos[src].Codepoint,
                Cluster = (int)infos[src].Cluster, // absolute UTF-16 index
                Advance = positions[src].XAdvance * scale,
                OffsetX = positions[src].XOffset * scale,
                OffsetY = positions[src].YOffset * scale,
                Run = runIndex,
            });
        }
    }

    /// <summary>Letter spacing adds to every cluster's last glyph; word spacing to each space character's last glyph.</summary>
    private static void ApplySpacing(string text, in TextSpec spec, List<ShapedGlyph> glyphs)
    {
        if (spec.LetterSpacing == 0f && spec.WordSpacing == 0f) return;
        for (int i = 0; i < glyphs.Count; i++)
        {
            var g = glyphs[i];
            // Spacing goes only to the last glyph of a cluster, so a ligature or a mark stack is
            // spaced once rather than once per glyph.
            bool lastOfCluster = i + 1 == glyphs.Count || glyphs[i + 1].Cluster != g.Cluster;
            if (lastOfCluster) g.Advance += spec.LetterSpacing;
            if (lastOfCluster && i < glyphs.Count)
            {
                char c = text[g.Cluster];
                if (c == ' ' || c == '\u00A0') g.Advance += spec.WordSpacing;
            }
            glyphs[i] = g;
        }
    }

    // ---------------- UAX#14 line breaking (RichTextKit's) ----------------

    /// <summary>Wraps the text with UAX#14: a line is cut at the last break
    /// opportunity that still fits, and mandatory breaks always end a line.
    /// Returns UTF-16 ranges and their widths, one per line.</summary>
    private static List<(int First, int Limit, float Width)> BreakLines(string text, int[] cps,
        int[] cpStart, float[] advance, float maxWidth, WordBreak wordBreak, bool keepSpaces)
    {
        int ToUtf16(int cp) => cp < cpStart.Length ? cpStart[cp] : text.Length;
        float Width(int from, int to) { float x = 0; for (int i = from; i < to; i++) x += advance[i]; return x; }
        int Trim(int from, int to)
        {
            while (to > from && text[to - 1] is '\t' or '\n' or '\r' or ' ') to--;
            return to;
        }
        int LastLineEnd(int from, int to)
        {
            if (!keepSpaces) return Trim(from, to);
            while (to > from && text[to - 1] is '\n' or '\r') to--;
            return to;
        }

        var lines = new List<(int, int, float)>();
        t_breaker ??= new LineBreaker();
        t_breaker.Reset(new Slice<int>(cps));
        var breaks = t_breaker.GetBreaks(float.IsNaN(maxWidth));

        int start = 0;          // first character of the current line
        int fitEnd = -1;        // measured end of the last break that fit, -1 when none
        int fitNextStart = -1;  // first character of the line after it

        for (int b = 0; b < breaks.Count; b++)
        {
            var br = breaks[b];
            int end = ToUtf16(br.PositionWrap);
            // Trailing spaces and line breaks are left out of the measured width, so they never
            // cause a wrap.
            int measure = Trim(start, ToUtf16(br.PositionMeasure));
            float lineWidth = Width(start, measure);

            // The 0.01 tolerance keeps float rounding from wrapping text that was measured at
            // exactly the maximum width.
            if (!float.IsNaN(maxWidth) && lineWidth > maxWidth + 0.01f)
            {
                // The last break that fit is flushed as a line, and the current segment is
                // measured again from the start of the next line.
                if (fitEnd >= 0)
                {
                    lines.Add((start, fitEnd, Width(start, fitEnd)));
                    start = fitNextStart;
                    fitEnd = fitNextStart = -1;
                    measure = Trim(start, ToUtf16(br.PositionMeasure));
                    lineWidth = Width(start, measure);
                }
                // If the segment alone is still too wide, it is split between graphemes unless the
                // word-break mode is Normal, in which case it overflows.
                if (lineWidth > maxWidth + 0.01f && wordBreak != WordBreak.Normal)
                {
                    start = SplitLongWord(text, cps, cpStart, advance, start, measure, maxWidth, lines);
                    measure = Trim(start, ToUtf16(br.PositionMeasure));
                }
            }

            // A mandatory break ends the line there.
            if (br.Required)
            {
                // With spaces kept, only the trailing newline characters are dropped from the end
                // of the line.
                int lineEnd = LastLineEnd(start, end);
                lines.Add((start, lineEnd, Width(start, lineEnd)));
                start = end;
                fitEnd = fitNextStart = -1;
                continue;
            }

            fitEnd = measure;
            fitNextStart = end;
        }

        // The text after the last break becomes the final line. Text with no breaks at all still
        // yields one line.
        if (start < text.Length || lines.Count == 0)
        {
            int end = LastLineEnd(start, text.Length);
            lines.Add((start, end, Width(start, end)));
        }
        return lines;
    }

    /// <summary>emergency wrap: split an over-long run between grapheme boundaries.</summary>
    private static int SplitLongWord(string text, int[] cps, int[] cpStart, float[] advance,
        int start, int end, float maxWidth, List<(int, int, float)> lines)
    {
        float x = 0;
        int segment = start;
        // BinarySearch returns a negative value when start is not the first unit of a code point;
        // that case is clamped to 0.
        int first = Array.BinarySearch(cpStart, start);
        var cpsSlice = new Slice<int>(cps);
        for (int i = Math.Max(first, 0); i < cps.Length && cpStart[i] < end; i++)
        {
            int at = cpStart[i];
            // The check at > segment puts at least one code point on every line, so a single glyph
            // wider than maxWidth still advances the loop. Cutting only at grapheme boundaries
            // keeps emoji and combining sequences together on one line.
            if (at > segment && x + advance[at] > maxWidth + 0.01f
                && GraphemeClusterAlgorithm.IsBoundary(cpsSlice, i))
            {
                lines.Add((segment, at, x));
                segment = at;
                x = 0;
            }
            x += advance[at];
        }
        return segment;
    }

    /// <summary>
    /// The glyph ranges of each run on a line, in visual order. UAX#9 L2, with
    /// the levels on the line only: from the highest level down to the lowest
    /// odd one, each maximal stretch of fragments at or above that level is
    /// reversed.
    /// </summary>
    private static List<(int Run, int First, int Limit)> VisualFragments(List<Run> runs,
        List<ShapedGlyph> glyphs, int start, int end)
    {
        var fragments = new List<(int Run, int First, int Limit)>();
        for (int r = 0; r < runs.Count; r++)
        {
            if (runs[r].End <= start || runs[r].Start >= end) continue;
            int from = runs[r].FirstGlyph, to = runs[r].FirstGlyph + runs[r].GlyphCount;
            while (from < to && glyphs[from].Cluster < start) from++;
            while (to > from && glyphs[to - 1].Cluster >= end) to--;
            if (to > from) fragments.Add((r, from, to));
        }
        // With fewer than two fragments there is nothing to reorder. Reversal inside a run happens
        // when the glyphs are placed.
        if (fragments.Count < 2) return fragments;

        sbyte highest = fragments.Max(f => runs[f.Run].Level);
        // Lowest *odd* level: the RTL runs that are reversed.
        int lowestOdd = fragments.Where(f => (runs[f.Run].Level & 1) != 0)
            .Select(f => (int)runs[f.Run].Level).DefaultIfEmpty(int.MaxValue).Min();
        // For example, with fragments at levels 0, 1 and 2, the stretches at level 2 are reversed
        // first, then those at level 1 or above. Level 0 is never reversed.
        for (int level = highest; level >= lowestOdd && level > 0; level--)
        {
            int i = 0;
            while (i < fragments.Count)
            {
                if (runs[fragments[i].Run].Level < level) { i++; continue; }
                int j = i;
                while (j < fragments.Count && runs[fragments[j].Run].Level >= level) j++;
                fragments.Reverse(i, j - i);
                i = j;
            }
        }
        return fragments;
    }

    // ---------------- ellipsis ----------------

    /// <summary>
    /// TextOverflow.Ellipsis: replaces the over-long single line with a shortened
    /// one ending in "…", shapes the ellipsis itself, and returns the new text,
    /// glyphs, runs and line.
    /// </summary>
    private static (string, List<ShapedGlyph>, List<Run>, List<(int, int, float)>) Ellipsize(
        string text, List<ShapedGlyph> glyphs, List<Run> runs, float[] advance,
        float maxWidth, FontInstance primary, float size, Feature[] features)
    {
        const string Ellipsis = "…";
        var marker = new Run { Start = 0, End = 1, Font = primary, Level = 0, Script = Script.Common };
        var shapedMarker = new List<ShapedGlyph>();
        Shape(Ellipsis, ref marker, 0, size, features, shapedMarker);
        float markerWidth = shapedMarker.Sum(g => g.Advance);

        int end = 0;
        float width = 0f;
        // Characters are taken greedily while they and the marker still fit. Characters after the
        // first in a cluster add 0, so a cut can fall inside a cluster.
        while (end < text.Length && width + advance[end] + markerWidth <= maxWidth)
        {
            width += advance[end];
            end++;
        }
        // Spaces just before the marker are removed along with their width.
        while (end > 0 && text[end - 1] == ' ')
        {
            width -= advance[end - 1];
            end--;
        }

        var newText = text[..end] + Ellipsis;
        var glyphsOut = new List<ShapedGlyph>();
        var runsOut = new List<Run>();
        for (int r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            // Runs starting at or past the cut are dropped, and glyphs whose cluster is past the
            // cut are filtered out.
            if (run.Start >= end) continue;
            run.End = Math.Min(run.End, end);
            int first = glyphsOut.Count;
            for (int g = run.FirstGlyph; g < run.FirstGlyph + run.GlyphCount; g++)
                if (glyphs[g].Cluster < end) glyphsOut.Add(glyphs[g] with { Run = runsOut.Count });
            run.FirstGlyph = first;
            run.GlyphCount = glyphsOut.Count - first;
            runsOut.Add(run);
        }
        marker.Start = end;
        marker.End = end + Ellipsis.Length;
        marker.FirstGlyph = glyphsOut.Count;
        foreach (var g in shapedMarker)
            glyphsOut.Add(g with { Cluster = g.Cluster + end, Run = runsOut.Count });
        marker.GlyphCount = shapedMarker.Count;
        runsOut.Add(marker);

        // The result is always a single line whose width is the kept text plus the marker.
        return (newText, glyphsOut, runsOut, [(0, newText.Length, width + markerWidth)]);
    }

    // ---------------- internal types ----------------

    private struct Run
    {
        public int Start, End;
        public FontInstance Font;
        public sbyte Level;
        public Script Script;
        public int FirstGlyph, GlyphCount;
    }

    private struct ShapedGlyph
    {
        public ushort Glyph;
        /// <summary>
        /// UTF-16 index of the first character of the cluster this glyph belongs
        /// to; it indexes the per-character advance buffer.
        /// </summary>
        public int Cluster;
        public float Advance;
        public float OffsetX, OffsetY;
        public int Run;
    }
}
