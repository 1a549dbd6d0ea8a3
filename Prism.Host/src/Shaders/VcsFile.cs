using System.Buffers.Binary;
using System.Text;

namespace Prism.Host.Shaders;

/// <summary>
/// Reads a compiled shader file (<c>.vcs</c>) for the host: validates it and extracts the compiled bytecode for a combo. Pure,
/// and safe to call from a worker thread or in a test.
/// </summary>
/// <remarks>
/// Every record's size and bounds, and the bytecode, are walked before they are trusted. The constants of a shader are read from
/// its constant table (<see cref="Constants"/>). Packed blocks are LZMA streams, decoded by <see cref="Lzma"/>.
/// </remarks>
internal static class VcsFile
{
    /// <summary>Bounds on what we accept or produce – breach one and the file is rejected.</summary>
    public const int MaxFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// An LZMA block's declared unpacked size above this is rejected before any decoding, so a
    /// small packed block can't force a large allocation.
    /// </summary>
    public const int MaxBlockBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The whole check comes before the bytecode is copied out of its unpacked block.
    /// </summary>
    public const int MaxBytecodeBytes = 1024 * 1024;

    /// <summary>What this reader learned of a file's shape.</summary>
    /// <param name="Version">The file format version (6).</param>
    /// <param name="TotalCombos">The combo-space size (a hint for callers that want to enumerate).</param>
    /// <param name="DynamicCombos">Dynamic combos per static combo.</param>
    /// <param name="StaticCombos">How many static combos the file has.</param>
    public sealed record Info(int Version, int TotalCombos, int DynamicCombos, int StaticCombos);

    /// <summary>
    /// Only one of LzmaFlag and StoredFlag may be set on a block; both or neither is rejected as
    /// unsupported packing.
    /// </summary>
    private const uint LzmaFlag = 0x40000000;
    private const uint StoredFlag = 0x80000000; // compressed-block flags (the top bits of a block's size word)
    private const uint SizeMask = 0x3FFFFFFF;
    /// <summary>
    /// A size word equal to End ends the combo's block list early, before the combo's end offset.
    /// </summary>
    private const uint End = 0xFFFFFFFF;

