// Stand-in for the engine (InterfaceSystem and the game): the command buffers it sends each frame.
using System.Buffers.Binary;
using System.Text;

namespace EngineHost;

/// <summary>
/// Writes a command buffer as Prism.Host reads it: per command a 12-byte header (op u16, u16 0,
/// panel id u32, payload size u32) then the payload, all little-endian; strings and byte blocks
/// are a u32 count then the bytes.
/// </summary>
public sealed class Commands
{
    private readonly List<byte> _bytes = [];

    public byte[] ToArray() => [.. _bytes];

    /// <summary>Any op, with its payload as it is.</summary>
    public Commands Op(ushort op, uint id, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16LittleEndian(header, op);
        BinaryPrimitives.WriteUInt16LittleEndian(header[2..], 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], id);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint) payload.Length);
        _bytes.AddRange(header);
        _bytes.AddRange(payload);
        return this;
    }

    /// <summary>An op whose payload is these values: byte and bool as u8, int as i32, uint as u32, float as f32, string and byte[] counted.</summary>
    private Commands Put(ushort op, uint id, params object[] values)
    {
        var payload = new List<byte>();
        foreach (var value in values)
        {
            byte[] counted = value switch { string s => Encoding.UTF8.GetBytes(s), byte[] b => b, _ => [] };
            switch (value)
            {
                case byte b: payload.Add(b); break;
                case bool b: payload.Add(b ? (byte) 1 : (byte) 0); break;
                case int i: payload.AddRange(BitConverter.GetBytes(i)); break;      // The machines are little-endian.
                case uint u: payload.AddRange(BitConverter.GetBytes(u)); break;
                case float f: payload.AddRange(BitConverter.GetBytes(f)); break;
                default: payload.AddRange(BitConverter.GetBytes((uint) counted.Length)); payload.AddRange(counted); break;
            }
        }
        return Op(op, id, payload.ToArray());
    }

    public Commands CreateRoot(uint id) => Put(1, id);
    public Commands CreatePanel(uint id, uint parent, string type) => Put(2, id, parent, type);
    public Commands Remove(uint id, bool instant = false) => Put(3, id, instant);
    public Commands AddClass(uint id, string name) => Put(4, id, name);
    public Commands RemoveClass(uint id, string name) => Put(5, id, name);
    public Commands SetClass(uint id, string name, bool on) => Put(6, id, name, on);
    public Commands SetStyle(uint id, string property, string value) => Put(7, id, property, value);
    public Commands AddStyleSheet(uint id, string path) => Put(8, id, path);
    public Commands SetText(uint id, string text) => Put(9, id, text);
    public Commands SetAttribute(uint id, string name, string value) => Put(10, id, name, value);
    public Commands SetInlineStyle(uint id, string css) => Put(11, id, css);
    public Commands AddStyleSheetText(uint id, string name, string css) => Put(12, id, name, css);
    public Commands RegisterStyles(string path, string css) => Put(13, 0, path, css);
    public Commands SetParent(uint id, uint parent, int index = -1) => Put(14, id, parent, index);
    public Commands ClearStyle(uint id, string property) => Put(15, id, property);
    public Commands Focus(uint id) => Put(16, id);
    public Commands SetValue(uint id, string value) => Put(17, id, value);
    /// <summary>Layer 0 HUD, 1 popup, 2 world, 3 overlay; scale 0 scales with the screen.</summary>
    public Commands SetRootOptions(uint id, byte layer, float scale) => Put(18, id, layer, scale);
    public Commands SetProperty(uint id, string name, string value) => Put(19, id, name, value);
    public Commands RegisterImage(string path, byte[] bytes) => Put(20, 0, path, bytes);
    /// <summary>Shapes of 20 bytes: f32 x, y, width, height, u32 ARGB.</summary>
    public Commands SetPaint(uint id, byte[] shapes) => Put(22, id, shapes);
    public Commands SetOption(string name, string value) => Put(23, 0, name, value);
    public Commands LoadFonts(params string[] paths) => Put(24, 0, [(uint) paths.Length, .. paths]);
    public Commands SetWorldOptions(uint id, float width, float height, float resolution) => Put(25, id, width, height, resolution);
    public Commands SetWorldCursor(uint id, float x, float y, byte mode) => Put(26, id, x, y, mode);
    public Commands RegisterShader(string name, string source) => Put(27, 0, name, source);
    public Commands SetGlyphOverride(int codepoint, string family) => Put(28, 0, codepoint, family);
    public Commands SetEmojiFont(string family) => Put(29, 0, family);
    public Commands SetRootOrder(uint id, int order) => Put(30, id, order);
    public Commands SetMaterialImage(int id, int handle, int targetWidth, int targetHeight, int viewWidth, int viewHeight) => Put(31, 0, id, handle, targetWidth, targetHeight, viewWidth, viewHeight);
    public Commands SetCacheDirectory(string name) => Put(32, 0, name);
}
