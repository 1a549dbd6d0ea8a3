/*
 * Answers the engine's string queries about the UI. Query sends inspector kinds to Inspect first.
 * Session-wide kinds (focus, hit test, input glyph, material images) are answered without a panel.
 * The rest look up a live panel and read its computed style, bounds, value or attribute. Describe
 * builds the inspector's JSON for one panel with a Utf8JsonWriter. The material answer is cached
 * per paint frame by comparing _materialsFrame with _paintFrame, which Frame bumps after each
 * paint.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Prism.Host.Input;
using Prism.Host.Native;
using Prism.UI;

namespace Prism.Host;

internal sealed partial class Session
{
    /// <summary>
    /// When this differs from _paintFrame, _materials is stale and is rebuilt on the next
    /// MaterialImages query.
    /// </summary>
    int _materialsFrame = -1;          // The paint frame the material images answer was taken in.
    /// <summary>
    /// Kept so that repeated queries within one frame return the same text instead of calling
    /// TakeDrawnMaterials again.
    /// </summary>
    string _materials = "";

    /// <summary>The answer to one of the engine's queries about a panel, or null where there is none.</summary>
    internal string? Query(QueryKind kind, uint panel, string argument)
    {
        // Inspector kinds are checked before any other kind and get the raw panel argument as it
        // came.
        if (IsInspectorQuery(kind)) return Inspect(kind, panel, argument);
        switch (kind)
        {
            case QueryKind.Focused:
            {
                // The focus root wins while it is still among _roots; otherwise the first root, in
                // _roots order, that has a focused panel.
                var focused = (_focusRoot is not null && _roots.Contains(_focusRoot) ? _focusRoot.Root.FocusedPanel : null)
                              ?? _roots.Select(r => r.Root.FocusedPanel).FirstOrDefault(p => p is not null);
                // "0" when nothing is focused or the focused panel has no engine id, so the caller
                // always gets a number.
                return focused is not null && _ids.TryGetValue(focused, out var id) ? Invariant(id) : "0";
            }
            case QueryKind.HitTest:
                return HitTest(argument);
            case QueryKind.InputGlyph:
            {
                // The last word names the pad when it is one; keys themselves may hold spaces ("X AXIS POS").
                var text = argument.Trim();
                // For "X AXIS POS" the last word "POS" is tested against the pad names; if it
                // isn't one, the whole text is the key and pad is null. A single word has no
                // space, so it is always a key.
                var space = text.LastIndexOf(' ');
                var pad = space > 0 && InputGlyphs.Pads.Contains(text[(space + 1)..], StringComparer.OrdinalIgnoreCase) ? text[(space + 1)..] : null;
                return InputGlyphs.ForKey(pad is null ? text : text[..space], pad);
            }
            case QueryKind.MaterialImages:
                // Taken once a frame, so that the engine's length probe and its copy get the same answer.
                if (_materialsFrame != _paintFrame)
                {
                    _materialsFrame = _paintFrame;
                    // One newline-ended line per material: id, material, wanted width and wanted
                    // height, separated by spaces and formatted with invariant culture.
                    _materials = string.Concat(_images.TakeDrawnMaterials().Select(m => FormattableString.Invariant($"{m.Id} {m.Material} {m.WantWidth} {m.WantHeight}\n")));
                }
                return _materials;
        }
        // Only the panel kinds below reach here; an unknown or deleted handle answers null for all
        // of them.
        var p = PanelFor(panel);
        if (p is null || p.IsDeleted) return null;
        switch (kind)
        {
            case QueryKind.ComputedStyle:
            {
                // The property name is trimmed and lowercased first; an unknown name, or one with
                // no computed value, gives null.
                var info = StylePropertyInfo.Find(argument.Trim().ToLowerInvariant());
                return info is not null && p.ComputedStyle.TryGet(info.Property, out var value) ? Format(info, value) : null;
            }
            case QueryKind.Bounds:
            {
                // Divided by the panel's scale, so a 200-pixel-wide box at scale 2 reports a width
                // of 100.
                var rect = p.Box.Rect; var scale = Scale(p);
                return FormattableString.Invariant($"{rect.X / scale} {rect.Y / scale} {rect.Width / scale} {rect.Height / scale}");
            }
            case QueryKind.Value:
                // Null text values become "", while panel types not listed give null.
                return p switch
                {
                    TextEntry entry => entry.Value ?? "",
                    Checkbox box => box.Checked ? "true" : "false",
                    Slider slider => Invariant(slider.Value),
                    Select select => select.Value ?? "",
                    _ => null,
                };
            case QueryKind.Attribute:
                return p.GetAttribute(argument);
            default:
                return null;
        }
    }

    static string Invariant(IFormattable value) => value.ToString(null, CultureInfo.InvariantCulture);

    /// <summary>The game panel topmost at a point of the screen ("x y" in pixels), "0" where there is none.</summary>
    string? HitTest(string argument)
    {
        // Anything but exactly two invariant-culture numbers gives null rather than "0".
        var parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return null;
        // Roots are walked in input order, so the first root that answers is the one input would
        // reach.
        foreach (var r in InputOrder())
        {
            if (r.IsWorld) continue;                    // A world root's space isn't the screen's.
            // Panels without an engine id report the nearest ancestor that has one.
            for (var hit = r.Root.HitTest(new Vector2(x, y)); hit is not null; hit = hit.Parent)
                if (_ids.TryGetValue(hit, out var id)) return Invariant(id);
        }
        return "0";
    }

    /// <summary>The inspector's JSON for one panel: what it is, its box, its computed styles and the rules that apply to it.</summary>
    string? Describe(Panel panel)
    {
        var buffer = new ArrayBufferWriter<byte>(4096);
        // Disposing the writer at the end of this block flushes it, which WrittenSpan below
        // depends on.
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            // "n" is written only for panels the engine knows by id; "h" is always present.
            w.WriteNumber("h", HandleOf(panel));
            if (_ids.TryGetValue(panel, out var id)) w.WriteNumber("n", id);
            w.WriteString("t", panel.GetType().Name);
            w.WriteString("e", panel.ElementName);
            if (!string.IsNullOrEmpty(panel.Id)) w.WriteString("id", panel.Id);
            w.WriteString("c", string.Join(" ", panel.Classes));
            w.WriteString("ps", Pseudo(panel.PseudoClass));
            WriteRect(w, "r", panel.Box.Rect);
            WriteEdges(w, "margin", panel.Box.Margin);
            WriteEdges(w, "padding", panel.Box.Padding);
            WriteEdges(w, "border", panel.Box.Border);
            WriteStyles(w, "styles", panel.ComputedStyle);
            w.WriteStartArray("rules");
            foreach (var block in panel.MatchedBlocks)
            {
                w.WriteStartObject();
                w.WriteNumber("h", HandleOf(block));
                w.WriteString("sel", block.SelectorText);
                WriteStyles(w, "styles", block.Styles);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            var text = panel switch { Label l => l.Text, Button b => b.Text, TextEntry t => t.Value, _ => null };
            if (!string.IsNullOrEmpty(text)) w.WriteString("x", text);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    static void WriteStyles(Utf8JsonWriter w, string name, Styles styles)
    {
        w.WriteStartObject(name);
        // Each entry is keyed by the property's own name and formatted as the ComputedStyle query
        // formats it.
        foreach (var (property, value) in styles.Values)
        {
            var info = StylePropertyInfo.Of(property);
            w.WriteString(info.Name, Format(info, value));
        }
        w.WriteEndObject();
    }
}
