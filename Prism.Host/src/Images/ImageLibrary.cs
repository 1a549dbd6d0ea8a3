using System.Security.Cryptography;
using System.Text;
using Prism.Host.Input;
using Prism.Host.Native;
using Prism.Text.Glyphs;
using Prism.UI;
using StbImageSharp;
using Log = Prism.Diagnostics.Log;

namespace Prism.Host.Images;

/// <summary>
/// The images panels show, decoded once and uploaded to the renderer as BGRA through <see cref="Upload"/>: registered
/// images, game files (VTF, SVG, WebP, PNG, JPEG, TGA, BMP, GIF), <c>input://</c> art, avatars, material images and movies.
/// </summary>
internal sealed class ImageLibrary
{
    // Handle 1 is the gradient atlas; images take 2 and up.
    private int _nextHandle = GradientAtlas.Handle + 1;
    private readonly Dictionary<string, byte[]> _registered = [];
    private readonly Dictionary<string, NativeTexture?> _loaded = [];
    private readonly HashSet<string> _changed = [];
    private readonly Dictionary<(Panel, string), MaterialImage> _materials = [];
    private readonly List<MaterialImage> _drawnMaterials = [];
    private int _materialAsk = 1;
    private readonly Dictionary<int, string> _movieNames = [];
    private readonly Dictionary<GlyphBitmap, NativeTexture> _glyphs = [];
    private readonly List<(NativeTexture Texture, byte[] Bgra, int Width, int Height, int Generation)> _glyphUploads = [];
    private int _generation;
    private string? _cacheFolder;

    public string? CacheDirectory { get; init; }
    public bool GlyphsInBackground { get; init; }
    public bool MaterialImages { get; init; }
    public bool AnimatedAvatars { get; set; }
    public Func<string, string, byte[]?>? ReadFile { get; init; }
    public Action<int, int, int, byte[]>? Upload { get; init; }
    public Action<int>? Release { get; init; }
    public Func<byte[], (float Width, float Height)?>? SvgSize { get; init; }
    /// <summary>Premultiplied BGRA of the SVG drawn at the given width and height, or null.</summary>
    public Func<byte[], int, int, byte[]?>? SvgRender { get; init; }
    public Func<byte[], (int Width, int Height, int Frames)?>? WebpInfo { get; init; }
    /// <summary>Premultiplied BGRA of every frame one after another, each frame's delay, and the loop count.</summary>
    public Func<byte[], int, (byte[] Bgra, int[] Delays, int Loops)?>? WebpDecode { get; init; }
    /// <summary>Width and height as two little-endian ints, then BGRA pixels.</summary>
    public Func<ulong, int, (int Ok, byte[]? Data, int Width, int Height)>? SteamAvatar { get; init; }
    public Func<string, (int Width, int Height, int Id)?>? EngineTexture { get; init; }
    public Func<int, byte[], (MovieStatus? Status, string Error)>? MovieOpen { get; init; }
    public Action<int, MovieOp, double>? MovieControl { get; init; }
    public Func<int, MovieStatus>? MovieStatus { get; init; }

    /// <summary>The material a <c>material://name</c> URL names, or null for any other URL.</summary>
    public static string? MaterialName(string path)
    {
        path = path.Trim();
        return path.StartsWith("material://", StringComparison.OrdinalIgnoreCase) && path.Length > 11 ? path[11..] : null;
    }

    /// <summary>The image a URL names, decoded and uploaded on the first ask; null when it cannot be had.</summary>
    public UiTexture? Load(string path)
    {
        path = path.Trim();
        if (_loaded.TryGetValue(path, out var texture)) return texture;
        try
        {
            texture = Decode(path);
        }
        catch (Exception ex)
        {
            Log.Warning($"image {path}: {ex.Message}\n");
            texture = null;
        }
        if (texture is null) Log.Warning($"image not loaded: {path}\n");
        // An avatar Steam has not fetched yet is asked for again.
        if (texture is not null || !path.StartsWith("avatar://", StringComparison.OrdinalIgnoreCase)) _loaded[path] = texture;
        return texture;
    }

    /// <summary>Releases a loaded image; the next load decodes it again.</summary>
    public void Unload(string path)
    {
        if (_loaded.Remove(path.Trim(), out var texture) && texture is not null) ReleaseTexture(texture);
    }

