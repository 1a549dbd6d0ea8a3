using Prism.UI;

namespace Prism.Host.Input;

/// <summary>
/// A glyph element: &lt;inputglyph key="A"&gt; shows the input's art as its background
/// image, resolved through input://. pad picks the controller set, outline the outlined
/// layer, colored the color layer.
///
/// No art for the key? The key name renders as a text label instead, and the element
/// carries the text class.
/// </summary>
internal sealed class InputGlyph : Panel
{
    /// <summary>The element's own default stylesheet.</summary>
    public const string DefaultCss = """
        inputglyph {
            width: 1.5em;
            height: 1.5em;
            flex-shrink: 0;
            justify-content: center;
            align-items: center;
            background-size: contain;
            background-position: center;
            background-repeat: no-repeat;
        }
        inputglyph.text {
            width: auto;
            min-width: 1.5em;
        }
        """;

    private static StyleSheet? s_sheet;

    /// <summary>DefaultCss, parsed once, every rule's load order lowered by 50000.</summary>
    public static StyleSheet DefaultSheet
    {
        get
        {
            // The sheet is cached lazily without a lock; concurrent first reads may parse twice
            // and keep either result.
            if (s_sheet is not null) return s_sheet;
            return s_sheet = PrismDefaultStyles.Defaults(DefaultCss, "inputglyph-defaults.scss");
        }
    }

    public InputGlyph()
    {
        ElementName = "inputglyph";
    }

    /// <summary>The resolved art location; null while no art resolves.</summary>
    public string? Glyph { get; private set; }

    public string? Key
    {
        get => _key;
        set
        {
            // Blank keys become null and others are trimmed, so " A " and "A" compare equal and
            // skip a refresh.
            value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (_key == value) return;
            _key = value;
            Refresh();
        }
    }

    public override void SetProperty(string name, object? value)
    {
        string? text = value?.ToString();
        switch (name.ToLowerInvariant())
        {
            case "key":
                Key = text;
                return;
            case "pad":
                // Pad is normalized before storage, so the attribute shows the normalized value.
                _pad = string.IsNullOrWhiteSpace(text) ? null : InputGlyphs.NormalizePad(text);
                SetAttribute("pad", _pad);
                Refresh();
                return;
            case "outline":                                 // the outlined-glyph layer
                _outline = Flag(value);
                SetAttribute("outline", _outline ? "" : null);
                Refresh();
                return;
            case "colored":                                 // the color layer
                _colored = Flag(value);
                SetAttribute("colored", _colored ? "" : null);
                Refresh();
                return;
            default:
                base.SetProperty(name, value);
                // A new style replaces the background image, so the art goes back on.
                if (name.Equals("style", StringComparison.OrdinalIgnoreCase)) ApplyImage();
                return;
        }
    }

    /// <summary>bool passes, "", "true", "1", and the flag's own name ("outline") mean yes.</summary>
    private static bool Flag(object? value) => value switch
    {
        bool b => b,
        string s => s is "" or "true" or "1" or "outline" or "colored",
        _ => false,
    };

    private string? _key;
    private string? _pad;
    private bool _outline;
    private bool _colored;
    private Label? _text;

    /// <summary>Resolve + repaint + present (style, attributes).</summary>
    private void Refresh()
    {
        SetAttribute("key", _key);
        Glyph = InputGlyphs.ForKey(_key, _pad, _outline, _colored);
        ApplyImage();
        // Without art, the key name shows as a text label and the element carries the text class.
        bool hintNeeded = Glyph is null && _key is not null;
        // The class is toggled each refresh so stale "text" state from an earlier key never
        // lingers.
        SetClass("text", hintNeeded);
        if (hintNeeded)
        {
            // The label is created once and reused while the key keeps lacking art.
            _text ??= AddChild<Label>("key-name");
            // A single-character key shows uppercased, so "a" reads "A"; longer names keep their
            // case.
            _text.Text = _key!.Length == 1 ? _key.ToUpperInvariant() : _key;
        }
        else if (_text is not null)
        {
            _text.Delete(instant: true);
            _text = null;
        }
    }

    /// <summary>Point this panel's background-image at the glyph (or unpin it).</summary>
    private void ApplyImage()
    {
        if (Glyph is null) Style.Unset(StyleProperty.BackgroundImage);
        else Style.SetObject(StyleProperty.BackgroundImage, new ImageSource(InputGlyphs.Scheme + Glyph));
        Layout.MarkDirty();
    }
}
