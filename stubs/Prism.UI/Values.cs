// Stand-in for the Prism UI engine: the values styles hold and paint hands on (colours, rects, lengths, shadows,
// transforms, transitions, gradients, filters, layers), with their CSS parsing in plain form.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Prism.UI;

/// <summary>A colour with straight (not premultiplied) alpha, channels 0 to 1.</summary>
public record struct UiColor
{
    public float R, G, B, A;

    public UiColor(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }

    public static UiColor White => new(1, 1, 1, 1);

    public readonly byte RByte => ToByte(R);
    public readonly byte GByte => ToByte(G);
    public readonly byte BByte => ToByte(B);
    public readonly byte AByte => ToByte(A);

    static byte ToByte(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

    /// <summary>#rrggbb, or #rrggbbaa when not opaque.</summary>
    public override readonly string ToString() => AByte == 255
        ? $"#{RByte:x2}{GByte:x2}{BByte:x2}" : $"#{RByte:x2}{GByte:x2}{BByte:x2}{AByte:x2}";

    static readonly Dictionary<string, uint> s_named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = 0x000000, ["white"] = 0xFFFFFF, ["red"] = 0xFF0000, ["green"] = 0x008000, ["blue"] = 0x0000FF,
        ["yellow"] = 0xFFFF00, ["cyan"] = 0x00FFFF, ["aqua"] = 0x00FFFF, ["magenta"] = 0xFF00FF, ["fuchsia"] = 0xFF00FF,
        ["gray"] = 0x808080, ["grey"] = 0x808080, ["silver"] = 0xC0C0C0, ["maroon"] = 0x800000, ["olive"] = 0x808000,
        ["lime"] = 0x00FF00, ["teal"] = 0x008080, ["navy"] = 0x000080, ["purple"] = 0x800080, ["orange"] = 0xFFA500,
    };

    /// <summary>#rgb, #rgba, #rrggbb, #rrggbbaa, rgb()/rgba() and the basic names; null when it isn't a colour.</summary>
    public static UiColor? Parse(string text)
    {
        text = text.Trim();
        if (text.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return default(UiColor);
        if (s_named.TryGetValue(text, out var rgb)) return FromRgb(rgb, 255);
        if (text.StartsWith('#'))
        {
            var hex = text[1..];
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
            return hex.Length switch
            {
                3 => FromRgb(Expand(v >> 8) << 16 | Expand(v >> 4) << 8 | Expand(v), 255),
                4 => FromRgb(Expand(v >> 12) << 16 | Expand(v >> 8) << 8 | Expand(v >> 4), Expand(v)),
                6 => FromRgb(v, 255),
                8 => FromRgb(v >> 8, v & 0xFF),
                _ => null,
            };
        }
        if (!Css.TryFunction(text, out var name, out var args) || name is not ("rgb" or "rgba")) return null;
        var parts = args.Replace('/', ' ').Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is not (3 or 4)) return null;
        var c = new float[4] { 0, 0, 0, 1 };
        for (int i = 0; i < parts.Length; i++)
        {
            if (!Css.TryNumber(parts[i], out var n, out var percent)) return null;
            c[i] = percent ? n / 100f : i < 3 ? n / 255f : n;
        }
        return new UiColor(Math.Clamp(c[0], 0, 1), Math.Clamp(c[1], 0, 1), Math.Clamp(c[2], 0, 1), Math.Clamp(c[3], 0, 1));

        static uint Expand(uint nibble) => (nibble & 0xF) * 17;
    }

    static UiColor FromRgb(uint rgb, uint alpha) =>
        new((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha / 255f);
}

public record struct UiRect
{
    public float X, Y, Width, Height;

    public UiRect(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }

    internal readonly float Right => X + Width;
    internal readonly float Bottom => Y + Height;

    internal readonly UiRect Union(UiRect o)
    {
        float x = MathF.Min(X, o.X), y = MathF.Min(Y, o.Y);
        return new(x, y, MathF.Max(Right, o.Right) - x, MathF.Max(Bottom, o.Bottom) - y);
    }

