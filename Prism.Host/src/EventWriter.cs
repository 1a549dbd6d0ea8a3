using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace Prism.Host;

/// <summary>
/// Serialiseert UI-events naar de binary-frame-formaat die de managed-side
/// <c>UiEvents.Parse()</c> begrijpt:
/// <code>
/// :: Per event — sequentieel ::
///   u32 panelId
///   u32 payloadLength                 (vanaf hier)
///   field[] met:                      — payloadLength bytes
///     u8  kind  (1=Num, 2=Str, 3=Bool)
///     u8  nameLen
///     u8[] name  (utf-8)
///     value:
///       Num     : f64  → 8 bytes LE
///       Str     : u32 len + body  → 4 + len bytes
///       Bool    : u8  → 1 byte
/// </code>
/// </summary>
internal sealed class EventWriter
{
    /// <summary>
    /// Frames accumulate in one growable list. Bytes exposes its live backing store, so that span
    /// is valid only until the next write or Clear.
    /// </summary>
    private readonly List<byte> _bytes = new();
    /// <summary>
    /// Offset of the open event's header, or -1 when no event is open.
    /// </summary>
    private int _start = -1;

    public int Length => _bytes.Count;

    public ReadOnlySpan<byte> Bytes => CollectionsMarshal.AsSpan(_bytes);

    public void Clear()
    {
        _bytes.Clear();
        _start = -1;
    }

    /// <summary>
    /// Begint een nieuw event. Schrijft de panel-id en reserveert 4 bytes voor de
    /// payload-length; die wordt in <see cref="End"/> ingevuld.
    /// </summary>
    public EventWriter Begin(uint panel, string type)
    {
        // Closing any open event first means callers may chain Begin calls without calling End
        // between them.
        End(); // sluit eventueel een vorige open event af
        _start = _bytes.Count;
        Put(panel);
        // This placeholder is overwritten in End once the payload size is known.
        Put(0); // payload-length placeholder
        return Str("type", type);
    }

    public void End()
    {
        if (_start < 0) return;
        // The 8 header bytes (panel id plus length) are excluded. A bare Begin with type "click"
        // gives 1+1+4 for the name field plus 4+5 for the value, so 15.
        uint payloadLen = (uint)(_bytes.Count - _start - 8);
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(len, payloadLen);
        for (int i = 0; i < 4; i++) _bytes[_start + 4 + i] = len[i];
        _start = -1;
    }

    public EventWriter Num(string name, double value)
    {
        Name(1, name);
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteDoubleLittleEndian(b, value);
        _bytes.AddRange(b.ToArray());
        return this;
    }

    public EventWriter Str(string name, string value)
    {
        Name(2, name);
        byte[] body = Encoding.UTF8.GetBytes(value);
        Put((uint)body.Length);
        _bytes.AddRange(body);
        return this;
    }

    public EventWriter Bool(string name, bool value)
    {
        Name(3, name);
        _bytes.Add(value ? (byte)1 : (byte)0);
        return this;
    }

    private void Name(byte kind, string name)
    {
        _bytes.Add(kind);
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        // The name length is stored in one byte, so names must stay within 255 UTF-8 bytes.
        _bytes.Add((byte)nameBytes.Length);
        _bytes.AddRange(nameBytes);
    }

    private void Put(uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        _bytes.AddRange(b.ToArray());
    }
}
