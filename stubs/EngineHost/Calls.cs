// Stand-in for the engine (InterfaceSystem and the game): its calls into Prism.Host's exports.
using System.Buffers.Binary;
using System.Text;
using Prism.Host.Native;

namespace EngineHost;

/// <summary>An event the host reported: the panel's handle and its fields (numbers as double, strings, bools), "type" first.</summary>
public sealed record Event(uint Panel, Dictionary<string, object> Fields)
{
    public string Type => (string) Fields["type"];

    public override string ToString() => $"{Panel} {string.Join(" ", Fields.Select(f => $"{f.Key}={f.Value}"))}";
}

/// <summary>What a frame gave back: Frame's result, the quads and root ranges written, the events, and the whole FrameArgs after the call.</summary>
public sealed record FrameResult(int Result, QuadInstance[] Quads, RootRange[] Ranges, List<Event> Events, FrameArgs Args);

/// <summary>Input records as the engine sends them.</summary>
public static class Inputs
{
    public static InputRecord Cursor(int x, int y) => new() { Kind = 1, A = x, B = y };
    /// <summary>Kind 0 a press or release, 1 a double click, 2 a use-key click for world roots.</summary>
    public static InputRecord Button(int button, bool down, int kind = 0) => new() { Kind = 2, Code = (ushort) button, A = down ? 1 : 0, B = kind };
    public static InputRecord Wheel(int delta) => new() { Kind = 3, A = delta };
    public static InputRecord Key(int code, bool down) => new() { Kind = 4, Code = (ushort) code, A = down ? 1 : 0 };
    public static InputRecord Char(int codepoint) => new() { Kind = 5, A = codepoint };
}

/// <summary>The engine's calls into the exports, made through function pointers as native code makes them.</summary>
public static unsafe class Calls
{
    public const InputFlags AllInput = InputFlags.CursorVisible | InputFlags.MouseAllowed | InputFlags.KeyboardAllowed;

    public static int Initialize(NativeApi api)
    {
        delegate* unmanaged[Cdecl]<NativeApi*, int> initialize = &Exports.Initialize;
        return initialize(&api);
    }

    public static FrameResult Frame(byte[] commands, InputRecord[]? inputs = null, double time = 0,
        InputFlags flags = AllInput, uint mouseRoot = uint.MaxValue, uint keyRoot = uint.MaxValue, string? composition = null, int compositionCaret = 0,
        int quadCapacity = 16384, int eventCapacity = 65536)
    {
        delegate* unmanaged[Cdecl]<FrameArgs*, int> frame = &Exports.Frame;
        inputs ??= [];
        var quads = new QuadInstance[quadCapacity];
        var events = new byte[eventCapacity];
        var ranges = new RootRange[64];
        fixed (byte* c = commands)
        fixed (InputRecord* i = inputs)
        fixed (QuadInstance* q = quads)
        fixed (byte* e = events)
        fixed (RootRange* r = ranges)
        fixed (char* text = composition)
        {
            var args = new FrameArgs
            {
                Size = (uint) sizeof(FrameArgs),
                Commands = c, CommandBytes = commands.Length,
                ScreenWidth = 1920, ScreenHeight = 1080, Time = time,
                Inputs = i, InputCount = inputs.Length, InputFlags = flags,
                Events = e, EventCapacity = eventCapacity,
                Quads = q, QuadCapacity = quadCapacity,
                Ranges = r, RangeCapacity = ranges.Length,
                Composition = (ushort*) text, CompositionLength = composition?.Length ?? 0, CompositionCaret = compositionCaret,
                MouseRoot = mouseRoot, KeyRoot = keyRoot,
            };
            int result = frame(&args);
            return new FrameResult(result, quads[..Math.Clamp(args.QuadCount, 0, quadCapacity)], ranges[..Math.Clamp(args.RangeCount, 0, ranges.Length)],
                Decode(events.AsSpan(0, Math.Clamp(args.EventBytes, 0, eventCapacity))), args);
        }
    }

