// Stand-in for the Prism UI engine: layout, a plain flexbox (one line, no wrapping) with absolute positioning, text
// measured through the root's text engine and overflow scrolling.
using System.Numerics;

namespace Prism.UI;

public partial class Panel
{
    Vector2 _scrollOffset;
    // The containing block this panel was last sized in, the pass its measure was kept for, and what was measured.
    float _cbWidth, _cbHeight;
    int _measurePass = -1;
    float _measureW, _measureH;
    Vector2 _measured;

    /// <summary>The font size in pixels, from the last layout.</summary>
    internal float FontPx { get; private set; } = 16;
    /// <summary>The text laid out in the content box at the last layout (glyph positions from the content box's top left).</summary>
    internal TextLayout? LaidOutText { get; private set; }
    /// <summary>The rect this panel and what it shows of its subtree cover, before transforms.</summary>
    internal UiRect SubtreeBounds { get; private set; }

    /// <summary>How far the content is scrolled; layout keeps it within the content.</summary>
    public Vector2 ScrollOffset
    {
        get => _scrollOffset;
        set => _scrollOffset = Vector2.Max(value, Vector2.Zero);
    }

    /// <summary>Font size, text spec and the box edges that don't depend on a containing block, top down.</summary>
    internal void PrepareLayout(RootPanel root, float parentFontPx)
    {
        _root = root;
        var s = ComputedStyle;
        var size = s.GetLength(StyleProperty.FontSize, new(1, LengthUnit.Em));
        FontPx = size.Unit == LengthUnit.Px ? size.Value * root.Scale : size.Resolve(parentFontPx, parentFontPx, root.Scale);
        if (!float.IsFinite(FontPx) || FontPx < 0) FontPx = parentFontPx;
        foreach (var child in _children)
            if (child.Displayed) child.PrepareLayout(root, FontPx);
    }

    RootPanel? _root;                   // The root of the last layout.
    float Scale => _root?.Scale ?? 1;

    internal void ArrangeRoot(UiRect rect, int pass)
    {
        ResolveEdges(rect.Width, rect.Height);
        Arrange(rect, pass);
    }

    TextSpec Spec(float scale)
    {
        var s = ComputedStyle;
        return new TextSpec
        {
            FontFamily = s.GetObject<string>(StyleProperty.FontFamily) ?? "sans-serif",
            FontSize = FontPx,
            FontWeight = (int)s.GetNumber(StyleProperty.FontWeight, 400),
            Italic = s.GetEnumValue(StyleProperty.FontStyle, 0) == (int)FontStyle.Italic,
            LineHeight = s.GetLength(StyleProperty.LineHeight, Length.Auto).Resolve(FontPx, FontPx, scale),
            LetterSpacing = FiniteOrZero(s.GetLength(StyleProperty.LetterSpacing, default).Resolve(0, FontPx, scale)),
            WordSpacing = FiniteOrZero(s.GetLength(StyleProperty.WordSpacing, default).Resolve(0, FontPx, scale)),
            TabularNums = s.GetEnumValue(StyleProperty.FontVariantNumeric, 0) == (int)FontVariantNumeric.TabularNums,
            Ellipsis = s.GetEnumValue(StyleProperty.TextOverflow, 0) == (int)TextOverflow.Ellipsis,
            WhiteSpace = (WhiteSpace)s.GetEnumValue(StyleProperty.WhiteSpace, 0),
            WordBreak = (WordBreak)s.GetEnumValue(StyleProperty.WordBreak, 0),
            Align = (TextAlign)s.GetEnumValue(StyleProperty.TextAlign, 0),
        };
    }

    static float FiniteOrZero(float v) => float.IsFinite(v) ? v : 0;

    TextLayout? LayoutText(float width)
    {
        var text = TextContent;
        if (text is null || _root?.TextEngine is not { } engine) return null;
        return engine.Layout(text, Spec(_root.Scale), width);
    }

    /// <summary>A length property in pixels against a containing size; NaN for auto (or a % of an unknown size).</summary>
    float Px(StyleProperty p, float percentOf, float fallback = float.NaN)
    {
        if (!ComputedStyle.TryGet(p, out var v) || v.Kind != StyleValueKind.Length) return fallback;
        return v.Length.Resolve(percentOf, FontPx, Scale);
    }

