using System.Runtime.InteropServices;
using HarfBuzzSharp;
using Prism.Text.Native;
using Prism.UI;
using static Prism.Text.Native.HarfBuzzNative;

namespace Prism.Text.Fonts;

/// <summary>
/// Process-wide font registry: font registration and weight instantiation via HarfBuzz, family
/// selection, per-glyph overrides, emoji candidates and glyph fallback.
/// </summary>
/// <remarks>
/// <para>
/// <b>Weight instancing.</b> Variable fonts with a <c>wght</c> axis get their requested weight
/// directly (so medium/semibold/bold of Inter render with the right stroke weight). Static
/// fonts fall back to the nearest registered weight.
/// </para>
/// <para>
/// <b>Cross-thread use.</b> Registration, selection and instancing are guarded by a lock so
/// several threads can share the single HarfBuzz session.
/// </para>
/// </remarks>
public sealed class FontLibrary : IDisposable
{
    /// <summary>
    /// Guards every collection below; only the glyph-override count is also read outside it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<FontFile> _files = [];
    private readonly Dictionary<string, List<FontFile>> _byFamily = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _fallbackFamilies = [];
    /// <summary>
    /// One instance per file and resolved weight, so repeated requests share a single HarfBuzz font
    /// and Id.
    /// </summary>
    private readonly Dictionary<(FontFile File, int Weight), FontInstance> _instances = [];
    /// <summary>
    /// Index is the instance Id, so entries are only ever appended while the library is live.
    /// </summary>
    private readonly List<FontInstance> _byId = [];
    /// <summary>
    /// Caches null results too, so an unmatched list is not re-parsed; cleared whenever fonts are
    /// added.
    /// </summary>
    private readonly Dictionary<(string Family, int Weight, bool Italic), FontInstance?> _selection = [];
    private readonly Dictionary<int, string> _glyphOverrides = [];
    /// <summary>
    /// Mirror of the override count, read without the lock as a fast path when no overrides exist.
    /// </summary>
    private volatile int _glyphOverrideCount;
    private string? _emojiFamily;

    public const int MaxGlyphOverrides = 4096;
    public const int MaxFamilyLength = 256;

    public string DefaultFamily { get; set; } = "Inter";

    /// <summary>
    /// Monotonic counter bumped whenever shaping-relevant state changes (fonts added, overrides
    /// set). Session caches key on it.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Registers a font and returns the family names it provides (a TTC/OTC carries several
    /// faces).
    /// </summary>
    public IReadOnlyList<string> AddFont(byte[] data, string? familyOverride = null)
    {
        List<string> families = [];
        Blob blob = NativeBlob(data);
        // A blob may carry a single face; always try at least index 0.
        int faceCount = Math.Max(1, (int)hb_face_count(blob.Handle));
        lock (_lock)
        {
            for (int index = 0; index < faceCount; index++)
            {
                // Every face shares the one blob, so disposing must release the blob only once.
                Face face = new(blob, index);
                using Font style = new(face);
                // Without a name table the family becomes "font" plus the file count, e.g. "font3"
                // for the fourth face.
                string family = familyOverride ?? ReadFamily(face) ?? $"font{_files.Count}";
                bool variable = hb_ot_var_has_data(face.Handle) != 0;
                FontFile file = new()
                {
                    Family = family,
                    Face = face,
                    FaceIndex = index,
                    Blob = blob,
                    Weight = (int)MathF.Round(hb_style_get_value(style.Handle, HarfBuzzNative.Tag("wght"))),
                    Italic = hb_style_get_value(style.Handle, HarfBuzzNative.Tag("ital")) > 0.5f,
                    VariableWeight = variable,
                    UnitsPerEm = face.UnitsPerEm,
                    HasColorLayers = hb_ot_color_has_layers(face.Handle) != 0,
                    HasPng = hb_ot_color_has_png(face.Handle) != 0,
                    HasPaint = hb_ot_color_has_paint(face.Handle) != 0,
                };
                _files.Add(file);
                if (!_byFamily.TryGetValue(family, out List<FontFile>? list))
                    _byFamily[family] = list = [];
                list.Add(file);
                families.Add(family);
            }
            // Cached selections may now resolve to a newly added family, so all of them are
            // dropped.
            _selection.Clear();
            Version++;
        }
        return families;
    }

