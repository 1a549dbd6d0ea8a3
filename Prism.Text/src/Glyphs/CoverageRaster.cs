using System.Numerics;

namespace Prism.Text.Glyphs;

/// <summary>
/// Anti-aliased polygon coverage for COLRv1 clips. HarfBuzz doesn't rasterize clips itself –
/// its clip callbacks only name a glyph or a rectangle, and we have to produce per-pixel
/// clip coverage as float32 for compositing. <b>Non-zero</b> winding: an outer contour and an
/// inner contour of the same orientation fill, while an inner contour of the opposite orientation
/// leaves a hole, as for counters like 'o' and 'O'.
/// </summary>
internal sealed class CoverageRaster
{
    /// <summary>
    /// Sixteen sample rows per pixel give vertical anti-aliasing; horizontal coverage is exact span
    /// overlap.
    /// </summary>
    private const int SubRows = 16;
    private const float FlattenTolerance = 0.2f;

    private readonly int _width;
    private readonly int _height;

    private readonly List<(Vector2 A, Vector2 B)> _edges;

    public CoverageRaster(int width, int height)
    {
        _width = width;
        _height = height;
        _edges = [];
    }

    /// <remarks>Line from p0 to p1.</remarks>
    public void Line(Vector2 p0, Vector2 p1)
    {
        // Horizontal edges add no crossings. Non-finite points are dropped, which keeps NaN out of
        // the crossing maths.
        if (p0.Y == p1.Y || !float.IsFinite(p0.X + p0.Y + p1.X + p1.Y)) return;
        _edges.Add((p0, p1));
    }
    public void Quadratic(Vector2 p0, Vector2 p1, Vector2 p2)
    {
        // |p0 - 2p1 + p2| bounds the curve's deviation from its chord. Segments grow with the
        // square root of that bound so each piece stays within the tolerance, capped at 64.
        float error = (p0 - 2 * p1 + p2).Length();
        int segments = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(error / (4 * FlattenTolerance))), 1, 64);
        Vector2 prev = p0;
        for (int i = 1; i <= segments; i++)
        {
            float t = (float)i / segments, omt = 1 - t;
            Vector2 next = omt * omt * p0 + 2 * omt * t * p1 + t * t * p2;
            Line(prev, next);
            prev = next;
        }
    }

    public float[] Resolve()
    {
        float[] coverage = new float[_width * _height];
        if (_edges.Count == 0) return coverage;

        //bucket edges by the row where they start, so each row only carries live ones
        var enteringRow = new List<int>[_height];
        foreach ((int Index, (Vector2 A, Vector2 B) Edge) in _edges.Index())
        {
            float lo = MathF.Min(Edge.A.Y, Edge.B.Y), hi = MathF.Max(Edge.A.Y, Edge.B.Y);
            // Edges wholly above or below the surface are skipped; edges starting above it enter
            // at row 0.
            if (hi <= 0 || lo >= _height) continue;
            (enteringRow[Math.Clamp((int)MathF.Floor(lo), 0, _height - 1)] ??= []).Add(Index);
        }

        List<int> active = [];

        List<(float X, int Dir)> xings = [];
        for (int row = 0; row < _height; row++)
        {
            // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
            if (enteringRow[row] is {} entering) active.AddRange(entering);

            int rowOffset = row * _width;
            for (int sub = 0; sub < SubRows; sub++)
            {
                float y = row + (sub + 0.5f) / SubRows;
                xings.Clear();

                for (int i = active.Count - 1; i >= 0; i--)
                {
                    (Vector2 a, Vector2 b) = _edges[active[i]];
                    float lo = MathF.Min(a.Y, b.Y), hi = MathF.Max(a.Y, b.Y);
                    if (hi <= y)
                    {
                        // An edge is dropped only after the last sub-row of a row it has finished,
                        // so it still serves earlier sub-rows.
                        if (hi <= row + 1 && sub == SubRows - 1) active.RemoveAt(i);
                        continue;
                    }

                    if (lo > y) continue;

                    float x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    xings.Add((x, b.Y > a.Y ? 1 : -1));
                }

                // A single crossing cannot close a span.
                if (xings.Count < 2) continue;

                xings.Sort((p, q) => p.X.CompareTo(q.X));

                int wind = 0;
                float start = 0;

                foreach ((float x, int dir) in xings)
                {
                    int before = wind;
                    wind += dir;
                    // Non-zero rule: a span opens when the winding leaves zero and closes when it
                    // returns to zero.
                    if (before == 0 && wind != 0) start = x;
                    else if (before != 0 && wind == 0) AddSpan(coverage, rowOffset, start, x, 1f / SubRows);
                }
            }
        }

        // Overlapping spans or contours can sum above 1, so coverage is clamped.
        for (int i = 0; i < coverage.Length; i++) coverage[i] = MathF.Min(1, coverage[i]);
        return coverage;
    }

    /// <summary>
    /// Adds the fractional pixel overlap of [x0, x1). For example, with x0 = 1.25 and x1 = 3.5,
    /// pixel 1 gets 0.75w, pixel 2 gets w, and pixel 3 gets 0.5w.
    /// </summary>
    private void AddSpan(float[] coverage, int rowOffset, float x0, float x1, float weight)
    {
        x0 = Math.Clamp(x0, 0, _width);
        x1 = Math.Clamp(x1, 0, _width);
        if (x1 <= x0) return;
        int first = (int)MathF.Floor(x0), last = Math.Min((int)MathF.Ceiling(x1) - 1, _width - 1);
        //contribution = overlap length, so the leftmost & rightmost pixels get it clipped down
        if (first == last) { coverage[rowOffset + first] += (x1 - x0) * weight; return; }
        coverage[rowOffset + first] += (first + 1 - x0) * weight;
        for (int x = first + 1; x < last; x++) coverage[rowOffset + x] += weight;
        coverage[rowOffset + last] += (x1 - last) * weight;
    }
}
