/*
 * Composites a source RGBA float buffer onto a destination buffer in place, four floats per pixel.
 * Modes up to Plus scale both colors by fixed Porter-Duff factors. Later modes unpremultiply both
 * colors and compute a blend value, per channel through Blend or per RGB triple through
 * NonSeparable with the Lum, Sat, SetLum, SetSat and ClipColor helpers. That value is then mixed
 * back in with source-over weights. src must hold at least as many floats as dst.
 */
namespace Prism.Text.Glyphs;

/// <summary>
/// Composites straight-alpha RGBA float layers with Porter-Duff compositing and separable and
/// non-separable blend modes. Used to run COLRv1 paint graphs on CPU surfaces.
/// </summary>
internal static class PaintCompositor
{
    public static void Composite(float[] src, float[] dst, CompositeMode mode)
    {
        for (int p = 0; p < dst.Length; p += 4)
        {
            float sa = src[p + 3], da = dst[p + 3];
            // Relies on the enum order: every value up to Plus takes the fixed-coefficient path
            // and every later one takes the blend path.
            if (mode <= CompositeMode.Plus)
            {
                // Porter-Duff operate on premultiplied color with fixed coefficients.
                (float fs, float fd) = mode switch
                {
                    CompositeMode.Clear => (0f, 0f),
                    CompositeMode.Src => (1f, 0f),
                    CompositeMode.Dest => (0f, 1f),
                    CompositeMode.SrcOver => (1f, 1f - sa),
                    CompositeMode.DestOver => (1 - da, 1f),
                    CompositeMode.SrcIn => (da, 0f),
                    CompositeMode.DestIn => (0f, sa),
                    CompositeMode.SrcOut => (1 - da, 0f),
                    CompositeMode.DestOut => (0f, 1 - sa),
                    CompositeMode.SrcAtop => (da, 1 - sa),
                    CompositeMode.DestAtop => (1 - da, sa),
                    CompositeMode.Xor => (1 - da, 1 - sa),
                    _ => (1f, 1f),
                };
                // All four channels, alpha included, use the same factors and are capped at 1 but
                // not floored; with SrcOver, sa 0.5 and da 1 the alpha becomes 0.5 + 1 × 0.5 = 1.
                for (int k = 0; k < 4; k++)
                    dst[p + k] = MathF.Min(1f, src[p + k] * fs + dst[p + k] * fd);
                continue;
            }
            // A fully transparent source leaves the destination pixel unchanged.
            if (sa <= 0f)
                continue;
            // Union alpha; with sa 0.5 and da 0.5 it is 0.5 + 0.5 − 0.25 = 0.75.
            float a = sa + da - sa * da;
            // Unpremultiply for the separable/non-separable forms.
            float sr = src[p] / sa, sg = src[p + 1] / sa, sb = src[p + 2] / sa;
            // An empty destination gives a zero color instead of dividing by zero; its blend term
            // is weighted by da = 0 anyway.
            float dr = da > 0f ? dst[p] / da : 0f;
            float dg = da > 0f ? dst[p + 1] / da : 0f;
            float db = da > 0f ? dst[p + 2] / da : 0f;
            float r, g, b;
            // Hue and later modes need all three channels at once, so they cannot go through the
            // per-channel Blend.
            if (mode >= CompositeMode.Hue)
                (r, g, b) = NonSeparable(mode, sr, sg, sb, dr, dg, db);
            else
            {
                r = Blend(mode, sr, dr);
                g = Blend(mode, sg, dg);
                b = Blend(mode, sb, db);
            }
            // co = Cs*(1-ab) + Cb*(1-as) + ras*rab*B(Cb,Cs) (source-over with blend).
            dst[p] = (src[p] * (1 - da) + dst[p] * (1 - sa) + sa * da * r);
            dst[p + 1] = (src[p + 1] * (1 - da) + dst[p + 1] * (1 - sa) + sa * da * g);
            dst[p + 2] = (src[p + 2] * (1 - da) + dst[p + 2] * (1 - sa) + sa * da * b);
            dst[p + 3] = a;
        }
    }

    /// <summary>Separable blend B(Cb, Cs) for one channel.</summary>
    private static float Blend(CompositeMode mode, float cs, float cb) => mode switch
    {
        CompositeMode.Multiply => cs * cb,
        CompositeMode.Screen => cs + cb - cs * cb,
        CompositeMode.Overlay => HardLight(cb, cs),
        CompositeMode.Darken => MathF.Min(cs, cb),
        CompositeMode.Lighten => MathF.Max(cs, cb),
        CompositeMode.ColorDodge => cb <= 0f ? 0f : cs >= 1f ? 1f : MathF.Min(1f, cb / (1f - cs)),
        CompositeMode.ColorBurn => cb >= 1f ? 1f : cs <= 0f ? 0f : 1f - MathF.Min(1f, (1f - cb) / cs),
        CompositeMode.HardLight => HardLight(cs, cb),
        CompositeMode.SoftLight => SoftLight(cs, cb),
        CompositeMode.Difference => MathF.Abs(cs - cb),
        CompositeMode.Exclusion => cs + cb - 2f * cs * cb,
        _ => cs,
    };

