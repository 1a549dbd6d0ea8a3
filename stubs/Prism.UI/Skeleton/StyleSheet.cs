// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class StyleSheet
{
    public static StyleSheet Parse(string text, string fileName) => throw new NotImplementedException();
    public IReadOnlyList<StyleBlock> Nodes { get; set; }
}
