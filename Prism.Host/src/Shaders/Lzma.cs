/*
 * Decodes an LZMA stream into an output buffer of a size fixed in advance. Decode checks the
 * properties, splits the first properties byte into lc, lp and pb, and runs a Decoder over the
 * packed span; any CorruptException raised inside becomes a null result. Decoder keeps a range
 * coder (range, code and input position) and one flat array of adaptive probabilities, with a
 * named offset for each model. Run reads the five-byte coder header and then decodes literals,
 * short reps, rep matches and new matches. Each step updates the twelve-value state and four
 * recent distances, until the output is full or the end marker appears.
 */
namespace Prism.Host.Shaders;

/// <summary>
/// Decoder for the LZMA payload of a compressed shader container, reading the packed span directly.
///
/// The properties byte decomposes as <c>pb · 45 + lp · 9 + lc</c>. A corrupt or truncated stream is
/// reported as <c>null</c> rather than as an exception.
/// </summary>
internal static class Lzma
{
    private const int ProbBits = 11;
    /// <summary>
    /// Probabilities are 11-bit fractions of 2048, so 1024 starts every model at even odds.
    /// </summary>
    private const int ProbInit = 1 << (ProbBits - 1);
    private const int MoveBits = 5;
    private const int States = 12;
    private const int PosBitsMax = 4;
    private const int LenToPosStates = 1 << 2;
    private const int AlignBits = 4;
    private const int StartPosModelIndex = 4;
    private const int EndPosModelIndex = 14;
    /// <summary>
    /// Equals 128, which is also the size of the sixteen 8-entry low-length trees, so Length uses
    /// it as that offset.
    /// </summary>
    private const int FullDistances = 1 << (EndPosModelIndex / 2);
    private const int MatchMinLen = 2;

    /// <summary>Decode <paramref name="packed"/> into exactly <paramref name="size"/> bytes, or null if it is invalid.</summary>
    public static byte[]? Decode(ReadOnlySpan<byte> properties, ReadOnlySpan<byte> packed, int size)
    {
        // Only the first properties byte is read here, but five are required; a negative size is
        // rejected before anything is allocated.
        if (properties.Length < 5 || size < 0)
        {
            return null;
        }

        int d = properties[0];

        // Values of 225 and above would give pb beyond 4.
        if (d >= 9 * 5 * 5)
        {
            return null;
        }

        // Example: d = 93 gives lc = 93 % 9 = 3, lp = 10 % 5 = 0 and pb = 93 / 45 = 2.
        int lc = d % 9;
        int lp = d / 9 % 5;
        int pb = d / (5 * 9);

        try
        {
            byte[] output = new byte[size];
            new Decoder(packed, lc, lp, pb, output).Run();
            return output;
        }
        catch (CorruptException)
        {
            return null;
        }
    }

    private sealed class CorruptException : Exception
    {
    }

