/*
 * Holds a glyph number and an optional packed colour as one immutable value.
 */
namespace Prism.Text.Glyphs;

public readonly record struct GlyphLayer(ushort Glyph, uint? Argb);
