/*
 * Turns the bytes of a VTF texture into an RGBA8 buffer holding the largest mip of the first
 * frame. Decode checks the fixed header, then finds where the high-resolution data starts. From
 * minor version 3 it reads that offset from the resource list; before that it is the point just
 * past the low-resolution image. It then skips every smaller mip to reach mip 0. Size gives the
 * byte length of an image in each format and drives both that skip and the final slice. Convert
 * expands the slice pixel by pixel and hands block-compressed formats to DecodeBlocks.
 */
using System;
using System.Buffers.Binary;

namespace Prism.Host.Images;

/// <summary>Decodes Valve VTF headers into RGBA8. Compressed textures use DXT1/3/5.</summary>
internal static class VtfDecoder
{
    /// <summary>
    /// Header flag bit for a cube map; when it is set, Decode counts six faces per mip.
    /// </summary>
    private const uint FlagEnvmap = 16384u;

    /// <summary>
    /// Checks only the four magic bytes 'V', 'T', 'F', 0; Decode adds the 64-byte minimum header
    /// length.
    /// </summary>
    public static bool IsVtf(ReadOnlySpan<byte> data) => data.Length >= 4
        && data[0] == 'V' && data[1] == 'T' && data[2] == 'F' && data[3] == 0;

    /// <summary>Decodes the largest mip of the first frame to RGBA8, or returns null when unsupported.</summary>
    public static byte[]? Decode(ReadOnlySpan<byte> data, out int width, out int height)
    {
        // Outputs stay 0 on every null return and are set only after Convert succeeds.
        width = height = 0;
        if (!IsVtf(data) || data.Length < 64) return null;
        uint version = U32(data, 4);
        uint minorVersion = U32(data, 8);
        int lowOffset = (int)U32(data, 12);
        int realW = U16(data, 16), realH = U16(data, 18);
        uint flags = U32(data, 20);
        // A frame count of 0 is treated as 1, so the mip skip below never multiplies by zero.
        int frames = Math.Max(1, (int)U16(data, 24));
        var fmt = (Format)(int)U32(data, 52); int mips = data[56];
        // The low-resolution format and size matter only before minor version 3, where they locate
        // the main image.
        var lowFmt = (Format)(int)U32(data, 57); int lowW = data[61], lowH = data[62];
        // Depth is read only from minor version 2 with enough header bytes; otherwise the texture
        // is one slice.
        int depth = minorVersion >= 2 && data.Length > 65 ? Math.Max(1, (int)U16(data, 63)) : 1;
        // These limits keep the later size products bounded: at most 16 mips, 4096 by 4096 pixels,
        // 1024 frames and 2048 slices.
        if (version != 7 || realW <= 0 || realH <= 0 || mips <= 0 || mips > 16 ||
            realW > 4096 || realH > 4096 || frames > 1024 || depth > 2048) return null;
        int faces = (flags & FlagEnvmap) != 0 ? 6 : 1;
        long highOffset;
        long skip;
        if (minorVersion >= 3) {
            // A header too short for the count has no resource entries.
            int resources = data.Length >= 72 ? (int)U32(data, 68) : 0;
            highOffset = -1;
            // Entries are 8 bytes each from offset 80; the loop also stops at the end of the data,
            // so a large count cannot read past it.
            for (int i = 0; i < resources && 80 + i * 8 + 8 <= data.Length; i++) {
                int entry = 80 + i * 8;
                // An entry whose first three tag bytes are 48, 0, 0 holds the high-resolution
                // offset in its last four bytes; if several match, the last one wins.
                if (data[entry] == 48 && data[entry + 1] == 0 && data[entry + 2] == 0)
                    highOffset = U32(data, entry + 4);
            }
            if (highOffset < 0) return null;
        } else {
            // A low format of -1 or a zero low width means there is no low-resolution image, so
            // the main data starts right at lowOffset.
            long lowSize = lowFmt == (Format)(-1) || lowW == 0 ? 0 : Size(lowFmt, lowW, lowH);
            highOffset = lowOffset + lowSize;
        }
        skip = highOffset;
        // Mips are stored smallest first, so mips from mips-1 down to 1 (each times frames, faces
        // and depth slices) lie before mip 0. Example: 256x256 DXT1, 3 mips, one frame and face.
        // The 64x64 mip adds 2048 and the 128x128 mip adds 8192, so mip 0 starts at
        // highOffset+10240 and is 32768 bytes. checked makes a huge product throw instead of
        // wrapping.
        for (int mip = mips - 1; mip > 0 && skip <= data.Length; mip--)
            skip += checked(Size(fmt, Math.Max(1, realW >> mip), Math.Max(1, realH >> mip))
                * frames * faces * Math.Max(1, depth >> mip));
        long bytes = Size(fmt, realW, realH);
        // Rejects unsupported formats (Size gives -1) and data too short to hold all of mip 0.
        if (bytes <= 0 || skip < 0 || skip + bytes > data.Length) return null;
        byte[]? o = Convert(fmt, data.Slice((int)skip, (int)bytes), realW, realH);
        if (o != null) { width = realW; height = realH; }
        return o;
    }

