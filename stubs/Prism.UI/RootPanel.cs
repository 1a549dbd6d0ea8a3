// Stand-in for the Prism UI engine: a root panel, the top of a tree, that lays out and paints it (the core half of RootPanel).
using System.Numerics;

namespace Prism.UI;

public partial class RootPanel : Panel
{
    int _layoutPass;

    public IUiTextureProvider? Textures { get; set; }
    public ITextEngine? TextEngine { get; set; }
    /// <summary>Plays a UI sound by name.</summary>
    public Action<string>? PlaySound { get; set; }
    /// <summary>Pixels per unit, from the last layout.</summary>
    public float Scale { get; private set; } = 1;
    /// <summary>Scale with the screen height against 1080, times ScaleMultiplier.</summary>
    public bool AutoScale { get; set; } = true;
    public float ScaleMultiplier { get; set; } = 1;

    /// <summary>Every panel's style is computed again at the next layout (a sheet's rule changed).</summary>
    public void InvalidateSheets() => MarkStyleDirty();

    protected virtual void AfterLayout() { }

    // The panels of the tree that loaded each path while painting.
    readonly Dictionary<string, HashSet<Panel>> _textureUsers = [];

    /// <summary>Loads an image for the panel that paints it, which is noted as one of its users.</summary>
    internal UiTexture? LoadTexture(Panel panel, string path)
    {
        if (!_textureUsers.TryGetValue(path, out var users)) _textureUsers[path] = users = [];
        users.Add(panel);
        return Textures?.Load(path);
    }

    /// <summary>Unloads each image whose users were all deleted.</summary>
    internal void UnloadUnused()
    {
        foreach (var (path, users) in _textureUsers)
            if (users.RemoveWhere(p => p.IsDeleted) > 0 && users.Count == 0)
            {
                _textureUsers.Remove(path);
                Textures?.Unload(path);
            }
    }

    /// <summary>Computes the styles that changed and lays the tree out to fill size pixels.</summary>
    public new void Layout(Vector2 size, float screenHeight)
    {
        var scale = AutoScale ? screenHeight / 1080f * ScaleMultiplier : ScaleMultiplier;
        Scale = float.IsFinite(scale) && scale > 0 ? scale : 1;
        UpdateStyles(false);
        PrepareLayout(this, 16 * Scale);
        ArrangeRoot(new UiRect(0, 0, size.X, size.Y), ++_layoutPass);
        AfterLayout();
    }

    /// <summary>Rebuilds the list's segments in paint order: each panel's own quads, its children, then its layer's end.</summary>
    public void Paint(UiDrawList list)
    {
        list.Clear();
        PaintTree(list, this, Matrix3x2.Identity, UiDrawList.NoClip, Vector4.Zero);
    }
}
