using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Prism.Host.Images;
using Prism.Host.Markup;
using Prism.Host.Shaders;
using Prism.UI;
using EngineLog = Prism.Diagnostics.Log;

namespace Prism.Host.Native;

/// <summary>
/// The surface InterfaceSystem loads — one plain <c>[UnmanagedCallersOnly]</c> entry
/// per UILIB_ name. No delegates and no GetFunctionPointer: CoreCLR wraps
/// the method in a thunk native code can call like any function.
/// </summary>
public static unsafe partial class Exports
{
    // Reject before allocating. Sizes are in bytes.
    private const int MaxImageFileBytes = 1024 * 1024 * 32;
    private static NativeApi s_api;
    private static Session? s_session;
    private static TextServices? s_text;

    // The last markup compiled, so compiling the same source again returns the same program.
    private static (string Text, string Chunk, byte[] Program)? s_lastMarkup;
    private const int MaxMovieFileBytes = 1024 * 1024 * 256; // 256 MB
    private static string s_lastError = "";

    /// <summary>Hand InterfaceSystem its table of entry points. 0 on success, -1 on failure.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static int Initialize(NativeApi* api)
    {
        return Guard(() =>
        {
            Start(in *api, "cstrike/prism/cache");
            return 0;
        });
    }

    /// <summary>
    /// Checks the native API table and stores its callbacks, wires logging, stylesheets and
    /// the clipboard to the engine, and replaces any earlier session. Returns the new session;
    /// stores it as <see cref="s_session"/>.
    /// </summary>
    internal static Session Start(in NativeApi api, string imageCache)
    {
        // Both checks matter: the version guards the layout's meaning, and the size guards against
        // reading past a shorter table the native side handed over.
        if (api.Version != Abi.Version || api.Size < sizeof(NativeApi))
        {
            throw new InvalidOperationException($"native API mismatch (managed expects v{Abi.Version})");
        }

        // Stored before anything else is wired, because the log sink, clipboard and the image and
        // shader callbacks all read s_api.
        s_api = api;

        // Interface log and errors go through the engine's sink, whichever host built them.
        EngineLog.Sink = (level, message) => NativeLog(level == EngineLog.Level.Error ? 1 : 0, message);

        // Stylesheets are read from the mounted aux directory.
        StyleSheetLibrary.Files = new GameFileProvider();

        // Edit boxes copy and paste through the engine's clipboard.
        UiClipboard.Get = ClipboardGet;
        UiClipboard.Set = ClipboardSet;

        // Loaded only on the first Start; later calls reuse the same instance.
        s_text ??= TextServices.LoadBundled();

        // The bundled text outlives a reinit, but the session it was handed to doesn't:
        // hand it over again.
        s_text.ResendAll();

        // The old session is disposed before the new one is built, so two sessions never hold
        // engine images or shaders at once.
        if (s_session != null)
        {
            s_session.Dispose();
        }

        s_session = new Session(s_text, CreateImages(imageCache), CreateShaders());
        NativeLog(0, $"Prism.Host {typeof(Exports).Assembly.GetName().Version} on .NET {Environment.Version}\n");
        return s_session;
    }

    /// <summary>Tick every model, stage state, and return how much to fetch.</summary>
    [UnmanagedCallersOnlyAttribute(CallConvs = [typeof(CallConvCdecl)])]
    public static int Frame(FrameArgs* frame)
    {
        return Guard(() =>
        {
            // Frame's own return value passes straight through; -1 from it cannot be told apart
            // from a Guard failure.
            return s_session == null ? throw new InvalidOperationException("not initialized") : s_session.Frame(frame);
        });
    }