    /// <summary>
    /// Overlay reuses this with its arguments swapped. For cs 0.75 and cb 0.5 the upper branch
    /// gives Screen(0.5, 0.5) = 0.75.
    /// </summary>
    private static float HardLight(float cs, float cb) => cs <= 0.5f
        ? cb * 2f * cs
        : Screen(cb, 2f * cs - 1f);

    private static float Screen(float cs, float cb) => cs + cb - cs * cb;

    private static float SoftLight(float cs, float cb)
    {
        if (cs <= 0.5f)
            return cb - (1f - 2f * cs) * cb * (1f - cb);
        // Below a quarter the polynomial replaces the square root; both meet at 0.25, where the
        // polynomial gives ((4 − 12) × 0.25 + 4) × 0.25 = 0.5 = √0.25.
        float d = cb <= 0.25f
            ? ((16f * cb - 12f) * cb + 4f) * cb
            : MathF.Sqrt(cb);
        return cb + (2f * cs - 1f) * (d - cb);
    }

    // --- Non-separable modes (HSL-style, operating on whole RGB triples) -----------------

    private static (float R, float G, float B) NonSeparable(CompositeMode mode, float sr, float sg, float sb, float dr, float dg, float db) => mode switch
    {
        CompositeMode.Hue => SetLum(SetSat((sr, sg, sb), Sat(dr, dg, db)), Lum(dr, dg, db)),
        CompositeMode.Saturation => SetLum(SetSat((dr, dg, db), Sat(sr, sg, sb)), Lum(dr, dg, db)),
        CompositeMode.Color => SetLum((sr, sg, sb), Lum(dr, dg, db)),
        _ => SetLum((dr, dg, db), Lum(sr, sg, sb)),
    };

    private static float Lum(float r, float g, float b) => 0.3f * r + 0.59f * g + 0.11f * b;
    private static float Sat(float r, float g, float b) => MathF.Max(r, MathF.Max(g, b)) - MathF.Min(r, MathF.Min(g, b));

    private static (float R, float G, float B) SetLum((float R, float G, float B) color, float l)
    {
        float d = l - Lum(color.R, color.G, color.B);
        return ClipColor(color.R + d, color.G + d, color.B + d);
    }

    /// <summary>
    /// Pulls out-of-range channels toward the luminance, scaling all three by one factor so
    /// luminance is kept while the smallest channel lands on 0 or the largest on 1.
    /// </summary>
    private static (float R, float G, float B) ClipColor(float r, float g, float b)
    {
        float l = Lum(r, g, b);
        float n = MathF.Min(r, MathF.Min(g, b));
        float x = MathF.Max(r, MathF.Max(g, b));
        if (n < 0f)
        {
            float d = l - n;
            if (d > 0f)
            {
                r = l + ((r - l) * l / d);
                g = l + ((g - l) * l / d);
                b = l + ((b - l) * l / d);
            }
        }
        if (x > 1f)
        {
            float d = x - l;
            if (d > 0f)
            {
                r = l + ((r - l) * (1f - l) / d);
                g = l + ((g - l) * (1f - l) / d);
                b = l + ((b - l) * (1f - l) / d);
            }
        }
        return (r, g, b);
    }

    private static (float R, float G, float B) SetSat((float R, float G, float B) color, float s)
    {
        // Find the largest and smallest channels; scale the middle one.
        float[] c = [color.R, color.G, color.B];
        // On ties the first index wins, and since max differs from min here, mid = 3 − max − min
        // is always the remaining index.
        int min = 0, max = 0;
        for (int i = 1; i < 3; i++)
        {
            if (c[i] > c[max]) max = i;
            if (c[i] < c[min]) min = i;
        }
        // A grey input has no hue to keep, so any target saturation yields black.
        if (max == min)
            return (0, 0, 0);
        int mid = 3 - max - min;
        // Example: (0.2, 0.5, 0.8) with s 0.3 gives mid (0.3 × 0.3) / 0.6 = 0.15, so the result is
        // (0, 0.15, 0.3).
        c[mid] = ((c[mid] - c[min]) * s) / (c[max] - c[min]);
        c[max] = s;
        c[min] = 0f;
        return (c[0], c[1], c[2]);
    }
}
