// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public static class FocusNavigation
{
    public static Panel? Next(RootPanel root, bool backwards) => throw new NotImplementedException();
}
