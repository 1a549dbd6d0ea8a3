// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct UiQuad
{
    public UiQuadMode Mode;
    public UiRect Rect;
    public Matrix3x2 Transform;
    public Vector4 Clip;
    public Vector4 ClipRadii;
    public Vector4 Radii;
    public Vector4 Border;
    public float Blur;
    public float Spread;
    public Vector2 ShadowOffset;
    public BorderStyle BorderStyle;
    public UiColor Color;
    public UiColor BorderLeftColor;
    public UiColor BorderTopColor;
    public UiColor BorderRightColor;
    public UiColor BorderBottomColor;
    public object? Resource;
    public UiRect ImageRect;
    public UiColor ImageTint;
    public Vector4 ImageUvClamp;
    public ImageRepeat ImageRepeat;
    public bool PointSample;
    public GlyphKey Glyph;
}