    /// <summary>
    /// Byte count of one w by h image. Block formats round each side up to 4-pixel blocks, so a 5x3
    /// DXT5 image is 2x1 blocks, or 32 bytes. Any format not listed gives -1.
    /// </summary>
    private static long Size(Format f, int w, int h) => f switch {
        Format.DXT1 or Format.DXT1OneBitAlpha => (long)((w + 3) / 4) * ((h + 3) / 4) * 8,
        Format.DXT3 or Format.DXT5 => (long)((w + 3) / 4) * ((h + 3) / 4) * 16,
        Format.RGBA8888 or Format.ABGR8888 or Format.ARGB8888 or Format.BGRA8888
            or Format.BGRX8888 or Format.UVWQ8888 or Format.UVLX8888 => (long)w * h * 4,
        Format.RGB888 or Format.BGR888 or Format.RGB888Bluescreen or Format.BGR888Bluescreen => (long)w * h * 3,
        Format.RGB565 or Format.IA88 or Format.BGR565 or Format.BGRX5551 or Format.BGRA4444
            or Format.BGRA5551 or Format.UV88 => (long)w * h * 2,
        Format.I8 or Format.P8 or Format.A8 => (long)w * h,
        Format.RGBA16161616F or Format.RGBA16161616 => (long)w * h * 8,
        _ => -1,
    };

