// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class StylePropertyInfo
{
    public static StylePropertyInfo? Find(string property) => throw new NotImplementedException();
    public StyleProperty Property { get; set; }
    public StyleValueKind Kind { get; set; }
    public Type? EnumType { get; set; }
}
