using System;
using System.Numerics;
using Prism.Host.Images;
using Prism.Host.Native;
using Prism.Host.Shaders;
using Prism.Text;
using Prism.Text.Glyphs;
using Prism.UI;

namespace Prism.Host;

/// <summary>
/// Flattens UI commands into instances for the quad shader. <c>Write</c> only fills the span it is
/// given; each caller owns when and where the instances are uploaded.
/// </summary>
internal static class QuadWriter
{
    public const float ModeBox = 0f;
    public const float ModeShadow = 1f;
    public const float ModeInsetShadow = 2f;
    public const float ModeGlyph = 3f;
    public const float ModeImage = 4f;
    public const float ModeGradient = 5f;
    public const float ModeBackdrop = 6f;
    public const float ModeBackdropData = 7f;
    public const float ModeLayerBegin = 8f;
    public const float ModeLayer = 9f;
    public const float ModeLayerData = 10f;
    public const float ModeLayerShadow = 11f;
    public const float ModeScreenSpace = 12f;
    public const float ModeScreenSpaceData = 13f;

    /// <summary>Seconds since the UI host started, for animated textures. Written once per frame by the UI host.</summary>
    public static double Time { get; set; }

    private const int ConstantsPerInstance = 6;

    /// <summary>
    /// Whether <see cref="Write"/> will draw this command. Boxes, shadows, backdrops and layers
    /// are always drawn; glyphs only when there is a glyph cache to look them up in.
    /// </summary>
    public static bool Supports(UiQuadMode mode, GlyphCache glyphs) =>
        mode is UiQuadMode.Box or UiQuadMode.Shadow or UiQuadMode.InsetShadow or UiQuadMode.Backdrop or UiQuadMode.LayerBegin or UiQuadMode.LayerEnd
        || (mode == UiQuadMode.Glyph && glyphs is not null);

    /// <summary>
    /// Builds the quad's instance(s) - one, or a main body plus companions for the effects a
    /// single instance can't carry - and stamps each with the quad's clip corners. Image- and
    /// gradient-backed boxes can build up to three: fill, image and border.
    /// <paramref name="instances"/> is how many the caller advances by; it can exceed the number
    /// written, when the step didn't fit.
    /// </summary>
    public static int Write(in UiQuad q, Span<QuadInstance> output, GlyphCache glyphs, out int instances, GradientAtlas? gradients = null)
    {
        var count = WriteQuad(q, output, glyphs, out instances, gradients);
        // Clip corner radii arrive with W and Z swapped relative to the shader's order, the 0
        // vector the unclipped sentinel. Every instance is stamped the same, not just the first.
        if (q.ClipRadii != Vector4.Zero)
        {
            // Every instance must be stamped the same way. The companion instances are clipped by
            // the same rounded clip as the body.
            var stamp = new Vector4(q.ClipRadii.X, q.ClipRadii.Y, q.ClipRadii.W, q.ClipRadii.Z);
            for (var i = 0; i < count; i++) output[i].ClipRadii = stamp;
        }
        else
        {
            for (var i = 0; i < count; i++) output[i].ClipRadii = Vector4.Zero;
        }
        return count;
    }