    private static byte[]? Convert(Format f, ReadOnlySpan<byte> src, int w, int h)
    {
        // Output is 4 bytes per pixel in R, G, B, A order, whatever the source layout.
        var o = new byte[w * h * 4]; int n = w * h;
        switch (f) {
            case Format.RGBA8888: src.Slice(0, n * 4).CopyTo(o); break;
            case Format.ABGR8888: for (int i = 0; i < n; i++) Put(o, i, src[i*4+3], src[i*4+2], src[i*4+1], src[i*4]); break;
            case Format.ARGB8888: for (int i = 0; i < n; i++) Put(o, i, src[i*4+1], src[i*4+2], src[i*4+3], src[i*4]); break;
            case Format.BGRA8888: for (int i = 0; i < n; i++) Put(o, i, src[i*4+2], src[i*4+1], src[i*4], src[i*4+3]); break;
            case Format.BGRX8888: for (int i = 0; i < n; i++) Put(o, i, src[i*4+2], src[i*4+1], src[i*4], 255); break;
            case Format.RGB888:
            case Format.RGB888Bluescreen:
                // The Bluescreen variants make pure blue (0, 0, 255) transparent; the plain
                // variants stay opaque.
                for (int i = 0; i < n; i++) Put(o, i, src[i*3], src[i*3+1], src[i*3+2], BluescreenAlpha(f, src[i*3], src[i*3+1], src[i*3+2])); break;
            case Format.BGR888:
            case Format.BGR888Bluescreen:
                for (int i = 0; i < n; i++) Put(o, i, src[i*3+2], src[i*3+1], src[i*3], BluescreenAlpha(f, src[i*3+2], src[i*3+1], src[i*3])); break;
            case Format.RGB565:
            case Format.BGR565:
                for (int i = 0; i < n; i++) {
                    int v = src[i*2] | src[i*2+1] << 8;
                    // The low 5 bits go to red for RGB565 and to blue for BGR565; the middle 6
                    // bits are green either way.
                    byte low = Expand(v & 31, 5), mid = Expand(v >> 5 & 63, 6), high = Expand(v >> 11 & 31, 5);
                    if (f == Format.RGB565) Put(o, i, low, mid, high, 255); else Put(o, i, high, mid, low, 255);
                } break;
            case Format.BGRA4444:
                for (int i = 0; i < n; i++) { int v = src[i*2] | src[i*2+1] << 8;
                    // Red comes from bits 8-11, green from 4-7, blue from 0-3 and alpha from
                    // 12-15.
                    Put(o, i, Expand(v >> 8 & 15, 4), Expand(v >> 4 & 15, 4), Expand(v & 15, 4), Expand(v >> 12 & 15, 4)); } break;
            case Format.BGRX5551:
            case Format.BGRA5551:
                for (int i = 0; i < n; i++) { int v = src[i*2] | src[i*2+1] << 8;
                    // For BGRA5551 the top bit is alpha; BGRX5551 ignores that bit and stays
                    // opaque.
                    byte a = f == Format.BGRX5551 || (v & 0x8000) != 0 ? (byte)255 : (byte)0;
                    Put(o, i, Expand(v >> 10 & 31, 5), Expand(v >> 5 & 31, 5), Expand(v & 31, 5), a); } break;
            case Format.I8: for (int i = 0; i < n; i++) Put(o, i, src[i], src[i], src[i], 255); break;
            case Format.IA88: for (int i = 0; i < n; i++) Put(o, i, src[i*2], src[i*2], src[i*2], src[i*2+1]); break;
            case Format.A8: for (int i = 0; i < n; i++) Put(o, i, 255, 255, 255, src[i]); break;
            case Format.DXT1: case Format.DXT3: case Format.DXT5: case Format.DXT1OneBitAlpha:
                DecodeBlocks(f, src, o, w, h); break;
            // P8, UV88, UVWQ8888, UVLX8888 and the 16-bit-per-channel formats have a size but no
            // conversion, so Decode returns null for them.
            default: return null;
        }
        return o;
    }

    private static byte BluescreenAlpha(Format f, byte r, byte g, byte b) => (f is Format.RGB888Bluescreen or Format.BGR888Bluescreen)
        && r == 0 && g == 0 && b == 255 ? (byte)0 : (byte)255;

    /// <summary>
    /// Widens an n-bit channel to 8 bits by copying its top bits into the freed low bits, so the
    /// maximum maps to 255. A 5-bit 31 gives 248|7 = 255 and a 5-bit 16 gives 128|4 = 132; a 4-bit
    /// value is simply repeated.
    /// </summary>
    private static byte Expand(int v, int bits) => (byte)(v << 8 - bits | v >> (2 * bits - 8 > 0 ? 2 * bits - 8 : 0));

    private static void Put(byte[] o, int i, byte r, byte g, byte b, byte a) { o[i*4]=r; o[i*4+1]=g; o[i*4+2]=b; o[i*4+3]=a; }