    /// <summary>The bounding rect of this rect's corners under a transform.</summary>
    internal readonly UiRect Bounds(Matrix3x2 m)
    {
        if (m.IsIdentity) return this;
        var a = Vector2.Transform(new(X, Y), m); var b = Vector2.Transform(new(Right, Y), m);
        var c = Vector2.Transform(new(X, Bottom), m); var d = Vector2.Transform(new(Right, Bottom), m);
        var min = Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
        var max = Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
        return new(min.X, min.Y, max.X - min.X, max.Y - min.Y);
    }
}

/// <summary>The four sides of a box edge (margin, padding or border), in pixels.</summary>
public record struct Edges
{
    public float Top, Right, Bottom, Left;

    public Edges(float top, float right, float bottom, float left) { Top = top; Right = right; Bottom = bottom; Left = left; }
}

public enum LengthUnit { Px, Percent, Em, Auto }

/// <summary>A CSS length as written: px are the root's units, scaled into pixels by the root's Scale.</summary>
public record struct Length
{
    public float Value;
    public LengthUnit Unit;

    public Length(float value, LengthUnit unit) { Value = value; Unit = unit; }

    internal static Length Auto => new(0, LengthUnit.Auto);

    /// <summary>auto, a number with px, %, em, or a bare number (px).</summary>
    internal static bool TryParse(string text, out Length length)
    {
        text = text.Trim().ToLowerInvariant();
        length = Auto;
        if (text == "auto") return true;
        var (unit, digits) = text.EndsWith("px") ? (LengthUnit.Px, text[..^2]) : text.EndsWith('%') ? (LengthUnit.Percent, text[..^1])
            : text.EndsWith("em") && !text.EndsWith("rem") ? (LengthUnit.Em, text[..^2]) : (LengthUnit.Px, text);
        if (!float.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !float.IsFinite(v)) return false;
        length = new(v, unit);
        return true;
    }

    /// <summary>Pixels: px times the scale, % of percentOf, em of the font size in pixels; NaN for auto or % of an unknown size.</summary>
    internal readonly float Resolve(float percentOf, float fontPx, float scale) => Unit switch
    {
        LengthUnit.Px => Value * scale,
        LengthUnit.Percent => Value / 100f * percentOf,
        LengthUnit.Em => Value * fontPx,
        _ => float.NaN,
    };
}

/// <summary>An image named by its url, as background-image or mask-image hold it.</summary>
public sealed class ImageSource(string path)
{
    public string Path { get; } = path;

    public override string ToString() => $"url(\"{Path}\")";
}

public interface IUiTextureProvider
{
    UiTexture? Load(string path);
    void Unload(string path);
}

public sealed class ShadowList
{
    public List<Shadow> Items { get; } = [];

    /// <summary>none, or comma-separated shadows: [inset] x y [blur [spread]] [colour], lengths in px.</summary>
    internal static ShadowList? Parse(string text)
    {
        var list = new ShadowList();
        if (text.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return list;
        foreach (var part in Css.SplitTop(text, ','))
        {
            var shadow = new Shadow { Color = new UiColor(0, 0, 0, 1) };
            var lengths = new List<float>();
            foreach (var word in Css.Words(part))
            {
                if (word.Equals("inset", StringComparison.OrdinalIgnoreCase)) shadow.Inset = true;
                else if (Length.TryParse(word, out var l) && l.Unit == LengthUnit.Px) lengths.Add(l.Value);
                else if (UiColor.Parse(word) is { } c) shadow.Color = c;
                else return null;
            }
            if (lengths.Count is < 2 or > 4) return null;
            shadow.OffsetX = lengths[0]; shadow.OffsetY = lengths[1];
            shadow.Blur = lengths.Count > 2 ? lengths[2] : 0; shadow.Spread = lengths.Count > 3 ? lengths[3] : 0;
            list.Items.Add(shadow);
        }
        return list;
    }
}

/// <summary>One box shadow, lengths in the root's units.</summary>
public sealed class Shadow
{
    public bool Inset { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float Blur { get; set; }
    public float Spread { get; set; }
    public UiColor Color { get; set; }
}

public enum TransformOpKind { Translate, Scale, Rotate, Skew }

/// <summary>One transform function: translate uses X/Y, scale ScaleX/ScaleY, rotate Angle (degrees), skew X/Y (degrees in Value).</summary>
public record struct TransformOp
{
    public TransformOpKind Kind;
    public Length X;
    public Length Y;
    public float ScaleX;
    public float ScaleY;
    public float Angle;
}

public sealed class TransformList
{
    public List<TransformOp> Ops { get; } = [];