    /// <summary>Events as the host writes them: u32 panel, u32 payload length, then fields of u8 kind (1 f64, 2 string, 3 bool), u8 name length, name, value.</summary>
    public static List<Event> Decode(ReadOnlySpan<byte> bytes)
    {
        var events = new List<Event>();
        while (bytes.Length >= 8)
        {
            uint panel = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            var payload = bytes.Slice(8, (int) BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]));
            bytes = bytes[(8 + payload.Length)..];
            var fields = new Dictionary<string, object>();
            while (payload.Length > 0)
            {
                byte kind = payload[0];
                string name = Encoding.UTF8.GetString(payload.Slice(2, payload[1]));
                payload = payload[(2 + payload[1])..];
                switch (kind)
                {
                    case 1: fields[name] = BinaryPrimitives.ReadDoubleLittleEndian(payload); payload = payload[8..]; break;
                    case 2:
                        int length = (int) BinaryPrimitives.ReadUInt32LittleEndian(payload);
                        fields[name] = Encoding.UTF8.GetString(payload.Slice(4, length));
                        payload = payload[(4 + length)..];
                        break;
                    default: fields[name] = payload[0] != 0; payload = payload[1..]; break;
                }
            }
            events.Add(new Event(panel, fields));
        }
        return events;
    }

    /// <summary>The raw call: the answer's length or -1, copied only when it fits <paramref name="output"/>.</summary>
    public static int Query(int kind, uint panel, string argument, byte[]? output)
    {
        delegate* unmanaged[Cdecl]<int, uint, byte*, int, byte*, int, int> query = &Exports.Query;
        byte[] arg = Encoding.UTF8.GetBytes(argument);
        fixed (byte* a = arg)
        fixed (byte* o = output)
            return query(kind, panel, a, arg.Length, o, output?.Length ?? 0);
    }

    /// <summary>The answer, probed then copied; null when there is none.</summary>
    public static string? Query(int kind, uint panel, string argument = "")
    {
        int length = Query(kind, panel, argument, null);
        if (length < 0) return null;
        var output = new byte[length];
        return Query(kind, panel, argument, output) == length ? Encoding.UTF8.GetString(output) : null;
    }

    public static int CompileMarkup(string text, string chunk, byte[]? output)
    {
        delegate* unmanaged[Cdecl]<byte*, int, byte*, int, byte*, int, int> compile = &Exports.CompileMarkup;
        byte[] source = Encoding.UTF8.GetBytes(text), name = Encoding.UTF8.GetBytes(chunk);
        fixed (byte* s = source)
        fixed (byte* n = name)
        fixed (byte* o = output)
            return compile(s, source.Length, n, name.Length, o, output?.Length ?? 0);
    }

    /// <summary>The compiled program, probed then copied; null on an error (see <see cref="LastError()"/>).</summary>
    public static byte[]? CompileMarkup(string text, string chunk)
    {
        int length = CompileMarkup(text, chunk, null);
        if (length < 0) return null;
        var program = new byte[length];
        return CompileMarkup(text, chunk, program) == length ? program : null;
    }

    public static void Shutdown()
    {
        delegate* unmanaged[Cdecl]<void> shutdown = &Exports.Shutdown;
        shutdown();
    }

    /// <summary>The raw call: the error's full length; the buffer gets what fits and a terminating zero.</summary>
    public static int LastError(byte[]? buffer)
    {
        delegate* unmanaged[Cdecl]<byte*, int, int> copy = &Exports.CopyLastError;
        fixed (byte* b = buffer)
            return copy(b, buffer?.Length ?? 0);
    }

    public static string LastError()
    {
        var buffer = new byte[LastError(null) + 1];
        LastError(buffer);
        return Encoding.UTF8.GetString(buffer, 0, buffer.Length - 1);
    }
}