    /// <summary>Adds a family searched for glyphs not found in earlier-resolved families.</summary>
    public void AddFallback(string family)
    {
        lock (_lock)
        {
            // Duplicates are ignored case-insensitively, but Version is still bumped either way.
            if (!_fallbackFamilies.Contains(family, StringComparer.OrdinalIgnoreCase))
                _fallbackFamilies.Add(family);
            Version++;
        }
    }

    /// <summary>
    /// Overrides resolution for one glyph: the family is tried (weight/style matched) before any
    /// per-run matching. A <c>null</c> family clears the override. Returns false when the code
    /// point or family is invalid or the override table is full.
    /// </summary>
    public bool SetGlyphOverride(int codePoint, string? family)
    {
        // Rejects control characters below 0x20, values beyond Unicode and surrogate code points,
        // which never reach shaping as scalars.
        if (codePoint is < 0x20 or > 0x10FFFF or >= 0xD800 and <= 0xDFFF)
            return false;
        lock (_lock)
        {
            if (family is null)
            {
                // Clearing an absent override changes nothing, so it returns without bumping
                // Version.
                if (!_glyphOverrides.Remove(codePoint))
                    return true;
            }
            else
            {
                if (family.Length == 0 || family.Length > MaxFamilyLength)
                    return false;
                // Re-setting the same family is a no-op and keeps Version unchanged.
                if (_glyphOverrides.TryGetValue(codePoint, out string? existing) &&
                    existing.Equals(family, StringComparison.OrdinalIgnoreCase))
                    return true;
                // The cap only blocks new code points; replacing an existing entry is allowed when
                // full.
                if (!_glyphOverrides.ContainsKey(codePoint) && _glyphOverrides.Count >= MaxGlyphOverrides)
                    return false;
                _glyphOverrides[codePoint] = family;
            }
            // Updated inside the lock before Version so the unlocked fast path in Override sees
            // the change.
            _glyphOverrideCount = _glyphOverrides.Count;
            Version++;
            return true;
        }
    }

    /// <summary>
    /// Preferred family for emoji runs; tried first when resolving such a run.
    /// </summary>
    public string? EmojiFamily
    {
        get { lock (_lock) return _emojiFamily; }
    }

    /// <summary>Sets the emoji family; null clears it. False when invalid.</summary>
    public bool SetEmojiFamily(string? family)
    {
        if (family is not null && (family.Length == 0 || family.Length > MaxFamilyLength))
            return false;
        lock (_lock)
        {
            if (string.Equals(_emojiFamily, family, StringComparison.OrdinalIgnoreCase))
                return true;
            _emojiFamily = family;
            Version++;
            return true;
        }
    }

    /// <summary>
    /// Emoji substitution candidates: the configured emoji family (when set) then registered
    /// color fonts, deduplicated per instance, weight/style matched.
    /// </summary>
    internal List<FontInstance> EmojiCandidates(int weight, bool italic)
    {
        lock (_lock)
        {
            List<FontInstance> candidates = new(2);
            // The configured emoji family is added even when it has no colour tables.
            if (_emojiFamily is not null && _byFamily.TryGetValue(_emojiFamily, out List<FontFile>? emojiFiles))
                candidates.Add(Instance(Best(emojiFiles, weight, italic), weight));
            foreach (string fallback in _fallbackFamilies)
            {
                if (!_byFamily.TryGetValue(fallback, out List<FontFile>? files))
                    continue;
                FontInstance instance = Instance(Best(files, weight, italic), weight);
                // Fallbacks only count when colour; Contains compares references, which is enough
                // because instances are cached per file and weight.
                if (instance.File.IsColor && !candidates.Contains(instance))
                    candidates.Add(instance);
            }
            return candidates;
        }
    }

    public void ClearGlyphOverrides()
    {
        lock (_lock)
        {
            if (_glyphOverrides.Count == 0)
                return;
            _glyphOverrides.Clear();
            _glyphOverrideCount = 0;
            Version++;
        }
    }

    /// <summary>The glyph-override face for a code point when registered and it has the glyph.</summary>
    internal FontInstance? Override(int codePoint, int weight, bool italic)
    {
        // Unlocked read; a stale zero only skips an override set concurrently with this call.
        if (_glyphOverrideCount == 0)
            return null;
        lock (_lock)
        {
            if (!_glyphOverrides.TryGetValue(codePoint, out string? family) ||
                !_byFamily.TryGetValue(family, out List<FontFile>? files))
                return null;
            FontInstance instance = Instance(Best(files, weight, italic), weight);
            // An override face without the glyph is ignored so normal resolution continues.
            return instance.HasGlyph(codePoint) ? instance : null;
        }
    }

