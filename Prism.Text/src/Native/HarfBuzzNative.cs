/*
 * Declares raw P/Invoke entry points into the native HarfBuzz library for glyph outlines, colour
 * layers and palettes, variable-font axes, name strings, PNG glyph bitmaps and COLRv1 paint
 * callbacks, together with blittable structs that mirror HarfBuzz's C structs field for field. A
 * caller builds a callback table with one of the *_funcs_create calls, registers unmanaged
 * function pointers on it, and then passes the table plus its own context pointer to
 * hb_font_draw_glyph_or_fail or hb_font_paint_glyph. Several getters use HarfBuzz's in/out count
 * pattern: the count pointer carries the buffer capacity in and the number written out, while the
 * return value is the total available.
 */
using System.Runtime.InteropServices;

namespace Prism.Text.Native
{
    /// <summary>
    /// 原生 libHarfBuzzSharp 的 P/Invoke 绑定。托管包未绑定的 API 在此补充：
    /// 字形轮廓绘制、彩色字体（颜色层 / 调色板 / PNG 位图）相关能力。
    /// </summary>
    internal static partial class HarfBuzzNative
    {
        /// <summary>
        /// Every import resolves against this one name, so the runtime's native library probing
        /// decides which platform file gets loaded.
        /// </summary>
        private const string Lib = "libHarfBuzzSharp";

        /// <summary>
        /// Name IDs to pass as nameId to hb_ot_name_get_utf16.
        /// </summary>
        public const uint NameIdFamily = 1u;
        public const uint NameIdTypographicFamily = 16u;

        // ---------------- 绘制回调表（hb_draw_funcs_t） ----------------

        [StructLayout(LayoutKind.Sequential)]
        public struct DrawState
        {
            /// <summary>
            /// Kept as int rather than bool so the struct stays blittable and can be passed by
            /// pointer.
            /// </summary>
            public int PathOpen;
            public float PathStartX;
            public float PathStartY;
            public float CurrentX;
            public float CurrentY;
        }

        /// <summary>
        /// The returned table is filled with the setters below and is then frozen by
        /// hb_draw_funcs_make_immutable; all callbacks must be registered before it is frozen.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial nint hb_draw_funcs_create();

        [LibraryImport(Lib)]
        public static partial void hb_draw_funcs_make_immutable(nint funcs);

        /// <summary>
        /// Each callback must be a static [UnmanagedCallersOnly] Cdecl method; the DrawState* is
        /// HarfBuzz's own pen state, while the caller's context arrives separately as drawData;
        /// pass 0 for destroy when userData needs no cleanup.
        /// </summary>
        [LibraryImport(Lib)]
        public static unsafe partial void hb_draw_funcs_set_move_to_func(
            nint funcs,
            delegate* unmanaged[Cdecl]<nint /*drawFuncs*/, nint /*drawData*/, DrawState* /*st*/,
                           float, float, nint /*userData*/, void> func,
            nint userData, nint destroy);

        /// <summary>
        /// Line, quadratic and cubic callbacks receive control points followed by the end point, in
        /// the same coordinate space as move_to.
        /// </summary>
        [LibraryImport(Lib)]
        public static unsafe partial void hb_draw_funcs_set_line_to_func(
            nint funcs,
            delegate* unmanaged[Cdecl]<nint, nint, DrawState*, float, float, nint, void> func,
            nint userData, nint destroy);

