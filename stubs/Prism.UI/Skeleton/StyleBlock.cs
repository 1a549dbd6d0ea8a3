// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class StyleBlock
{
    public int LoadOrder { get; set; }
    public Styles Styles { get; set; }
}