    public IReadOnlyList<string> Families
    {
        get { lock (_lock) return [.. _byFamily.Keys]; }
    }

    internal FontInstance? GetInstance(int id)
    {
        lock (_lock)
            return id >= 0 && id < _byId.Count ? _byId[id] : null;
    }

    /// <summary>
    /// Selects an instance for an RT font spec: the first family in the CSS family list that is
    /// registered, instanced at or near the requested weight.
    /// </summary>
    internal FontInstance? Select(string familyList, int weight, bool italic)
    {
        lock (_lock)
        {
            if (_selection.TryGetValue((familyList, weight, italic), out FontInstance? cached))
                return cached;
            FontInstance? chosen = null;
            // Families are tried in list order; quotes and whitespace around each name are
            // stripped.
            foreach (string raw in familyList.Split(','))
            {
                string family = raw.Trim().Trim('"', '\'');
                // Generic CSS families all map to DefaultFamily; no separate serif or monospace
                // face is chosen.
                if (family is "sans-serif" or "serif" or "system-ui" or "ui-sans-serif" or "monospace")
                    family = DefaultFamily;
                if (!_byFamily.TryGetValue(family, out List<FontFile>? files))
                    continue;
                chosen = Instance(Best(files, weight, italic), weight);
                break;
            }
            if (chosen is null && _byFamily.TryGetValue(DefaultFamily, out List<FontFile>? defaultFiles))
                chosen = Instance(Best(defaultFiles, weight, italic), weight);
            // Last resort is the first registered face, so any registration makes the result
            // non-null.
            if (chosen is null)
                chosen = _files.Count > 0 ? Instance(_files[0], weight) : null;
            // Keyed by the raw list string, so lists differing only in spacing are cached
            // separately.
            _selection[(familyList, weight, italic)] = chosen;
            return chosen;
        }
    }

    /// <summary>Finds a fallback face, in registration order, containing <paramref name="codePoint"/>.</summary>
    internal FontInstance? Fallback(int codePoint, int weight, bool italic, FontInstance? except)
    {
        lock (_lock)
        {
            foreach (string family in _fallbackFamilies)
            {
                if (!_byFamily.TryGetValue(family, out List<FontFile>? files))
                    continue;
                FontInstance instance = Instance(Best(files, weight, italic), weight);
                if (!ReferenceEquals(instance, except) && instance.HasGlyph(codePoint))
                    return instance;
            }
            return null;
        }
    }

    private static FontFile Best(List<FontFile> files, int weight, bool italic)
    {
        // Style first: a variable face is correct for its own slant, so prefer it only among
        // faces of matching style.
        bool anyMatch = false;
        foreach (FontFile f in files)
            anyMatch |= f.Italic == italic;
        // A variable face wins over any static face of the same slant, since it can hit the exact
        // weight.
        foreach (FontFile file in files)
            if ((!anyMatch || file.Italic == italic) && file.VariableWeight)
                return file;
        FontFile? best = null;
        int bestDistance = int.MaxValue;
        foreach (FontFile file in files)
        {
            if (anyMatch && file.Italic != italic)
                continue;
            int distance = WeightDistance(file.Weight, weight);
            if (distance < bestDistance)
            {
                best = file;
                bestDistance = distance;
            }
        }
        // files[0] covers only an empty candidate set, which cannot happen for a registered
        // family.
        return best ?? files[0];
    }

    // CSS-like weight matching: exact wins; for normal-and-below request, prefer lighter faces,
    // preferring heavier ones when requesting bold.
    private static int WeightDistance(int have, int want)
    {
        if (have == want)
            return 0;
        // Requests 400–500 try weights inside that band first, then lighter, then heavier: want
        // 450 ranks 500 at 50, 300 at 1150, 700 at 2250.
        if (want is >= 400 and <= 500)
            return have is < 400 or > 500 ? (have >= want ? 2000 + have - want : 1000 + want - have) : Math.Abs(have - want);
        // Above 500, heavier faces win over lighter ones: want 700 ranks 800 at 100 and 600 at
        // 1100.
        if (want >= 400)
            return have < want ? 1000 + want - have : have - want;
        // Below 400, lighter faces win: want 300 ranks 200 at 100 and 400 at 1100.
        return have > want ? 1000 + have - want : want - have;
    }

