// Stand-in for the Prism UI engine: painting panels into quads, in segments the renderer keeps while they don't change.
using System.Numerics;
using System.Runtime.InteropServices;

namespace Prism.UI;

/// <summary>What a quad draws. Solid is Box under another name: a Box without a resource is a plain colour box.</summary>
public enum UiQuadMode { Box, Shadow, InsetShadow, Glyph, Backdrop, LayerBegin, LayerEnd, Solid = Box }

/// <summary>One thing to draw, in screen pixels: Rect before Transform; Clip is left, top, right, bottom on the screen;
/// Radii, ClipRadii are the corners top-left, top-right, bottom-right, bottom-left; Border the widths left, top, right,
/// bottom; ImageRect is relative to Rect's top left. A Glyph's Rect.X/Y is its pen position on the baseline.</summary>
public record struct UiQuad
{
    public UiQuadMode Mode;
    public UiRect Rect;
    public Matrix3x2 Transform;
    public Vector4 Clip;
    public Vector4 ClipRadii;
    public Vector4 Radii;
    public Vector4 Border;
    public float Blur;
    public float Spread;
    public Vector2 ShadowOffset;
    public BorderStyle BorderStyle;
    public UiColor Color;
    public UiColor BorderLeftColor;
    public UiColor BorderTopColor;
    public UiColor BorderRightColor;
    public UiColor BorderBottomColor;
    public object? Resource;
    public UiRect ImageRect;
    public UiColor ImageTint;
    public Vector4 ImageUvClamp;
    public ImageRepeat ImageRepeat;
    public bool PointSample;
    public GlyphKey Glyph;
}

/// <summary>What the renderer keeps with a segment across frames.</summary>
public sealed class UiPaintCache
{
    public object? RendererState { get; set; }
}

/// <summary>A run of quads (one panel's own, or a layer's end): Version moves only when they change.</summary>
public sealed class UiPaintSegment
{
    UiQuad[] _quads = [];
    int _count;

    public int Version { get; private set; }
    public UiPaintCache Cache { get; } = new();
    public ReadOnlySpan<UiQuad> Quads => _quads.AsSpan(0, _count);

    internal void Set(List<UiQuad> quads, bool changed)
    {
        var span = CollectionsMarshal.AsSpan(quads);
        if (!changed && span.SequenceEqual(Quads)) return;
        if (_quads.Length < span.Length) _quads = new UiQuad[span.Length];
        span.CopyTo(_quads);
        _count = span.Length;
        Version++;
    }

    internal void Add(in UiQuad quad)
    {
        if (_count == _quads.Length) Array.Resize(ref _quads, Math.Max(4, _count * 2));
        _quads[_count++] = quad;
        Version++;
    }
}

public sealed class UiDrawList
{
    internal static readonly Vector4 NoClip = new(-1e7f, -1e7f, 1e7f, 1e7f);

    readonly List<UiPaintSegment> _segments = [];
    UiPaintSegment? _own;

    // While a panel paints, what Add appends to and the transform and clip every quad it adds gets.
    internal List<UiQuad>? Target;
    internal Matrix3x2 TargetTransform;
    internal Vector4 TargetClip, TargetClipRadii;
    internal readonly List<UiQuad> Scratch = [];

    public IReadOnlyList<UiPaintSegment> Segments => _segments;

    public void Clear()
    {
        _segments.Clear();
        _own = null;
    }

    /// <summary>While a panel paints (its OnPaint), adds to the panel's quads with the panel's transform and clip;
    /// otherwise appends to a trailing segment of the list's own, as given.</summary>
    public void Add(in UiQuad quad)
    {
        if (Target is not null)
        {
            var q = quad;
            q.Transform = TargetTransform;
            q.Clip = TargetClip;
            q.ClipRadii = TargetClipRadii;
            Target.Add(q);
            return;
        }
        if (_own is null || _segments.Count == 0 || _segments[^1] != _own)
        {
            _own = new UiPaintSegment();
            _segments.Add(_own);
        }
        _own.Add(quad);
    }

    internal void Append(UiPaintSegment segment) => _segments.Add(segment);
}

public partial class Panel
{
    UiPaintSegment? _segment, _layerEndSegment;
    bool _repaint;
    // The filters resolved into pixels, kept while what they come from stays the same.
    (FilterList? Source, float Scale, float Font, float Opacity, FilterList Value)? _filterCache, _backdropCache;

