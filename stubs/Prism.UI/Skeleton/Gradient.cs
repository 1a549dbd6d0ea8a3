// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Gradient
{
    public string Key { get; set; }
    public IReadOnlyList<GradientStop> RampStops { get; set; }
    public float AngleDegrees { get; set; }
    public GradientKind Kind { get; set; }
    public float RepeatStart { get; set; }
    public float RepeatPeriod { get; set; }
    public bool IsRadial { get; set; }
    public Vector2 ResolveCenter(float width, float height) => throw new NotImplementedException();
    public Vector2 ResolveRadii(float width, float height, Vector2 center) => throw new NotImplementedException();
}
