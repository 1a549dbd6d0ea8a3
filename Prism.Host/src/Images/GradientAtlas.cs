using Prism.UI;

namespace Prism.Host.Images;

/// <summary>
/// A small texture of gradient ramps, so a gradient fill draws one quad sampling it instead of one quad per band.
/// </summary>
internal sealed class GradientAtlas
{
    /// <summary>The handle every fill shares.</summary>
    public const int Handle = 1;

    /// <summary>How many ramp steps one row holds.</summary>
    public const int Width = 1024;

    /// <summary>How many ramps the atlas holds before it reuses a row.</summary>
    public const int Rows = 128;

    /// <summary>
    /// Maps a gradient key to its row. It is kept in step with _keys, which maps back, so an
    /// eviction can drop the old key.
    /// </summary>
    private readonly Dictionary<string, int> _rows = new();
    private readonly string?[] _keys = new string?[Rows];
    /// <summary>
    /// Holds the _frame value at each row's last use. 0 means never drawn, so an unused row is
    /// evicted first.
    /// </summary>
    private readonly long[] _drawn = new long[Rows];
    /// <summary>
    /// Stored as BGRA, 4 bytes per texel: 1024 × 128 × 4 = 524,288 bytes.
    /// </summary>
    private readonly byte[] _pixels = new byte[Width * Rows * 4];
    /// <summary>
    /// Starts at 1 so a row drawn in the first frame ranks above one never drawn (0).
    /// </summary>
    private long _frame = 1;
    private bool _dirty;

    /// <summary>The row a gradient's ramp occupies, filling one on first sight. Claims the least recently drawn row when every row is taken.</summary>
    public float RowV(Gradient g)
    {
        if (!_rows.TryGetValue(g.Key, out int row))
        {
            // Fills rows 0 to 127 in order; once all 128 are taken, evicts a row. A row used
            // earlier in the same frame can be evicted too.
            row = _rows.Count < Rows ? _rows.Count : LeastRecentlyDrawn();

            string? evicted = _keys[row];
            if (evicted is not null)
            {
                _rows.Remove(evicted);
            }

            _rows[g.Key] = row;
            _keys[row] = g.Key;
            Fill(g, row);
            _dirty = true;
        }

        // Stamped on every call, hit or miss, so a ramp in use keeps its row.
        _drawn[row] = _frame;

        // The centre of the texel, so the ramp never bleeds in from a neighbour.
        return (row + 0.5f) / Rows;
    }

    /// <summary>The row drawn least recently. Ties take the lowest row.</summary>
    private int LeastRecentlyDrawn()
    {
        int oldest = 0;

        for (int row = 1; row < Rows; row++)
        {
            if (_drawn[row] < _drawn[oldest])
            {
                oldest = row;
            }
        }

        return oldest;
    }

    /// <summary>Samples the ramp into one row, premultiplied so texels mix correctly.</summary>
    private void Fill(Gradient g, int row)
    {
        IReadOnlyList<GradientStop> stops = g.RampStops;

        for (int x = 0; x < Width; x++)
        {
            // From the first step to the last, so the ramp keeps both ends it was given.
            float t = x / (float)(Width - 1);
            (float r, float gr, float b, float a) = Sample(stops, t);

            int i = (row * Width + x) * 4;
            // Written as B, G, R, A to match the byte order the renderer is given.
            _pixels[i + 0] = (byte)MathF.Round(b * 255);
            _pixels[i + 1] = (byte)MathF.Round(gr * 255);
            _pixels[i + 2] = (byte)MathF.Round(r * 255);
            _pixels[i + 3] = (byte)MathF.Round(a * 255);
        }
    }

    private static (float R, float G, float B, float A) Sample(IReadOnlyList<GradientStop> stops, float t)
    {
        if (stops.Count == 0)
        {
            return default;
        }

        // Before the first stop, and also at it, the colour is held flat; after the last stop the
        // loop ends and the last stop's colour is used.
        if (t <= stops[0].Position)
        {
            return Premultiplied(stops[0].Color);
        }

        for (int i = 1; i < stops.Count; i++)
        {
            if (t <= stops[i].Position)
            {
                float width = stops[i].Position - stops[i - 1].Position;
                // Two stops at the same position make a hard edge: f = 1 takes the later colour,
                // with no division by zero.
                float f = width <= 0 ? 1 : (t - stops[i - 1].Position) / width;

                (float ar, float ag, float ab, float aa) = Premultiplied(stops[i - 1].Color);
                (float br, float bg, float bb, float ba) = Premultiplied(stops[i].Color);
                return (ar + (br - ar) * f, ag + (bg - ag) * f, ab + (bb - ab) * f, aa + (ba - aa) * f);
            }
        }

        return Premultiplied(stops[stops.Count - 1].Color);
    }

    internal static (float R, float G, float B, float A) Premultiplied(UiColor c) =>
        (c.R * c.A, c.G * c.A, c.B * c.A, c.A);

    /// <summary>Sends the texture to the renderer when any ramp changed it since the last flush.</summary>
    public void Flush(Action<int, int, int, byte[]>? upload)
    {
        // Advances once per flush even when nothing is uploaded, so recency counts in frames.
        _frame++;

        if (!_dirty || upload is null)
        {
            return;
        }

        upload(Handle, Width, Rows, _pixels);
        // Still dirty when upload is null, so the next flush with a callback sends the texture.
        _dirty = false;
    }

    /// <summary>Drops every ramp. Rows are reused without it, since <c>RowV</c> refills the row it hands back.</summary>
    public void Clear()
    {
        _rows.Clear();
        Array.Clear(_keys);
        Array.Clear(_drawn);
        Array.Clear(_pixels);
        _dirty = false;
    }
}
