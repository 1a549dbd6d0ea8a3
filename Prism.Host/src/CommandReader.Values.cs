using System.Buffers.Binary;
using System.Text;

namespace Prism.Host;

/// <summary>
/// The little-endian values of a command's payload.
/// </summary>
internal ref partial struct CommandReader
{
    public ushort U16()
    {
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(this._buffer.Slice(this._pos, 2));
        this._pos += 2;
        return value;
    }

    public uint U32()
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(this._buffer.Slice(this._pos, 4));
        this._pos += 4;
        return value;
    }

    public float F32() => BitConverter.UInt32BitsToSingle(this.U32());

    /// <summary>A u32 byte count, then that many bytes of UTF-8.</summary>
    public string Str() => Encoding.UTF8.GetString(this.Bytes());

    /// <summary>A u32 byte count, then that many bytes.</summary>
    public ReadOnlySpan<byte> Bytes()
    {
        int count = this.I32();
        ReadOnlySpan<byte> bytes = this._buffer.Slice(this._pos, count);
        this._pos += count;
        return bytes;
    }
}
