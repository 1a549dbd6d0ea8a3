using System.Runtime.InteropServices;
using System.Text;

namespace Prism.Host.Native;

/// <summary>
/// The engine's table as the host calls it: each member over the slot that does its work.
/// How the slots answer: a slot that hands back bytes takes a buffer and its capacity, returns
/// the full length (-1 when there is nothing) and copies only when it fits, so a null buffer is a
/// length probe; a slot that answers yes or no returns nonzero for yes. Pixels are BGRA.
/// </summary>
public static unsafe partial class Exports
{
    /// <summary>
    /// A file from one of the engine's search paths ("GAME"), or null when it is missing or too
    /// large. Movies are read with the empty path id, so they get the movie limit.
    /// </summary>
    internal static byte[]? ReadFile(string pathId, string path)
    {
        return ReadFile(Encoding.UTF8.GetBytes(pathId + "\0"), path, pathId.Length == 0 ? MaxMovieFileBytes : MaxImageFileBytes);
    }

    /// <summary>A file read through the ReadFile slot, the path id given as NUL-terminated bytes; null past <paramref name="maxBytes"/>.</summary>
    internal static byte[]? ReadFile(ReadOnlySpan<byte> pathId, string path, int maxBytes)
    {
        byte[] name = Encoding.UTF8.GetBytes(path);
        byte[] buffer = [];

        fixed (byte* id = pathId)
        fixed (byte* p = name)
        {
            // Probe, then read into a buffer of the probed size; a file that grew meanwhile is
            // read again at its new size.
            while (true)
            {
                int length;

                fixed (byte* b = buffer)
                {
                    length = s_api.ReadFile(id, p, name.Length, b, buffer.Length);
                }

                if (length < 0 || length > maxBytes)
                {
                    return null;
                }

                if (length <= buffer.Length)
                {
                    return length == buffer.Length ? buffer : buffer[..length];
                }

                buffer = new byte[length];
            }
        }
    }

    /// <summary>A line for the engine's console; level 0 is a message, 1 an error.</summary>
    private static void NativeLog(int level, string message)
    {
        byte[] text = Encoding.UTF8.GetBytes(message);

        fixed (byte* p = text)
        {
            s_api.Log(level, p, text.Length);
        }
    }

    private static string? ClipboardGet()
    {
        byte[] buffer = [];

        while (true)
        {
            int length;

            fixed (byte* b = buffer)
            {
                length = s_api.ClipboardGet(b, buffer.Length);
            }

            if (length < 0)
            {
                return null;
            }

            if (length <= buffer.Length)
            {
                return Encoding.UTF8.GetString(buffer, 0, length);
            }

            buffer = new byte[length];
        }
    }

    private static void ClipboardSet(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);

