// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class RootPanel : Panel
{
    public IUiTextureProvider? Textures { get; set; }
    public ITextEngine? TextEngine { get; set; }
    public Action<string>? PlaySound { get; set; }
    public float Scale { get; set; }
    public bool AutoScale { get; set; }
    public float ScaleMultiplier { get; set; }
    public KeyModifiers Modifiers { get; set; }
    public Vector2 MousePosition { get; set; }
    public Panel? FocusedPanel { get; set; }
    public Panel? PressedPanel { get; set; }
    public Panel? HoveredPanel { get; set; }
    public void SetFocus(Panel? panel) => throw new NotImplementedException();
    public Panel? HitTest(Vector2 point) => throw new NotImplementedException();
    public void ProcessMouseMove(Vector2 position) => throw new NotImplementedException();
    public void UpdateHover() => throw new NotImplementedException();
    public void ProcessMouseButton(MouseButton button, bool pressed) => throw new NotImplementedException();
    public void ProcessMouseWheel(int delta) => throw new NotImplementedException();
    public void ProcessKey(UiKey key, bool pressed, bool repeat) => throw new NotImplementedException();
    public void ProcessChar(char c) => throw new NotImplementedException();
    public void InvalidateSheets() => throw new NotImplementedException();
    protected virtual void AfterLayout() => throw new NotImplementedException();
}
