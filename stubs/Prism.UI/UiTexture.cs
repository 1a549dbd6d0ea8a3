// Stand-in for the Prism UI engine: a picture the engine draws, sized in pixels.
namespace Prism.UI;

public abstract class UiTexture
{
    public abstract int Width { get; }
    public abstract int Height { get; }
}