    /// <summary>
    /// The flattening proper; the wrapper stamps the clip corners onto every instance it returns.
    /// </summary>
    private static int WriteQuad(in UiQuad q, Span<QuadInstance> output, GlyphCache glyphs, out int instances, GradientAtlas? gradients)
    {
        if (q.Mode == UiQuadMode.Glyph)
            return WriteGlyph(q, output, glyphs, out instances);
        if (q.Mode == UiQuadMode.Backdrop)
            return WriteBackdrop(q, output, out instances);
        if (q.Mode is UiQuadMode.LayerBegin or UiQuadMode.LayerEnd)
            return WriteLayer(q, output, gradients, out instances);

        if (q.Mode == UiQuadMode.Box && q.Resource is MaterialImage preview)
        {
            var pm = q.Transform;
            // The on-screen size is the rect scaled by the length of each transform basis row.
            // Materials are marked drawn even when they aren't ready and fall back to a plain box.
            preview.MarkDrawn(
                q.Rect.Width * MathF.Sqrt((pm.M11 * pm.M11) + (pm.M12 * pm.M12)),
                q.Rect.Height * MathF.Sqrt((pm.M21 * pm.M21) + (pm.M22 * pm.M22)));
        }

        // Shadows, and boxes whose resource isn't a texture, a shader, a ready material or a
        // gradient with an atlas to draw it from, land here as a plain box.
        if (q.Mode != UiQuadMode.Box
            || (q.Resource is not (NativeTexture or ShaderTexture)
                && (q.Resource is not MaterialImage material || !material.Ready)
                && !(q.Resource is Gradient && gradients is not null)))
        {
            instances = 1;
            // The caller still advances by one here even though nothing was written.
            if (output.Length < 1) return 0;
            WriteBox(q, ref output[0]);
            return 1;
        }

        // A box with an image behind it - a GPU texture, a material, a shader or a gradient - runs
        // as up to three parts: the fill colour without a border, then the image, then the border
        // over a transparent fill.
        var hasFill = q.Color.A > 0;
        var hasBorder = q.Border.X + q.Border.Y + q.Border.Z + q.Border.W > 0;
        // A shader resource resolves to its own program and may need several instances.
        var shader = q.Resource as ShaderTexture;
        var resolved = shader?.Resolve();
        var imageInstances = resolved is not null ? ScreenSpaceInstances(resolved) : 1;
        // This must agree with what the writes below produce. The caller advances by it even when
        // nothing fits and 0 is returned.
        instances = imageInstances + (hasFill ? 1 : 0) + (hasBorder ? 1 : 0);
        // All or nothing: when the parts don't all fit, none are written.
        if (output.Length < instances) return 0;

        var written = 0;
        if (hasFill)
        {
            WriteBox(q, ref output[written]);
            // The fill instance is drawn borderless, so the border isn't painted twice or
            // underneath the image.
            output[written++].Border = Vector4.Zero;
        }
        // WriteScreenSpace may write zero instances when the program is 0. Only the count it
        // returns is added, so written can fall short of instances.
        if (resolved is not null) written += WriteScreenSpace(q, output.Slice(written), resolved, shader!.Images);
        else WriteImage(q, ref output[written++], gradients);
        if (hasBorder)
        {
            // The fill goes back to transparent for the border instance.
            WriteBox(q, ref output[written]);
            // Colour 0 is transparent ARGB, so the border instance paints only the border.
            output[written].Color = 0;
            written++;
        }
        return written;
    }

