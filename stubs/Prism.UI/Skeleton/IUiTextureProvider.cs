// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public interface IUiTextureProvider
{
    UiTexture? Load(string path);
    void Unload(string path);
}