    /// <summary>Margins, padding and borders in pixels for a containing block of this size.</summary>
    void ResolveEdges(float cbWidth, float cbHeight)
    {
        _cbWidth = cbWidth; _cbHeight = cbHeight;
        float w = float.IsNaN(cbWidth) ? 0 : cbWidth;
        Edges E(StyleProperty top, StyleProperty right, StyleProperty bottom, StyleProperty left) =>
            new(FiniteOrZero(Px(top, w, 0)), FiniteOrZero(Px(right, w, 0)), FiniteOrZero(Px(bottom, w, 0)), FiniteOrZero(Px(left, w, 0)));
        Box.Margin = E(StyleProperty.MarginTop, StyleProperty.MarginRight, StyleProperty.MarginBottom, StyleProperty.MarginLeft);
        Box.Padding = E(StyleProperty.PaddingTop, StyleProperty.PaddingRight, StyleProperty.PaddingBottom, StyleProperty.PaddingLeft);
        Box.Border = ComputedStyle.GetEnumValue(StyleProperty.BorderStyle, 0) == (int)BorderStyle.None ? default
            : E(StyleProperty.BorderTopWidth, StyleProperty.BorderRightWidth, StyleProperty.BorderBottomWidth, StyleProperty.BorderLeftWidth);
    }

    float EdgeWidth => Box.Padding.Left + Box.Padding.Right + Box.Border.Left + Box.Border.Right;
    float EdgeHeight => Box.Padding.Top + Box.Padding.Bottom + Box.Border.Top + Box.Border.Bottom;

    float ClampWidth(float w) => MathF.Max(MathF.Min(w, Px(StyleProperty.MaxWidth, _cbWidth, float.PositiveInfinity) is var max && float.IsNaN(max) ? float.PositiveInfinity : max),
        FiniteOrZero(Px(StyleProperty.MinWidth, _cbWidth, 0)));
    float ClampHeight(float h) => MathF.Max(MathF.Min(h, Px(StyleProperty.MaxHeight, _cbHeight, float.PositiveInfinity) is var max && float.IsNaN(max) ? float.PositiveInfinity : max),
        FiniteOrZero(Px(StyleProperty.MinHeight, _cbHeight, 0)));

    /// <summary>The border box this panel takes with the given border-box width and height (NaN where auto).</summary>
    Vector2 Measure(float width, float height, int pass)
    {
        if (!float.IsNaN(width) && !float.IsNaN(height)) return new(width, height);
        if (_measurePass == pass && Same(_measureW, width) && Same(_measureH, height)) return _measured;
        float innerW = float.IsNaN(width) ? float.NaN : MathF.Max(0, width - EdgeWidth);
        float innerH = float.IsNaN(height) ? float.NaN : MathF.Max(0, height - EdgeHeight);
        var content = LayoutChildren(innerW, innerH, default, pass, place: false);
        if (LayoutText(innerW) is { } text) content = Vector2.Max(content, new(MathF.Ceiling(text.Width), MathF.Ceiling(text.Height)));
        var size = new Vector2(float.IsNaN(width) ? ClampWidth(content.X + EdgeWidth) : width, float.IsNaN(height) ? ClampHeight(content.Y + EdgeHeight) : height);
        _measurePass = pass; _measureW = width; _measureH = height; _measured = size;
        return size;

        static bool Same(float a, float b) => a == b || float.IsNaN(a) && float.IsNaN(b);
    }

    /// <summary>Places the panel's border box and lays out what is inside it.</summary>
    internal void Arrange(UiRect rect, int pass)
    {
        Box.Rect = rect;
        var content = Box.ContentRect;
        LaidOutText = LayoutText(content.Width);
        bool scrolls = ComputedStyle.GetEnumValue(StyleProperty.Overflow, 0) != (int)Overflow.Visible;
        var origin = new Vector2(content.X, content.Y) - (scrolls ? _scrollOffset : Vector2.Zero);
        var size = LayoutChildren(content.Width, content.Height, origin, pass, place: true);
        if (LaidOutText is { } text) size = Vector2.Max(size, new(text.Width, text.Height));
        if (scrolls)
        {
            var clamped = Vector2.Clamp(_scrollOffset, Vector2.Zero, Vector2.Max(Vector2.Zero, size - new Vector2(content.Width, content.Height)));
            if (clamped != _scrollOffset)
            {
                _scrollOffset = clamped;
                LayoutChildren(content.Width, content.Height, new Vector2(content.X, content.Y) - clamped, pass, place: true);
            }
        }
        var bounds = rect;
        if (!scrolls)
            foreach (var child in _children)
                if (child.Displayed) bounds = bounds.Union(child.SubtreeBounds);
        SubtreeBounds = bounds;
    }

