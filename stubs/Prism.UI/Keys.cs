// Stand-in for the Prism UI engine: the mouse buttons, keys and modifiers its input takes.
namespace Prism.UI;

public enum MouseButton { Left, Right, Middle, Back, Forward }

/// <summary>The modifier keys held; the bit values go to the game as they are.</summary>
[Flags]
public enum KeyModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

/// <summary>A key; the digit, letter and function-key runs are each contiguous.</summary>
public enum UiKey
{
    Unknown,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Enter, Space, Backspace, Tab, Escape, Insert, Delete, Home, End, PageUp, PageDown,
    Up, Down, Left, Right, Shift, Control, Alt, GraveAccent,
}

/// <summary>What a web view's input is; the values go to the game as they are.</summary>
public enum WebInputKind { MouseMove, MouseDown, MouseUp, MouseWheel, KeyDown, KeyUp, Char }