    private FontInstance Instance(FontFile file, int weight)
    {
        // Variable weights are clamped to 100–1000 so out-of-range requests share one instance;
        // static files always key on their own weight.
        int instanceWeight = file.VariableWeight ? Math.Clamp(weight, 100, 1000) : file.Weight;
        if (_instances.TryGetValue((file, instanceWeight), out FontInstance? cached))
            return cached;

        Font font = new(file.Face);
        // Scaling to units per em keeps advances and extents in font units; metrics are divided by
        // it below.
        font.SetScale(file.UnitsPerEm, file.UnitsPerEm);
        if (file.VariableWeight)
            SetWeight(font, instanceWeight);
        font.TryGetHorizontalFontExtents(out FontExtents extents);

        FontInstance instance = new()
        {
            Id = _byId.Count,
            File = file,
            Weight = instanceWeight,
            Font = font,
            MetricsEm = new FontMetrics(
                extents.Ascender / (float)file.UnitsPerEm,
                -extents.Descender / (float)file.UnitsPerEm,
                extents.LineGap / (float)file.UnitsPerEm),
        };
        _byId.Add(instance);
        _instances[(file, instanceWeight)] = instance;
        return instance;
    }

    private static Blob NativeBlob(byte[] data)
    {
        // Native copy keeps font data at a fixed address for HarfBuzz; the blob's release callback
        // frees it.
        IntPtr memory = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, memory, data.Length);
        return new Blob(memory, data.Length, MemoryMode.ReadOnly, () => Marshal.FreeHGlobal(memory));
    }

    private static unsafe void SetWeight(Font font, int weight)
    {
        HarfBuzzNative.Variation axis = new() { Tag = HarfBuzzNative.Tag("wght"), Value = weight };
        hb_font_set_variations(font.Handle, &axis, 1);
    }

    private static unsafe string? ReadFamily(Face face)
    {
        // Typographic family (name id 16) preferred, then the basic family (id 1).
        foreach (uint nameId in (uint[])[NameIdTypographicFamily, NameIdFamily])
        {
            uint length = 0;
            // First call with a null buffer only reports the UTF-16 length of the name.
            uint size = hb_ot_name_get_utf16(face.Handle, nameId, IntPtr.Zero, &length, null);
            if (size == 0)
                continue;
            // One extra slot leaves room, and length is reset to the buffer capacity before the
            // real read.
            ushort[] buffer = new ushort[size + 1];
            length = (uint)buffer.Length;
            fixed (ushort* pointer = buffer)
                hb_ot_name_get_utf16(face.Handle, nameId, IntPtr.Zero, &length, pointer);
            // Uses the length written back by HarfBuzz, not the buffer size.
            return new string(Array.ConvertAll(buffer[..(int)length], c => (char)c));
        }
        return null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (FontInstance instance in _byId)
                instance.Font.Dispose();
            // Faces of one collection share a blob; disposing it again does nothing.
            foreach (FontFile file in _files)
                file.Dispose();
            _byId.Clear();
            _files.Clear();
            _byFamily.Clear();
        }
    }
}

/// <summary>One registered font file: a face plus its variation axes.</summary>
internal sealed class FontFile : IDisposable
{
    public required string Family { get; init; }
    public required Face Face { get; init; }
    public required int FaceIndex { get; init; }
    public required int Weight { get; init; }
    public required bool Italic { get; init; }
    public required bool VariableWeight { get; init; }
    public required int UnitsPerEm { get; init; }
    public bool HasColorLayers { get; init; }
    public bool HasPng { get; init; }
    public bool HasPaint { get; init; }
    public bool IsColor => HasColorLayers || HasPng || HasPaint;

    internal Blob Blob { get; init; } = null!;

    public void Dispose()
    {
        Face.Dispose();
        Blob.Dispose();
    }
}

/// <summary>
/// A face instanced at concrete variation values and scaled to font units.
/// </summary>
internal sealed class FontInstance
{
    public required int Id { get; init; }
    public required FontFile File { get; init; }
    public required int Weight { get; init; }
    public required Font Font { get; init; }
    public required FontMetrics MetricsEm { get; init; }

    public float UnitsPerEm => File.UnitsPerEm;

    /// <summary>
    /// Glyph 0 is .notdef, so a mapping to it counts as missing.
    /// </summary>
    public bool HasGlyph(int codePoint) => Font.TryGetGlyph((uint)codePoint, out uint glyph) && glyph != 0;
}