    private static void WriteImage(in UiQuad q, ref QuadInstance o, GradientAtlas? gradients)
    {
        WriteBox(q, ref o);
        o.Border = new Vector4(q.ImageRect.X, q.ImageRect.Y, q.ImageRect.Width, q.ImageRect.Height);
        o.Color = Argb(q.ImageTint);
        o.BorderRight = o.BorderBottom = 0;
        if (q.Resource is MaterialImage material)
        {
            float tw = material.TargetWidth;
            float th = material.TargetHeight;
            float vw = material.ViewWidth;
            float vh = material.ViewHeight;
            // The materialised art is stretched over the box, scaled by the target against the view.
            o.Border = new Vector4(0, 0, q.Rect.Width * tw / vw, q.Rect.Height * th / vh);
            o.Xform1.Z = ModeImage;
            // Texel centres, and the content's far edge rather than the view's.
            o.Extra = new Vector4(0.5f / tw, 0.5f / th, (vw - 0.5f) / tw, (vh - 0.5f) / th);
            o.BorderLeft = 0xFF000000u | (q.PointSample ? 0x00FF0000u : 0);
            o.BorderTop = (uint)material.Handle;
        }
        else if (q.Resource is NativeTexture t)
        {
            if (t is NativeMovie movie) movie.MarkDrawn();
            o.Xform1.Z = ModeImage;
            o.Extra = q.ImageUvClamp;
            var repeatX = ((int)q.ImageRepeat & 1) != 0;
            var repeatY = ((int)q.ImageRepeat & 2) != 0;
            // Straight-alpha mode rides in the top byte of BorderLeft.
            o.BorderLeft = (t.StraightAlpha ? 0xFF000000u : 0) | (q.PointSample ? 0x00FF0000u : 0) | (repeatY ? 0x0000FF00u : 0) | (repeatX ? 0x000000FFu : 0);
            o.BorderTop = (uint)t.HandleAt(Time);
            if (t.Svg is not null)
            {
                // Rasterised at the size it's drawn here, where the transform carries the scale.
                // Monotonically: shrinking after growing would change the handle and re-upload
                // for nothing.
                var m = q.Transform;
                var sx = MathF.Sqrt((m.M11 * m.M11) + (m.M12 * m.M12));
                var sy = MathF.Sqrt((m.M21 * m.M21) + (m.M22 * m.M22));
                // Partial pixels round up so the raster is never smaller than it is drawn.
                t.WantWidth = Math.Max(t.WantWidth, (int)MathF.Ceiling(q.ImageRect.Width * sx));
                t.WantHeight = Math.Max(t.WantHeight, (int)MathF.Ceiling(q.ImageRect.Height * sy));
            }
        }
        else
        {
            var g = (Gradient)q.Resource!;
            o.Xform1.Z = ModeGradient;
            GradientParameters(g, gradients!, q.ImageRect.Width, q.ImageRect.Height, out var main, out var centre, out var radii);
            o.Extra = main;
            o.Xform1.W = g.RepeatPeriod;
            var repeatX = ((int)q.ImageRepeat & 1) != 0;
            var repeatY = ((int)q.ImageRepeat & 2) != 0;
            o.BorderLeft = (repeatY ? 0x0000FF00u : 0) | (repeatX ? 0x000000FFu : 0);
            // The centre relative to the rect, as a fraction of its own size.
            o.BorderTop = Pack16(centre.X, centre.Y, -1f, 4f);
            // Radii are fractions of the rect too, packed over a wider range than the centre.
            o.BorderRight = Pack16(radii.X, radii.Y, 0f, 8f);
        }
    }

    /// <summary>
    /// What a <see cref="Gradient"/> draws with: the atlas row, the angle in radians, the kind and
    /// the repeat start; the centre as fractions of the rect; and, for radial gradients, the
    /// resolved radii as fractions.
    /// </summary>
    private static void GradientParameters(Gradient g, GradientAtlas atlas, float width, float height,
        out Vector4 main, out Vector2 centre, out Vector2 radii)
    {
        // The angle is converted from degrees to radians. The kind is passed as its numeric value.
        main = new Vector4(atlas.RowV(g), g.AngleDegrees * MathF.PI / 180f, (float)g.Kind, g.RepeatStart);
        // The floor of 0.0001 prevents division by zero for zero-sized rects. The unclamped size
        // is still used to resolve the centre and radii.
        var w = MathF.Max(width, 0.0001f);
        var h = MathF.Max(height, 0.0001f);
        var c = g.ResolveCenter(width, height);
        centre = new Vector2(c.X / w, c.Y / h);
        // Non-radial gradients get zero radii.
        radii = g.IsRadial ? g.ResolveRadii(width, height, c) / new Vector2(w, h) : Vector2.Zero;
    }