    internal static TransformList? Parse(string text)
    {
        var list = new TransformList();
        if (text.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return list;
        foreach (var word in Css.Words(text))
        {
            if (!Css.TryFunction(word, out var name, out var argText)) return null;
            var args = argText.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
            TransformOp? op = name switch
            {
                "translate" when args.Length is 1 or 2 => Translate(args[0], args.Length > 1 ? args[1] : "0"),
                "scale" when args.Length is 1 or 2 => Scale(args[0], args.Length > 1 ? args[1] : args[0]),
                "rotate" when args.Length == 1 && Css.TryAngle(args[0], out var a) => new TransformOp { Kind = TransformOpKind.Rotate, Angle = a, ScaleX = 1, ScaleY = 1 },
                "skew" when args.Length is 1 or 2 => Skew(args[0], args.Length > 1 ? args[1] : "0"),
                _ => null,
            };
            if (op is null) return null;
            list.Ops.Add(op.Value);
        }
        return list;

        static TransformOp? Translate(string x, string y) =>
            Length.TryParse(x, out var lx) && Length.TryParse(y, out var ly) && lx.Unit != LengthUnit.Auto && ly.Unit != LengthUnit.Auto
                ? new TransformOp { Kind = TransformOpKind.Translate, X = lx, Y = ly, ScaleX = 1, ScaleY = 1 } : null;
        static TransformOp? Scale(string x, string y) =>
            Css.TryNumber(x, out var sx, out var xPercent) && Css.TryNumber(y, out var sy, out var yPercent)
                ? new TransformOp { Kind = TransformOpKind.Scale, ScaleX = xPercent ? sx / 100 : sx, ScaleY = yPercent ? sy / 100 : sy } : null;
        static TransformOp? Skew(string x, string y) =>
            Css.TryAngle(x, out var ax) && Css.TryAngle(y, out var ay)
                ? new TransformOp { Kind = TransformOpKind.Skew, X = new(ax, LengthUnit.Px), Y = new(ay, LengthUnit.Px), ScaleX = 1, ScaleY = 1 } : null;
    }

    /// <summary>The ops as one matrix (row vectors, the last op applied first, as CSS has it), in pixels for a box of this size.</summary>
    internal Matrix3x2 ToMatrix(float width, float height, float fontPx, float scale)
    {
        var m = Matrix3x2.Identity;
        for (int i = Ops.Count - 1; i >= 0; i--)
        {
            var op = Ops[i];
            m *= op.Kind switch
            {
                TransformOpKind.Translate => Matrix3x2.CreateTranslation(op.X.Resolve(width, fontPx, scale), op.Y.Resolve(height, fontPx, scale)),
                TransformOpKind.Scale => Matrix3x2.CreateScale(op.ScaleX, op.ScaleY),
                TransformOpKind.Rotate => Matrix3x2.CreateRotation(op.Angle * MathF.PI / 180f),
                _ => Matrix3x2.CreateSkew(op.X.Value * MathF.PI / 180f, op.Y.Value * MathF.PI / 180f),
            };
        }
        return m;
    }
}

/// <summary>One transition as written (stored only, nothing animates): times in milliseconds.</summary>
public sealed class Transition
{
    public string Property { get; set; } = "all";
    public float Duration { get; set; }
    public string TimingFunction { get; set; } = "ease";
    public float Delay { get; set; }
}

public sealed class TransitionList
{
    public List<Transition> Items { get; } = [];

