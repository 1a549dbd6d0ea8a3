// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public static class DeferredEvents
{
    public static void Begin() => throw new NotImplementedException();
    public static void End() => throw new NotImplementedException();
}
