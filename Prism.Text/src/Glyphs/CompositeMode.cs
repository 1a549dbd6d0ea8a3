/*
 * Orders the operators so values 0 to 12 are Porter-Duff and 13 onward are blend modes;
 * PaintCompositor branches on these ranges, with Hue onward taken as non-separable, so member
 * order matters.
 */
namespace Prism.Text.Glyphs;

/// <summary>Porter-Duff compositing operators followed by blend modes.</summary>
internal enum CompositeMode
{
    Clear = 0,
    Src = 1,
    Dest = 2,
    SrcOver = 3,
    DestOver = 4,
    SrcIn = 5,
    DestIn = 6,
    SrcOut = 7,
    DestOut = 8,
    SrcAtop = 9,
    DestAtop = 10,
    Xor = 11,
    Plus = 12,
    Screen = 13,
    Overlay = 14,
    Darken = 15,
    Lighten = 16,
    ColorDodge = 17,
    ColorBurn = 18,
    HardLight = 19,
    SoftLight = 20,
    Difference = 21,
    Exclusion = 22,
    Multiply = 23,
    Hue = 24,
    Saturation = 25,
    Color = 26,
    Luminosity = 27,
}