    private ref struct Decoder
    {
        /// <summary>
        /// Two choice bits, sixteen 3-bit low trees (128 slots), sixteen 3-bit mid trees (128) and
        /// one 8-bit high tree (256), 514 in all.
        /// </summary>
        private const int LenSize = 2 + (1 << 7) + (1 << 7) + (1 << 8);

        private readonly ReadOnlySpan<byte> _in;
        private int _inPos;
        private uint _range;
        private uint _code;

        private readonly int _lc;
        private readonly int _lp;
        private readonly int _pb;
        private readonly byte[] _out;
        private int _outPos;

        private readonly ushort[] _probs;
        private readonly int _isMatch;
        private readonly int _isRep;
        private readonly int _isRepG0;
        private readonly int _isRepG1;
        private readonly int _isRepG2;
        private readonly int _isRep0Long;
        private readonly int _posSlot;
        private readonly int _posDecoders;
        private readonly int _align;
        private readonly int _lenDecoder;
        private readonly int _repLenDecoder;
        private readonly int _literal;

        public Decoder(ReadOnlySpan<byte> input, int lc, int lp, int pb, byte[] output)
        {
            this._in = input;
            this._lc = lc;
            this._lp = lp;
            this._pb = pb;
            this._out = output;

            // Each model is a slice of _probs at a running offset. For example, isMatch takes 12
            // << 4 = 192 slots indexed by state * 16 + posState, and posSlot takes four 64-entry
            // trees.
            int i = 0;
            this._isMatch = i; i += States << PosBitsMax;
            this._isRep = i; i += States;
            this._isRepG0 = i; i += States;
            this._isRepG1 = i; i += States;
            this._isRepG2 = i; i += States;
            this._isRep0Long = i; i += States << PosBitsMax;
            this._posSlot = i; i += LenToPosStates << 6;
            this._posDecoders = i; i += 1 + FullDistances - EndPosModelIndex;
            this._align = i; i += 1 << AlignBits;
            this._lenDecoder = i; i += LenSize;
            this._repLenDecoder = i; i += LenSize;
            // Each literal context has 0x300 slots, one plain 256-entry table and two match
            // tables; lc = 3, lp = 0 gives 8 contexts and 6144 slots.
            this._literal = i; i += 0x300 << (lc + lp);

            this._probs = new ushort[i];
            ((Span<ushort>) this._probs).Fill(ProbInit);
        }

        private void Normalize()
        {
            // Keeps the range at 2^24 or above by shifting in one more input byte when it drops
            // below.
            if (this._range < 1u << 24)
            {
                this._range <<= 8;
                this._code = (this._code << 8) | this.ReadByte();
            }
        }

        private uint Bit(int index)
        {
            uint prob = this._probs[index];
            // The probability is the chance of a 0, so bound is that share of the current range.
            uint bound = (this._range >> ProbBits) * prob;
            uint bit;

            if (this._code < bound)
            {
                // A 0 moves the probability up by 1/32 of its distance to 2048; from 1024 it
                // becomes 1056, and a 1 instead drops it to 992.
                prob += ((1u << ProbBits) - prob) >> MoveBits;
                this._range = bound;
                bit = 0;
            }
            else
            {
                prob -= prob >> MoveBits;
                this._code -= bound;
                this._range -= bound;
                bit = 1;
            }

            this._probs[index] = (ushort) prob;
            this.Normalize();
            return bit;
        }

        /// <summary>
        /// Decodes bits at fixed even odds without a model, most significant first.
        /// </summary>
        private uint DirectBits(int count)
        {
            uint v = 0;

            for (; count > 0; count--)
            {
                this._range >>= 1;
                this._code -= this._range;
                // t is all ones when the subtraction wrapped (bit 0) and zero otherwise; adding
                // range & t undoes the subtraction only for a 0, and t + 1 is the bit.
                uint t = 0u - (this._code >> 31);
                this._code += this._range & t;

                if (this._code == this._range)
                {
                    throw new CorruptException();
                }

                this.Normalize();

                v = (v << 1) + (t + 1);
            }

            return v;
        }

        /// <summary>
        /// Reads bits most significant first; index starts at 1 so tree nodes are 1 to 2^bits - 1.
        /// Example with 3 bits 1, 0, 1: index goes 3, 6, 13, and 13 - 8 = 5.
        /// </summary>
        private uint Tree(int probs, int bits)
        {
            uint index = 1;

            for (int i = 0; i < bits; i++)
            {
                index = (index << 1) + this.Bit(probs + (int) index);
            }

            return index - (1u << bits);
        }

        /// <summary>
        /// Reads bits least significant first, so decoded bits 1, 1, 0 give v = 3.
        /// </summary>
        private uint ReverseTree(int probs, int bits)
        {
            uint index = 1, v = 0;

            for (int i = 0; i < bits; i++)
            {
                uint b = this.Bit(probs + (int) index);
                index = (index << 1) + b;
                v |= b << i;
            }

            return v;
        }

        /// <summary>
        /// Returns the match length minus two: 0 to 7 from a low tree, 8 to 15 from a mid tree, 16
        /// to 271 from the high tree; Run adds MatchMinLen.
        /// </summary>
        private uint Length(int decoder, int posState)
        {
            if (this.Bit(decoder) == 0)
            {
                return this.Tree(decoder + 2 + (posState << 3), 3);
            }

            if (this.Bit(decoder + 1) == 0)
            {
                return 8 + this.Tree(decoder + 2 + FullDistances + (posState << 3), 3);
            }

            return 16 + this.Tree(decoder + 2 + FullDistances + FullDistances, 8);
        }

        private uint Distance(uint length)
        {
            // Lengths 3 and above share the last of the four slot trees.
            uint lenState = Math.Min(length, LenToPosStates - 1);
            uint posSlot = this.Tree(this._posSlot + ((int) lenState << 6), 6);

            if (posSlot < StartPosModelIndex)
            {
                return posSlot;
            }

            // Slot 9 gives 3 extra bits and base (2 | 1) << 3 = 24, so the distance is 24 to 31,
            // modelled from posDecoders offset 24 - 9 = 15.
            int numDirectBits = ((int) posSlot >>> 1) - 1;
            uint dist = (2 | (posSlot & 1)) << numDirectBits;

            if (posSlot < EndPosModelIndex)
            {
                return dist + this.ReverseTree(this._posDecoders + (int) (dist - posSlot), numDirectBits);
            }

            // From slot 14 up, the high extra bits are direct and only the low four use the align
            // tree. Slot 63 with all bits set yields uint.MaxValue.
            dist += this.DirectBits(numDirectBits - AlignBits) << AlignBits;
            return dist + this.ReverseTree(this._align, AlignBits);
        }

        private readonly byte Back(uint distance)
        {
            // Distances are zero-based, so 0 is the byte just written.
            return this._out[this._outPos - (int) distance - 1];
        }

        private void Put(byte b)
        {
            // A match running past the expected size counts as corrupt.
            if (this._outPos >= this._out.Length)
            {
                throw new CorruptException();
            }

            this._out[this._outPos++] = b;
        }

        public void Run()
        {
            // The range coder's first byte is always zero.
            if (this.ReadByte() != 0)
            {
                throw new CorruptException();
            }

            // The next four bytes initialise the code value.
            this._range = uint.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                this._code = (this._code << 8) | this.ReadByte();
            }

            // A code equal to the full range cannot come from a valid stream.
            if (this._code == this._range)
            {
                throw new CorruptException();
            }

            // The four most recent zero-based distances, newest first, and the state (0 to 11)
            // that records the kinds of recent steps.
            uint reps0 = 0, reps1 = 0, reps2 = 0, reps3 = 0;
            int state = 0;

            while (this._outPos < this._out.Length)
            {
                // With pb = 2, output position 13 gives posState 13 & 3 = 1.
                int posState = this._outPos & (1 << this._pb) - 1;

                if (this.Bit(this._isMatch + (state << PosBitsMax) + posState) == 0)
                {
                    this.Literal(state, reps0);
                    // After a literal, states 0 to 3 go to 0, 4 to 9 drop by 3 and 10 to 11 drop
                    // by 6; state 7 becomes 4.
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    continue;
                }

                uint length;

                if (this.Bit(this._isRep + state) != 0)
                {
                    // A rep before any output has nothing to copy.
                    if (this._outPos == 0)
                    {
                        throw new CorruptException();
                    }

                    if (this.Bit(this._isRepG0 + state) == 0)
                    {
                        // A short rep copies a single byte from reps0 and skips length decoding.
                        if (this.Bit(this._isRep0Long + (state << PosBitsMax) + posState) == 0)
                        {
                            state = state < 7 ? 9 : 11;
                            this.Put(this.Back(reps0));
                            continue;
                        }
                    }
                    else
                    {
                        // The chosen older distance moves to the front and the ones ahead of it
                        // shift back one place.
                        uint distance;

                        if (this.Bit(this._isRepG1 + state) == 0)
                        {
                            distance = reps1;
                        }
                        else if (this.Bit(this._isRepG2 + state) == 0)
                        {
                            distance = reps2;
                            reps2 = reps1;
                        }
                        else
                        {
                            distance = reps3;
                            reps3 = reps2;
                            reps2 = reps1;
                        }

                        reps1 = reps0;
                        reps0 = distance;
                    }

                    length = this.Length(this._repLenDecoder, posState);
                    state = state < 7 ? 8 : 11;
                }
                else
                {
                    // A new match pushes the distances back and drops reps3.
                    reps3 = reps2;
                    reps2 = reps1;
                    reps1 = reps0;
                    length = this.Length(this._lenDecoder, posState);
                    state = state < 7 ? 7 : 10;
                    // The zero-based length picks the slot tree.
                    reps0 = this.Distance(length);

                    // uint.MaxValue is the format's end-of-payload marker, not a distance.
                    if (reps0 == uint.MaxValue)
                    {
                        break;
                    }
                }

                // The distance must point into bytes already written.
                if ((long) reps0 >= this._outPos)
                {
                    throw new CorruptException();
                }

                // Copying one byte at a time lets a distance shorter than the length repeat recent
                // output; distance 0 with Length result 3 writes the last byte five times.
                for (uint i = length + MatchMinLen; i > 0; i--)
                {
                    this.Put(this.Back(reps0));
                }
            }

            // An end marker before the expected output size is a truncated payload.
            if (this._outPos != this._out.Length)
            {
                throw new CorruptException();
            }
        }