    /// <summary>Called after the panel's own background, border and text, before its children, with PaintingNow set:
    /// quads added to the list here get the panel's transform and clip.</summary>
    protected virtual void OnPaint(UiDrawList list) { }

    internal void PaintTree(UiDrawList list, RootPanel root, Matrix3x2 parentTransform, Vector4 clip, Vector4 clipRadii)
    {
        if (!Displayed) return;
        var s = ComputedStyle;
        float scale = root.Scale;
        var transform = OwnTransform(scale) * parentTransform;
        var quads = list.Scratch;
        quads.Clear();
        PaintingNow = this;
        list.Target = quads; list.TargetTransform = transform; list.TargetClip = clip; list.TargetClipRadii = clipRadii;
        var layer = Layer(root, transform);
        var layerRect = default(UiRect);
        if (layer is not null)
        {
            layerRect = LayerRect(layer, transform);
            quads.Add(new UiQuad { Mode = UiQuadMode.LayerBegin, Rect = layerRect, Transform = Matrix3x2.Identity, Clip = clip, ClipRadii = clipRadii, Resource = layer });
        }
        if (s.GetEnumValue(StyleProperty.Visibility, 0) != (int)Visibility.Hidden)
        {
            PaintOwn(list, root);
            OnPaint(list);
        }
        list.Target = null;
        PaintingNow = null;
        (_segment ??= new()).Set(quads, _repaint);
        _repaint = false;
        if (_segment.Quads.Length > 0) list.Append(_segment);

        var childClip = clip;
        var childClipRadii = clipRadii;
        if (s.GetEnumValue(StyleProperty.Overflow, 0) != (int)Overflow.Visible)
        {
            var r = Box.Rect; var b = Box.Border;
            var inner = new UiRect(r.X + b.Left, r.Y + b.Top, r.Width - b.Left - b.Right, r.Height - b.Top - b.Bottom).Bounds(transform);
            childClip = new(MathF.Max(clip.X, inner.X), MathF.Max(clip.Y, inner.Y), MathF.Min(clip.Z, inner.Right), MathF.Min(clip.W, inner.Bottom));
            childClipRadii = Vector4.Max(Vector4.Zero, Radii(scale) - new Vector4(MathF.Max(b.Left, b.Top), MathF.Max(b.Top, b.Right), MathF.Max(b.Right, b.Bottom), MathF.Max(b.Bottom, b.Left)));
        }
        foreach (var child in _children) child.PaintTree(list, root, transform, childClip, childClipRadii);

        if (layer is null) return;
        quads.Clear();
        quads.Add(new UiQuad { Mode = UiQuadMode.LayerEnd, Rect = layerRect, Transform = Matrix3x2.Identity, Clip = clip, ClipRadii = clipRadii, Resource = layer });
        (_layerEndSegment ??= new()).Set(quads, false);
        list.Append(_layerEndSegment);
    }

    /// <summary>The panel's transform about its transform-origin, in pixels.</summary>
    Matrix3x2 OwnTransform(float scale)
    {
        if (ComputedStyle.GetObject<TransformList>(StyleProperty.Transform) is not { Ops.Count: > 0 } ops) return Matrix3x2.Identity;
        var r = Box.Rect;
        Css.TryPosition(Css.Words(ComputedStyle.GetObject<string>(StyleProperty.TransformOrigin) ?? "center"), out var ox, out var oy);
        var origin = new Vector2(r.X + ox.Resolve(r.Width, FontPx, scale), r.Y + oy.Resolve(r.Height, FontPx, scale));
        return Matrix3x2.CreateTranslation(-origin) * ops.ToMatrix(r.Width, r.Height, FontPx, scale) * Matrix3x2.CreateTranslation(origin);
    }

    Vector4 Radii(float scale)
    {
        var s = ComputedStyle;
        float R(StyleProperty p) => FiniteOrZero(s.GetLength(p, default).Resolve(Box.Rect.Width, FontPx, scale));
        return new(R(StyleProperty.BorderTopLeftRadius), R(StyleProperty.BorderTopRightRadius), R(StyleProperty.BorderBottomRightRadius), R(StyleProperty.BorderBottomLeftRadius));
    }

