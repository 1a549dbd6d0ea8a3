using System.Numerics;
using Prism.Text.Fonts;
using Prism.Text.Native;
using Prism.UI;
using static Prism.Text.Native.HarfBuzzNative;

namespace Prism.Text.Glyphs;

/// <summary>
/// A cached glyph: encoded curves, COLRv0 layers or a bitmap.
/// <para></para>
/// <seealso cref="GlyphBitmap"/>
/// </summary>
public sealed class GlyphEntry
{
	public float MinX, MinY, MaxX, MaxY;               // em rect, y-down
	/// <summary>
	/// Index of the first of the HBands+VBands header slots in the band buffer.
	/// </summary>
	public int  BandBase;                              // first band slot
	public int  HBands, VBands;

	/// <summary>
	/// An empty entry has no curves, layers or bitmap; it is still cached so that the glyph is not
	/// encoded again.
	/// </summary>
	public bool Empty;
	public GlyphLayer[] Layers = null!;

	/// <summary>Set for PNG bitmap and vector paint glyphs.</summary>
	public GlyphBitmap Bitmap = null!;

	public int CurveCount;
}

/// <summary>
/// A glyph cache.
/// </summary>
public sealed class GlyphCache
{
	// Overlapping the bands slightly so that no edges go unrecorded
	const float BandOverlap = 1f / 1024f;

	readonly FontLibrary _fonts;
	readonly Dictionary<(int, ushort), GlyphEntry> _glyphs = [];
	readonly object _lock = new();
	public GlyphCache(FontLibrary fonts) => _fonts = fonts;

	/// <summary>
	/// Takes a color bitmap glyph and a pixel size and returns a UiTexture
	/// of that bitmap glyph at that pixel size. This is used for rasterizing
	/// crisp color glyphs.
	/// <br></br><br></br>
	/// <c>(GlyphBitmap bitmap, int px) => UiTexture</c>
	/// </summary>
	public Func<GlyphBitmap, int, UiTexture>? BitmapTexture { get; set; }

	/// <summary>
	/// Replaced as a whole by Publish, under the lock; readers take one snapshot and use it without
	/// the lock.
	/// </summary>
	volatile GlyphEntry[][] _byFont = [];
	// Curve texels: four floats per slot, two slots per curve
	float[] _curves = new float[16384];
	// Band texels: two floats per slot, band headers then member indices
	float[] _bands = new float[16384];

	/// <summary>Num 4-float slots of active curves</summary>
	public int CurveSlots { get; private set; }

	/// <summary>Num 2-float slots of active bands</summary>
	public int BandSlots { get; private set; }

	/// <summary>Generation counter of the curve and band data.</summary>
	public int Generation { get; private set; }

	/// <summary>Active parts of the curve buffer</summary>
	public ReadOnlySpan<float> CurveData => _curves.AsSpan(0, CurveSlots * 4);
	/// <summary>Active parts of the band buffers</summary>
	public ReadOnlySpan<float> BandData => _bands.AsSpan(0, BandSlots * 2);

	/// <summary>Num glyphs in the store (includes empties)</summary>
	public int GlyphCount { get { lock (_lock) return _glyphs.Count; } }