    internal static TransitionList? Parse(string text)
    {
        var list = new TransitionList();
        if (text.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return list;
        foreach (var part in Css.SplitTop(text, ','))
        {
            var t = new Transition();
            int times = 0;
            foreach (var word in Css.Words(part))
            {
                var w = word.ToLowerInvariant();
                if (Css.TryTime(w, out var ms))
                {
                    if (times++ == 0) t.Duration = ms; else t.Delay = ms;
                }
                else if (w is "ease" or "linear" or "ease-in" or "ease-out" or "ease-in-out" or "step-start" or "step-end"
                         || w.StartsWith("cubic-bezier(") || w.StartsWith("steps(")) t.TimingFunction = w;
                else if (char.IsLetter(w[0]) || w[0] == '-') t.Property = w;
                else return null;
            }
            if (times > 2) return null;
            list.Items.Add(t);
        }
        return list;
    }
}

public enum GradientKind { Linear, Radial }

public record struct GradientStop
{
    public float Position;
    public UiColor Color;

    public GradientStop(float position, UiColor color) { Position = position; Color = color; }
}

/// <summary>A linear or radial gradient: its colour ramp (positions 0 to 1), angle, centre and radii.</summary>
public sealed class Gradient
{
    /// <summary>The ramp as text: gradients with the same ramp share one row of the host's atlas.</summary>
    public string Key { get; private set; } = "";
    public IReadOnlyList<GradientStop> RampStops { get; private set; } = [];
    /// <summary>Linear: the CSS angle (0 points up, 90 right).</summary>
    public float AngleDegrees { get; private set; }
    public GradientKind Kind { get; private set; }
    /// <summary>Repeating gradients: where the ramp starts and how long it is, as fractions of the gradient line; a period of 0 doesn't repeat.</summary>
    public float RepeatStart { get; private set; }
    public float RepeatPeriod { get; private set; }
    public bool IsRadial => Kind == GradientKind.Radial;

    Length _centerX = new(50, LengthUnit.Percent), _centerY = new(50, LengthUnit.Percent);
    Length _radiusX = Length.Auto, _radiusY = Length.Auto;   // Auto: from the extent keyword.
    bool _circle;
    string _extent = "farthest-corner";
    float _scale = 1;                                       // Pixels per px of the lengths above.
    Gradient? _scaled;

    public Vector2 ResolveCenter(float width, float height) =>
        new(_centerX.Resolve(width, 16 * _scale, _scale), _centerY.Resolve(height, 16 * _scale, _scale));

    public Vector2 ResolveRadii(float width, float height, Vector2 center)
    {
        if (_radiusX.Unit != LengthUnit.Auto)
        {
            var rx = _radiusX.Resolve(width, 16 * _scale, _scale);
            return new(rx, _circle ? rx : _radiusY.Resolve(height, 16 * _scale, _scale));
        }
        float sx = _extent.Contains("farthest") ? MathF.Max(center.X, width - center.X) : MathF.Min(center.X, width - center.X);
        float sy = _extent.Contains("farthest") ? MathF.Max(center.Y, height - center.Y) : MathF.Min(center.Y, height - center.Y);
        bool corner = _extent.EndsWith("corner");
        if (_circle)
        {
            var r = corner ? MathF.Sqrt(sx * sx + sy * sy) : _extent.Contains("farthest") ? MathF.Max(sx, sy) : MathF.Min(sx, sy);
            return new(r, r);
        }
        return corner ? new Vector2(sx, sy) * MathF.Sqrt(2) : new Vector2(sx, sy);
    }

    /// <summary>This gradient with its px lengths at a root's scale (kept for the last scale asked).</summary>
    internal Gradient ForScale(float scale)
    {
        if (scale == _scale) return this;
        if (_scaled?._scale == scale) return _scaled;
        _scaled = (Gradient)MemberwiseClone();
        _scaled._scale = scale;
        _scaled._scaled = null;
        return _scaled;
    }

