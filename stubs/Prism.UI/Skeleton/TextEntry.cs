// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class TextEntry : Panel, ITextInput
{
    public string? Value { get; set; }
    public string? Placeholder { get; set; }
}