    /// <summary>
    /// Pulls the compiled bytecode out of a <c>.vcs</c> file: the version check, the header and directory walk, and the
    /// <b>static combo</b> and <b>dynamic combo</b> asked for. A duplicate static combo is first mapped onto its canonical copy;
    /// every range is bounds-checked, and the combo's blocks are either LZMA-packed or stored.
    /// </summary>
    public static byte[]? Bytecode(ReadOnlySpan<byte> file, out string error, out Info? info, int staticCombo = 0, int dynamicCombo = 0)
    {
        info = null;
        if (file.Length > MaxFileBytes) { error = $"the file is larger than {MaxFileBytes / (1024 * 1024)} MB"; return null; }
        // 28 is the fixed header; the directory and duplicate table follow it.
        if (file.Length < 28) { error = "not a shader file (too short)"; return null; }

        int version = I32(file, 0);
        if (version != 6) { error = version is >= 1 and <= 5 ? $"shader file version {version}: only version 6 (ShaderCompile's) is supported" : "not a shader file"; return null; }

        int totalCombos = I32(file, 4), dynamicCombos = I32(file, 8), staticCombos = I32(file, 20);
        // The directory holds one more entry than there are combos, since each entry's end is the
        // next entry's offset; hence at least 2 entries and one fewer combo reported.
        if (totalCombos < 1 || dynamicCombos < 1
            || staticCombos < 2 || staticCombos > (file.Length - 28) / 8) // 28-byte header, then the directory of (id, offset) pairs
        { error = "corrupt shader file (header)"; return null; }
        // Info is set before the remaining checks, so a caller can still see the header shape when
        // a later step fails.
        info = new Info(version, totalCombos, dynamicCombos, staticCombos - 1);

        int dirStart = 28, dupStart = dirStart + staticCombos * 8;
        // The 4 bytes are the duplicate count that follows the directory.
        if (dupStart + 4 > file.Length) { error = "corrupt shader file (directory)"; return null; }
        int duplicates = I32(file, dupStart);
        // Each duplicate is an 8-byte (from, to) pair; the count is capped by what the file can
        // hold, so the loop below stays in range.
        if (duplicates < 0 || duplicates > (file.Length - dupStart - 4) / 8) { error = "corrupt shader file (duplicates)"; return null; }

        // A duplicate static combo maps to the combo whose bytecode it shares – a bounded lookup, in order.
        uint want = (uint)staticCombo;
        // Only the first matching pair is used, and the mapping is applied once, not followed as a
        // chain.
        for (int i = 0; i < duplicates; i++) if (U32(file, dupStart + 4 + i * 8) == want) { want = U32(file, dupStart + 8 + i * 8); break; }

        int begin = -1, end = -1;
        // The last directory entry only supplies the end offset of the one before it, so it is
        // never matched itself.
        for (int i = 0; i < staticCombos - 1; i++)
            if (U32(file, dirStart + i * 8) == want) { begin = I32(file, dirStart + i * 8 + 4); end = I32(file, dirStart + (i + 1) * 8 + 4); break; }
        if (begin < 0) { error = $"the file has no static combo {staticCombo}"; return null; }
        // Offsets must lie after the directory and duplicate count and span at least one 4-byte
        // size word; e.g. begin 100, end 104 holds just an End marker.
        if (begin < dupStart + 4 || end > file.Length || end < begin + 4) { error = "corrupt shader file (combo offsets)"; return null; }

        for (int p = begin; p + 4 <= end;)
        {
            uint size = U32(file, p); p += 4;
            if (size == End) break;
            int len = (int)(size & SizeMask);
            // len is at most 0x3FFFFFFF and p never passes end, so this subtraction cannot
            // overflow.
            if (len > end - p) { error = "corrupt shader file (block size)"; return null; }
            ReadOnlySpan<byte> block = file.Slice(p, len); p += len;

            byte[]? unpacked;
            // An Unpack failure sets error and returns null, which the check below passes straight
            // back.
            if ((size & (LzmaFlag | StoredFlag)) == LzmaFlag) unpacked = Unpack(block, out error);
            else if ((size & (LzmaFlag | StoredFlag)) == StoredFlag) { unpacked = block.ToArray(); error = ""; } // stored (uncompressed) block
            else { error = "unsupported shader file packing (only LZMA and stored blocks)"; return null; }
            if (unpacked is null) return null;

            for (int q = 0; q + 8 <= unpacked.Length;)
            {
                int id = I32(unpacked, q), length = I32(unpacked, q + 4);
                // Records are (id, length, bytes); a length past the unpacked buffer stops the
                // read instead of slicing out of range.
                if (length < 0 || length > unpacked.Length - q - 8) { error = "corrupt shader file (combo record)"; return null; }
                if (id == dynamicCombo)
                {
                    if (length > MaxBytecodeBytes) { error = $"the shader is larger than {MaxBytecodeBytes / (1024 * 1024)} MB"; return null; }
                    byte[] code = unpacked.AsSpan(q + 8, length).ToArray();
                    // The first record with the wanted id is returned; a later duplicate id is
                    // never seen.
                    return Validate(code, out error) ? code : null;
                }
                q += 8 + length;
            }
        }
        // Reached when every block is walked, or End is hit, without the dynamic combo.
        error = $"the file has no dynamic combo {dynamicCombo} in static combo {staticCombo}"; return null;
    }

    /// <summary>Decodes one LZMA block body: "LZMA" magic, the unpacked and packed sizes, the LZMA properties, the packed data.</summary>
    private static byte[]? Unpack(ReadOnlySpan<byte> block, out string error)
    {
        // The 17-byte header is the magic, two 4-byte sizes, then 5 property bytes.
        if (block.Length < 17 || block[0] != 'L' || block[1] != 'Z' || block[2] != 'M' || block[3] != 'A')
        { error = "corrupt shader file (LZMA header)"; return null; }
        int unpackedSize = I32(block, 4), packedSize = I32(block, 8);
        // packedSize may be shorter than the block, but never longer than what follows the header.
        if (unpackedSize < 0 || unpackedSize > MaxBlockBytes || packedSize < 0 || packedSize > block.Length - 17)
        { error = unpackedSize > MaxBlockBytes ? $"a shader block unpacks to more than {MaxBlockBytes / (1024 * 1024)} MB" : "corrupt shader file (LZMA sizes)"; return null; }
        // Properties are bytes 12 to 16; the packed data starts at 17.
        var decoded = Lzma.Decode(block.Slice(12, 5), block.Slice(17, packedSize), unpackedSize);
        error = decoded is null ? "corrupt shader file (LZMA data)" : "";
        return decoded;
    }

    /// <summary>
    /// The shader model named by the bytecode's version token – a vertex shader is <c>vs_M_m</c>, a pixel shader <c>ps_M_m</c>, with a
    /// minor of <c>x</c> exactly when it is 1.
    /// </summary>
    public static string Model(ReadOnlySpan<byte> code)
    {
        // Reads the first 4 bytes without a length check, so code shorter than 4 bytes throws.
        uint t = U32(code, 0);
        // Any top half other than 0xFFFF is named vs, unchecked.
        string stage = t >> 16 == 0xFFFF ? "ps" : "vs";
        // E.g. token 0xFFFF0300 gives major 3, minor 0, so ps_3_0; 0xFFFE0201 gives vs_2_x.
        int major = (int)(t >> 8 & 0xFF), minor = (int)(t & 0xFF);
        return minor == 1 ? $"{stage}_{major}_x" : $"{stage}_{major}_{minor}";
    }