    /// <summary>
    /// Packs two values, each quantised to sixteen bits over [min, min + range], into one uint
    /// with their bytes interleaved.
    /// </summary>
    private static uint Pack16(float x, float y, float min, float range)
    {
        // Each value maps linearly onto 0..65535 and is clamped, so anything outside [min, min +
        // range] saturates at an end. For the centre (min -1, range 4) a value of 0.5 gives
        // round(1.5 / 4 * 65535) = 24576.
        uint Q(float v, float c, float d) => (uint)Math.Clamp(MathF.Round((v - c) / d * 65535f), 0, 65535);
        var qx = Q(x, min, range);
        var qy = Q(y, min, range);
        // Byte order, high to low: y's low byte, x's high byte, x's low byte, y's high byte.
        // Reading it back must undo this same interleave.
        return ((qy & 0xFF) << 24) | ((qx >> 8) << 16) | ((qx & 0xFF) << 8) | (qy >> 8);
    }

    /// <summary>Instances the screen-space shape of <paramref name="image"/>'s program needs.</summary>
    private static int ScreenSpaceInstances(ShaderLibrary.Resolved image) =>
        image.Program == 0 ? 0 : 2 + (image.Constants.Count + (image.AutoTime ? 1 : 0) + ConstantsPerInstance - 1) / ConstantsPerInstance;

    /// <summary>Lays the program, its textures and its constant slots down over the instances it needs.</summary>
    private static int WriteScreenSpace(in UiQuad q, Span<QuadInstance> output, ShaderLibrary.Resolved shader, IUiTextureProvider? images)
    {
        var instances = ScreenSpaceInstances(shader);
        if (instances == 0) return 0;
        ref var o = ref output[0];
        o = default;
        o.Rect = new Vector4(q.Rect.X + q.ImageRect.X, q.Rect.Y + q.ImageRect.Y, q.ImageRect.Width, q.ImageRect.Height);
        var m = q.Transform;
        o.Xform0 = new Vector4(m.M11, m.M12, m.M21, m.M22);
        o.Xform1 = new Vector4(m.M31, m.M32, ModeScreenSpace, 0);
        o.Clip = q.Clip;
        // Corners are capped at half the shorter side of the image rect, not the quad rect. These
        // radii are not swapped like the ones in WriteBox.
        var shaderRadius = MathF.Min(o.Rect.Z, o.Rect.W) * 0.5f;
        o.Radii = Vector4.Min(q.Radii, new Vector4(shaderRadius));
        o.Border = new Vector4(q.ImageTint.A, shader.Blend, 0, 0);
        o.Color = Argb(shader.Tint);
        // Samplers are resolved from their declared source; "backdrop" marks the layer behind the
        // quad as a bit rather than a handle.
        Span<uint> handles = stackalloc uint[ShaderLibrary.Slots];
        var backdrop = 0u;
        for (var i = 0; i < ShaderLibrary.Slots; i++)
        {
            var source = shader.Sources[i];
            if (source is null) continue;
            // The sampler index becomes a bit, so slot i's handle stays 0.
            if (source.Equals("backdrop", StringComparison.OrdinalIgnoreCase)) backdrop |= (uint)1 << i;
            else if (images?.Load(source) is NativeTexture tex)
            {
                if (tex is NativeMovie movie) movie.MarkDrawn();
                handles[i] = (uint)tex.HandleAt(Time);
            }
        }
        o.BorderLeft = (uint)shader.Program;
        o.BorderTop = handles[0];
        o.BorderRight = handles[1];
        o.BorderBottom = handles[2];
        ref var d = ref output[1];
        d = default;
        d.Xform1 = new Vector4(backdrop, 0, ModeScreenSpaceData, 0);
        d.BorderLeft = handles[3];
        d.BorderTop = handles[4];
        d.BorderRight = handles[5];
        d.BorderBottom = handles[6];
        d.Color = handles[7];
        d.Clip = q.Clip;
        var j = 0;
        // Constants are packed six to an instance, one per vector field. Each instance's Color
        // holds how many slots it used, and BorderRight/BorderBottom hold the low byte of each
        // slot's register, slots 0-3 and 4-5.
        for (var i = 2; i < instances; i++)
        {
            ref var c = ref output[i];
            c = default;
            c.Xform1 = new Vector4(0, 0, ModeScreenSpaceData, 0);
            var low = 0u;
            var high = 0u;
            var slot = 0u;
            for (; slot < ConstantsPerInstance; slot++)
            {
                int register;
                Vector4 value;
                // Auto time always comes first and goes to register 0. It shifts every declared
                // constant's index by one.
                if (shader.AutoTime && j == 0)
                {
                    value = new Vector4((float)Time, 0, 0, 0);
                    register = 0;
                }
                else
                {
                    var index = j - (shader.AutoTime ? 1 : 0);
                    // This break can only happen in the last instance, which then records fewer
                    // than six slots.
                    if (index >= shader.Constants.Count) break;
                    (register, value) = shader.Constants[index];
                }
                ++j;
                if (slot < 4) low |= (uint)((register & 0xFF) << (int)(slot * 8));
                else high |= (uint)((register & 0xFF) << (int)((slot - 4) * 8));
                switch (slot)
                {
                    case 0: c.Rect = value; break;
                    case 1: c.Xform0 = value; break;
                    case 2: c.Clip = value; break;
                    case 3: c.Radii = value; break;
                    case 4: c.Border = value; break;
                    case 5: c.Extra = value; break;
                }
            }
            c.Color = slot;
            c.BorderRight = low;
            c.BorderBottom = high;
        }
        return instances;
    }

