// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public enum UiKey { Unknown, D0, A, F1, Enter, Space, Backspace, Tab, Escape, Insert, Delete, Home, End, PageUp, PageDown, Up, Down, Left, Right, Shift, Control, Alt, GraveAccent, D1, D2, D3, D4, D5, D6, D7, D8, D9, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
