// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public readonly record struct FontMetrics
{
    public FontMetrics(float Ascent, float Descent, float LineGap) { this.Ascent = Ascent; this.Descent = Descent; this.LineGap = LineGap; }
    public float Ascent { get; init; }
    public float Descent { get; init; }
    public float LineGap { get; init; }
}
