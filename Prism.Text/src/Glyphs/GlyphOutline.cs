using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Prism.Text.Fonts;
using Prism.Text.Native;

namespace Prism.Text.Glyphs;

/// <summary>A quadratic Bézier curve in em units, y-down.</summary>
internal readonly record struct QuadCurve(Vector2 P1, Vector2 P2, Vector2 P3)
{
	public float MinX => MathF.Min(P1.X, MathF.Min(P2.X, P3.X));
	public float MaxX => MathF.Max(P1.X, MathF.Max(P2.X, P3.X));
	public float MinY => MathF.Min(P1.Y, MathF.Min(P2.Y, P3.Y));
	public float MaxY => MathF.Max(P1.Y, MathF.Max(P2.Y, P3.Y));
}

/// <summary>
/// Monochrome glyph outlines as quadratic Bézier curves.
/// </summary>
internal static partial class GlyphOutline
{
	/// <summary>Tolerance for cubic to quadratic conversion, in em (y-down).</summary>
	const float CubicTolerance = 0.002f;
	const int   MaxCubicDepth    = 5;

	public static List<QuadCurve> Extract(FontInstance font, uint glyph)
		=> Extract(font.Font.Handle, glyph, font.UnitsPerEm);
	
	/// <summary>
	/// Draws the glyph through HarfBuzz and collects its curves.
	/// </summary>
	public static List<QuadCurve> Extract(nint hbFont, uint glyph, float unitsPerEm)
	{
		// Font units are scaled to em
		var builder = new Builder { Scale = 1 / unitsPerEm };
		// The handle lets the native callbacks get back to the managed builder. It is freed in
		// finally, so it never leaks when drawing throws.
		var handle = GCHandle.Alloc(builder);
		try
		{
			HarfBuzzNative.hb_font_draw_glyph_or_fail(hbFont, glyph, s_funcs, GCHandle.ToIntPtr(handle));
		}
		finally
		{
			handle.Free();
		}
		return builder.Curves;
	}

	sealed class Builder
	{
		public float  Scale;
		/// <summary>
		/// Pen position and contour start
		/// </summary>
		public Vector2 Current, Start;
		/// <summary>
		/// Font units are y-up; negating y gives the y-down em space used by the cache.
		/// </summary>
		public Vector2 Em(float x, float y) => new(x * Scale, -y * Scale);

		/// <summary>Collected curves</summary>
		public readonly List<QuadCurve> Curves = [];
	}

	#region HarfBuzz
	static Builder Get(nint data) => (Builder)GCHandle.FromIntPtr(data).Target!;

	/// <summary>
	/// Cdecl callbacks with no managed marshalling; s_funcs points HarfBuzz at these methods.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
	static unsafe void MoveTo(nint _, nint data, HarfBuzzNative.DrawState* _1, float x, float y, nint _2)
	{ var b = Get(data); b.Current = b.Start = b.Em(x, y); }

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
	static unsafe void LineTo(nint _, nint data, HarfBuzzNative.DrawState* _1, float x, float y, nint _2)
	{ var b = Get(data); Line(b, b.Em(x, y)); }

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
	static unsafe void QuadTo(nint _, nint data, HarfBuzzNative.DrawState* _1,
	                          float cx, float cy, float x, float y, nint _2)
	{
		var b = Get(data);
		var to = b.Em(x, y);
		// The quadratic starts at the current pen position, which MoveTo or the previous segment
		// set.
		b.Curves.Add(new(b.Current, b.Em(cx, cy), to));
		b.Current = to;
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
	static unsafe void CubicTo(nint _, nint data, HarfBuzzNative.DrawState* _1,
	                           float c1x, float c1y, float c2x, float c2y,
	                           float x, float y, nint _2)
	{
		var b = Get(data);
		var to = b.Em(x, y);
		Cubic(b, b.Current, b.Em(c1x, c1y), b.Em(c2x, c2y), to, 0);
		b.Current = to;
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
	static unsafe void ClosePath(nint _, nint data, HarfBuzzNative.DrawState* _1, nint _2)
	{
		var b = Get(data);
		// Implicitly close if the path hasn't returned to the start
		if (b.Current != b.Start) Line(b, b.Start);
	}

	// A straight edge as a degenerate curve: the midpoint lies on the chord,
	// so the renderer's curve test reduces to the exact area rule.
	static void Line(Builder b, Vector2 to)
	{
		// Zero-length lines are dropped because they add no coverage.
		if (to != b.Current) b.Curves.Add(new(b.Current, (b.Current + to) * 0.5f, to));
		b.Current = to;
	}

	// Recursive de Casteljau: halve the cubic until the best quadratic
	// approximation is within tolerance or the depth limit is reached.
	static void Cubic(Builder b, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, int depth)
	{
		// 0.0481 is about sqrt(3)/36, which bounds the error of the midpoint quadratic by the
		// cubic's third difference. Depth 5 caps the output at 32 quadratics per cubic.
		if ((p3 - 3 * p2 + 3 * p1 - p0).Length() * 0.0481f <= CubicTolerance || depth >= MaxCubicDepth)
		{
			// The control point (3(p1+p2)-p0-p3)/4 is the single quadratic that best fits the
			// cubic at its midpoint.
			b.Curves.Add(new(p0, (3 * (p1 + p2) - p0 - p3) * 0.25f, p3));
			return;
		}
		var m01 = (p0 + p1) * 0.5f; var m12 = (p1 + p2) * 0.5f; var m23 = (p2 + p3) * 0.5f;
		var m012 = (m01 + m12) * 0.5f; var m123 = (m12 + m23) * 0.5f;
		var m = (m012 + m123) * 0.5f;
		Cubic(b, p0, m01, m012, m, depth + 1);
		Cubic(b, m, m123, m23, p3, depth + 1);
	}

	static readonly nint s_funcs = CreateFuncs();
	#endregion
}
