// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Transition
{
    public string Property { get; set; }
    public float Duration { get; set; }
    public string TimingFunction { get; set; }
    public float Delay { get; set; }
}
