using System.Buffers.Binary;
using System.Numerics;
using Prism.UI;

namespace Prism.Host;

/// <summary>The game's label: a Label styled as "label".</summary>
internal sealed class PrismLabel : Label
{
    public PrismLabel() => ElementName = "label";
}

/// <summary>The game's button: a Button styled as "button".</summary>
internal sealed class PrismButton : Button
{
    public PrismButton() => ElementName = "button";
}

/// <summary>A panel the game paints itself, with shapes it sends.</summary>
internal interface ICustomPainted
{
    CustomPainting Painting { get; }
}

/// <summary>
/// What the game paints on a panel: solid boxes, drawn in order over the panel's own background,
/// border and text.
/// </summary>
internal sealed class CustomPainting
{
    /// <summary>Bytes of one shape: f32 x, y, width, height in the panel's units, then u32 ARGB.</summary>
    public const int ShapeBytes = 20;

    private (UiRect Rect, UiColor Color)[] _shapes = [];

    /// <summary>The size last reported to the game, in its units.</summary>
    public Vector2 ReportedSize { get; set; }

    /// <summary>Replaces the shapes; empty data clears them.</summary>
    public void SetShapes(ReadOnlySpan<byte> data)
    {
        if (data.Length % ShapeBytes != 0)
        {
            throw new ArgumentException($"paint data of {data.Length} bytes is not a whole number of {ShapeBytes}-byte shapes");
        }

        var shapes = new (UiRect, UiColor)[data.Length / ShapeBytes];

        for (int i = 0; i < shapes.Length; i++)
        {
            ReadOnlySpan<byte> shape = data.Slice(i * ShapeBytes, ShapeBytes);
            uint argb = BinaryPrimitives.ReadUInt32LittleEndian(shape[16..]);
            shapes[i] = (new UiRect(F(shape, 0), F(shape, 4), F(shape, 8), F(shape, 12)),
                         new UiColor((argb >> 16 & 0xFF) / 255f, (argb >> 8 & 0xFF) / 255f, (argb & 0xFF) / 255f, (argb >> 24) / 255f));
        }

        _shapes = shapes;

        static float F(ReadOnlySpan<byte> shape, int at) => BinaryPrimitives.ReadSingleLittleEndian(shape[at..]);
    }

    /// <summary>Adds the shapes as boxes, scaled by the root's scale and placed at the panel's box; the list gives them the panel's transform and clip.</summary>
    public void Paint(Panel panel, UiDrawList list)
    {
        float scale = panel.FindRootPanel()?.Scale is > 0 and var s ? s : 1f;
        UiRect box = panel.Box.Rect;

        foreach ((UiRect rect, UiColor color) in _shapes)
        {
            list.Add(new UiQuad
            {
                Mode = UiQuadMode.Box,
                Rect = new UiRect(box.X + rect.X * scale, box.Y + rect.Y * scale, rect.Width * scale, rect.Height * scale),
                Color = color,
            });
        }
    }
}

internal sealed class PaintedPanel : Panel, ICustomPainted
{
    public PaintedPanel() => ElementName = "panel";

    public CustomPainting Painting { get; } = new();

    protected override void OnPaint(UiDrawList list)
    {
        base.OnPaint(list);
        Painting.Paint(this, list);
    }
}

internal sealed class PaintedLabel : Label, ICustomPainted
{
    public PaintedLabel() => ElementName = "label";

    public CustomPainting Painting { get; } = new();

    protected override void OnPaint(UiDrawList list)
    {
        base.OnPaint(list);
        Painting.Paint(this, list);
    }
}

internal sealed class PaintedButton : Button, ICustomPainted
{
    public PaintedButton() => ElementName = "button";

    public CustomPainting Painting { get; } = new();

    protected override void OnPaint(UiDrawList list)
    {
        base.OnPaint(list);
        Painting.Paint(this, list);
    }
}

/// <summary>The defaults of the host's elements, added to every root under the game's own sheets.</summary>
internal static class PrismDefaultStyles
{
    public const string DefaultCss = """
        label, button, textentry {
            color: white;
        }
        button {
            padding: 4px 8px;
            background-color: #3c3c3c;
        }
        textentry {
            padding: 4px;
            min-width: 100px;
            background-color: #1e1e1e;
        }
        checkbox {
            width: 16px;
            height: 16px;
            border: 1px solid #808080;
        }
        checkbox:checked {
            background-color: #4080ff;
        }
        slider {
            height: 8px;
            min-width: 100px;
            background-color: #505050;
        }
        """;

    private static StyleSheet? s_sheet;

    /// <summary>DefaultCss, parsed once, as defaults.</summary>
    public static StyleSheet Sheet => s_sheet ??= Defaults(DefaultCss, "prism-defaults.scss");

    /// <summary>A sheet of defaults: every rule's load order lowered by 50000.</summary>
    public static StyleSheet Defaults(string css, string name)
    {
        var sheet = StyleSheet.Parse(css, name);
        // Lowering load order puts these defaults behind any page rule of equal specificity.
        foreach (var node in sheet.Nodes) node.LoadOrder -= 50_000;
        return sheet;
    }
}