    /// <summary>linear-gradient(), radial-gradient() and their repeating- forms; null for anything else.</summary>
    internal static Gradient? Parse(string text)
    {
        if (!Css.TryFunction(text.Trim(), out var name, out var argText)) return null;
        bool repeating = name.StartsWith("repeating-");
        if (repeating) name = name["repeating-".Length..];
        if (name is not ("linear-gradient" or "radial-gradient")) return null;
        var args = Css.SplitTop(argText, ',');
        if (args.Count == 0) return null;
        var g = new Gradient { Kind = name == "radial-gradient" ? GradientKind.Radial : GradientKind.Linear, AngleDegrees = 180 };
        int first = 0;
        if (g.Kind == GradientKind.Linear)
        {
            var head = args[0].Trim().ToLowerInvariant();
            if (Css.TryAngle(head, out var angle)) { g.AngleDegrees = angle; first = 1; }
            else if (head.StartsWith("to "))
            {
                var words = Css.Words(head[3..]);
                bool top = words.Contains("top"), bottom = words.Contains("bottom"), left = words.Contains("left"), right = words.Contains("right");
                if (words.Count is 0 or > 2 || top && bottom || left && right) return null;
                float x = right ? 1 : left ? -1 : 0, y = bottom ? 1 : top ? -1 : 0;
                g.AngleDegrees = (MathF.Atan2(x, -y) * 180f / MathF.PI + 360f) % 360f;
                first = 1;
            }
        }
        else if (UiColor.Parse(Css.Words(args[0]).FirstOrDefault() ?? "") is null)
        {
            if (!g.ParseRadialHead(args[0])) return null;
            first = 1;
        }
        var stops = ParseStops(args.Skip(first));
        if (stops is null) return null;
        float start = stops[0].Position, end = stops[^1].Position;
        if (repeating && end > start)
        {
            stops = stops.Select(s => new GradientStop((s.Position - start) / (end - start), s.Color)).ToList();
            g.RepeatStart = start;
            g.RepeatPeriod = end - start;
        }
        var key = new StringBuilder();
        foreach (var s in stops) key.Append(s.Color).Append(' ').Append(s.Position.ToString("0.####", CultureInfo.InvariantCulture)).Append(',');
        g.Key = key.ToString();
        g.RampStops = stops;
        return g;
    }

    /// <summary>[circle|ellipse] [extent keyword | one or two lengths] [at position].</summary>
    bool ParseRadialHead(string head)
    {
        var words = Css.Words(head.ToLowerInvariant());
        int at = words.IndexOf("at");
        var shape = at < 0 ? words : words.Take(at).ToList();
        var lengths = new List<Length>();
        foreach (var w in shape)
        {
            if (w == "circle") _circle = true;
            else if (w == "ellipse") _circle = false;
            else if (w is "closest-side" or "farthest-side" or "closest-corner" or "farthest-corner") _extent = w;
            else if (Length.TryParse(w, out var l) && l.Unit is LengthUnit.Px or LengthUnit.Percent) lengths.Add(l);
            else return false;
        }
        if (lengths.Count == 1 && !_circle && shape.Contains("ellipse")) return false;
        if (lengths.Count == 1) { _circle = true; _radiusX = _radiusY = lengths[0]; }
        else if (lengths.Count == 2) { _radiusX = lengths[0]; _radiusY = lengths[1]; }
        else if (lengths.Count > 2) return false;
        if (at >= 0)
        {
            if (!Css.TryPosition(words.Skip(at + 1).ToList(), out var x, out var y)) return false;
            _centerX = x; _centerY = y;
        }
        return true;
    }

