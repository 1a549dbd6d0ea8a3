// Stand-in for the Prism UI engine's log: messages go to Sink, or to standard error when there is none.
namespace Prism.Diagnostics;

public static class Log
{
    public enum Level { Msg, Warning, Error }

    public static Action<Level, string>? Sink { get; set; }

    public static void Msg(string message) => Write(Level.Msg, message);

    public static void Warning(string message) => Write(Level.Warning, message);

    private static void Write(Level level, string message)
    {
        if (Sink is { } sink) sink(level, message);
        else Console.Error.Write(message);
    }
}