	/// <summary>
	/// Returns a copy, so the caller may enumerate it while other threads add glyphs.
	/// </summary>
	internal List<(int Font, ushort Glyph, GlyphEntry Entry)> Entries()
	{ lock (_lock) return [.. _glyphs.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Value))]; }

	/// <summary>
	/// Find the known glyph entry or create it.
	/// <br></br><br></br>
	/// The fast path reads a <c>volatile</c> array with no lock.
	/// </summary>
	public GlyphEntry Get(int fontId, ushort glyph)
	{
		// This lets us avoid a lock as often as possible
		// Every time we need to encode and add a new glyph we "publish" which
		// swaps _byFont
		GlyphEntry[][] byFont = _byFont;
		// The uint cast rejects negative font IDs in the same test as the upper bound.
		if ((uint)fontId < (uint)byFont.Length &&
		    byFont[fontId] is { } row &&
		    glyph < row.Length &&
		    row[glyph] is { } hit)
			return hit;

		// Encode can reenter Get on the same thread for layer glyphs; the C# lock is reentrant, so
		// this cannot deadlock.
		lock (_lock)
		{
			// We have to try again under lock,
			// publish isn't guaranteed to be instant.
			if (!_glyphs.TryGetValue((fontId, glyph), out var entry))
			{
				// Encode the curve data into our arrays and return a GlyphEntry
				entry = _fonts.GetInstance(fontId) is { } font
					? Encode(font, glyph)
					: new GlyphEntry { Empty = true };

				// Store this entry in the dictionary
				_glyphs[(fontId, glyph)] = entry;
			}
			// Published lookup
			if (fontId >= 0) Publish(fontId, glyph, entry);
			// Negative font IDs are never published, so every lookup for them goes through the
			// lock and the dictionary.
			return entry;
		}
	}

	/// <summary>
	/// Insert entry into the row table
	/// </summary>
	void Publish(int fontId, ushort glyph, GlyphEntry entry)
	{
		// Array.Resize makes a new array, so readers holding the old snapshot never see a
		// half-built table. A row that is grown is written into a copy too.
		GlyphEntry[][] byFont = _byFont;

		// Expand the font array if too small
		if (fontId >= byFont.Length)
			Array.Resize(ref byFont, Math.Max(fontId + 1, byFont.Length * 2));

		// New rows start with 256 slots and double as needed, up to 65536, which covers every
		// ushort glyph ID.
		GlyphEntry[]? row = byFont[fontId] ?? new GlyphEntry[256];

		// Expand the row if too small
		if (glyph >= row.Length)
			Array.Resize(ref row, Math.Min(65536, Math.Max(glyph + 1, row.Length * 2)));
		
		// Store GlyphEntry and swap the tables
		row[glyph] = entry;
		byFont[fontId] = row;
		// The volatile write publishes the row and the table together, after the entry has been
		// stored.
		_byFont = byFont;
	}

	/// <summary>
	/// Builds the entry for a glyph: vector paint, PNG bitmap, color layers
	/// or encoded outline curves, in that order.
	/// </summary>
	GlyphEntry Encode(FontInstance font, ushort glyph)
	{
		// A vector paint glyph is rasterized as a bitmap
		if (font.File.HasPaint &&
		    hb_ot_color_glyph_has_paint(font.File.Face.Handle, glyph) != 0 &&
		    PaintEntry(font, glyph) is { } paint)
			return paint;

		// A color bitmap font with a PNG at this glyph is a bitmap glyph
		if (font.File.HasPng &&
		    BitmapEntry(font, glyph) is { } bitmap)
			return bitmap;

		// Each layer glyph goes through Get, so its curves are encoded and cached once and shared
		// by every color glyph that uses it.
		if (font.File.HasColorLayers && ColorLayers(font, glyph) is { Length: > 0 } layers)
		{
			// Color glyph, points back to the mask glyphs
			var entry = new GlyphEntry
			{
				Layers = layers, Empty = false,
				MinX = float.MaxValue, MinY = float.MaxValue,
				MaxX = float.MinValue, MaxY = float.MinValue
			};
			foreach (var layer in layers)
			{
				var sub = Get(font.Id, layer.Glyph);
				// Empty layers are left out of the bounds; if every layer is empty the glyph is empty.
				if (sub.Empty) continue;
				// Put them together, union of all the layers
				entry.MinX = MathF.Min(entry.MinX, sub.MinX); entry.MinY = MathF.Min(entry.MinY, sub.MinY);
				entry.MaxX = MathF.Max(entry.MaxX, sub.MaxX); entry.MaxY = MathF.Max(entry.MaxY, sub.MaxY);
			}
			return entry.MinX <= entry.MaxX ? entry : new GlyphEntry { Empty = true };
		}

		// Outline output
		var curves = GlyphOutline.Extract(font, glyph);
		return curves.Count == 0 ? new GlyphEntry { Empty = true } : EncodeCurves(curves);
	}

	static unsafe GlyphEntry? BitmapEntry(FontInstance font, ushort glyph)
	{
		var bitmap = new GlyphBitmap(font, glyph);
		GlyphExtents extents;
		// A Height of zero is rejected; a negative Height is allowed because HarfBuzz reports
		// height downward.
		if (hb_font_get_glyph_extents(font.Font.Handle, glyph, &extents) == 0 ||
		    extents.Width <= 0 || extents.Height == 0 ||
		    bitmap.Png(0) == null)
			return null;
		// Normalize to "em" space
		float unitsPerEm = font.UnitsPerEm;
		// y is negated to get y-down; since Height is negative, MaxY ends up greater than MinY.
		return new()
		{
			Bitmap = bitmap,
			MinX = extents.XBearing / unitsPerEm, MaxX = (extents.XBearing + extents.Width) / unitsPerEm,
			MinY = -extents.YBearing / unitsPerEm, MaxY = -(extents.YBearing + extents.Height) / unitsPerEm
		};
	}

	/// <summary>
	/// Vector paint bitmap entry
	/// </summary>
	static unsafe GlyphEntry? PaintEntry(FontInstance font, ushort glyph)
	{
		GlyphExtents extents;
		if (hb_font_get_glyph_extents(font.Font.Handle, glyph, &extents) == 0 ||
		    extents.Width <= 0 || extents.Height == 0)
			return null;
		float unitsPerEm = font.UnitsPerEm;
		var bitmap = new GlyphBitmap(font, glyph, paint: true)
		{
			MinX = extents.XBearing / unitsPerEm, MaxX = (extents.XBearing + extents.Width) / unitsPerEm,
			MinY = -extents.YBearing / unitsPerEm, MaxY = -(extents.YBearing + extents.Height) / unitsPerEm
		};
		
		return new()
		{
			Bitmap = bitmap,
			MinX = bitmap.MinX, MaxX = bitmap.MaxX, MinY = bitmap.MinY, MaxY = bitmap.MaxY
		};
	}

	/// <summary>
	/// Band / curve encoding. Called by Encode().
	/// </summary>
	internal GlyphEntry EncodeCurves(IReadOnlyList<QuadCurve> curves)
	{
		var entry = new GlyphEntry
		{
			CurveCount = curves.Count,
			MinX = float.MaxValue, MinY = float.MaxValue,
			MaxX = float.MinValue, MaxY = float.MinValue
		};

		foreach (var curve in curves)
		{
			// Em rect: union of all curve bounds
			entry.MinX = MathF.Min(entry.MinX, curve.MinX); entry.MinY = MathF.Min(entry.MinY, curve.MinY);
			entry.MaxX = MathF.Max(entry.MaxX, curve.MaxX); entry.MaxY = MathF.Max(entry.MaxY, curve.MaxY);
		}

		// Step 1: Curve points into the texture
		int slot = CurveSlots;
		// Makes room before writing; each curve takes two 4-float slots.
		EnsureCurves(slot + curves.Count * 2);
		for (int i = 0; i < curves.Count; i++)
		{
			var c = curves[i];
			int j = (slot + i * 2) * 4;
			// Curve layout: (p1.x, p1.y, p2.x, p2.y), (p3.x, p3.y, reserved.xy)
			_curves[j + 0] = c.P1.X; _curves[j + 1] = c.P1.Y;
			_curves[j + 2] = c.P2.X; _curves[j + 3] = c.P2.Y;
			_curves[j + 4] = c.P3.X; _curves[j + 5] = c.P3.Y;
			// The two reserved floats are written as zero so that stale data from a resize never
			// reaches the shader.
			_curves[j + 6] = 0; _curves[j + 7] = 0;
		}
		// This is how many active slots / curves the glyph cache is containing now:
		CurveSlots = slot + curves.Count * 2;

		// Step 2: Compute curve-to-band associations
		// More bands = more texel fetches per fragment, and only pays off when
		// there are enough curves to split around. The count grows with the
		// number of curves, the same in both directions, at most 16.
		int n = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(curves.Count) * 1.25f), 1, 16);
		// Example: 20 curves gives ceil(sqrt(20)*1.25) = ceil(5.59) = 6 bands in each direction.
		entry.HBands = entry.VBands = n;

		// The floor stops a division by zero for flat glyphs when the band edges are computed.
		float sizeX = Math.Max(entry.MaxX - entry.MinX, 1e-6f);
		float sizeY = Math.Max(entry.MaxY - entry.MinY, 1e-6f);
		var bands = new List<int>[n * 2];  // [0..n) horizontal, [n..2n) vertical

		for (int i = 0; i < n; i++)
		{
			// Horizontal bands cut y and hold curves that overlap in y. Each band is widened by
			// BandOverlap on both sides, so a curve on a boundary lands in both bands.
			float lo = entry.MinY + sizeY * i / n - BandOverlap, hi = entry.MinY + sizeY * (i + 1) / n + BandOverlap;
			bands[i] = Members(curves, lo, hi, false);

			lo = entry.MinX + sizeX * i / n - BandOverlap; hi = entry.MinX + sizeX * (i + 1) / n + BandOverlap;
			bands[n + i] = Members(curves, lo, hi, true);
		}

		// Step 3: band data alloc
		entry.BandBase = BandSlots;
		// The total slot count is headers plus all member entries. A curve can appear in several
		// bands, so this can be more than the curve count.
		int slotCount = n * 2 + bands.Sum(l => l.Count);
		EnsureBands(entry.BandBase + slotCount);

		int cursor = entry.BandBase + n * 2;
		for (int i = 0; i < n * 2; i++)
		{
			// Band header: (member count, offset of the member list)
			_bands[(entry.BandBase + i) * 2] = bands[i].Count;
			// The offset is an absolute slot index in the band buffer, not one relative to
			// BandBase.
			_bands[(entry.BandBase + i) * 2 + 1] = cursor;

			// Member list: the curve slot of each member
			foreach (int k in bands[i])
			{
				// Stores the absolute curve slot, found as the glyph's first slot plus two per
				// curve index.
				_bands[cursor * 2] = slot + k * 2; _bands[cursor * 2 + 1] = 0;
				cursor++;
			}
		}
		// Same as before, the number of active data slots
		BandSlots = cursor;

		return entry;
	}

	/// <summary>
	/// Given lo/hi (lower and upper coordinate bounds), collect the indices of
	/// the curves that overlap the band, skipping degenerate ones, sorted by
	/// MaxX/MaxY descending.
	/// </summary>
	static List<int> Members(IReadOnlyList<QuadCurve> curves, float lo, float hi, bool vertical)
	{
		var members = new List<int>();
		for (int i = 0; i < curves.Count; i++)
		{
			var c = curves[i];
			float min = vertical ? c.MinX : c.MinY, max = vertical ? c.MaxX : c.MaxY;
			// Curves that are flat along the band's cross axis are skipped. Straight edges that
			// run along the band never cross it, so they add no coverage.
			if (max < lo || min > hi || max - min < 1e-7f) continue;
			members.Add(i);
		}
		// Sort MaxX/MaxY descending for the fragment shader
		members.Sort((a, b) => vertical ? curves[b].MaxY.CompareTo(curves[a].MaxY) : curves[b].MaxX.CompareTo(curves[a].MaxX));
		return members;
	}

	/// <summary>
	/// Grows by at least doubling, so repeated appends cost amortized linear time.
	/// </summary>
	void EnsureCurves(int slots)  { if (slots * 4 > _curves.Length) Array.Resize(ref _curves, Math.Max(slots * 4, _curves.Length * 2)); }
	void EnsureBands(int slots) { if (slots * 2 > _bands.Length)  Array.Resize(ref _bands,  Math.Max(slots * 2, _bands.Length * 2)); }

	/// <summary>Color glyph encoding using HarfBuzz's GlyphLayer.</summary>
	static unsafe GlyphLayer[]? ColorLayers(FontInstance font, ushort glyph)
	{
		nint face = font.File.Face.Handle;
		uint count = 0;
		// The first call returns the total number of layers.
		// See https://harfbuzz.github.io/harfbuzz-hb-ot-color.html#hb-ot-color-glyph-get-layers
		uint total = hb_ot_color_glyph_get_layers(face, glyph, 0, &count, null);
		// Zero layers means this is not a COLRv0 glyph, so the caller falls back to the outline.
		if (total == 0) return null;

		var records = new LayerRecord[total];
		// The second call is given the capacity in count, and count is then updated to the number
		// actually written, which the layer loop uses.
		count = total;
		fixed (LayerRecord* p = records)
		{
			hb_ot_color_glyph_get_layers(face, glyph, 0, &count, p);
		}
		// COLRv0 layer colors are indices into the palette.
		uint all = 0;
		uint colorCount = hb_ot_color_palette_get_colors(face, 0, 0, &all, null);
		uint[] colors = new uint[colorCount];
		all = colorCount;
		if (colorCount > 0)
		{
			fixed (uint* c = colors)
				hb_ot_color_palette_get_colors(face, 0, 0, &all, c);
		}

		var layers = new GlyphLayer[count];
		for (int i = 0; i < count; i++)
		{
			uint ci = records[i].ColorIndex;
			uint? argb = null;
			// 0xFFFF is the foreground color; hb_color_t BGRA -> ARGB
			if (ci != 0xFFFF && ci < (uint)colors.Length)
			{
				uint color = colors[ci];
				// Example: hb_color_t 0x11223344 (B, G, R, A) becomes ARGB 0x44332211.
				argb = (color & 0xFF) << 24 | ((color >> 8) & 0xFF) << 16 | ((color >> 16) & 0xFF) << 8 | (color >> 24);
			}
			layers[i] = new((ushort)records[i].Glyph, argb);
		}
		return layers;
	}
}