    /// <summary>colour [pos [pos]] items, positions in % (0 may be bare); missing ones spread between their neighbours.</summary>
    static List<GradientStop>? ParseStops(IEnumerable<string> items)
    {
        var colors = new List<UiColor>();
        var positions = new List<float>();
        foreach (var item in items)
        {
            var words = Css.Words(item);
            if (words.Count is 0 or > 3 || UiColor.Parse(words[0]) is not { } color) return null;
            if (words.Count == 1) { colors.Add(color); positions.Add(float.NaN); continue; }
            for (int i = 1; i < words.Count; i++)
            {
                if (!Length.TryParse(words[i], out var l) || l.Unit != LengthUnit.Percent && !(l.Unit == LengthUnit.Px && l.Value == 0)) return null;
                colors.Add(color); positions.Add(l.Value / 100f);
            }
        }
        if (colors.Count < 2) return null;
        if (float.IsNaN(positions[0])) positions[0] = 0;
        if (float.IsNaN(positions[^1])) positions[^1] = MathF.Max(1, positions.Where(p => !float.IsNaN(p)).Max());
        for (int i = 1; i < positions.Count; i++)
        {
            if (float.IsNaN(positions[i]))
            {
                int j = i; while (float.IsNaN(positions[j])) j++;
                for (int k = i; k < j; k++) positions[k] = positions[i - 1] + (positions[j] - positions[i - 1]) * (k - i + 1) / (j - i + 1);
            }
            positions[i] = MathF.Max(positions[i], positions[i - 1]);
        }
        return colors.Select((c, i) => new GradientStop(positions[i], c)).ToList();
    }
}

public enum FilterOpKind { Blur, Brightness, Contrast, Grayscale, Saturate, Opacity, Invert, Shadow }

/// <summary>One filter function: Amount for the colour ones (1 = 100%), Radius for blur, offsets, radius and colour for drop-shadow.</summary>
public record struct FilterOp
{
    public FilterOpKind Kind;
    public float Amount;
    public Length OffsetX;
    public Length OffsetY;
    public Length Radius;
    public UiColor Color;
}

/// <summary>The colour part of a filter: each output channel as weights of r, g, b plus an offset (X, Y, Z, W), and an alpha factor.</summary>
public record struct ColorMatrix
{
    public Vector4 R;
    public Vector4 G;
    public Vector4 B;
    public float Alpha;

    internal static ColorMatrix Identity => new() { R = new(1, 0, 0, 0), G = new(0, 1, 0, 0), B = new(0, 0, 1, 0), Alpha = 1 };

    /// <summary>This matrix applied after the other.</summary>
    internal readonly ColorMatrix After(ColorMatrix o)
    {
        Vector4 Row(Vector4 r) => new(
            r.X * o.R.X + r.Y * o.G.X + r.Z * o.B.X,
            r.X * o.R.Y + r.Y * o.G.Y + r.Z * o.B.Y,
            r.X * o.R.Z + r.Y * o.G.Z + r.Z * o.B.Z,
            r.X * o.R.W + r.Y * o.G.W + r.Z * o.B.W + r.W);
        return new() { R = Row(R), G = Row(G), B = Row(B), Alpha = Alpha * o.Alpha };
    }
}

/// <summary>A liquid-glass refraction: no CSS function makes one in this stand-in, so a FilterList's is always null.</summary>
public sealed class LiquidFilter
{
    public Vector4 Params { get; init; }
}

/// <summary>filter / backdrop-filter: the functions in order, the colour matrix they make and the blur radius.</summary>
public sealed class FilterList
{
    public List<FilterOp> Ops { get; } = [];
    public float BlurRadius { get; private set; }
    public ColorMatrix Color { get; private set; } = ColorMatrix.Identity;
    public LiquidFilter? Liquid { get; init; }

