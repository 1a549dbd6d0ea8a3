// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class RangePanelEvent : PanelEvent
{
    public int First { get; set; }
    public int Last { get; set; }
}
