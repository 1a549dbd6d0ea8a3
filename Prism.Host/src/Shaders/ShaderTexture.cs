using Prism.UI;

namespace Prism.Host.Shaders;

/// <summary>
/// The texture behind a ScreenSpace element: it has no size of its own; drawing resolves the element's
/// shader parameters through the library, with the image provider for its texture sources.
/// </summary>
internal sealed class ShaderTexture(
    Prism.UI.ScreenSpace element,
    ShaderLibrary library,
    Prism.UI.IUiTextureProvider images)
    : UiTexture
{
    /// <summary>
    /// The size is 0 by 0 because the shader covers whatever rectangle it is drawn into.
    /// </summary>
    public override int Width => 0;
    public override int Height => 0;

    public Prism.UI.ScreenSpace Element => element;
    public IUiTextureProvider Images => images;
    /// <summary>
    /// The result is cached on the element, so calling this each frame only rebuilds after a
    /// change.
    /// </summary>
    public ShaderLibrary.Resolved Resolve() => library.Resolve(element);
}