    /// <summary>Replaces the image at <paramref name="path"/> with the given file; false for a path that is not one.</summary>
    public bool Register(string path, byte[] bytes)
    {
        path = path.Trim();
        if (path.Length is 0 or > 260 || path.Contains("..") || !path.All(static c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '/'))
            return false;
        _registered[path] = bytes;
        if (_loaded.ContainsKey(path))
        {
            Unload(path);
            _changed.Add(path);
        }
        return true;
    }

    /// <summary>The images replaced since the last call. Once a frame: also re-rasters SVGs drawn larger than they were rastered, and uploads glyphs rastered in the background.</summary>
    public IEnumerable<string> TakeChanged()
    {
        foreach (var texture in _loaded.Values)
        {
            // A movie the library manages plays while it is drawn and pauses a second after it stops being drawn.
            if (texture is NativeMovie { AutoManaged: true } movie && movie.AutoPlaying != movie.SecondsSinceDrawn < 1)
            {
                movie.AutoPlaying = !movie.AutoPlaying;
                if (movie.AutoPlaying) movie.Play();
                else movie.Pause();
            }
            if (texture?.Svg is null || (texture.WantWidth <= texture.RasterWidth && texture.WantHeight <= texture.RasterHeight)) continue;
            int w = Math.Clamp(Math.Max(texture.WantWidth, texture.RasterWidth), 1, 4096), h = Math.Clamp(Math.Max(texture.WantHeight, texture.RasterHeight), 1, 4096);
            texture.RasterWidth = w;
            texture.RasterHeight = h;
            if (RasterSvg(texture.Svg, w, h) is { } bgra) Upload?.Invoke(texture.Handle, w, h, bgra);
        }
        lock (_glyphUploads)
        {
            foreach (var (texture, bgra, w, h, generation) in _glyphUploads)
                if (generation == _generation) Upload?.Invoke(texture.Handle, w, h, bgra);
            _glyphUploads.Clear();
        }
        string[] changed = [.. _changed];
        _changed.Clear();
        return changed;
    }

    /// <summary>Releases every image the renderer holds for this library.</summary>
    public void Clear()
    {
        foreach (var texture in _loaded.Values)
            if (texture is not null) ReleaseTexture(texture);
        foreach (var texture in _glyphs.Values) ReleaseTexture(texture);
        _loaded.Clear();
        _glyphs.Clear();
        _materials.Clear();
        _drawnMaterials.Clear();
        _movieNames.Clear();
        _changed.Clear();
        lock (_glyphUploads)
        {
            _glyphUploads.Clear();
            _generation++;
        }
    }

