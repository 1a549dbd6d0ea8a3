// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public static class UiClipboard
{
    public static Func<string?>? Get { get; set; }
    public static Action<string>? Set { get; set; }
}
