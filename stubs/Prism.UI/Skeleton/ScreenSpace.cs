// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class ScreenSpace : Panel
{
    public static ScreenSpace? FromKey(string key) => throw new NotImplementedException();
    public static bool IsParameter(string name) => throw new NotImplementedException();
    public IReadOnlyDictionary<string, string> Params { get; set; }
    public int ParamsVersion { get; set; }
    public object? HostState { get; set; }
}
