// Stand-in for the Prism UI engine: dragging panels onto drop targets.
using System.Numerics;

namespace Prism.UI;

/// <summary>
/// A press on a Draggable panel becomes a drag once the pointer has moved 4 pixels: "ondragstart" and "ondrag" on the
/// source, "ondragenter"/"ondragleave" on the drop targets (panels whose DropTypes hold the source's DragType) the pointer
/// goes over, "ondrop" on the one it is released on and "ondragend" on the source, with Dropped.
/// </summary>
public sealed class DragController
{
    const float Threshold = 4;
    Panel? _source, _over;
    Vector2 _start, _cursor;

    public bool Dragging { get; private set; }

    public void Press(RootPanel root, Panel? pressed, Vector2 cursor)
    {
        Cancel();
        while (pressed is not null && !pressed.Draggable) pressed = pressed.Parent;
        _source = pressed;
        _start = _cursor = cursor;
    }

    public void Move(RootPanel[] roots, Vector2 cursor)
    {
        if (_source is null) return;
        if (_source.IsDeleted) { Reset(); return; }
        _cursor = cursor;
        if (!Dragging)
        {
            if (Vector2.Distance(cursor, _start) < Threshold) return;
            Dragging = true;
            Raise(_source, "ondragstart", _source);
        }
        Raise(_source, "ondrag", _source);
        var target = TargetAt(roots, cursor);
        if (target == _over) return;
        if (_over is not null) Raise(_over, "ondragleave", _source);
        _over = target;
        if (target is not null) Raise(target, "ondragenter", _source);
    }

    public void Release(RootPanel[] roots, Vector2 cursor)
    {
        if (Dragging)
        {
            Move(roots, cursor);
            if (_source is not null)
            {
                var target = _over;
                if (target is not null) Raise(target, "ondrop", _source);
                Raise(_source, "ondragend", target, target is not null);
            }
        }
        Reset();
    }

    /// <summary>Ends a drag with nothing dropped.</summary>
    public void Cancel()
    {
        if (Dragging && _source is not null)
        {
            if (_over is not null) Raise(_over, "ondragleave", _source);
            Raise(_source, "ondragend", null);
        }
        Reset();
    }

    /// <summary>A panel's DropTypes changed: the drop target the drag is over is left when it no longer takes it.</summary>
    public void NoteTarget(Panel panel)
    {
        if (panel != _over || Accepts(panel)) return;
        _over = null;
        Raise(panel, "ondragleave", _source);
    }

    bool Accepts(Panel panel) => _source?.DragType is { } type && panel.DropTypes?.Contains(type) == true;

    /// <summary>The drop target under the cursor on the topmost root with a panel there.</summary>
    Panel? TargetAt(RootPanel[] roots, Vector2 cursor)
    {
        foreach (var root in roots)
        {
            var hit = root.HitTest(cursor);
            if (hit is null) continue;
            while (hit is not null && !Accepts(hit)) hit = hit.Parent;
            return hit;
        }
        return null;
    }

    void Raise(Panel panel, string name, Panel? other, bool dropped = false)
        => panel.CreateEvent(new DragPanelEvent(name, _cursor, other, dropped));

    void Reset()
    {
        _source = _over = null;
        Dragging = false;
    }
}