    private static void DecodeBlocks(Format f, ReadOnlySpan<byte> src, byte[] o, int w, int h)
    {
        // DXT3 and DXT5 blocks are 16 bytes: 8 bytes of alpha followed by the same 8-byte colour
        // block that DXT1 uses.
        int stride = f is Format.DXT1 or Format.DXT1OneBitAlpha ? 8 : 16;
        int bw = (w + 3) / 4, bh = (h + 3) / 4;
        // Holds a palette of four RGBA entries and eight DXT5 alpha levels, reused for every
        // block.
        Span<byte> colors = stackalloc byte[16], alphas = stackalloc byte[8];
        for (int by = 0; by < bh; by++) for (int bx = 0; bx < bw; bx++) {
            var block = src.Slice((by * bw + bx) * stride, stride);
            var color = stride == 16 ? block.Slice(8) : block;
            int c0 = color[0] | color[1] << 8, c1 = color[2] | color[3] << 8;
            Rgb565(c0, colors.Slice(0));
            Rgb565(c1, colors.Slice(4));
            // Four-colour mode applies when c0 > c1, and always for DXT3 and DXT5. Otherwise entry
            // 2 is the average and entry 3 is transparent black. Example: reds of 255 and 0 give
            // 170 and 85 in four-colour mode, but 127 and 0 in three-colour mode.
            bool four = c0 > c1 || stride == 16;
            for (int i = 0; i < 3; i++) { colors[8+i] = (byte)(four ? (2*colors[i]+colors[4+i]) / 3 : (colors[i]+colors[4+i]) / 2);
                colors[12+i] = (byte)(four ? (colors[i]+2*colors[4+i]) / 3 : 0); }
            colors[3] = colors[7] = colors[11] = 255; colors[15] = (byte)(four ? 255 : 0);
            // Sixteen 2-bit palette indices, with pixel 0 in the lowest bits.
            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(color.Slice(4));
            if (f == Format.DXT5) {
                alphas[0]=block[0]; alphas[1]=block[1];
                // When a0 > a1, six levels are interpolated between them (a0=255, a1=0 gives 218
                // at index 2). Otherwise four are interpolated, and indices 6 and 7 are fixed at 0
                // and 255.
                for (int i = 2; i < 8; i++) alphas[i] = alphas[0] > alphas[1]
                    ? (byte)(((8-i)*alphas[0]+(i-1)*alphas[1])/7)
                    : i < 6 ? (byte)(((6-i)*alphas[0]+(i-1)*alphas[1])/5) : i == 6 ? (byte)0 : (byte)255;
            }
            ulong abits = 0;
            // 48 bits of 3-bit alpha indices, taken from block bytes 2 to 7.
            if (f == Format.DXT5) for (int i = 0; i < 6; i++) abits |= (ulong)block[2+i] << 8*i;
            for (int py = 0; py < 4; py++) for (int px = 0; px < 4; px++) {
                // Edge blocks overhang images whose sides are not multiples of 4, and those pixels
                // are dropped. A 6x6 image keeps only the top-left 2x2 pixels of its corner block.
                int x = bx*4+px, y = by*4+py; if (x >= w || y >= h) continue;
                int p = py*4+px, idx = (int)(bits >> 2*p & 3); int dst = (y*w+x)*4;
                o[dst] = colors[idx*4]; o[dst+1] = colors[idx*4+1]; o[dst+2] = colors[idx*4+2];
                // DXT3 stores a 4-bit alpha per pixel, low nibble first, scaled by 17 so that 15
                // becomes 255. DXT1 takes alpha from the palette, so index 3 in three-colour mode
                // is transparent.
                o[dst+3] = f == Format.DXT3 ? (byte)((block[p/2] >> 4*(p&1) & 15) * 17)
                    : f == Format.DXT5 ? alphas[(int)(abits>>3*p & 7)] : colors[idx*4+3];
            }
        }
    }

    /// <summary>
    /// Red comes from bits 11-15, green from 5-10 and blue from 0-4, each widened by Expand.
    /// </summary>
    private static void Rgb565(int v, Span<byte> rgb) { rgb[0]=Expand(v>>11 & 31, 5); rgb[1]=Expand(v>>5 & 63, 6); rgb[2]=Expand(v & 31, 5); }
    private static uint U32(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(at));
    private static ushort U16(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(at));
    /// <summary>
    /// Members are numbered from 0 in declaration order, and Decode casts the header's format
    /// number straight to this enum. Inserting or reordering members therefore changes which format
    /// a file is read as.
    /// </summary>
    private enum Format { RGBA8888, ABGR8888, RGB888, BGR888, RGB565, I8, IA88, P8, A8,
        RGB888Bluescreen, BGR888Bluescreen, ARGB8888, BGRA8888, DXT1, DXT3, DXT5, BGRX8888,
        BGR565, BGRX5551, BGRA4444, DXT1OneBitAlpha, BGRA5551, UV88, UVWQ8888, RGBA16161616F, RGBA16161616, UVLX8888 }
}
