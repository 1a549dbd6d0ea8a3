// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public abstract class TextEngineBase
{
    public static string ProcessWhiteSpace(string text, WhiteSpace whiteSpace) => throw new NotImplementedException();
}
