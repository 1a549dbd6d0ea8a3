/*
 * Builds the HarfBuzz paint function table that sends each colour-glyph paint step to its
 * callback: transforms, clips, groups, solid colours and the three gradient kinds. Every setter
 * passes user data 0 and no destroy function, so the callbacks get their state only from the data
 * given with each paint call.
 */
using static Prism.Text.Native.HarfBuzzNative;

namespace Prism.Text.Glyphs;

internal static partial class ColorGlyphPainter
{
    /// <summary>The paint function table over the callbacks in ColorGlyphPainter.cs; made once and kept.</summary>
    private static unsafe nint CreateFuncs()
    {
        nint funcs = hb_paint_funcs_create();
        hb_paint_funcs_set_push_transform_func(funcs, &PushTransform, 0, 0);
        hb_paint_funcs_set_pop_transform_func(funcs, &PopTransform, 0, 0);
        hb_paint_funcs_set_push_clip_glyph_func(funcs, &PushClipGlyph, 0, 0);
        hb_paint_funcs_set_push_clip_rectangle_func(funcs, &PushClipRectangle, 0, 0);
        hb_paint_funcs_set_pop_clip_func(funcs, &PopClip, 0, 0);
        hb_paint_funcs_set_push_group_func(funcs, &PushGroup, 0, 0);
        hb_paint_funcs_set_pop_group_func(funcs, &PopGroup, 0, 0);
        hb_paint_funcs_set_color_func(funcs, &Color, 0, 0);
        hb_paint_funcs_set_linear_gradient_func(funcs, &LinearGradient, 0, 0);
        hb_paint_funcs_set_radial_gradient_func(funcs, &RadialGradient, 0, 0);
        hb_paint_funcs_set_sweep_gradient_func(funcs, &SweepGradient, 0, 0);
        return funcs;
    }
}
