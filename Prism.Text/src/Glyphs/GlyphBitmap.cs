using System.Numerics;
using Prism.Text.Fonts;
using Prism.Text.Native;

namespace Prism.Text.Glyphs;

/// <summary>
/// A color bitmap glyph: PNG format can be fetched from HarfBuzz if need be.
/// </summary>
public sealed class GlyphBitmap
{
	readonly FontInstance _font;
	internal GlyphBitmap(FontInstance font, ushort glyph, bool paint = false)
	{
		_font = font;
		Glyph = glyph;
		IsPaint = paint;
	}

	internal float MinX, MinY, MaxX, MaxY;

	/// <summary>The font ID.</summary>
	public int FontId => _font.Id;

	/// <summary>The glyph ID.</summary>
	public ushort Glyph { get; }

	/// <summary>
	/// The pixel budget the backing texture may reach up to, on one side
	/// (for paint glyphs)
	/// </summary>
	public const int MaxPaintPixels = 512;

	/// <summary>
	/// Is this a vector paint (COLRv1) glyph?
	/// </summary>
	public bool IsPaint { get; }

	/// <summary>
	/// Rasterize the vector paint graph to premultiplied BGRA pixels.
	/// </summary>
	public (byte[] Bgra, int Width, int Height)? Paint(int pixels)
	{
		// Returns null when this is not a paint glyph, or when the em box has no area, so nothing
		// is sized or rasterized.
		if (!IsPaint) return null!;
		float w = MaxX - MinX, h = MaxY - MinY;
		if (w <= 0 || h <= 0) return null!;
		// Render at the requested pixel size, but no more than fits
		int tw = Math.Clamp((int)MathF.Ceiling(w * pixels), 1, MaxPaintPixels), 
		    th = Math.Clamp((int)MathF.Ceiling(h * pixels), 1, MaxPaintPixels);
		// Pixels per em along each axis
		float kx = tw / w, ky = th / h;

		// Font units to the glyph box in pixels
		float em = _font.UnitsPerEm;
		// Scales font units to pixels and flips y so MinY lands on row 0. Example: kx 64, em 1000,
		// MinX 0.1 gives x 500 at 500*0.064-6.4 = 25.6 pixels.
		Matrix3x2 xf = new(kx / em, 0, 0, -ky / em, -MinX * kx, -MinY * ky);
		// Paints which use the foreground color are white (HB default is black)
		float[] rgba = ColorGlyphPainter.Paint(_font, Glyph, xf, tw, th, 0xffffffff);
		
		// Four bytes per pixel; the shaded buffer is read with the same stride, channels 0 and 2
		// swapped for BGRA.
		byte[] bgra = new byte[tw * th * 4];
		for (int i = 0; i < tw * th; i++)
		{
			// Texture BGRA
			int o = i * 4;
			// Values are rounded and clamped to 0..255 so that out-of-range floats cannot wrap
			// around in the byte cast.
			bgra[o + 0] = (byte)Math.Clamp(MathF.Round(rgba[o + 2] * 255), 0, 255);
			bgra[o + 1] = (byte)Math.Clamp(MathF.Round(rgba[o + 1] * 255), 0, 255);
			bgra[o + 2] = (byte)Math.Clamp(MathF.Round(rgba[o + 0] * 255), 0, 255);
			bgra[o + 3] = (byte)Math.Clamp(MathF.Round(rgba[o + 3] * 255), 0, 255);
		}
		return (bgra, tw, th);
	}

	/// <summary>
	/// Returns the PNG glyph data, or <c>null</c> if this glyph has none.
	/// <paramref name="pixels"/> is the ppem used to pick the strike.
	/// </summary>
	public unsafe byte[] Png(int pixels)
	{
		// Sub font so setting the ppem leaves the shared font alone
		nint sub = HarfBuzzNative.hb_font_create_sub_font(_font.Font.Handle);
		try
		{
			// A pixels value of 0 or less becomes 1; BitmapEntry relies on this when it probes
			// with Png(0).
			uint px = (uint)Math.Clamp(pixels, 1, 4096);
			HarfBuzzNative.hb_font_set_ppem(sub, px, px);
			nint blob = HarfBuzzNative.hb_ot_color_glyph_reference_png(sub, Glyph);
			// The blob is destroyed even when the copy throws, and the bytes are copied out first
			// because the span does not outlive the blob.
			try
			{
				uint size = 0;
				nint data = HarfBuzzNative.hb_blob_get_data(blob, &size);
				return size != 0 && data != 0 ? new Span<byte>((void*)data, (int)size).ToArray() : null;
			}
			finally
			{
				HarfBuzzNative.hb_blob_destroy(blob);
			}
		}
		finally
		{
			// Runs after the blob is destroyed; the shared font handle is never destroyed here.
			HarfBuzzNative.hb_font_destroy(sub);
		}
	}
}