    /// <summary>Lays the children out in a content box (NaN where its size isn't known): in-flow ones as one flex line, absolute
    /// ones against the padding box. Places them when asked; returns the size the in-flow ones take.</summary>
    Vector2 LayoutChildren(float innerW, float innerH, Vector2 origin, int pass, bool place)
    {
        var s = ComputedStyle;
        bool row = s.GetEnumValue(StyleProperty.FlexDirection, 0) == (int)FlexDirection.Row;
        float mainAvail = row ? innerW : innerH, crossAvail = row ? innerH : innerW;
        float gap = FiniteOrZero(Px(row ? StyleProperty.ColumnGap : StyleProperty.RowGap, mainAvail, 0));
        var align = (AlignItems)s.GetEnumValue(StyleProperty.AlignItems, 0);
        var items = new List<Panel>();
        foreach (var c in _children)
        {
            if (!c.Displayed) continue;
            if (c.ComputedStyle.GetEnumValue(StyleProperty.Position, 0) == (int)Position.Absolute)
            {
                if (place) c.PlaceAbsolute(this, origin, innerW, innerH, pass);
                continue;
            }
            items.Add(c);
        }
        int n = items.Count;
        if (n == 0) return Vector2.Zero;
        var main = new float[n]; var cross = new float[n];
        var mainMargin = new float[n]; var crossMargin = new float[n];
        float used = gap * (n - 1), grow = 0, shrink = 0;
        for (int i = 0; i < n; i++)
        {
            var c = items[i];
            c.ResolveEdges(innerW, innerH);
            var m = c.Box.Margin;
            mainMargin[i] = row ? m.Left + m.Right : m.Top + m.Bottom;
            crossMargin[i] = row ? m.Top + m.Bottom : m.Left + m.Right;
            float w = c.Px(StyleProperty.Width, innerW), h = c.Px(StyleProperty.Height, innerH);
            float basis = row ? w : h;
            if (float.IsNaN(basis))
            {
                float crossSize = row ? h : w;
                if (float.IsNaN(crossSize) && !row && align == AlignItems.Stretch && !float.IsNaN(crossAvail)) crossSize = c.ClampWidth(crossAvail - crossMargin[i]);
                var measured = row ? c.Measure(float.NaN, crossSize, pass) : c.Measure(crossSize, float.NaN, pass);
                basis = row ? measured.X : measured.Y;
            }
            main[i] = row ? c.ClampWidth(basis) : c.ClampHeight(basis);
            used += main[i] + mainMargin[i];
            grow += c.ComputedStyle.GetNumber(StyleProperty.FlexGrow, 0);
            shrink += c.ComputedStyle.GetNumber(StyleProperty.FlexShrink, 1) * main[i];
        }
        float free = float.IsNaN(mainAvail) ? 0 : mainAvail - used;
        for (int i = 0; i < n; i++)
        {
            var c = items[i];
            if (free > 0 && grow > 0) main[i] += free * c.ComputedStyle.GetNumber(StyleProperty.FlexGrow, 0) / grow;
            else if (free < 0 && shrink > 0) main[i] = MathF.Max(0, main[i] + free * c.ComputedStyle.GetNumber(StyleProperty.FlexShrink, 1) * main[i] / shrink);
            main[i] = row ? c.ClampWidth(main[i]) : c.ClampHeight(main[i]);
            float specCross = row ? c.Px(StyleProperty.Height, innerH) : c.Px(StyleProperty.Width, innerW);
            if (float.IsNaN(specCross) && align == AlignItems.Stretch && !float.IsNaN(crossAvail)) specCross = crossAvail - crossMargin[i];
            if (float.IsNaN(specCross)) specCross = row ? c.Measure(main[i], float.NaN, pass).Y : c.Measure(float.NaN, main[i], pass).X;
            cross[i] = row ? c.ClampHeight(specCross) : c.ClampWidth(specCross);
        }
        float total = gap * (n - 1), crossMax = 0;
        for (int i = 0; i < n; i++)
        {
            total += main[i] + mainMargin[i];
            crossMax = MathF.Max(crossMax, cross[i] + crossMargin[i]);
        }
        if (!place) return row ? new(total, crossMax) : new(crossMax, total);

        float leftover = float.IsNaN(mainAvail) ? 0 : mainAvail - total, lineCross = float.IsNaN(crossAvail) ? crossMax : crossAvail;
        var justify = (JustifyContent)s.GetEnumValue(StyleProperty.JustifyContent, 0);
        float space = MathF.Max(0, leftover);
        var (start, between) = justify switch
        {
            JustifyContent.Center => (leftover / 2, 0f),
            JustifyContent.FlexEnd => (leftover, 0f),
            JustifyContent.SpaceBetween => (0f, n > 1 ? space / (n - 1) : 0),
            JustifyContent.SpaceAround => (space / n / 2, space / n),
            JustifyContent.SpaceEvenly => (space / (n + 1), space / (n + 1)),
            _ => (0f, 0f),
        };
        float pos = start;
        for (int i = 0; i < n; i++)
        {
            var c = items[i];
            var m = c.Box.Margin;
            float mainStart = row ? m.Left : m.Top, crossStart = row ? m.Top : m.Left;
            float crossPos = align switch
            {
                AlignItems.Center => (lineCross - cross[i] - crossMargin[i]) / 2 + crossStart,
                AlignItems.FlexEnd => lineCross - cross[i] - crossMargin[i] + crossStart,
                _ => crossStart,
            };
            float at = pos + mainStart;
            c.Arrange(row ? new UiRect(origin.X + at, origin.Y + crossPos, main[i], cross[i]) : new UiRect(origin.X + crossPos, origin.Y + at, cross[i], main[i]), pass);
            pos += main[i] + mainMargin[i] + gap + between;
        }
        return row ? new(total, crossMax) : new(crossMax, total);
    }

