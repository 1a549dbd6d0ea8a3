// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class DragController
{
    public bool Dragging { get; set; }
    public void Press(RootPanel root, Panel? pressed, Vector2 cursor) => throw new NotImplementedException();
    public void Release(RootPanel[] roots, Vector2 cursor) => throw new NotImplementedException();
    public void Move(RootPanel[] roots, Vector2 cursor) => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
    public void NoteTarget(Panel panel) => throw new NotImplementedException();
}
