// Stand-in for the engine (InterfaceSystem and the game): the table of callbacks it hands Prism.Host.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Prism.Host.Native;
using SkiaSharp;
using Svg.Skia;

namespace EngineHost;

/// <summary>
/// The engine's side of <see cref="NativeApi"/>: the console, a game folder, the clipboard, and the
/// renderer's textures, shaders and glyph data kept where tests can read them. SVG and WebP go to
/// SkiaSharp; avatars, material textures and movies, which need Steam, the renderer and a video
/// decoder, are worked out plainly from what is asked.
/// </summary>
public static unsafe class Engine
{
    public const uint Version = 26;

    /// <summary>The folder files are read from, for every path id.</summary>
    public static string GameFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "game");

    /// <summary>Lines logged, with their level (0 message, 1 error).</summary>
    public static List<(int Level, string Text)> Log { get; } = [];
    public static string Clipboard { get; set; } = "";
    /// <summary>Textures the host uploaded, by id: BGRA pixels.</summary>
    public static Dictionary<int, (int Width, int Height, byte[] Data)> Textures { get; } = [];
    public static List<int> ReleasedTextures { get; } = [];
    public static Dictionary<int, byte[]> Shaders { get; } = [];
    public static List<int> ReleasedShaders { get; } = [];
    public static List<(int Kind, int First, int Count, float[] Data)> GlyphUploads { get; } = [];
    /// <summary>Material textures asked for; a texture's id is its index here plus one.</summary>
    public static List<string> Materials { get; } = [];
    public static Dictionary<int, MovieStatus> Movies { get; } = [];
    /// <summary>Every MovieControl call, in order.</summary>
    public static List<(int Id, MovieOp Op, double Value)> MovieControls { get; } = [];

    /// <summary>A full table of this engine's callbacks.</summary>
    public static NativeApi Api() => new()
    {
        Version = Version,
        Size = (uint) sizeof(NativeApi),
        Log = &LogLine,
        ReadFile = &ReadFile,
        GlyphData = &GlyphData,
        ClipboardGet = &ClipboardGet,
        ClipboardSet = &ClipboardSet,
        TextureData = &TextureData,
        TextureRelease = &TextureRelease,
        SvgSize = &SvgSize,
        SvgRenderSlot = &SvgRender,
        EngineTextureSlot = &EngineTexture,
        SteamAvatar = &SteamAvatar,
        MovieOpenSlot = &MovieOpen,
        MovieControlSlot = &MovieControl,
        MovieStatusSlot = &MovieStatus,
        ShaderCreate = &ShaderCreate,
        ShaderRelease = &ShaderRelease,
        WebpInfo = &WebpInfo,
        WebpDecode = &WebpDecode,
        AvatarMinLevel = 0,
    };

    static string Text(byte* text, int length) => Encoding.UTF8.GetString(text, length);

    /// <summary>Copies bytes out when they fit, and returns their full length.</summary>
    static int Answer(byte[] bytes, byte* buffer, long capacity)
    {
        if (buffer != null && capacity >= bytes.Length) bytes.CopyTo(new Span<byte>(buffer, bytes.Length));
        return bytes.Length;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void LogLine(int level, byte* text, int length)
    {
        string line = Text(text, length);
        lock (Log) Log.Add((level, line));
        Console.Write(level == 1 ? "error: " + line : line);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int ReadFile(byte* pathId, byte* path, int pathLength, byte* buffer, int capacity)
    {
        string file = Path.Combine(GameFolder, Text(path, pathLength));
        return File.Exists(file) ? Answer(File.ReadAllBytes(file), buffer, capacity) : -1;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void GlyphData(int kind, int first, int count, float* data, int floats)
    {
        lock (GlyphUploads) GlyphUploads.Add((kind, first, count, new ReadOnlySpan<float>(data, floats).ToArray()));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int ClipboardGet(byte* buffer, int capacity) => Answer(Encoding.UTF8.GetBytes(Clipboard), buffer, capacity);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ClipboardSet(byte* text, int length) => Clipboard = Text(text, length);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void TextureData(int id, int width, int height, byte* bgra)
    {
        lock (Textures) Textures[id] = (width, height, new ReadOnlySpan<byte>(bgra, width * height * 4).ToArray());
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void TextureRelease(int id)
    {
        lock (Textures) { Textures.Remove(id); ReleasedTextures.Add(id); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ShaderCreate(int id, byte* bytecode, int length) => Shaders[id] = new ReadOnlySpan<byte>(bytecode, length).ToArray();

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ShaderRelease(int id)
    {
        Shaders.Remove(id);
        ReleasedShaders.Add(id);
    }

    static SKPicture? Svg(byte* svg, int length)
    {
        using var stream = new UnmanagedMemoryStream(svg, length);
        return SKSvg.CreateFromStream(stream).Picture;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int SvgSize(byte* svg, int length, float* width, float* height)
    {
        if (Svg(svg, length) is not { } picture) return 0;
        *width = picture.CullRect.Width;
        *height = picture.CullRect.Height;
        return 1;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int SvgRender(byte* svg, int length, int width, int height, byte* pixels, int capacity)
    {
        if (capacity < width * height * 4 || Svg(svg, length) is not { } picture) return 0;
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), (nint) pixels, width * 4);
        surface.Canvas.Clear(SKColors.Transparent);
        if (picture.CullRect.Width > 0 && picture.CullRect.Height > 0)
            surface.Canvas.Scale(width / picture.CullRect.Width, height / picture.CullRect.Height);
        surface.Canvas.DrawPicture(picture);
        surface.Flush();
        return 1;
    }

    static SKCodec? Codec(byte* data, int length) => SKCodec.Create(SKData.CreateCopy((nint) data, (ulong) length));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int WebpInfo(byte* data, int length, int* width, int* height, int* frames)
    {
        using var codec = Codec(data, length);
        if (codec is null) return 0;
        *width = codec.Info.Width;
        *height = codec.Info.Height;
        *frames = Math.Max(1, codec.FrameCount);
        return 1;
    }

    /// <summary>Every frame, premultiplied BGRA, scaled down to fit maxSide; returns the loop count (0 forever) or -1.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int WebpDecode(byte* data, int length, int maxSide, byte* pixels, long capacity, int* delays)
    {
        using var codec = Codec(data, length);
        if (codec is null) return -1;
        var full = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        int larger = Math.Max(full.Width, full.Height);
        var fit = maxSide > 0 && larger > maxSide
            ? full.WithSize(Math.Max(1, (int) ((long) full.Width * maxSide / larger)), Math.Max(1, (int) ((long) full.Height * maxSide / larger)))
            : full;
        int frames = Math.Max(1, codec.FrameCount);
        if (capacity < (long) fit.BytesSize * frames) return -1;
        using var frame = new SKBitmap(full);
        for (int i = 0; i < frames; i++)
        {
            // Each frame is decoded over the one before it, which is always a valid prior frame.
            if (codec.GetPixels(full, frame.GetPixels(), new SKCodecOptions(i, i - 1)) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) return -1;
            using var scaled = frame.Resize(fit, SKSamplingOptions.Default);
            new ReadOnlySpan<byte>((void*) scaled.GetPixels(), fit.BytesSize).CopyTo(new Span<byte>(pixels + (long) i * fit.BytesSize, fit.BytesSize));
            delays[i] = codec.FrameCount > 0 ? codec.FrameInfo[i].Duration : 0;
        }
        return codec.RepetitionCount < 0 ? 0 : codec.RepetitionCount + 1;
    }

    /// <summary>An avatar of one colour worked out from the id (its low three bytes), 32, 64 or 184 pixels square by level; none for id 0.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int SteamAvatar(ulong id, int level, byte* buffer, int capacity, int* width, int* height)
    {
        if (id == 0) return -1;
        int side = level switch { 0 => 32, 1 => 64, _ => 184 };
        *width = *height = side;
        var avatar = new byte[side * side * 4];
        for (int i = 0; i < avatar.Length; i += 4)
        {
            avatar[i] = (byte) id; avatar[i + 1] = (byte) (id >> 8); avatar[i + 2] = (byte) (id >> 16); avatar[i + 3] = 255;
        }
        return Answer(avatar, buffer, capacity);
    }

    /// <summary>A material's texture: its size is the first "WxH" in the path, else 256 square.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int EngineTexture(byte* path, int length, int* width, int* height)
    {
        string name = Text(path, length);
        if (name.Length == 0) return 0;
        var size = Regex.Match(name, @"(\d+)x(\d+)");
        *width = size.Success ? int.Parse(size.Groups[1].Value) : 256;
        *height = size.Success ? int.Parse(size.Groups[2].Value) : 256;
        lock (Materials)
        {
            if (!Materials.Contains(name)) Materials.Add(name);
            return Materials.IndexOf(name) + 1;
        }
    }

    /// <summary>A movie opens stopped at 640x360, a second long per kilobyte of its file.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int MovieOpen(int id, byte* data, int length, MovieStatus* status, byte* error, int errorCapacity)
    {
        if (length == 0)
        {
            Encoding.UTF8.GetBytes("empty movie\0", new Span<byte>(error, errorCapacity));
            return 0;
        }
        lock (Movies) *status = Movies[id] = new MovieStatus { Width = 640, Height = 360, Duration = length / 1024.0 };
        return 1;
    }

    /// <summary>Play, pause, stop, seek and loop change the movie's state (0 stopped, 1 playing, 2 paused); volume and mute aren't kept.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void MovieControl(int id, int op, double value)
    {
        lock (Movies)
        {
            MovieControls.Add((id, (MovieOp) op, value));
            if (!Movies.TryGetValue(id, out var movie)) return;
            switch ((MovieOp) op)
            {
                case MovieOp.Play: movie.State = 1; break;
                case MovieOp.Pause: movie.State = 2; break;
                case MovieOp.Stop: movie.State = 0; movie.Position = 0; break;
                case MovieOp.Seek: movie.Position = Math.Clamp(value, 0, movie.Duration); break;
                case MovieOp.Loop: movie.Loops = value != 0 ? 1u : 0; break;
            }
            Movies[id] = movie;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static int MovieStatus(int id, MovieStatus* status)
    {
        lock (Movies)
        {
            if (!Movies.TryGetValue(id, out var movie)) return 0;
            *status = movie;
            return 1;
        }
    }
}
