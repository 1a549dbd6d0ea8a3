/*
 * Builds the HarfBuzz draw function table that sends each outline step (move, line, quadratic,
 * cubic, close) to its callback, passing no user data.
 */
using Prism.Text.Native;

namespace Prism.Text.Glyphs;

internal static partial class GlyphOutline
{
	/// <summary>The draw function table over the callbacks in GlyphOutline.cs; made once and kept.</summary>
	static unsafe nint CreateFuncs()
	{
		nint funcs = HarfBuzzNative.hb_draw_funcs_create();
		HarfBuzzNative.hb_draw_funcs_set_move_to_func(funcs, &MoveTo, 0, 0);
		HarfBuzzNative.hb_draw_funcs_set_line_to_func(funcs, &LineTo, 0, 0);
		HarfBuzzNative.hb_draw_funcs_set_quadratic_to_func(funcs, &QuadTo, 0, 0);
		HarfBuzzNative.hb_draw_funcs_set_cubic_to_func(funcs, &CubicTo, 0, 0);
		HarfBuzzNative.hb_draw_funcs_set_close_path_func(funcs, &ClosePath, 0, 0);
		// Frozen only after the last setter, because HarfBuzz ignores setters on an immutable
		// table.
		HarfBuzzNative.hb_draw_funcs_make_immutable(funcs);
		return funcs;
	}
}
