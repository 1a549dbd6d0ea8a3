namespace Prism.Host;

/// <summary>
/// Sequential reader over a command buffer.
/// </summary>
internal ref partial struct CommandReader(ReadOnlySpan<byte> buffer)
{
    private readonly ReadOnlySpan<byte> _buffer = buffer;
    /// <summary>
    /// Neither method checks the position, so reading past the end throws IndexOutOfRangeException
    /// from the span.
    /// </summary>
    private int _pos = 0;

    /// <summary>Returns a command byte from the reader.</summary>
    /// <returns>
    /// A byte
    /// </returns>
    public byte U8() => this._buffer[this._pos++];

    /// <summary>Returns the signed I32 from the reader.</summary>
    /// <returns>
    /// An int32
    /// </returns>
    public int I32() => unchecked((int) this.U32());
}