        [LibraryImport(Lib)]
        public static unsafe partial void hb_draw_funcs_set_quadratic_to_func(
            nint funcs,
            delegate* unmanaged[Cdecl]<nint, nint, DrawState*, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        [LibraryImport(Lib)]
        public static unsafe partial void hb_draw_funcs_set_cubic_to_func(
            nint funcs,
            delegate* unmanaged[Cdecl]<nint, nint, DrawState*, float, float, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        [LibraryImport(Lib)]
        public static unsafe partial void hb_draw_funcs_set_close_path_func(
            nint funcs,
            delegate* unmanaged[Cdecl]<nint, nint, DrawState*, nint, void> func,
            nint userData, nint destroy);

        /// <summary>以 funcs 绘制某字形的轮廓到 drawData。</summary>
        [LibraryImport(Lib)]
        public static partial int hb_font_draw_glyph_or_fail(nint font, uint glyph, nint funcs, nint drawData);

        // ---------------- 彩色字体（OT-COLR v0/v1 + CPAL 调色板） ----------------

        [StructLayout(LayoutKind.Sequential)]
        public struct LayerRecord
        {
            /// <summary>
            /// Glyph is the layer's outline glyph, and ColorIndex indexes the CPAL palette read by
            /// hb_ot_color_palette_get_colors.
            /// </summary>
            public uint Glyph;
            public uint ColorIndex;
        }

        /// <summary>取字形 COLRv0 颜色层（glyph ID + 调色板下标），返回层总数。</summary>
        [LibraryImport(Lib)]
        public static unsafe partial uint hb_ot_color_glyph_get_layers(nint face, uint glyph, uint startOffset,
                                                                       uint* layerCount, LayerRecord* layers);

        /// <summary>
        /// Nonzero when the face has COLRv0 layer data, so layers can be queried.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial int hb_ot_color_has_layers(nint face);

        /// <summary>取 CPAL 调色板颜色；colors 为 BGRA 打包 uint。</summary>
        [LibraryImport(Lib)]
        public static unsafe partial uint hb_ot_color_palette_get_colors(nint face, uint paletteIndex, uint startOffset,
                                                                         uint* colorCount, uint* colors);

        /// <summary>可变字体按轴值设定（如 wght）。</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Variation
        {
            /// <summary>
            /// Build the tag with Tag(), e.g. Tag("wght").
            /// </summary>
            public uint Tag;
            public float Value;
        }

        [LibraryImport(Lib)]
        public static unsafe partial void hb_font_set_variations(nint font, Variation* variations, uint count);

        /// <summary>
        /// Nonzero when the face has variation axes, so hb_font_set_variations is worth calling.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial int hb_ot_var_has_data(nint face);

        /// <summary>取 name 表字符串（nameId：1=族名 16=Typographic 族名）。UTF-16；
        /// 返回总字符数。</summary>
        [LibraryImport(Lib)]
        public static unsafe partial uint hb_ot_name_get_utf16(nint face, uint nameId, nint language,
                                                               uint* textSize, ushort* text);

        /// <summary>
        /// Packs four chars big-endian into an OpenType tag: "wght" gives 0x77&lt;&lt;24 |
        /// 0x67&lt;&lt;16 | 0x68&lt;&lt;8 | 0x74 = 0x77676874. Strings shorter than four chars
        /// throw IndexOutOfRangeException, and chars after the fourth are ignored.
        /// </summary>
        public static uint Tag(string s)
            => (uint)s[0] << 24 | (uint)s[1] << 16 | (uint)s[2] << 8 | s[3];

        /// <summary>取字体的样式值（styleTag 如 wght）。</summary>
        [LibraryImport(Lib)]
        public static partial float hb_style_get_value(nint font, uint styleTag);

        // ---------------- 彩色 PNG 字形（OT sbix） ----------------

        /// <summary>返回 blob 中包含的 face 数。</summary>
        [LibraryImport(Lib)]
        public static partial uint hb_face_count(nint blob);

        /// <summary>
        /// Nonzero when the face carries PNG glyph images; check this before calling
        /// hb_ot_color_glyph_reference_png.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial int hb_ot_color_has_png(nint face);

        /// <summary>取字形 PNG 引用（返回 hb_blob_t*；调用方 hb_blob_destroy）。</summary>
        [LibraryImport(Lib)]
        public static partial nint hb_ot_color_glyph_reference_png(nint font, uint glyph);

        /// <summary>
        /// The returned pointer stays valid only while the blob lives, so its bytes must be copied
        /// out before hb_blob_destroy.
        /// </summary>
        [LibraryImport(Lib)]
        public static unsafe partial nint hb_blob_get_data(nint blob, uint* length);

        [LibraryImport(Lib)]
        public static partial void hb_blob_destroy(nint blob);

        /// <summary>创建继承父字体设置的子字体。</summary>
        [LibraryImport(Lib)]
        public static partial nint hb_font_create_sub_font(nint parent);

        /// <summary>设置字体的像素尺寸（ppem）。</summary>
        [LibraryImport(Lib)]
        public static partial void hb_font_set_ppem(nint font, uint xPpem, uint yPpem);

        /// <summary>
        /// Releases a font reference, such as one from hb_font_create_sub_font.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial void hb_font_destroy(nint font);

        /// <summary>
        /// Mirrors hb_glyph_extents_t; in HarfBuzz's y-up convention, YBearing is the top edge and
        /// Height is typically negative.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GlyphExtents
        {
            public int XBearing;
            public int YBearing;
            public int Width;
            public int Height;
        }

        /// <summary>字形墨水范围（单位为 hb_font_set_scale 下的字体单位）。</summary>
        [LibraryImport(Lib)]
        public static unsafe partial int hb_font_get_glyph_extents(nint font, uint glyph, GlyphExtents* extents);

        // ---------------- COLRv1 ----------------

        /// <summary>查询字体是否含 COLRv1 绘制数据。</summary>
        [LibraryImport(Lib)]
        public static partial int hb_ot_color_has_paint(nint face);

        /// <summary>
        /// A per-glyph check, so a COLRv1 font can still fall back to plain outlines for glyphs
        /// without paint data.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial int hb_ot_color_glyph_has_paint(nint face, uint glyph);

        /// <summary>创建 COLRv1 绘制回调表。</summary>
        [LibraryImport(Lib)]
        public static partial nint hb_paint_funcs_create();

        /// <summary>
        /// paletteIndex selects the CPAL palette, and foreground is the packed colour that HarfBuzz
        /// uses wherever the paint refers to the foreground colour.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial void hb_font_paint_glyph(nint font, uint glyph, nint funcs, nint paintData,
                                                       uint paletteIndex, uint foreground);

        /// <summary>COLRv1 color stop list（渐变等色线数据）；返回总 stop 数。</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ColorStop
        {
            /// <summary>
            /// Position along the colour line; IsForeground is a C boolean stored as int.
            /// </summary>
            public float Offset;
            public int IsForeground;
            public uint Color;
        }

        /// <summary>
        /// colorLine is the handle passed to the gradient callbacks; use the same capacity-in,
        /// written-out count pattern as the other getters.
        /// </summary>
        [LibraryImport(Lib)]
        public static unsafe partial uint hb_color_line_get_color_stops(nint colorLine, uint start,
                                                                        uint* count, ColorStop* stops);

        /// <summary>
        /// Returns the hb_paint_extend_t value as an int, which decides how the gradient continues
        /// past its first and last stops.
        /// </summary>
        [LibraryImport(Lib)]
        public static partial int hb_color_line_get_extend(nint colorLine);

        // ---- hb_paint_funcs_t 回调注册 ----

        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_push_transform_func")]
        public static unsafe partial void hb_paint_funcs_set_push_transform_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, float, float, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        /// <summary>
        /// Push and pop callbacks are nested pairs, so a handler that keeps a transform, clip or
        /// group stack must pop exactly what it pushed.
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_pop_transform_func")]
        public static unsafe partial void hb_paint_funcs_set_pop_transform_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, nint, void> func, nint userData, nint destroy);

