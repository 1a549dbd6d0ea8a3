using System.Collections.Concurrent;

using Prism.Diagnostics;
using Prism.Text.Fonts;
using Prism.Text.Glyphs;
using Prism.Text.Layout;

namespace Prism.Host;

/// <summary>
/// The host's single glyph cache and shaping engine, shared by every client on the machine.
///
/// It owns the <see cref="Prism.Text.Fonts.FontLibrary"/> (the font file bytes the glyphs parse), the
/// <see cref="GlyphCache"/> and the <see cref="ShapingTextEngine"/>. Bundled fonts travel with the host;
/// a game can add the fonts under its <c>resource/fonts</c>.
/// </summary>
internal sealed class TextServices
{
    /// <summary>Upper bound on the fonts a game may add from <c>resource/fonts</c>.</summary>
    public const int MaxGameFonts = 256;

    /// <summary>Per font file; larger or empty files are skipped with a warning.</summary>
    public const int MaxGameFontBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Game font paths already accepted, compared without case; its count is what MaxGameFonts
    /// limits, and the set is also the lock LoadGameFonts takes.
    /// </summary>
    private readonly HashSet<string> _gameFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Batches of game fonts read off the connection thread, waiting to be registered by AddArrivedFonts.
    private readonly ConcurrentQueue<List<(string Path, byte[]? Bytes)>> _arrived =
        new ConcurrentQueue<List<(string Path, byte[]? Bytes)>>();

    public FontLibrary Fonts { get; } = new FontLibrary();
    public GlyphCache Glyphs { get; }
    public ShapingTextEngine Engine { get; }

    /// <summary>Generation of the transmitted prefix; -1 forces a full upload.</summary>
    private int _sentGeneration = -1;
    /// <summary>
    /// Curve and band counts of the transmitted prefix, paired with _sentGeneration.
    /// </summary>
    private int _sentCurves;
    private int _sentBands;

    public TextServices()
    {
        this.Glyphs = new GlyphCache(this.Fonts);
        this.Engine = new ShapingTextEngine(this.Fonts);
    }