    /// <summary>Table-driven reads. Returns the full length of the answer, or -1 when there is none; copies it only when it fits in <paramref name="capacity"/>.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static int Query(int query, uint panel, byte* arg, int argLength, byte* output, int capacity)
    {
        return Guard(() =>
        {
            if (s_session == null)
            {
                throw new InvalidOperationException("not initialized");
            }

            // A null pointer or non-positive length reads as an empty argument rather than
            // failing.
            string argument = arg != null && argLength > 0 ? Encoding.UTF8.GetString(new ReadOnlySpan<byte>(arg, argLength)) : "";
            string? result = s_session.Query((QueryKind) query, panel, argument);

            if (result == null)
            {
                return -1;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(result);

            // A null output or a short buffer is a length probe: the caller learns the size from
            // the return value and calls again with room for it.
            if (output != null && capacity >= bytes.Length)
            {
                // The destination span is built from capacity, not the byte count; CopyTo fills
                // only the first bytes.Length and leaves the rest of the caller's buffer
                // untouched.
                bytes.CopyTo(new Span<byte>(output, capacity));
            }

            return bytes.Length;
        });
    }

    /// <summary>
    /// Compiles markup source to the game format's binary program, for specs supplied as
    /// text (ui.RegisterView's Xml and ui.RegisterLayoutModel's Root). The last result is
    /// cached, so the same source compiles once. Returns the program's length and copies it
    /// only when it fits in <paramref name="capacity"/>; -1 with the reason in CopyLastError.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static int CompileMarkup(byte* text, int textLength, byte* chunk, int chunkLength, byte* output, int capacity)
    {
        return Guard(() =>
        {
            // The chunk name goes into every error message, so a missing one falls back to
            // "markup" rather than an empty prefix.
            string markupText = textLength > 0 ? Encoding.UTF8.GetString(new ReadOnlySpan<byte>(text, textLength)) : "";
            string chunkName = chunkLength > 0 ? Encoding.UTF8.GetString(new ReadOnlySpan<byte>(chunk, chunkLength)) : "markup";

            byte[] serialized;

            // Only the single most recent source and chunk pair is remembered; alternating between
            // two sources recompiles each time.
            if (s_lastMarkup is { } last && last.Text == markupText && last.Chunk == chunkName)
            {
                serialized = last.Program;
            }
            else
            {
                try
                {
                    serialized = MarkupCompiler.Serialize(MarkupCompiler.Compile(markupText, chunkName));
                }
                catch (MarkupCompiler.MarkupException ex)
                {
                    // A markup error is returned as -1 directly instead of through Guard, so the
                    // error text is the bare message without a stack trace; a failed compile also
                    // leaves the previous cache entry in place.
                    s_lastError = ex.Message;

                    return -1;
                }

                s_lastMarkup = (markupText, chunkName, serialized);
            }

            if (output != null && capacity >= serialized.Length)
            {
                serialized.CopyTo(new Span<byte>(output, capacity));
            }

            return serialized.Length;
        });
    }

    /// <summary>Drop the session; InterfaceSystem's renderer dies with it.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static void Shutdown()
    {
        try
        {
            s_session?.Dispose();
        }
        catch (Exception ex)
        {
            // The engine is going away; there may be nowhere left to read this.
            s_lastError = ex.ToString();
        }

        // Cleared even when Dispose threw, so a later Frame or Query reports "not initialized"
        // instead of reaching a half-disposed session.
        s_session = null;

        // Disposal may log; nothing receives a late line once the session is gone.
        EngineLog.Sink = null;
    }

    /// <summary>The exception text of the last failed call, or an empty string.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static int CopyLastError(byte* buffer, int capacity)
    {
        byte[] text = Encoding.UTF8.GetBytes(s_lastError);

        if (buffer != null && capacity > 0)
        {
            // One byte is held back for the terminator, so a capacity of 1 writes only the zero.
            // The return is the full UTF-8 length without the terminator, so a result of capacity
            // or more means the text was cut.
            int n = Math.Min(text.Length, capacity - 1);
            text.AsSpan(0, n).CopyTo(new Span<byte>(buffer, n));
            buffer[n] = 0;
        }

        return text.Length;
    }

    private static ImageLibrary CreateImages(string cacheDirectory)
    {
        return new ImageLibrary
        {
            CacheDirectory = cacheDirectory,
            GlyphsInBackground = true,
            ReadFile = ReadFile,
            Upload = static (id, w, h, data) => s_api.UploadImage(id, w, h, data),
            Release = static id => s_api.ReleaseImage(id),
            SvgSize = static bytes => SvgImage.Dimensions(bytes) is { } s ? (s.Width, s.Height) : null,
            WebpInfo = static bytes => Webp.Info(bytes) is { } info ? (info.Width, info.Height, info.Frames) : null,
            WebpDecode = static (bytes, maxSide) => Webp.Decode(bytes, maxSide) is { } d ? (d.Bgra, d.Delays, d.Loops) : null,
            SteamAvatar = static (id, size) =>
            {
                // The size picks a level, 96 and up giving 2 and 48 up giving 1, then raised to at
                // least AvatarMinLevel. For example size 64 with a minimum of 2 becomes 2.
                int level = Math.Clamp(size >= 96 ? 2 : size >= 48 ? 1 : 0, (int) s_api.AvatarMinLevel, 2);
                byte[]? avatar = level == 2 && s_api.AvatarLarge != null ? s_api.AvatarLarge(id) : null;

                // The first 8 bytes are read as two little-endian ints, width then height;
                // anything shorter counts as no avatar.
                return avatar != null && avatar.Length >= 8
                    ? (1, avatar, BitConverter.ToInt32(avatar, 0), BitConverter.ToInt32(avatar, 4))
                    : ((int, byte[]?, int, int)) ((s_api.AvatarSmall(id, (uint) level) ?? []) is { Length: >= 8 } raw ? (1, raw, BitConverter.ToInt32(raw, 0), BitConverter.ToInt32(raw, 4)) : (0, [], 0, 0));
            },
            MaterialImages = s_api.EngineTexture != null,
            EngineTexture = static path => s_api.EngineTexture!((uint) path.Length, path) is { } d ? (d.Width, d.Height, d.Id) : null,

            // Only the file-backed playback kinds reach ReadFile — a source or stream
            // instance has bytes nobody gave it, so there the payload arrives here.
            MovieOpen = static (id, bytes) =>
            {
                // An empty payload means the file-backed case, so the bytes are loaded by name; a
                // read failure becomes a status-less error result.
                byte[]? file = bytes.Length > 0 ? bytes : ReadFile("", MovieLibrary.NameOf(id));
                return file == null ? (null, "cannot read the file") : s_api.MovieOpen(id, file);
            },
            MovieControl = static (id, op, a) => s_api.MovieControl(id, op, a),
            MovieStatus = static id => s_api.MovieStatus(id),
            SvgRender = static (bytes, w, h) => s_api.SvgRender(w, h, bytes.Length, bytes)
        };
    }

    private static ShaderLibrary CreateShaders()
    {
        return new ShaderLibrary
        {
            ReadFile = ReadFile,
            Create = static (id, source) => s_api.CreateShader(id, source),
            Release = static id => s_api.ReleaseShader(id)
        };
    }

    /// <summary>Runs <paramref name="body"/>, turning any escaping exception into a recorded error and -1.</summary>
    /// <remarks>
    /// A managed exception must not unwind into native code. The text is kept for
    /// CopyLastError so a bad call still explains itself.
    /// </remarks>
    private static int Guard(Func<int> body)
    {
        // Every exported entry point that returns int goes through here, so no native caller ever
        // sees a managed exception.
        try
        {
            return body();
        }
        catch (Exception ex)
        {
            s_lastError = ex.ToString();
            return -1;
        }
    }
}