    private static void WriteBox(in UiQuad q, ref QuadInstance o)
    {
        var mode = q.Mode == UiQuadMode.Shadow ? ModeShadow : q.Mode == UiQuadMode.InsetShadow ? ModeInsetShadow : ModeBox;
        o.Rect = new Vector4(q.Rect.X, q.Rect.Y, q.Rect.Width, q.Rect.Height);
        var m = q.Transform;
        o.Xform0 = new Vector4(m.M11, m.M12, m.M21, m.M22);
        o.Xform1 = new Vector4(m.M31, m.M32, mode, q.Blur);
        o.Clip = q.Clip;
        // Corner radii with W and Z swapped into the shader's order, capped at half the shorter side.
        var shaderRadius = MathF.Min(q.Rect.Width, q.Rect.Height) * 0.5f;
        // For example, a 40x20 rect caps every corner at 10.
        o.Radii = Vector4.Min(new Vector4(q.Radii.X, q.Radii.Y, q.Radii.W, q.Radii.Z), new Vector4(shaderRadius));
        o.Border = q.Border;
        // An inset shadow's offset and spread ride in Extra; the border style always sits in W.
        o.Extra = q.Mode == UiQuadMode.InsetShadow
            ? new Vector4(q.ShadowOffset.X, q.ShadowOffset.Y, q.Spread, (float)q.BorderStyle)
            : new Vector4(0f, 0f, 0f, (float)q.BorderStyle);
        o.Color = Argb(q.Color);
        o.BorderLeft = Argb(q.BorderLeftColor);
        o.BorderTop = Argb(q.BorderTopColor);
        o.BorderRight = Argb(q.BorderRightColor);
        o.BorderBottom = Argb(q.BorderBottomColor);
    }

