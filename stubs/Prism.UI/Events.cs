// Stand-in for the Prism UI engine: the events panels raise, and the holding back of them while an input is routed.
using System.Numerics;

namespace Prism.UI;

/// <summary>An event raised on a panel: its name ("onclick", "onchange", ...), the panel it was raised on, and a value.</summary>
public class PanelEvent(string name, object? value = null)
{
    public string Name { get; } = name;
    public Panel? Target { get; internal set; }
    public object? Value { get; } = value;
}

/// <summary>"onrange": the first row of a virtual list now showing, and one past the last.</summary>
public class RangePanelEvent(int first, int last) : PanelEvent("onrange")
{
    public int First { get; } = first;
    public int Last { get; } = last;
}

/// <summary>A drag's event: where the pointer is on the screen, and the panel at the drag's other end.</summary>
public class DragPanelEvent(string name, Vector2 screen, Panel? other, bool dropped) : PanelEvent(name)
{
    public Vector2 Screen { get; } = screen;
    public Panel? Other { get; } = other;
    /// <summary>For "ondragend": whether the drag ended on a drop target.</summary>
    public bool Dropped { get; } = dropped;
}

public class MousePanelEvent(string name, MouseButton button, Vector2 screenPosition, float wheelDelta) : PanelEvent(name)
{
    public MouseButton Button { get; } = button;
    public Vector2 ScreenPosition { get; } = screenPosition;
    public float WheelDelta { get; } = wheelDelta;
}

public class KeyPanelEvent(string name, UiKey key, KeyModifiers modifiers) : PanelEvent(name)
{
    public UiKey Key { get; } = key;
    public KeyModifiers Modifiers { get; } = modifiers;
}

/// <summary>Something that takes panel events.</summary>
public interface IEventSink
{
    void Receive(PanelEvent e);
}

/// <summary>
/// Holds the events posted through it between Begin and End (nested pairs count as one) and raises them, in order, at
/// the last End; outside of a Begin/End pair a posted event is raised at once.
/// </summary>
public static class DeferredEvents
{
    // Each thread routes its own input.
    [ThreadStatic] static int s_depth;
    [ThreadStatic] static List<(Panel Target, PanelEvent Event)>? s_held;

    public static void Begin() => s_depth++;

    public static void End()
    {
        if (s_depth == 0 || --s_depth > 0 || s_held is not { Count: > 0 } held) return;
        s_held = null;
        foreach (var (target, e) in held) target.CreateEvent(e);
    }

    internal static void Post(Panel target, PanelEvent e)
    {
        if (s_depth > 0) (s_held ??= []).Add((target, e));
        else target.CreateEvent(e);
    }
}
