// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Panel
{
    public static Panel? PaintingNow { get; set; }
    public Panel? Parent { get; set; }
    public IEnumerable<Panel> Children { get; set; }
    public int ChildrenCount { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsDeleting { get; set; }
    public bool IsVisibleInTree { get; set; }
    public bool StyleComputedOnce { get; set; }
    public string ElementName { get; set; }
    public Styles Style { get; set; }
    public Styles ComputedStyle { get; set; }
    public PanelBox Box { get; set; }
    public PanelLayout Layout { get; set; }
    public bool AcceptsKeyInput { get; set; }
    public bool Draggable { get; set; }
    public bool DragGhost { get; set; }
    public string? DragType { get; set; }
    public string[]? DropTypes { get; set; }
    public int VirtualIndex { get; set; }
    public void ImageChanged() => throw new NotImplementedException();
    public RootPanel? FindRootPanel() => throw new NotImplementedException();
    public bool IsAncestor(Panel panel) => throw new NotImplementedException();
    public void AddChild(Panel child, int index) => throw new NotImplementedException();
    public T AddChild<T>(string classes) where T : Panel, new() => throw new NotImplementedException();
    public void SetChildIndex(Panel child, int index) => throw new NotImplementedException();
    public void Delete(bool instant) => throw new NotImplementedException();
    public void AddClass(string name) => throw new NotImplementedException();
    public void RemoveClass(string name) => throw new NotImplementedException();
    public void SetClass(string name, bool on) => throw new NotImplementedException();
    public void AddStyleSheet(StyleSheet sheet) => throw new NotImplementedException();
    public void SetAttribute(string name, string? value) => throw new NotImplementedException();
    public virtual void SetProperty(string name, object? value) => throw new NotImplementedException();
    public void ScrollIntoView() => throw new NotImplementedException();
    protected virtual void OnEvent(PanelEvent e) => throw new NotImplementedException();
}