        /// <summary>
        /// The callback receives the glyph ID and the font handle, so it can draw that glyph's
        /// outline as the clip.
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_push_clip_glyph_func")]
        public static unsafe partial void hb_paint_funcs_set_push_clip_glyph_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, uint, nint, nint, void> func, nint userData, nint destroy);

        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_push_clip_rectangle_func")]
        public static unsafe partial void hb_paint_funcs_set_push_clip_rectangle_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_pop_clip_func")]
        public static unsafe partial void hb_paint_funcs_set_pop_clip_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, nint, void> func, nint userData, nint destroy);

        /// <summary>
        /// The int argument is the foreground flag and the uint is the packed colour.
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_color_func")]
        public static unsafe partial void hb_paint_funcs_set_color_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, int, uint, nint, void> func,
            nint userData, nint destroy);

        /// <summary>
        /// After the colour-line handle come three points (x0, y0, x1, y1, x2, y2); the third point
        /// sets the gradient's direction.
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_linear_gradient_func")]
        public static unsafe partial void hb_paint_funcs_set_linear_gradient_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, nint, float, float, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        /// <summary>
        /// After the colour-line handle come two circles, given as centre and radius (x0, y0, r0,
        /// x1, y1, r1).
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_radial_gradient_func")]
        public static unsafe partial void hb_paint_funcs_set_radial_gradient_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, nint, float, float, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        /// <summary>
        /// After the colour-line handle come the centre followed by the start and end angles.
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_sweep_gradient_func")]
        public static unsafe partial void hb_paint_funcs_set_sweep_gradient_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, nint, float, float, float, float, nint, void> func,
            nint userData, nint destroy);

        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_push_group_func")]
        public static unsafe partial void hb_paint_funcs_set_push_group_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, nint, void> func, nint userData, nint destroy);

        /// <summary>
        /// The int argument is the composite mode used to blend the popped group onto what lies
        /// beneath it.
        /// </summary>
        [LibraryImport(Lib, EntryPoint = "hb_paint_funcs_set_pop_group_func")]
        public static unsafe partial void hb_paint_funcs_set_pop_group_func(
            nint funcs, delegate* unmanaged[Cdecl]<nint, nint, int, nint, void> func, nint userData, nint destroy);
    }
}
