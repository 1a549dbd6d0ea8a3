// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public readonly record struct GlyphKey
{
    public int FontId { get; init; }
    public ushort GlyphIndex { get; init; }
    public float Size { get; init; }
    public GlyphKey(int FontId, ushort GlyphIndex, float Size) { this.FontId = FontId; this.GlyphIndex = GlyphIndex; this.Size = Size; }
}