    internal static FilterList? Parse(string text)
    {
        var list = new FilterList();
        if (text.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return list;
        foreach (var word in Css.Words(text))
        {
            if (!Css.TryFunction(word, out var name, out var args)) return null;
            var op = new FilterOp { Amount = 1 };
            var a = args.Trim();
            if (name == "drop-shadow")
            {
                var shadow = ShadowList.Parse(a);
                if (shadow is not { Items: [{ Inset: false, Spread: 0 } s] }) return null;
                op = op with { Kind = FilterOpKind.Shadow, OffsetX = new(s.OffsetX, LengthUnit.Px), OffsetY = new(s.OffsetY, LengthUnit.Px), Radius = new(s.Blur, LengthUnit.Px), Color = s.Color };
            }
            else if (name == "blur")
            {
                var l = new Length(0, LengthUnit.Px);
                if (a.Length > 0 && (!Length.TryParse(a, out l) || l.Unit is not (LengthUnit.Px or LengthUnit.Em))) return null;
                op = op with { Kind = FilterOpKind.Blur, Radius = l };
            }
            else
            {
                FilterOpKind? kind = name switch
                {
                    "brightness" => FilterOpKind.Brightness, "contrast" => FilterOpKind.Contrast, "grayscale" => FilterOpKind.Grayscale,
                    "saturate" => FilterOpKind.Saturate, "opacity" => FilterOpKind.Opacity, "invert" => FilterOpKind.Invert, _ => null,
                };
                if (kind is null) return null;
                float amount = 1;
                if (a.Length > 0)
                {
                    if (!Css.TryNumber(a, out amount, out var percent) || amount < 0) return null;
                    if (percent) amount /= 100;
                }
                op = op with { Kind = kind.Value, Amount = amount };
            }
            list.Ops.Add(op);
        }
        list.Compose(1, 16);
        return list;
    }

    /// <summary>This list with its lengths in pixels (px times scale, em of the font size) and an opacity folded into its alpha.</summary>
    internal FilterList Resolve(float scale, float fontPx, float opacity)
    {
        var list = new FilterList { Liquid = Liquid };
        foreach (var op in Ops)
            list.Ops.Add(op with
            {
                OffsetX = Px(op.OffsetX), OffsetY = Px(op.OffsetY), Radius = Px(op.Radius),
            });
        list.Compose(1, fontPx);
        list.Color = list.Color with { Alpha = list.Color.Alpha * opacity };
        return list;

        Length Px(Length l) => new(l.Resolve(0, fontPx, scale), LengthUnit.Px);
    }

    void Compose(float scale, float fontPx)
    {
        var m = ColorMatrix.Identity;
        float blur = 0;
        foreach (var op in Ops)
        {
            float a = op.Amount;
            switch (op.Kind)
            {
                case FilterOpKind.Blur:
                    var r = op.Radius.Resolve(0, fontPx, scale);
                    blur = MathF.Sqrt(blur * blur + r * r);
                    break;
                case FilterOpKind.Brightness:
                    m = Scale(a, a, a, 0).After(m); break;
                case FilterOpKind.Contrast:
                    m = Scale(a, a, a, 0.5f * (1 - a)).After(m); break;
                case FilterOpKind.Invert:
                    m = Scale(1 - 2 * a, 1 - 2 * a, 1 - 2 * a, a).After(m); break;
                case FilterOpKind.Opacity:
                    m = m with { Alpha = m.Alpha * a }; break;
                case FilterOpKind.Grayscale:
                    m = Saturation(1 - MathF.Min(a, 1)).After(m); break;
                case FilterOpKind.Saturate:
                    m = Saturation(a).After(m); break;
            }
        }
        BlurRadius = blur;
        Color = m;

        static ColorMatrix Scale(float r, float g, float b, float offset) =>
            new() { R = new(r, 0, 0, offset), G = new(0, g, 0, offset), B = new(0, 0, b, offset), Alpha = 1 };
        // The CSS saturate() matrix; grayscale(g) is saturate(1 - g).
        static ColorMatrix Saturation(float s) => new()
        {
            R = new(0.213f + 0.787f * s, 0.715f - 0.715f * s, 0.072f - 0.072f * s, 0),
            G = new(0.213f - 0.213f * s, 0.715f + 0.285f * s, 0.072f - 0.072f * s, 0),
            B = new(0.213f - 0.213f * s, 0.715f - 0.715f * s, 0.072f + 0.928f * s, 0),
            Alpha = 1,
        };
    }
}

public enum BlendMode
{
    Normal, Multiply, Screen, Overlay, Darken, Lighten, ColorDodge, ColorBurn, HardLight, SoftLight, Difference, Exclusion,
    Hue, Saturation, Color, Luminosity,
}

public enum MaskMode { Alpha }

/// <summary>The shader's border style: Solid is 0, what every quad has unless told otherwise.</summary>
public enum BorderStyle { Solid, Dashed, Dotted, None }

[Flags]
public enum ImageRepeat { NoRepeat = 0, RepeatX = 1, RepeatY = 2, Repeat = RepeatX | RepeatY }

/// <summary>What a LayerEnd composites its layer with: the filter (opacity folded into its alpha), the mask and the blend mode.
/// Compared by value, so a layer built again the same way leaves its paint segment unchanged.</summary>
public sealed record UiLayer
{
    public required FilterList Filter { get; init; }
    public bool HasMask { get; init; }
    public BlendMode Blend { get; init; }
    public UiTexture? MaskTexture { get; init; }
    /// <summary>A gradient mask.</summary>
    public object? Mask { get; init; }
    /// <summary>The mask's rect in screen pixels.</summary>
    public UiRect MaskRect { get; init; }
    public ImageRepeat MaskRepeat { get; init; }
    public MaskMode MaskMode { get; init; }
}

/// <summary>Small CSS text helpers shared by the parsers.</summary>
internal static class Css
{
    /// <summary>Splits at the separator outside parentheses and quotes; parts trimmed, empty ones kept out.</summary>
    public static List<string> SplitTop(string text, char separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : separator;
            if (quote != '\0' && i < text.Length)
            {
                if (c == quote) quote = '\0';
                continue;
            }
            if (c is '"' or '\'' && i < text.Length) quote = c;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == separator && depth <= 0)
            {
                var part = text[start..i].Trim();
                if (part.Length > 0) parts.Add(part);
                start = i + 1;
            }
        }
        return parts;
    }

