// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class UiLayer
{
    public FilterList Filter { get; set; }
    public bool HasMask { get; set; }
    public BlendMode Blend { get; set; }
    public UiTexture? MaskTexture { get; set; }
    public object? Mask { get; set; }
    public UiRect MaskRect { get; set; }
    public ImageRepeat MaskRepeat { get; set; }
    public MaskMode MaskMode { get; set; }
}