    /// <summary>Whether the bytecode is a pixel (fragment) shader's – the version token's top half says so.</summary>
    public static bool IsPixelShader(ReadOnlySpan<byte> code) => code.Length >= 4 && U32(code, 0) >> 16 == 0xFFFF;

    /// <summary>
    /// Validates a shader body by walking its own length-encoded tokens against the bytes it came with, up to its end token.
    /// Only ps/vs 2.0, 2.x and 3.0 are accepted.
    /// </summary>
    public static bool Validate(ReadOnlySpan<byte> code, out string error)
    {
        // Whole 4-byte tokens, and at least the version token plus one more.
        if (code.Length < 8 || code.Length % 4 != 0) { error = "corrupt shader bytecode (size)"; return false; }
        uint token = U32(code, 0);
        uint stage = token >> 16, model = token & 0xFFFF;
        // 0xFFFF is a pixel shader's stage half and 0xFFFE a vertex shader's; 0x0201 is the 2.x
        // model.
        if ((stage != 0xFFFF && stage != 0xFFFE) || model is not (0x0200 or 0x0201 or 0x0300))
        { error = "unsupported shader model (Prism takes ps/vs 2.0, 2.x and 3.0)"; return false; }

        int words = code.Length / 4;
        for (int i = 1; i < words;)
        {
            uint op = U32(code, i * 4);
            if (op == 0xFFFF) { error = ""; return true; } // end
            // A comment token (low half 0xFFFE) carries a 15-bit length in bits 16 to 30; other
            // instructions carry 4 bits in 24 to 27, e.g. 0x03000005 skips 3 words.
            int len = (int)((op & 0xFFFF) == 0xFFFE ? op >> 16 & 0x7FFF : op >> 24 & 0xF);
            // Skipping by declared lengths can jump past the end, which ends the loop with no end
            // token found.
            i += 1 + len;
        }
        error = "corrupt shader bytecode (no end token)";
        return false;
    }

    /// <summary>
    /// Reads a shader's constants from its constant table (the CTAB comment): name, register set, register number and count of
    /// each record, behind a 28-byte header.
    /// </summary>
    public static List<Constant> Constants(ReadOnlySpan<byte> code)
    {
        var result = new List<Constant>();
        int words = code.Length / 4;
        for (int i = 1; i < words;)
        {
            uint op = U32(code, i * 4);
            if (op == 0xFFFF) break; // end
            bool extended = (op & 0xFFFF) == 0xFFFE;
            int len = (int)(extended ? op >> 16 & 0x7FFF : op >> 24 & 0xF);
            // 0x42415443 is the little-endian tag "CTAB"; the whole comment must fit in the code
            // before it is sliced.
            if (extended && len >= 8 && (i + 1 + len) * 4 <= code.Length && U32(code, (i + 1) * 4) == 0x42415443) // a comment: the ctab
            {
                // The table starts after the comment token and its tag word, so it spans len minus
                // 1 words.
                var ctab = code.Slice((i + 2) * 4, (len - 1) * 4);
                if (ctab.Length < 28) break; // too short for a constant table header – stop rather than guess
                int count = I32(ctab, 12), infoOffset = I32(ctab, 16);
                // Entries are 20 bytes each; at most 256 are read whatever count claims.
                for (int j = 0; j < count && j < 256; j++)
                {
                    int o = infoOffset + j * 20;
                    // A record out of range ends the read; the records before it are kept.
                    if (o < 0 || o > ctab.Length - 20) break;
                    int nameOffset = I32(ctab, o);
                    int set = BinaryPrimitives.ReadUInt16LittleEndian(ctab.Slice(o + 4, 2));
                    int index = BinaryPrimitives.ReadUInt16LittleEndian(ctab.Slice(o + 6, 2));
                    int n = BinaryPrimitives.ReadUInt16LittleEndian(ctab.Slice(o + 8, 2));
                    if (nameOffset < 0 || nameOffset >= ctab.Length) continue;
                    int end = ctab.Slice(nameOffset).IndexOf((byte)0);
                    // Names with no terminator or longer than 256 bytes are skipped, not
                    // truncated.
                    if (end is < 0 or > 256) continue;
                    result.Add(new Constant(Encoding.ASCII.GetString(ctab.Slice(nameOffset, end)), set, index, n));
                }
                // Reached even when the table yields no constants.
                break; // one constant table per shader bytecode
            }
            i += 1 + len; // a comment embeds its own length, so skipping it keeps this walk on token boundaries
        }
        return result;
    }

    /// <summary>One constant-table record.</summary>
    public readonly record struct Constant(string Name, int Set, int Register, int Count);

    // Little-endian reads (Span.Slice is bounds-checked).
    private static int I32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
}