    /// <summary>Load the bundled fonts and register the bundled fallback chain.</summary>
    /// <param name="dir">Defaults to <c>fonts</c> next to the host binary.</param>
    public static TextServices LoadBundled(string? dir = null)
    {
        TextServices svc = new TextServices();
        // Path.GetDirectoryName can return null for a root or an empty location, so "." stands in
        // and the fonts folder is looked up relative to the working directory.
        dir ??= Path.Combine(Path.GetDirectoryName(typeof(TextServices).Assembly.Location) ?? ".", "fonts");

        if (Directory.Exists(dir))
        {
            // Sorted so that fonts load in the same order on every run whatever order the file
            // system lists them in.
            foreach (string file in Directory.EnumerateFiles(dir).Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)).Order())
            {
                try
                {
                    // One unreadable or malformed font is logged and skipped, so it never stops
                    // the rest or the fallbacks from loading.
                    svc.Fonts.AddFont(File.ReadAllBytes(file));
                }
                catch (Exception ex)
                {
                    Log.Warning($"prism: font {Path.GetFileName(file)}: {ex.Message}\n");
                }
            }
        }

        // Fallbacks are registered after every bundled face has been added.
        foreach (string fb in s_fallbacks)
        {
            svc.Fonts.AddFallback(fb);
        }

        Log.Msg($"prism: {svc.Fonts.Families.Count} font families ({string.Join(", ", svc.Fonts.Families)})\n");
        return svc;
    }

    /// <summary>
    /// Read a client's newly-seen <c>resource/fonts</c> paths on a background task and queue them for
    /// <see cref="AddArrivedFonts"/>. Paths already seen, paths that are not font files under
    /// <c>resource/fonts</c>, and anything past <see cref="MaxGameFonts"/> are ignored.
    /// </summary>
    /// <param name="read">Reads a file given a path id and a path; returns null when it is missing.</param>
    public void LoadGameFonts(IReadOnlyList<string> paths, Func<string, string, byte[]?> read)
    {
        List<string> toRead = new List<string>();

        // Checking the cap and adding to the set happen under one lock, so two clients cannot both
        // pass the limit or queue the same path twice.
        lock (this._gameFonts)
        {
            foreach (string path in paths)
            {
                if (this._gameFonts.Count >= TextServices.MaxGameFonts)
                {
                    break;       // a hostile directory cannot run the host out of memory one font at a time
                }

                // A path is marked as seen before its bytes are read, so a file that proves
                // missing or too large is not retried on a later call.
                if (TextServices.IsGameFontPath(path) && this._gameFonts.Add(path))
                {
                    toRead.Add(path);
                }
            }
        }

        if (toRead.Count == 0)
        {
            return;
        }

        // One task for the whole batch, off the calling thread.
        Task.Run(() =>
        {
            // Each batch is a fresh list handed whole to the queue, so AddArrivedFonts never sees
            // one that is still being filled.
            List<(string Path, byte[]? Bytes)> batch = new List<(string, byte[]?)>(toRead.Count);

            foreach (string path in toRead)
            {
                try
                {
                    byte[]? file = read("GAME", path);

                    // A 16 MB cap applies per file; with at most 256 files the total read stays
                    // bounded.
                    if (file == null || file.Length == 0 || file.Length > TextServices.MaxGameFontBytes)
                    {
                        Log.Warning($"prism: font {path}: missing, empty or larger than {TextServices.MaxGameFontBytes >> 20} MB\n");
                        continue;
                    }

                    batch.Add((path, file));
                }
                catch (Exception ex)
                {
                    Log.Warning($"prism: font {path}: {ex.Message}\n");
                }
            }

            if (batch.Count > 0)
            {
                // Only batches that contain at least one accepted font are queued.
                this._arrived.Enqueue(batch);
            }
        });
    }

    /// <summary>The paths a client may ask us to read: a font file under <c>resource/fonts</c>.</summary>
    /// <remarks>
    /// Rejects parent-directory segments, drive or stream separators and backslashes, so the path cannot
    /// leave <c>resource/fonts</c>.
    /// </remarks>
    internal static bool IsGameFontPath(string path)
    {
        int n = path.Length;

        // 15 is the length of "resource/fonts/", so a path must be longer than the prefix alone;
        // anything of 260 characters or more is refused.
        if (n <= 15 || n >= 260)
        {
            return false;
        }

        return path.StartsWith("resource/fonts/", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("..", StringComparison.Ordinal)
            && !path.Contains(':')
            && !path.Contains('\\')
            && (path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Register every font a client uploaded since last call, and report whether any family was added.
    /// </summary>
    public bool AddArrivedFonts()
    {
        // Fast exit for the usual case where nothing has arrived.
        if (this._arrived.IsEmpty)
        {
            return false;
        }

        SortedSet<string> added = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        int faces = 0;
        List<(string Path, byte[]? Bytes)>? batch;

        while (this._arrived.TryDequeue(out batch))
        {
            foreach ((string path, byte[]? bytes) in batch)
            {
                try
                {
                    // The null-forgiving operator holds because LoadGameFonts only queues entries
                    // whose bytes are non-null and non-empty.
                    foreach (string fam in this.Fonts.AddFont(bytes!)) { added.Add(fam); }
                    faces++;
                }
                catch (Exception ex)
                {
                    Log.Warning($"prism: font {path}: {ex.Message}\n");
                }
            }
        }

        // Returns true only when a family was added; fonts that parse but add no family report
        // false.
        if (added.Count == 0)
        {
            return false;
        }

        Log.Msg($"prism: {faces} game fonts from resource/fonts ({string.Join(", ", added)})\n");
        return true;
    }

    /// <summary>
    /// Reset the transmitted generation so the next upload is sent in full.
    /// </summary>
    public void ResendAll()
    {
        // Only the generation is reset; -1 can never match a real generation, so the next upload
        // is a full one.
        this._sentGeneration = -1;
    }

    /// <summary>
    /// Send the curve and band texels the engine does not have yet: all of them after ResendAll or a new generation.
    /// </summary>
    /// <param name="send">Takes the kind (0 curves, 1 bands), the first slot, the slot count and the slots' floats.</param>
    public void SendGlyphData(Action<int, int, int, ReadOnlySpan<float>> send)
    {
        if (this._sentGeneration != this.Glyphs.Generation)
        {
            this._sentGeneration = this.Glyphs.Generation;
            this._sentCurves = this._sentBands = 0;
        }

        int curves = this.Glyphs.CurveSlots, bands = this.Glyphs.BandSlots;
        if (curves > this._sentCurves) { send(0, this._sentCurves, curves - this._sentCurves, this.Glyphs.CurveData[(this._sentCurves * 4)..]); }
        if (bands > this._sentBands) { send(1, this._sentBands, bands - this._sentBands, this.Glyphs.BandData[(this._sentBands * 2)..]); }
        this._sentCurves = curves;
        this._sentBands = bands;
    }

    /// <summary>Arabic → Japanese → emoji, registered after the bundled faces.</summary>
    private static readonly string[] s_fallbacks = { "Noto Sans Arabic", "Noto Sans JP", "Twemoji Mozilla" };
}