    void PaintOwn(UiDrawList list, RootPanel root)
    {
        var s = ComputedStyle;
        float scale = root.Scale;
        var r = Box.Rect;
        var b = Box.Border;
        var radii = Radii(scale);
        var shadows = s.GetObject<ShadowList>(StyleProperty.BoxShadow)?.Items ?? [];
        // The first shadow is on top, so the list is drawn from its end.
        for (int i = shadows.Count - 1; i >= 0; i--)
        {
            var sh = shadows[i];
            if (sh.Inset) continue;
            float spread = sh.Spread * scale;
            list.Add(new UiQuad
            {
                Mode = UiQuadMode.Shadow, Color = sh.Color, Blur = sh.Blur * scale,
                Rect = new(r.X + sh.OffsetX * scale - spread, r.Y + sh.OffsetY * scale - spread, r.Width + 2 * spread, r.Height + 2 * spread),
                Radii = Vector4.Max(Vector4.Zero, radii + new Vector4(spread)),
            });
        }
        if (Resolved(ref _backdropCache, s.GetObject<FilterList>(StyleProperty.BackdropFilter), scale, 1) is { Ops.Count: > 0 } backdrop)
            list.Add(new UiQuad { Mode = UiQuadMode.Backdrop, Rect = r, Radii = radii, Blur = backdrop.BlurRadius, Resource = backdrop });

        var color = s.GetColor(StyleProperty.Color) ?? UiColor.White;
        var background = s.GetColor(StyleProperty.BackgroundColor) ?? default;
        var border = new Vector4(b.Left, b.Top, b.Right, b.Bottom);
        var area = new UiRect(b.Left, b.Top, r.Width - b.Left - b.Right, r.Height - b.Top - b.Bottom);
        object? resource = null;
        UiRect imageRect = area;
        var repeat = ImageRepeat.NoRepeat;
        switch (s.GetObject<object>(StyleProperty.BackgroundImage))
        {
            case ImageSource source when root.LoadTexture(this, source.Path) is { } texture:
                resource = texture;
                imageRect = BackgroundRect(texture, area, scale);
                repeat = (ImageRepeat)s.GetEnumValue(StyleProperty.BackgroundRepeat, (int)ImageRepeat.Repeat);
                break;
            case Gradient gradient:
                resource = gradient.ForScale(scale);
                break;
        }
        if (background.A > 0 || border != Vector4.Zero || resource is not null)
            list.Add(new UiQuad
            {
                Mode = UiQuadMode.Box, Rect = r, Radii = radii, Color = background,
                Border = border, BorderStyle = (BorderStyle)s.GetEnumValue(StyleProperty.BorderStyle, 0),
                BorderLeftColor = s.GetColor(StyleProperty.BorderLeftColor) ?? color, BorderTopColor = s.GetColor(StyleProperty.BorderTopColor) ?? color,
                BorderRightColor = s.GetColor(StyleProperty.BorderRightColor) ?? color, BorderBottomColor = s.GetColor(StyleProperty.BorderBottomColor) ?? color,
                Resource = resource, ImageRect = imageRect, ImageTint = UiColor.White, ImageUvClamp = new(0, 0, 1, 1), ImageRepeat = repeat,
            });
        for (int i = shadows.Count - 1; i >= 0; i--)
        {
            var sh = shadows[i];
            if (!sh.Inset) continue;
            list.Add(new UiQuad
            {
                Mode = UiQuadMode.InsetShadow, Rect = r, Radii = radii, Border = border, Color = sh.Color, Blur = sh.Blur * scale,
                ShadowOffset = new Vector2(sh.OffsetX, sh.OffsetY) * scale, Spread = sh.Spread * scale,
            });
        }
        if (LaidOutText is { } text)
        {
            var content = Box.ContentRect;
            for (int i = 0; i < text.GlyphCount; i++)
            {
                var g = text.Glyphs[i];
                list.Add(new UiQuad { Mode = UiQuadMode.Glyph, Rect = new(content.X + g.X, content.Y + g.Y, 0, 0), Glyph = g.Key, Color = color });
            }
        }
    }

