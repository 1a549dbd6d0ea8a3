/*
 * Renders one COLRv1 colour glyph into a premultiplied float RGBA buffer of width × height × 4
 * floats. A State travels through a GCHandle pointer while hb_font_paint_glyph calls back into the
 * unmanaged-callable methods here. Transform callbacks keep a matrix stack, and clip callbacks
 * turn a glyph outline or rectangle into CoverageRaster masks. Group callbacks open layers and
 * composite them down through PaintCompositor. Colour and gradient callbacks all go through Fill,
 * which blends over the top layer inside the current clip, and any group still open is merged
 * before the base layer is returned.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Prism.Text.Fonts;
using Prism.Text.Native;
using static Prism.Text.Native.HarfBuzzNative;

namespace Prism.Text.Glyphs;

/// <summary>
/// Bridge between HarfBuzz's PaintFuncs interface and <see cref="PaintCompositor"/>: we provide
/// PaintFuncs callbacks, HarfBuzz drives <c>hb_font_paint_glyph</c>, each callback does the geometry
/// and compositing while HarfBuzz walks the COLRv1 paint tree, and we get back one premultiplied
/// RGBA bitmap per glyph.
/// </summary>
/// <remarks>
/// Geometry convention: painted geometry is in *glyph* space – 1 unit = 1 design unit, origin
/// at the pen. Each state carries a stack of transforms (push/pop transform) starting from the
/// caller-supplied device transform. Colors are premultiplied float.
/// </remarks>
internal static partial class ColorGlyphPainter
{
    /// <summary>
    /// Per-glyph state reached from native callbacks through the user-data pointer; each list is a
    /// stack whose last entry is the current transform, clip, clip box or target layer.
    /// </summary>
    private sealed class State
    {
        public required int Width;
        public required int Height;
        public required float UnitsPerEm;
        public required uint Foreground;

        public readonly List<Matrix3x2> Transforms; //the base transform is never popped
        public readonly List<float[]?> Clips; //this can be null for unclipped regions
        public readonly List<(int MinX, int MinY, int MaxX, int MaxY)> ClipBounds;
        public readonly List<float[]> Layers; //one RGBA surface per group

        public bool Failed;

        public State()
        {
            Transforms = [];
            // Clips starts with a null entry and ClipBounds starts empty, so Clips always holds
            // one more entry than ClipBounds; at the base, Bounds falls back to the whole buffer.
            Clips = [null];
            ClipBounds = [];
            Layers = [];
        }

        public Matrix3x2 Transform => Transforms[^1];
        public float[]? Clip => Clips[^1];

        /// <summary>
        /// Pixel rectangle, max exclusive, that Fill scans; an empty clip gives (0, 0, 0, 0), so
        /// Fill loops over nothing.
        /// </summary>
        public (int MinX, int MinY, int MaxX, int MaxY) Bounds =>
            ClipBounds.Count > 0 ? ClipBounds[^1] : (0, 0, Width, Height);

        public float[] Layer => Layers[^1];
    }

    public static float[] Paint(FontInstance font, uint glyph, Matrix3x2 device, int width, int height,
        uint foreground)
    {
        State state = new()
        {
            Width = width,
            Height = height,
            UnitsPerEm = font.UnitsPerEm,
            Foreground = foreground,
        };
        // The device transform sits at the bottom of the stack, and PopTransform never removes it.
        state.Transforms.Add(device);
        state.Layers.Add(new float[width * height * 4]);
        // Native code holds only the pointer, so the handle must stay allocated until
        // hb_font_paint_glyph returns; Get turns the pointer back into this State.
        GCHandle handle = GCHandle.Alloc(state);
        try
        {
            hb_font_paint_glyph(font.Font!.Handle, glyph, s_funcs, GCHandle.ToIntPtr(handle), 0, foreground);
        }
        finally
        {
            handle.Free();
        }

        while (state.Layers.Count > 1) //unbalanced push_group
        {
            // Each leftover layer is merged source-over into the one beneath it, innermost first,
            // so the result always ends in Layers[0].
            float[] popped = state.Layers[^1];
            state.Layers.RemoveAt(state.Layers.Count - 1);
            PaintCompositor.Composite(popped, state.Layer, CompositeMode.SrcOver);
        }

        return state.Layers[0];
    }

    private static State Get(nint data) => (State)GCHandle.FromIntPtr(data).Target!;

    #region HarfBuzz PaintFuncs callbacks

    private static readonly nint s_funcs = CreateFuncs();

    /// <summary>
    /// HarfBuzz is native code: a managed exception escaping a callback would unwind native frames,
    /// which is undefined behavior, and HarfBuzz documents no error channel on PaintFuncs callbacks.
    /// So every callback is guarded – a failure is recorded in <see cref="State.Failed"/> and all
    /// further callbacks for the glyph are skipped instead of throwing.
    /// COLRv1 fonts can push bad transforms/clips, so a faulting glyph stops painting instead of crashing.
    /// </summary>
    private static void Guard(nint data, Action<State> work)
    {
        State state = Get(data);
        if (state.Failed) return;
        try
        {
            work(state);
        }
        catch (Exception)
        {
            state.Failed = true;
        }
    }

    /// <summary>
    /// With row-vector System.Numerics matrices, pushed × current applies the pushed matrix first
    /// and the accumulated one after. Example: a pushed scale of 2 under a device translation of
    /// (10, 0) maps (1, 1) to (12, 2).
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PushTransform(nint funcs, nint data, float xx, float yx, float xy, float yy, float dx, float dy,
        nint user) =>
        Guard(data,
            s => s.Transforms.Add(new Matrix3x2(xx, yx, xy, yy, dx, dy) * s.Transform));

    /// <summary>
    /// Count &gt; 1 keeps the device transform, so a surplus pop is ignored.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PopTransform(nint funcs, nint data, nint user) =>
        Guard(data, s => { if (s.Transforms.Count > 1) s.Transforms.RemoveAt(s.Transforms.Count - 1); });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PushClipGlyph(nint funcs, nint data, uint glyph, nint font, nint user) =>
        Guard(data, s =>
        {
            CoverageRaster raster = new(s.Width, s.Height);
            Matrix3x2 m = s.Transform;
            foreach (QuadCurve q in GlyphOutline.Extract(font, glyph, s.UnitsPerEm))
                raster.Quadratic(Transformed(q.P1),
                    Transformed(q.P2),
                    Transformed(q.P3));

            PushClip(s, raster.Resolve());

            //outline points are em-relative: scale to design units and flip y before applying the current transform
            Vector2 Transformed(Vector2 em) =>
                Vector2.Transform(new Vector2(em.X * s.UnitsPerEm, -em.Y * s.UnitsPerEm), m);
        });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PushClipRectangle(nint funcs, nint data, float xmin, float ymin, float xmax, float ymax,
        nint user) =>
        Guard(data, s =>
        {
            CoverageRaster raster = new(s.Width, s.Height);
            Matrix3x2 m = s.Transform;
            // All four corners are transformed, so a rotated or sheared rectangle becomes a
            // general quadrilateral.
            Vector2 a = Vector2.Transform(new Vector2(xmin, ymin), m);
            Vector2 b = Vector2.Transform(new Vector2(xmax, ymin), m);
            Vector2 c = Vector2.Transform(new Vector2(xmax, ymax), m);
            Vector2 d = Vector2.Transform(new Vector2(xmin, ymax), m);
            raster.Line(a, b);
            raster.Line(b, c);
            raster.Line(c, d);
            raster.Line(d, a);
            PushClip(s, raster.Resolve());
        });

    /// <summary>
    /// Intersects the new mask with the current clip by multiplying coverage per pixel, so 0.5
    /// under a previous 0.5 becomes 0.25. It then records the tight box of pixels with coverage
    /// above zero. Rows are scanned upward, so the last covered row needs no Max.
    /// </summary>
    private static void PushClip(State s, float[] coverage)
    {
        float[]? prev = s.Clip;
        if (prev != null)
            for (int i = 0; i < coverage.Length; i++) coverage[i] *= prev[i];

        int lx = s.Width;
        int ly = s.Height;
        int hx = 0;
        int hy = 0;
        for (int y = 0; y < s.Height; y++)
        {
            int row = y * s.Width;
            for (int x = 0; x < s.Width; x++)
            {
                if (coverage[row + x] <= 0) continue;
                lx = Math.Min(lx, x);
                hx = Math.Max(hx, x + 1);
                ly = Math.Min(ly, y);
                hy = y + 1;
            }
        }

        s.Clips.Add(coverage);
        s.ClipBounds.Add(hx > lx ? (lx, ly, hx, hy) : (0, 0, 0, 0));
    }

    /// <summary>
    /// Clips and ClipBounds are popped together so they stay paired; the unclipped base entry is
    /// never removed.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PopClip(nint funcs, nint data, nint user) =>
        Guard(data, s => { if (s.Clips.Count > 1) { s.Clips.RemoveAt(s.Clips.Count - 1); s.ClipBounds.RemoveAt(s.ClipBounds.Count - 1); } });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PushGroup(nint funcs, nint data, nint user) =>
        Guard(data, s => s.Layers.Add(new float[s.Width * s.Height * 4]));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void PopGroup(nint funcs, nint data, int mode, nint user) =>
        Guard(data, s =>
        {
            if (s.Layers.Count < 2) return; //unbalanced pop – ignore rather than wipe the glyph
            float[] top = s.Layers[^1];
            s.Layers.RemoveAt(s.Layers.Count - 1);
            // Mode values 0 to 27 are cast straight to CompositeMode, and any other value
            // composites as SrcOver.
            PaintCompositor.Composite(top, s.Layer, mode is >= 0 and <= 27 ? (CompositeMode)mode : CompositeMode.SrcOver);
        });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Color(nint funcs, nint data, int isForeground, uint color, nint user) =>
        Guard(data, s =>
        {
            Vector4 paintColor = Premultiplied(color);
            // A solid colour does not depend on position, so the same premultiplied value is
            // returned for every pixel.
            Fill(s, _ => paintColor);
        });

    #endregion

    /// <summary>
    /// Each pixel centre inside the clip box is mapped back through the inverse transform into
    /// paint space. There the paint function gives a premultiplied colour, which is scaled by clip
    /// coverage and blended source-over. Example: covered alpha 0.5 and channel 0.5 over a layer
    /// channel of 1 gives 0.5 + 1 × 0.5 = 1.
    /// </summary>
    private static void Fill(State s, Func<Vector2, Vector4> paint)
    {
        if (!Matrix3x2.Invert(s.Transform, out Matrix3x2 inverse)) return; //non-invertible transform paints nothing

        float[]? clip = s.Clip;
        float[] layer = s.Layer;
        (int lx, int ly, int hx, int hy) = s.Bounds;
        for (int y = ly; y < hy; y++)
            for (int x = lx; x < hx; x++)
            {
                int index = y * s.Width + x;
                float cov = clip != null ? clip[index] : 1f;
                if (cov <= 0) continue;
                Vector4 covered = paint(Vector2.Transform(new Vector2(x + 0.5f, y + 0.5f), inverse)) * cov;
                if (covered.W <= 0) continue;
                int o = index * 4;
                float inv = 1f - covered.W; //source-over the clipped paint (premultiplied) onto the layer
                layer[o] = covered.X + layer[o] * inv;
                layer[o + 1] = covered.Y + layer[o + 1] * inv;
                layer[o + 2] = covered.Z + layer[o + 2] * inv;
                layer[o + 3] = covered.W + layer[o + 3] * inv;
            }
    }

    /// <summary>
    /// The low byte is alpha; bytes one, two and three become X, Y and Z, each multiplied by alpha.
    /// Example: alpha byte 128 gives a ≈ 0.502, so channel byte 255 becomes ≈ 0.502.
    /// </summary>
    private static Vector4 Premultiplied(uint color)
    {
        float a = (color & 0xff) / 255f;
        return new Vector4(((color >> 8) & 0xff) / 255f * a, ((color >> 16) & 0xff) / 255f * a,
            ((color >> 24) & 0xff) / 255f * a, a);
    }

    private static unsafe ColorLine ReadLine(nint line)
    {
        uint none = 0;
        // The first call passes a zero count and no buffer to learn the number of stops. The
        // second call fills the array and rewrites count with how many it wrote.
        uint count = Math.Min(hb_color_line_get_color_stops(line, 0, &none, null), 256); //guard against pathological fonts
        ColorStop[] stops = new ColorStop[count];
        fixed (ColorStop* p = stops) hb_color_line_get_color_stops(line, 0, &count, p);

        // Take trims to the count from the second call, and sorting by offset lets At scan the
        // stops in order.
        stops = stops.Take((int)count).OrderBy(stop => stop.Offset).ToArray();

        //we're storing the offsets and the color separately since we'll need to deal with a bunch of them and having that contiguous in memory is likely faster
        float[] offsets = new float[count];
        Vector4[] colors = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            offsets[i] = stops[i].Offset;
            colors[i] = Premultiplied(stops[i].Color); //HarfBuzz color stops are non-premultiplied
        }

        Extend extend = (Extend)Math.Clamp(hb_color_line_get_extend(line), 0, 2);
        return new ColorLine(offsets, colors, extend);
    }

    private enum Extend
    {
        Pad = 0,
        Repeat = 1,
        Reflect = 2,
    }

    private sealed class ColorLine(float[] offsets, Vector4[] colors, Extend extend)
    {
        /// <summary>
        /// Only Pad extends the end colours past the stops; Repeat and Reflect yield transparent
        /// here.
        /// </summary>
        public Vector4 Edge(bool after) => offsets.Length != 0 && extend == Extend.Pad
            ? after
            ? colors[^1]
            : colors[0]
            : default;

        /// <summary>
        /// Folds t into the stop range by the extend mode, then interpolates between the
        /// neighbouring stops. With stops at 0 and 1, t = 1.25 gives 0.25 under Repeat and 0.75
        /// under Reflect. Under Pad, t past either end clamps to that end's colour.
        /// </summary>
        public Vector4 At(float t)
        {
            if (offsets.Length == 0 || float.IsNaN(t)) return default;
            float first = offsets[0];
            float last = offsets[^1];
            float span = last - first;
            if (span <= 1e-9f) return Edge(t >= first); //degenerate: everything at one offset
            if (extend == Extend.Repeat)
            {
                float m = (t - first) % span;
                t = first + (m < 0 ? m + span : m);
            }
            else if (extend == Extend.Reflect)
            {
                float m = (t - first) % (2 * span);
                if (m < 0) m += 2 * span;
                t = first + (m > span ? 2 * span - m : m);
            }

            if (t <= first) return colors[0];
            if (t >= last) return colors[^1];

            // The scan ends because t < last here; equal neighbouring offsets give f = 1, a hard
            // step.
            int hi = 1;
            while (offsets[hi] < t) hi++;
            float stopSpan = offsets[hi] - offsets[hi - 1];
            float f = stopSpan <= 1e-9f ? 1f : (t - offsets[hi - 1]) / stopSpan;
            return Vector4.Lerp(colors[hi - 1], colors[hi], f);
        }
    }

    #region HarfBuzz paint funcs

    /// <summary>
    /// The p0→p1 axis is projected onto the normal of p0→p2, so colour stays constant along lines
    /// parallel to p0→p2. Example: p0 = (0, 0), p1 = (10, 0) and p2 = (0, 10) keep axis (10, 0),
    /// and point (5, 3) gives t = 50 / 100 = 0.5.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LinearGradient(nint funcs, nint data, nint line, float x0, float y0, float x1, float y1,
        float x2, float y2, nint user) =>
        Guard(data, s =>
        {
            ColorLine colors = ReadLine(line);
            Vector2 p0 = new(x0, y0), axis = new Vector2(x1, y1) - p0;
            Vector2 toP2 = new Vector2(x2, y2) - p0;
            if (toP2.LengthSquared() > 1e-12f)
            {
                Vector2 n = Vector2.Normalize(new Vector2(toP2.Y, -toP2.X));
                axis = n * Vector2.Dot(axis, n);
            }

            float lengthSquared = axis.LengthSquared();
            if (lengthSquared < 1e-12f) return; //degenerate gradient paints nothing
            Fill(s, t => colors.At(Vector2.Dot(t - p0, axis) / lengthSquared));
        });

    /// <summary>
    /// Per point, solves for the u where the circle with centre c0 + u·cd and radius r0 + u·dr
    /// passes through it. That gives a·u² − 2b·u + c = 0 with the coefficients below, and u is then
    /// looked up in the colour line.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void RadialGradient(nint funcs, nint data, nint line, float x0, float y0, float r0, float x1,
        float y1, float r1, nint user) =>
        Guard(data, s =>
        {
            ColorLine colors = ReadLine(line);
            Vector2 c0 = new(x0, y0);
            Vector2 cd = new Vector2(x1, y1) - c0;
            float dr = r1 - r0;
            float a = Vector2.Dot(cd, cd) - dr * dr;

            Fill(s, p =>
            {
                Vector2 t = p - c0;
                float b = Vector2.Dot(t, cd) + r0 * dr;
                float c = Vector2.Dot(t, t) - r0 * r0;
                float u;
                if (MathF.Abs(a) < 1e-6f) //linear in disguise
                {
                    if (MathF.Abs(b) < 1e-12f) return Vector4.Zero;
                    // With a near zero the squared term drops, so −2b·u + c = 0 gives u directly.
                    u = c / (2 * b);
                    if (r0 + u * dr < 0) return Vector4.Zero;
                }
                else
                {
                    float disc = b * b - a * c;
                    if (disc < 0) return Vector4.Zero;
                    float sqrt = MathF.Sqrt(disc);
                    float r = (b + sqrt) / a, q = (b - sqrt) / a;
                    float hi = MathF.Max(r, q), low = MathF.Min(r, q);
                    // The larger root wins so later circles cover earlier ones, but a root is used
                    // only where the radius is not negative.
                    if (r0 + hi * dr >= 0) u = hi;
                    else if (r0 + low * dr >= 0) u = low;
                    else return Vector4.Zero;
                }

                return colors.At(u);
            });
        });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SweepGradient(nint funcs, nint data, nint line, float cx, float cy, float start, float end,
        nint user) =>
        Guard(data, s =>
        {
            ColorLine colors = ReadLine(line);
            float span = end - start;
            Fill(s, p =>
            {
                // Atan2 returns (−π, π]; the shift moves it into [0, 2π) before it becomes a
                // fraction of the way from start to end.
                float angle = MathF.Atan2(p.Y - cy, p.X - cx);
                if (angle < 0) angle += 2 * MathF.PI;
                return MathF.Abs(span) < 1e-6f ? colors.Edge(angle >= start) : colors.At((angle - start) / span);
            });
        });

    #endregion
}
