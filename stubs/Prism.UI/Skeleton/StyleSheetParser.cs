// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public static class StyleSheetParser
{
    public static string GetPropertyFromAlias(string property) => throw new NotImplementedException();
}