    /// <summary>Where a background image goes, relative to the border box: background-size and background-position in the padding box.</summary>
    UiRect BackgroundRect(UiTexture texture, UiRect area, float scale)
    {
        var s = ComputedStyle;
        float iw = texture.Width * scale, ih = texture.Height * scale;
        var size = s.GetObject<string>(StyleProperty.BackgroundSize) ?? "auto";
        if (size is "contain" or "cover" && iw > 0 && ih > 0)
        {
            float k = size == "contain" ? MathF.Min(area.Width / iw, area.Height / ih) : MathF.Max(area.Width / iw, area.Height / ih);
            (iw, ih) = (iw * k, ih * k);
        }
        else if (size is not ("contain" or "cover"))
        {
            var words = Css.Words(size);
            Length.TryParse(words[0], out var lw);
            Length.TryParse(words.Count > 1 ? words[1] : "auto", out var lh);
            float w = lw.Resolve(area.Width, FontPx, scale), h = lh.Resolve(area.Height, FontPx, scale);
            if (!float.IsNaN(w) && float.IsNaN(h)) (iw, ih) = (w, iw > 0 ? ih * w / iw : 0);
            else if (float.IsNaN(w) && !float.IsNaN(h)) (iw, ih) = (ih > 0 ? iw * h / ih : 0, h);
            else if (!float.IsNaN(w)) (iw, ih) = (w, h);
        }
        Css.TryPosition(Css.Words(s.GetObject<string>(StyleProperty.BackgroundPosition) ?? "0% 0%"), out var posX, out var posY);
        float x = posX.Unit == LengthUnit.Percent ? (area.Width - iw) * posX.Value / 100 : posX.Resolve(0, FontPx, scale);
        float y = posY.Unit == LengthUnit.Percent ? (area.Height - ih) * posY.Value / 100 : posY.Resolve(0, FontPx, scale);
        return new UiRect(area.X + x, area.Y + y, iw, ih);
    }

    /// <summary>The layer opacity, filter, mask-image and mix-blend-mode make, or null when they leave the panel as it is.</summary>
    UiLayer? Layer(RootPanel root, Matrix3x2 transform)
    {
        var s = ComputedStyle;
        float opacity = Math.Clamp(s.GetNumber(StyleProperty.Opacity, 1), 0, 1);
        var filter = s.GetObject<FilterList>(StyleProperty.Filter);
        var mask = s.GetObject<object>(StyleProperty.MaskImage);
        var blend = (BlendMode)s.GetEnumValue(StyleProperty.MixBlendMode, 0);
        if (opacity >= 1 && filter is not { Ops.Count: > 0 } && mask is null && blend == BlendMode.Normal) return null;
        var maskTexture = mask is ImageSource source ? root.LoadTexture(this, source.Path) : null;
        var maskGradient = (mask as Gradient)?.ForScale(root.Scale);
        return new UiLayer
        {
            Filter = Resolved(ref _filterCache, filter, root.Scale, opacity)!,
            HasMask = maskTexture is not null || maskGradient is not null,
            Blend = blend,
            MaskTexture = maskTexture,
            Mask = maskGradient,
            MaskRect = Box.Rect.Bounds(transform),
        };
    }

    /// <summary>The screen rect a layer covers: the subtree, grown by its blur and drop shadows.</summary>
    UiRect LayerRect(UiLayer layer, Matrix3x2 transform)
    {
        float grow = layer.Filter.BlurRadius * 2;
        foreach (var op in layer.Filter.Ops)
            if (op.Kind == FilterOpKind.Shadow)
                grow = MathF.Max(grow, MathF.Max(MathF.Abs(op.OffsetX.Value), MathF.Abs(op.OffsetY.Value)) + op.Radius.Value * 2);
        var r = SubtreeBounds.Bounds(transform);
        return new UiRect(r.X - grow, r.Y - grow, r.Width + 2 * grow, r.Height + 2 * grow);
    }

    /// <summary>A filter list in pixels with the opacity folded into its alpha (an empty one for none), kept while its inputs stay.</summary>
    FilterList? Resolved(ref (FilterList? Source, float Scale, float Font, float Opacity, FilterList Value)? cache, FilterList? source, float scale, float opacity)
    {
        if (cache is { } c && c.Source == source && c.Scale == scale && c.Font == FontPx && c.Opacity == opacity) return c.Value;
        var value = (source ?? s_noFilter).Resolve(scale, FontPx, opacity);
        cache = (source, scale, FontPx, opacity, value);
        return value;
    }

    static readonly FilterList s_noFilter = new();
}