        private void Literal(int state, uint rep0)
        {
            int prevByte = this._outPos > 0 ? this._out[this._outPos - 1] : 0;
            // The low lp bits of the position and the top lc bits of the previous byte select the
            // table. With lc = 3, lp = 0 and previous byte 0xC5, context is 6.
            int context = ((((this._outPos & (1 << this._lp) - 1) << this._lc)) + (prevByte >>> (8 - this._lc)));
            int probs = this._literal + (0x300 * context);

            uint symbol = 1;

            // In match states the byte at rep0 guides decoding, using the 0x100 or 0x200 table by
            // its current bit.
            if (state >= 7)
            {
                if ((long) rep0 >= this._outPos)
                {
                    throw new CorruptException();
                }

                uint matchByte = this.Back(rep0);

                do
                {
                    uint matchBit = (matchByte >> 7) & 1;
                    matchByte <<= 1;
                    uint bit = this.Bit(probs + ((1 + (int) matchBit << 8) + (int) symbol));
                    symbol = (symbol << 1) | bit;

                    if (matchBit != bit)
                    {
                        // Once the decoded byte diverges from the match byte, the rest is decoded plainly.
                        break;
                    }
                }
                while (symbol < 0x100);
            }

            // symbol holds a leading 1 above the bits decoded so far, so it reaches 0x100 after
            // eight bits, and subtracting 0x100 leaves the byte.
            while (symbol < 0x100)
            {
                symbol = (symbol << 1) | this.Bit(probs + (int) symbol);
            }

            this.Put((byte) (symbol - 0x100));
        }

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
