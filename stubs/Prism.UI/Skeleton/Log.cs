// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.Diagnostics;

public static class Log
{
    public static Action<Log.Level, string>? Sink { get; set; }
    public static void Msg(string message) => throw new NotImplementedException();
    public static void Warning(string message) => throw new NotImplementedException();
    public enum Level { Msg, Warning, Error }
}
