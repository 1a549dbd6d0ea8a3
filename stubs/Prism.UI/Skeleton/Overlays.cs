// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Overlays
{
    public static Overlays For(RootPanel root) => throw new NotImplementedException();
    public void AfterLayout() => throw new NotImplementedException();
    public void PointerDown(Panel? inside) => throw new NotImplementedException();
    public Popover? Topmost() => throw new NotImplementedException();
}
