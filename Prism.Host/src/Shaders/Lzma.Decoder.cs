namespace Prism.Host.Shaders;

internal static partial class Lzma
{
    private ref partial struct Decoder
    {
        /// <summary>The next packed byte; reading past the packed data means the stream is truncated.</summary>
        private byte ReadByte()
        {
            if (this._inPos >= this._in.Length)
            {
                throw new CorruptException();
            }

            return this._in[this._inPos++];
        }
    }
}
