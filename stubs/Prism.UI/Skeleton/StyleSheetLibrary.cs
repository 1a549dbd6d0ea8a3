// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public static class StyleSheetLibrary
{
    public static IFileProvider? Files { get; set; }
    public static StyleSheet? Load(string path) => throw new NotImplementedException();
    public static bool RegisterVirtual(string path, string content) => throw new NotImplementedException();
}