        fixed (byte* p = bytes)
        {
            s_api.ClipboardSet(p, bytes.Length);
        }
    }

    /// <summary>
    /// Glyph texels for the engine's glyph textures: kind 0 curves, 1 bands; the slots from
    /// <paramref name="firstSlot"/>. Nothing while the table has no such slot (a session without Start).
    /// </summary>
    internal static void GlyphData(int kind, int firstSlot, int slotCount, ReadOnlySpan<float> data)
    {
        if (s_api.GlyphData == null)
        {
            return;
        }

        fixed (float* p = data)
        {
            s_api.GlyphData(kind, firstSlot, slotCount, p, data.Length);
        }
    }

    extension(NativeApi api)
    {
        public void UploadImage(int id, int width, int height, byte[] data)
        {
            fixed (byte* p = data)
            {
                api.TextureData(id, width, height, p);
            }
        }

        public void ReleaseImage(int id) => api.TextureRelease(id);

        public void CreateShader(int id, byte[] bytecode)
        {
            fixed (byte* p = bytecode)
            {
                api.ShaderCreate(id, p, bytecode.Length);
            }
        }

        public void ReleaseShader(int id) => api.ShaderRelease(id);

        /// <summary>An avatar at a level (0 small, 1 medium, 2 large): i32 width, i32 height, then the pixels; null when there is none.</summary>
        public byte[]? AvatarSmall(ulong steamId, uint level)
        {
            int width, height;
            int length = api.SteamAvatar(steamId, (int) level, null, 0, &width, &height);

            if (length <= 0)
            {
                return null;
            }

            byte[] avatar = new byte[8 + length];

            fixed (byte* p = avatar)
            {
                if (api.SteamAvatar(steamId, (int) level, p + 8, length, &width, &height) != length)
                {
                    return null;
                }
            }

            BitConverter.TryWriteBytes(avatar.AsSpan(0, 4), width);
            BitConverter.TryWriteBytes(avatar.AsSpan(4, 4), height);
            return avatar;
        }

        /// <summary>The large avatar, in the same form; null while the table has no avatar slot.</summary>
        public Func<ulong, byte[]?>? AvatarLarge => api.SteamAvatar == null ? null : id => api.AvatarSmall(id, 2);

        /// <summary>An engine texture by path: its size and the engine's texture id; null while the table has no such slot.</summary>
        public Func<uint, string, (int Width, int Height, int Id)?>? EngineTexture => api.EngineTextureSlot == null ? null : (length, path) =>
        {
            byte[] name = Encoding.UTF8.GetBytes(path[..(int) length]);
            int width, height, id;

            fixed (byte* p = name)
            {
                id = api.EngineTextureSlot(p, name.Length, &width, &height);
            }

            return id > 0 ? (width, height, id) : null;
        };

        /// <summary>Opens a movie from its file's bytes: its status, or null and the engine's reason.</summary>
        public (MovieStatus? Status, string Error) MovieOpen(int id, byte[] file)
        {
            const int ErrorBytes = 256;
            MovieStatus status;
            byte* error = stackalloc byte[ErrorBytes];
            int ok;

            fixed (byte* p = file)
            {
                ok = api.MovieOpenSlot(id, p, file.Length, &status, error, ErrorBytes);
            }

            return ok != 0 ? (status, "") : (null, Marshal.PtrToStringUTF8((nint) error) ?? "");
        }

        public void MovieControl(int id, MovieOp op, double value) => api.MovieControlSlot(id, (int) op, value);

        /// <summary>A movie's status; all zero for a movie the engine doesn't know.</summary>
        public MovieStatus MovieStatus(int id)
        {
            MovieStatus status;
            return api.MovieStatusSlot(id, &status) != 0 ? status : default;
        }

        /// <summary>An SVG rendered at width by height: premultiplied BGRA, or null when it doesn't render.</summary>
        public byte[]? SvgRender(int width, int height, int length, byte[] svg)
        {
            byte[] pixels = new byte[width * height * 4];
            int ok;

            fixed (byte* s = svg)
            fixed (byte* p = pixels)
            {
                ok = api.SvgRenderSlot(s, length, width, height, p, pixels.Length);
            }

            return ok != 0 ? pixels : null;
        }
    }

    internal readonly record struct SvgSize(float Width, float Height);

    /// <summary>SVG documents measured by the engine.</summary>
    internal static class SvgImage
    {
        /// <summary>The document's own size, or null when it doesn't parse.</summary>
        public static SvgSize? Dimensions(byte[] svg)
        {
            float width, height;

            fixed (byte* p = svg)
            {
                return s_api.SvgSize(p, svg.Length, &width, &height) != 0 ? new SvgSize(width, height) : null;
            }
        }
    }

    /// <summary>WebP images decoded by the engine.</summary>
    internal static class Webp
    {
        public readonly record struct ImageInfo(int Width, int Height, int Frames);

        /// <summary>Every frame's pixels back to back, each frame's delay in milliseconds, and the loop count (0 = forever).</summary>
        public sealed record Decoded(byte[] Bgra, int[] Delays, int Loops);

        public static ImageInfo? Info(byte[] data)
        {
            int width, height, frames;

            fixed (byte* p = data)
            {
                return s_api.WebpInfo(p, data.Length, &width, &height, &frames) != 0 ? new ImageInfo(width, height, frames) : null;
            }
        }

        /// <summary>
        /// The size frames decode at: a larger side over <paramref name="maxSide"/> (when above 0)
        /// scales both sides down to fit, rounding down, at least 1.
        /// </summary>
        public static (int Width, int Height) Fit(int width, int height, int maxSide)
        {
            int larger = Math.Max(width, height);

            return maxSide > 0 && larger > maxSide
                ? (Math.Max(1, (int) ((long) width * maxSide / larger)), Math.Max(1, (int) ((long) height * maxSide / larger)))
                : (width, height);
        }

        /// <summary>Every frame as BGRA at the <see cref="Fit"/> size, or null when it doesn't decode.</summary>
        public static Decoded? Decode(byte[] data, int maxSide)
        {
            if (Info(data) is not { } info)
            {
                return null;
            }

            (int width, int height) = Fit(info.Width, info.Height, maxSide);
            byte[] pixels = new byte[(long) width * height * 4 * info.Frames];
            int[] delays = new int[info.Frames];
            int loops;

            fixed (byte* p = data)
            fixed (byte* o = pixels)
            fixed (int* d = delays)
            {
                loops = s_api.WebpDecode(p, data.Length, maxSide, o, pixels.LongLength, d);
            }

            return loops >= 0 ? new Decoded(pixels, delays, loops) : null;
        }
    }

    /// <summary>The movies of the session, as the engine reads their files.</summary>
    internal static class MovieLibrary
    {
        /// <summary>The file a movie id was opened from, or "" when none.</summary>
        public static string NameOf(int id) => s_session?.Images.MovieName(id) ?? "";
    }
}