    /// <summary>
    /// Writes a <see cref="UiQuadMode.Backdrop"/> as two instances: the main one with the quad's
    /// rect, transform, clip, corner radii, blur radius and the colour matrix's R and G rows, then
    /// a data instance with the matrix's B row, the liquid filter's parameters, a flag for whether
    /// there is one, and the matrix's alpha.
    /// </summary>
    private static int WriteBackdrop(in UiQuad q, Span<QuadInstance> output, out int instances)
    {
        instances = 2;
        // Two is reported even when nothing is written, including when the resource isn't a filter
        // list.
        if (output.Length < 2 || q.Resource is not FilterList filters) return 0;

        ref var o = ref output[0];
        o.Rect = new Vector4(q.Rect.X, q.Rect.Y, q.Rect.Width, q.Rect.Height);
        var m = q.Transform;
        o.Xform0 = new Vector4(m.M11, m.M12, m.M21, m.M22);
        // Blur carries the blur-filter radius, never below zero.
        o.Xform1 = new Vector4(m.M31, m.M32, ModeBackdrop, MathF.Max(q.Blur, 0f));
        o.Clip = q.Clip;
        var cr = MathF.Min(q.Rect.Width, q.Rect.Height) * 0.5f;
        o.Radii = Vector4.Min(q.Radii, new Vector4(cr));
        var color = filters.Color;
        o.Border = color.R;
        o.Extra = color.G;
        o.Color = Argb(q.Color);
        o.BorderLeft = o.BorderTop = o.BorderRight = o.BorderBottom = 0;

        ref var d = ref output[1];
        d = default;
        d.Rect = color.B;
        if (filters.Liquid is { } liquid) d.Xform0 = liquid.Params;
        d.Xform1 = new Vector4(filters.Liquid is not null ? 1f : 0f, color.Alpha, ModeBackdropData, 0);
        d.Clip = q.Clip;
        return 2;
    }

    /// <summary>
    /// Writes a layer's opening marker for <see cref="UiQuadMode.LayerBegin"/>, or for
    /// <see cref="UiQuadMode.LayerEnd"/> its composite header, a data instance carrying the mask
    /// and the colour matrix's alpha, and one instance per shadow filter.
    /// </summary>
    private static int WriteLayer(in UiQuad q, Span<QuadInstance> output, GradientAtlas? gradients, out int instances)
    {
        if (q.Mode == UiQuadMode.LayerBegin)
        {
            instances = 1;
            if (output.Length < 1) return 0;
            output[0] = default;
            output[0].Rect = new Vector4(q.Rect.X, q.Rect.Y, q.Rect.Width, q.Rect.Height);
            // X is 1 when the layer has no filter ops, no mask and normal blending.
            var passThrough = q.Resource is UiLayer l
                && l.Filter.Ops.Count == 0 && !l.HasMask && l.Blend == BlendMode.Normal;
            output[0].Xform1 = new Vector4(passThrough ? 1f : 0f, 0, ModeLayerBegin, 0);
            output[0].Clip = q.Clip;
            return 1;
        }
        var layer = q.Resource as UiLayer;
        if (layer is null)
        {
            // A LayerEnd without a UiLayer produces nothing and advances by nothing.
            instances = 0;
            return 0;
        }
        var filter = layer.Filter;
        var shadows = 0;
        foreach (var op in filter.Ops) if (op.Kind == FilterOpKind.Shadow) shadows++;
        // A header, a data instance, and one instance per shadow op, in op order.
        instances = 2 + shadows;
        if (output.Length < instances) return 0;

        ref var o = ref output[0];
        o = default;
        o.Rect = new Vector4(q.Rect.X, q.Rect.Y, q.Rect.Width, q.Rect.Height);
        var m = q.Transform;
        o.Xform0 = new Vector4(m.M11, m.M12, m.M21, m.M22);
        // Blur carries the filter stack's blur radius.
        o.Xform1 = new Vector4(m.M31, m.M32, ModeLayer, filter.BlurRadius);
        o.Clip = q.Clip;
        var color = filter.Color;
        o.Border = color.R;
        o.Extra = color.G;
        o.Radii = color.B;
        o.Color = uint.MaxValue;

        ref var d = ref output[1];
        d = default;
        d.Xform1 = new Vector4(0f, 0f, ModeLayerData, 0f);
        // The colour matrix's alpha rides in Xform0.W.
        d.Xform0.W = color.Alpha;

        // A mask is either a texture, bound through the header, or a gradient whose parameters
        // fill the data instance.
        var mask = 0u;
        if (layer.MaskTexture is NativeTexture maskTexture)
        {
            mask = 1u;
            o.BorderTop = (uint)maskTexture.HandleAt(Time);
        }
        else if (layer.Mask is Gradient maskGradient && gradients is not null)
        {
            mask = 2u;
            GradientParameters(maskGradient, gradients, layer.MaskRect.Width, layer.MaskRect.Height,
                out var main, out var centre, out var radii);
            // For a gradient mask, main's repeat start is replaced by the colour alpha, and the
            // repeat start moves to Extra.
            main.W = color.Alpha;
            d.Xform0 = main;
            // Centre and radii in pixels of the mask rect.
            d.Border = new Vector4(centre.X * layer.MaskRect.Width, centre.Y * layer.MaskRect.Height,
                radii.X * layer.MaskRect.Width, radii.Y * layer.MaskRect.Height);
            d.Extra = new Vector4(maskGradient.RepeatStart, maskGradient.RepeatPeriod, 0, 0);
        }
        if (mask != 0)
        {
            d.Rect = new Vector4(layer.MaskRect.X, layer.MaskRect.Y, layer.MaskRect.Width, layer.MaskRect.Height);
            var repeatX = ((int)layer.MaskRepeat & 1) != 0;
            var repeatY = ((int)layer.MaskRepeat & 2) != 0;
            // The low byte is the mask kind: 1 for texture, 2 for gradient. The next bytes are
            // alpha mode, repeat X and repeat Y.
            o.BorderRight = (uint)(mask | (layer.MaskMode == MaskMode.Alpha ? 0x0100 : 0) | (repeatX ? 0x00010000 : 0) | (repeatY ? 0x01000000 : 0));
        }

        // The blend mode rides in the header's BorderLeft.
        o.BorderLeft = (uint)layer.Blend;

        var j = 2;
        foreach (var op in filter.Ops)
        {
            if (op.Kind != FilterOpKind.Shadow) continue;
            ref var dl = ref output[j++];
            dl = default;
            dl.Rect = new Vector4(op.OffsetX.Value, op.OffsetY.Value, op.Radius.Value, 0);
            dl.Xform1 = new Vector4(0, 0, ModeLayerShadow, 0);
            dl.Color = Argb(op.Color);
        }
        return j;
    }