    /// <summary>Whitespace-separated words, keeping function calls such as rgb(1, 2, 3) whole.</summary>
    public static List<string> Words(string text)
    {
        var words = new List<string>();
        int depth = 0, start = -1;
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : ' ';
            if (c == '(') depth++;
            else if (c == ')') depth--;
            if (char.IsWhiteSpace(c) && depth <= 0)
            {
                if (start >= 0) words.Add(text[start..i]);
                start = -1;
            }
            else if (start < 0) start = i;
        }
        return words;
    }

    /// <summary>name(args) with the name lower-cased.</summary>
    public static bool TryFunction(string text, out string name, out string args)
    {
        name = args = "";
        int open = text.IndexOf('(');
        if (open <= 0 || !text.EndsWith(')')) return false;
        name = text[..open].Trim().ToLowerInvariant();
        args = text[(open + 1)..^1];
        return true;
    }

    /// <summary>A number, or a percentage (returned as written, 50% is 50).</summary>
    public static bool TryNumber(string text, out float value, out bool percent)
    {
        text = text.Trim();
        percent = text.EndsWith('%');
        return float.TryParse(percent ? text[..^1] : text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);
    }

    /// <summary>An angle in degrees from deg, rad, grad, turn, or a bare 0.</summary>
    public static bool TryAngle(string text, out float degrees)
    {
        text = text.Trim().ToLowerInvariant();
        var (factor, digits) = text.EndsWith("deg") ? (1f, text[..^3]) : text.EndsWith("grad") ? (0.9f, text[..^4])
            : text.EndsWith("rad") ? (180f / MathF.PI, text[..^3]) : text.EndsWith("turn") ? (360f, text[..^4]) : (0f, text);
        var ok = float.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees) && (factor != 0 || degrees == 0);
        degrees *= factor;
        return ok;
    }

    /// <summary>A time in milliseconds from s or ms.</summary>
    public static bool TryTime(string text, out float ms)
    {
        ms = 0;
        var (factor, digits) = text.EndsWith("ms") ? (1f, text[..^2]) : text.EndsWith('s') ? (1000f, text[..^1]) : (0f, "");
        if (factor == 0 || !float.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out ms)) return false;
        ms *= factor;
        return true;
    }

    /// <summary>A position of one or two words: left/center/right/top/bottom, % or px; x and y as lengths.</summary>
    public static bool TryPosition(List<string> words, out Length x, out Length y)
    {
        x = y = new Length(50, LengthUnit.Percent);
        if (words.Count is 0 or > 2) return false;
        var w0 = words[0].ToLowerInvariant();
        var w1 = words.Count > 1 ? words[1].ToLowerInvariant() : "center";
        if (w0 is "top" or "bottom" || w1 is "left" or "right") (w0, w1) = (w1, w0);
        return Axis(w0, "left", "right", out x) && Axis(w1, "top", "bottom", out y);

        static bool Axis(string w, string start, string end, out Length l)
        {
            l = w == start ? new(0, LengthUnit.Percent) : w == end ? new(100, LengthUnit.Percent) : new(50, LengthUnit.Percent);
            return w == start || w == end || w == "center" || Length.TryParse(w, out l) && l.Unit != LengthUnit.Auto;
        }
    }
}
