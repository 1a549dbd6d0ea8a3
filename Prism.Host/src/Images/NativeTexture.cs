using Prism.UI;
using System.Threading;

namespace Prism.Host.Images;

/// <summary>
/// A raster image the native renderer holds and can sample.
/// </summary>
internal class NativeTexture : UiTexture
{
    private int _rasterWidth;
    private int _rasterHeight;
    private int _rastering;
    private long _delayTotal;

    /// <summary>Creates the record for a frame already uploaded to the renderer.</summary>
    public NativeTexture(int handle, int width, int height)
    {
        Handle = handle;
        Width = width;
        Height = height;
        // -1 means the frame-delay total has not been summed yet.
        _delayTotal = -1;
    }

    /// <summary>The slot the renderer holds this texture's frame in.</summary>
    public int Handle { get; }

    /// <inheritdoc/>
    public override int Width { get; }

    /// <inheritdoc/>
    public override int Height { get; }

    /// <summary>The SVG source the image was rasterized from, if any.</summary>
    public byte[]? Svg { get; init; }

    /// <summary>The pixel width the live copy was rendered at.</summary>
    public int RasterWidth
    {
        get => Volatile.Read(ref _rasterWidth);
        set => Volatile.Write(ref _rasterWidth, value);
    }

    /// <summary>The pixel height the live copy was rendered at.</summary>
    public int RasterHeight
    {
        get => Volatile.Read(ref _rasterHeight);
        set => Volatile.Write(ref _rasterHeight, value);
    }

    /// <summary>Claims the right to re-raster this image; false while another raster holds it.</summary>
    public bool BeginRaster() => Interlocked.CompareExchange(ref _rastering, 1, 0) == 0;

    /// <summary>Gives the right to re-raster back.</summary>
    public void EndRaster() => Volatile.Write(ref _rastering, 0);

    /// <summary>Each frame's renderer slot, in order, or null for a still image.</summary>
    public int[]? FrameHandles { get; init; }

    /// <summary>Each frame's hold time in milliseconds, matching <c>FrameHandles</c>.</summary>
    public int[]? FrameDelaysMs { get; init; }

    /// <summary>
    /// The frame showing at <paramref name="time"/> seconds into the animation's own clock.
    /// </summary>
    /// <remarks>
    /// Returns <see cref="Handle"/> for an ordinary image or one with a single frame.
    /// </remarks>
    public int HandleAt(double time)
    {
        int[]? handles = FrameHandles;
        int[]? delays = FrameDelaysMs;

        if (handles is null || delays is null || handles.Length < 2)
        {
            return Handle;
        }

        // The total is summed once and kept.
        long total = _delayTotal;
        // The total is summed from the delays seen on first call; if FrameDelaysMs is replaced
        // later, the kept total goes stale.
        if (total < 0)
        {
            total = 0;

            foreach (int delay in delays)
            {
                total += delay;
            }

            _delayTotal = total;
        }

        if (total <= 0)
        {
            return Handle;
        }

        // Wraps the clock around one loop; for example delays 100 and 200 at 0.35 s give 350 % 300
        // = 50, which is frame 0.
        long at = (long)(time * 1000) % total;

        for (int i = 0; i < handles.Length; i++)
        {
            at -= delays[i];

            if (at < 0)
            {
                return handles[i];
            }
        }

        // Reached only when the delays are shorter than the array, since `at` is always less than
        // the total.
        return handles[^1];
    }

    /// <summary>Set for a frame the renderer holds as straight alpha rather than premultiplied.</summary>
    public bool StraightAlpha { get; init; }

    /// <summary>Set for a texture whose frames it borrows rather than owns.</summary>
    public bool Borrowed { get; init; }

    // The size a card wants drawn.
    public int WantWidth { get; set; }
    public int WantHeight { get; set; }
}