    private static int WriteGlyph(in UiQuad q, Span<QuadInstance> output, GlyphCache glyphs, out int instances)
    {
        var entry = glyphs.Get(q.Glyph.FontId, q.Glyph.GlyphIndex);
        instances = 0;
        if (entry.Empty) return 0;

        // Emoji: a bitmap, uploaded through the cache's callback and drawn by the image path -
        // the outline shader would fill an RGBA quad with coverage it was never given.
        if (entry.Bitmap is not null) return WriteBitmapGlyph(q, entry, output, glyphs, out instances);

        if (entry.Layers is null)
        {
            instances = 1;
            if (output.Length < 1) return 0;
            GlyphInstance(q, entry, q.Color, ref output[0]);
            return 1;
        }

        // A color glyph spans one shape layer per instance, each with its own layer colour where
        // the font sets one.
        var written = 0;
        foreach (var layer in entry.Layers)
        {
            var lentry = glyphs.Get(q.Glyph.FontId, layer.Glyph);
            if (lentry.Empty) continue;
            instances++;
            // Layers past the end of output are still counted, so instances reports the full need
            // while written stays within the span.
            if (written >= output.Length) continue;
            var colour = layer.Argb is { } argb
                ? new UiColor((argb >> 16 & 0xFF) / 255f, (argb >> 8 & 0xFF) / 255f, (argb & 0xFF) / 255f, (argb >> 24) / 255f * q.Color.A)
                : q.Color;
            GlyphInstance(q, lentry, colour, ref output[written++]);
        }
        return written;
    }