    /// <summary>Names the folder under <see cref="CacheDirectory"/> the disk cache of rastered SVGs uses; null turns it off. False for a name that is not one folder name.</summary>
    public bool SetCacheName(string? name)
    {
        if (name is not null && (name.Length > 64 || name.Trim('.').Length == 0 || !name.All(static c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-')))
            return false;
        _cacheFolder = name is null || CacheDirectory is null ? null : Path.Combine(CacheDirectory, name);
        return true;
    }

    /// <summary>The file name a movie handle was opened under, for the backend to read it by.</summary>
    public string? MovieName(int id) => _movieNames.GetValueOrDefault(id);

    /// <summary>The live material image a panel shows for a material, or null when the engine has no such material.</summary>
    public MaterialImage? MaterialImageFor(Panel panel, string material)
    {
        if (_materials.TryGetValue((panel, material), out var image)) return image;
        if (EngineTexture?.Invoke(material) is not { } engine) return null;
        return _materials[(panel, material)] = new MaterialImage(engine.Id, material, this);
    }

    /// <summary>Where the renderer drew the material images keyed by <paramref name="id"/>, and at what size.</summary>
    public void SetMaterialTarget(int id, int handle, int targetWidth, int targetHeight, int viewWidth, int viewHeight)
    {
        foreach (var image in _materials.Values)
            if (image.Id == id) image.SetTarget(handle, targetWidth, targetHeight, viewWidth, viewHeight);
    }

    internal void NoteMaterialDrawn(MaterialImage image, float width, float height)
    {
        image.WantWidth = width;
        image.WantHeight = height;
        if (image.DrawnStamp == _materialAsk) return;
        image.DrawnStamp = _materialAsk;
        _drawnMaterials.Add(image);
    }

    /// <summary>The material images drawn since the last call, each once, with the size last drawn in <c>WantWidth</c>/<c>WantHeight</c>.</summary>
    internal List<MaterialImage> TakeDrawnMaterials()
    {
        List<MaterialImage> drawn = [.. _drawnMaterials];
        _drawnMaterials.Clear();
        _materialAsk++;
        return drawn;
    }

    /// <summary>A colour glyph's bitmap as a texture, rastered from its PNG strike or its paint at <paramref name="pixelSize"/>, again when drawn larger.</summary>
    public UiTexture GlyphTexture(GlyphBitmap bitmap, int pixelSize)
    {
        if (!_glyphs.TryGetValue(bitmap, out var texture))
            _glyphs[bitmap] = texture = new NativeTexture(_nextHandle++, pixelSize, pixelSize) { StraightAlpha = !bitmap.IsPaint };
        pixelSize = Math.Clamp(pixelSize, 1, GlyphBitmap.MaxPaintPixels);
        if (pixelSize <= texture.WantWidth || !texture.BeginRaster()) return texture;
        texture.WantWidth = pixelSize;
        if (!GlyphsInBackground)
        {
            if (RasterGlyph(bitmap, pixelSize) is { } image) Upload?.Invoke(texture.Handle, image.Width, image.Height, image.Bgra);
            texture.EndRaster();
            return texture;
        }
        int generation = _generation;
        Task.Run(() =>
        {
            if (RasterGlyph(bitmap, pixelSize) is { } image)
                lock (_glyphUploads) _glyphUploads.Add((texture, image.Bgra, image.Width, image.Height, generation));
            texture.EndRaster();
        });
        return texture;
    }

    private static (byte[] Bgra, int Width, int Height)? RasterGlyph(GlyphBitmap bitmap, int pixelSize)
    {
        try
        {
            if (bitmap.IsPaint) return bitmap.Paint(pixelSize);
            var png = ImageResult.FromMemory(bitmap.Png(pixelSize), ColorComponents.RedGreenBlueAlpha);
            return (Bgra(png.Data), png.Width, png.Height);
        }
        catch (Exception ex)
        {
            Log.Warning($"glyph {bitmap.Glyph} of font {bitmap.FontId}: {ex.Message}\n");
            return null;
        }
    }

    private NativeTexture? Decode(string path)
    {
        if (path.StartsWith("avatar://", StringComparison.OrdinalIgnoreCase)) return LoadAvatar(path[9..]);
        if (MaterialName(path) is not null) return null;
        if (path.EndsWith(".webm", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            return OpenMovie(path);
        byte[]? bytes = InputGlyphs.GlyphOfUrl(path) is { } glyph ? InputGlyphs.Read(glyph)
            : path.StartsWith(InputGlyphs.Scheme, StringComparison.OrdinalIgnoreCase) ? null
            : _registered.GetValueOrDefault(path) ?? ReadFile?.Invoke("GAME", (path.StartsWith("game://", StringComparison.OrdinalIgnoreCase) ? path[7..] : path).TrimStart('/'));
        return bytes is null ? null : Decode(bytes);
    }

    private NativeTexture? Decode(byte[] bytes)
    {
        if (VtfDecoder.IsVtf(bytes))
            return VtfDecoder.Decode(bytes, out int w, out int h) is { } rgba ? UploadFrames([Bgra(rgba)], w, h, null, true) : null;
        if (IsSvg(bytes))
        {
            if (SvgSize?.Invoke(bytes) is not { } size || size.Width <= 0 || size.Height <= 0) return null;
            int w = Math.Clamp((int)MathF.Ceiling(size.Width), 1, 4096), h = Math.Clamp((int)MathF.Ceiling(size.Height), 1, 4096);
            if (RasterSvg(bytes, w, h) is not { } bgra) return null;
            int handle = _nextHandle++;
            Upload?.Invoke(handle, w, h, bgra);
            return new NativeTexture(handle, w, h) { Svg = bytes, RasterWidth = w, RasterHeight = h };
        }
        if (bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8))
        {
            if (WebpInfo?.Invoke(bytes) is not { } info || info.Width is <= 0 or > 4096 || info.Height is <= 0 or > 4096) return null;
            if (WebpDecode?.Invoke(bytes, 4096) is not { } webp) return null;
            int size = info.Width * info.Height * 4, count = webp.Bgra.Length / size;
            if (count == 0) return null;
            var frames = new byte[count][];
            for (int i = 0; i < count; i++) frames[i] = webp.Bgra.AsSpan(i * size, size).ToArray();
            return UploadFrames(frames, info.Width, info.Height, count > 1 ? webp.Delays : null, false);
        }
        if (bytes.Length >= 4 && bytes.AsSpan(0, 4).SequenceEqual("GIF8"u8))
        {
            var frames = ImageResult.AnimatedGifFramesFromStream(new MemoryStream(bytes), ColorComponents.RedGreenBlueAlpha)
                .Select(f => (Bgra: Bgra(f.Data), f.Width, f.Height, f.DelayInMs)).ToArray();
            if (frames.Length == 0) return null;
            return UploadFrames([.. frames.Select(f => f.Bgra)], frames[0].Width, frames[0].Height,
                frames.Length > 1 ? [.. frames.Select(f => f.DelayInMs)] : null, true);
        }
        var image = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
        return UploadFrames([Bgra(image.Data)], image.Width, image.Height, null, true);
    }

    /// <summary>Uploads each frame under a handle of its own; the first frame's is the texture's.</summary>
    private NativeTexture UploadFrames(byte[][] frames, int width, int height, int[]? delays, bool straight)
    {
        var handles = new int[frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            handles[i] = _nextHandle++;
            Upload?.Invoke(handles[i], width, height, frames[i]);
        }
        return new NativeTexture(handles[0], width, height)
        {
            FrameHandles = delays is null ? null : handles,
            FrameDelaysMs = delays,
            StraightAlpha = straight,
        };
    }

    /// <summary><c>avatar://steamid64</c>, or <c>avatar://steamid64?size=N</c> (pixels; 64 when not given).</summary>
    private NativeTexture? LoadAvatar(string rest)
    {
        var parts = rest.Split("?size=");
        if (!ulong.TryParse(parts[0], out ulong id) || SteamAvatar is null) return null;
        int size = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 64;
        var (ok, data, w, h) = SteamAvatar(id, size);
        if (ok == 0 || data is null || w <= 0 || h <= 0 || data.Length < 8 + w * h * 4) return null;
        return UploadFrames([data.AsSpan(8, w * h * 4).ToArray()], w, h, null, false);
    }

    /// <summary>A movie the backend opens under a new handle, from a registered file or by its name.</summary>
    private NativeMovie? OpenMovie(string path)
    {
        if (MovieOpen is null) return null;
        int id = _nextHandle++;
        _movieNames[id] = path.TrimStart('/');
        var (status, error) = MovieOpen(id, _registered.GetValueOrDefault(path) ?? []);
        // A movie a Movie panel loads is played by it; one drawn as a plain image the library plays itself.
        if (status is { } s) return new NativeMovie(id, s.Width, s.Height, this) { AutoManaged = Panel.PaintingNow is not Movie };
        _movieNames.Remove(id);
        Log.Warning($"movie {path}: {error}\n");
        return null;
    }

    /// <summary>The SVG rastered at the size given, from the disk cache when it has it.</summary>
    private byte[]? RasterSvg(byte[] svg, int width, int height)
    {
        string? file = _cacheFolder is null ? null : Path.Combine(_cacheFolder, $"{Convert.ToHexString(SHA256.HashData(svg))}_{width}x{height}.bgra");
        if (file is not null && File.Exists(file) && File.ReadAllBytes(file) is { } cached && cached.Length == width * height * 4) return cached;
        var bgra = SvgRender?.Invoke(svg, width, height);
        if (bgra is null || bgra.Length != width * height * 4) return null;
        if (file is not null)
        {
            try
            {
                Directory.CreateDirectory(_cacheFolder!);
                File.WriteAllBytes(file, bgra);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning($"image cache {file}: {ex.Message}\n");
            }
        }
        return bgra;
    }

    private void ReleaseTexture(NativeTexture texture)
    {
        foreach (int handle in texture.FrameHandles ?? [texture.Handle]) Release?.Invoke(handle);
        if (texture is NativeMovie) _movieNames.Remove(texture.Handle);
    }

    private static bool IsSvg(byte[] bytes)
    {
        var head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return head.StartsWith('<') && head.Contains("<svg", StringComparison.Ordinal);
    }

    private static byte[] Bgra(ReadOnlySpan<byte> rgba)
    {
        var bgra = rgba.ToArray();
        for (int i = 0; i + 3 < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        return bgra;
    }
}
