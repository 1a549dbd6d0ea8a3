// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public interface ITextEngine
{
    TextLayout Layout(string text, in TextSpec spec, float maxWidth);
}
