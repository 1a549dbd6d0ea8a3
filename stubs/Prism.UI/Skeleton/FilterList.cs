// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class FilterList
{
    public List<FilterOp> Ops { get; set; }
    public float BlurRadius { get; set; }
    public ColorMatrix Color { get; set; }
    public LiquidFilter? Liquid { get; set; }
}
