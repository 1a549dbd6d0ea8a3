// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public struct UiColor
{
    public UiColor(float r, float g, float b, float a) { }
    public static UiColor White { get; set; }
    public static UiColor? Parse(string text) => throw new NotImplementedException();
    public float R;
    public float G;
    public float B;
    public float A;
    public byte RByte { get; set; }
    public byte GByte { get; set; }
    public byte BByte { get; set; }
    public byte AByte { get; set; }
}
