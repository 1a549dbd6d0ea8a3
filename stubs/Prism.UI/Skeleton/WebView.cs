// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class WebView : Panel
{
    public string? PageCursor { get; set; }
    public Action<WebInputKind, int, int, int, string?>? Input { get; set; }
    public bool WantsTextInput { get; set; }
    public (int X, int Y, int Height) PageCaret { get; set; }
}