    /// <summary>Moves the laid-out boxes of this subtree by delta screen pixels (a popover placed after layout).</summary>
    internal void Offset(Vector2 delta)
    {
        Box.Rect = Box.Rect with { X = Box.Rect.X + delta.X, Y = Box.Rect.Y + delta.Y };
        SubtreeBounds = SubtreeBounds with { X = SubtreeBounds.X + delta.X, Y = SubtreeBounds.Y + delta.Y };
        foreach (var child in _children) child.Offset(delta);
    }

    /// <summary>An absolutely positioned child: left/top/right/bottom against the parent's padding box.</summary>
    void PlaceAbsolute(Panel parent, Vector2 contentOrigin, float innerW, float innerH, int pass)
    {
        var pad = parent.Box.Padding;
        float cbX = contentOrigin.X - pad.Left, cbY = contentOrigin.Y - pad.Top;
        float cbW = innerW + pad.Left + pad.Right, cbH = innerH + pad.Top + pad.Bottom;
        ResolveEdges(cbW, cbH);
        var m = Box.Margin;
        float left = Px(StyleProperty.Left, cbW), right = Px(StyleProperty.Right, cbW);
        float top = Px(StyleProperty.Top, cbH), bottom = Px(StyleProperty.Bottom, cbH);
        float w = Px(StyleProperty.Width, cbW), h = Px(StyleProperty.Height, cbH);
        if (float.IsNaN(w) && !float.IsNaN(left) && !float.IsNaN(right)) w = cbW - left - right - m.Left - m.Right;
        if (float.IsNaN(h) && !float.IsNaN(top) && !float.IsNaN(bottom)) h = cbH - top - bottom - m.Top - m.Bottom;
        if (!float.IsNaN(w)) w = ClampWidth(w);
        if (!float.IsNaN(h)) h = ClampHeight(h);
        var size = Measure(w, h, pass);
        float x = !float.IsNaN(left) ? cbX + left + m.Left : !float.IsNaN(right) ? cbX + cbW - right - m.Right - size.X : contentOrigin.X + m.Left;
        float y = !float.IsNaN(top) ? cbY + top + m.Top : !float.IsNaN(bottom) ? cbY + cbH - bottom - m.Bottom - size.Y : contentOrigin.Y + m.Top;
        Arrange(new UiRect(x, y, size.X, size.Y), pass);
    }
}
