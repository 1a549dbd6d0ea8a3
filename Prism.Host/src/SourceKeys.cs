/*
 * Translates the engine's integer key codes into Prism UI keys and modifier flags through two
 * stateless switch expressions: ToUiKey gives the key itself, and ModifierOf gives only the Shift,
 * Control or Alt flag. Codes not listed yield UiKey.Unknown or KeyModifiers.None.
 */
using Prism.UI;

namespace Prism.Host;

internal static class SourceKeys
{
    /// <summary>
    /// Digit codes run from 1 through 10, so code 5 becomes UiKey.D0 + 4; ToUiKey uses the literal
    /// 10 as the upper bound of this range.
    /// </summary>
    public const int Key0         = 1;    // 0..9 → 1..10
    public const int KeyA         = 11;   // a..z → 11..36
    public const int KeyZ         = 36;
    /// <summary>
    /// PadEnter and Enter both map to UiKey.Enter, so the numeric pad's Enter is not told apart.
    /// </summary>
    public const int PadEnter     = 51;
    public const int Backquote    = 57;
    public const int Enter        = 64;
    public const int Space        = 65;
    public const int Backspace    = 66;
    public const int Tab          = 67;
    public const int Escape       = 70;
    public const int Insert       = 72;
    public const int Delete       = 73;
    public const int Home         = 74;
    public const int End          = 75;
    public const int PageUp       = 76;
    public const int PageDown     = 77;
    /// <summary>
    /// Left and right variants collapse into one UiKey and one KeyModifiers flag in both methods.
    /// </summary>
    public const int LShift       = 79;
    public const int RShift       = 80;
    public const int LAlt         = 81;
    public const int RAlt         = 82;
    public const int LControl     = 83;
    public const int RControl     = 84;
    public const int Up           = 88;
    public const int Left         = 89;
    public const int Down         = 90;
    public const int Right        = 91;
    /// <summary>
    /// F1 through F12 span 92..103, so code 95 becomes UiKey.F1 + 3.
    /// </summary>
    public const int F1           = 92;
    public const int F12          = 103;

    /// <summary>Engine key code → Prism-UI <see cref="UiKey"/>.</summary>
    public static UiKey ToUiKey(int code) => code switch
    {
        >= F1 and <= F12 => UiKey.F1 + (code - F1),
        >= Key0 and <= 10 => UiKey.D0 + (code - Key0),
        >= KeyA and <= KeyZ => UiKey.A + (code - KeyA),

        PadEnter or Enter => UiKey.Enter,
        Space => UiKey.Space,
        Backspace => UiKey.Backspace,
        Tab => UiKey.Tab,
        Escape => UiKey.Escape,
        Insert => UiKey.Insert,
        Delete => UiKey.Delete,
        Home => UiKey.Home,
        End => UiKey.End,
        PageUp => UiKey.PageUp,
        PageDown => UiKey.PageDown,
        Up => UiKey.Up,
        Down => UiKey.Down,
        Left => UiKey.Left,
        Right => UiKey.Right,
        LShift or RShift => UiKey.Shift,
        LControl or RControl => UiKey.Control,
        LAlt or RAlt => UiKey.Alt,
        Backquote => UiKey.GraveAccent,

        _ => UiKey.Unknown,
    };

    /// <summary>
    /// Only the six shift, control and alt codes yield a flag; every other code, including unmapped
    /// ones, gives KeyModifiers.None.
    /// </summary>
    public static KeyModifiers ModifierOf(int code) => code switch
    {
        LShift or RShift => KeyModifiers.Shift,
        LControl or RControl => KeyModifiers.Control,
        LAlt or RAlt => KeyModifiers.Alt,
        _ => KeyModifiers.None,
    };
}