    private static int WriteBitmapGlyph(in UiQuad q, GlyphEntry entry, Span<QuadInstance> output, GlyphCache glyphs, out int instances)
    {
        instances = 0;
        // The bitmap is requested at the glyph's size scaled by the length of the transform's
        // vertical basis, rounded up.
        var m = q.Transform;
        var scale = MathF.Sqrt((m.M21 * m.M21) + (m.M22 * m.M22));
        // The scale is floored at 0.01, so a degenerate transform still requests at least a
        // one-pixel size. For example, size 16 at 1.5x asks for 24 pixels.
        var pixelSize = (int)MathF.Ceiling(q.Glyph.Size * MathF.Max(scale, 0.01f));
        var image = glyphs.BitmapTexture?.Invoke(entry.Bitmap!, pixelSize);
        // If there is no callback or no texture, nothing is drawn and instances stays 0.
        if (image is not NativeTexture texture) return 0;
        // A Box quad over the glyph's box with the texture as its resource, drawn by the image path.
        var e = q.Glyph.Size;
        var qe = new UiQuad
        {
            Mode = UiQuadMode.Box,
            Rect = new UiRect(q.Rect.X + (entry.MinX * e), q.Rect.Y + (entry.MinY * e), (entry.MaxX - entry.MinX) * e, (entry.MaxY - entry.MinY) * e),
            Transform = q.Transform,
            Clip = q.Clip,
            ClipRadii = q.ClipRadii,
            Blur = q.Blur,
            Resource = texture,
            ImageTint = new UiColor(1, 1, 1, q.Color.A),
        };
        qe.ImageRect = new UiRect(0, 0, qe.Rect.Width, qe.Rect.Height);
        instances = 1;
        if (output.Length < 1) return 0;
        WriteImage(qe, ref output[0], null);
        return 1;
    }

    private static void GlyphInstance(in UiQuad q, GlyphEntry g, UiColor colour, ref QuadInstance o)
    {
        // The quad is the glyph's coverage box in UI pixels, grown by a texel so antialiasing
        // isn't clipped. Radii carry the outline box in em units.
        var e = q.Glyph.Size;
        // The pad is one pixel expressed in em. For example, 1/16 em at size 16, with sizes below
        // 1 treated as 1.
        var pad = 1f / MathF.Max(e, 1f);
        var minX = g.MinX - pad;
        var minY = g.MinY - pad;
        var maxX = g.MaxX + pad;
        var maxY = g.MaxY + pad;
        o.Rect = new Vector4(q.Rect.X + (minX * e), q.Rect.Y + (minY * e), (maxX - minX) * e, (maxY - minY) * e);
        var m = q.Transform;
        o.Xform0 = new Vector4(m.M11, m.M12, m.M21, m.M22);
        o.Xform1 = new Vector4(m.M31, m.M32, ModeGlyph, q.Blur);
        o.Clip = q.Clip;
        o.Radii = new Vector4(minX, minY, maxX, maxY);
        o.Border = new Vector4(g.BandBase, g.HBands, g.VBands, 0);
        // The band grid's cell count over the bbox in em, and the offset mapping the bbox origin
        // onto band 0.
        var w = MathF.Max(g.MaxX - g.MinX, 1e-6f);
        var h = MathF.Max(g.MaxY - g.MinY, 1e-6f);
        // Extra maps em coordinates to band cells. For example, with 4 vertical bands over a bbox
        // from 0.1 to 0.6 em, X scales by 8 and is offset by -0.8, so 0.1 lands on band 0.
        o.Extra = new Vector4(g.VBands / w, g.HBands / h, -g.MinX * g.VBands / w, -g.MinY * g.HBands / h);
        o.Color = Argb(colour);
        o.BorderLeft = o.BorderTop = o.BorderRight = o.BorderBottom = 0;
    }

    private static uint Argb(UiColor c)
    {
        return ((uint)c.AByte << 24) | ((uint)c.RByte << 16) | ((uint)c.GByte << 8) | c.BByte;
    }
}
