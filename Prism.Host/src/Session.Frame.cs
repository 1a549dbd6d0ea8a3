using System.Diagnostics;
using System.Numerics;
using Prism.Host.Native;
using Prism.Text.Glyphs;
using Prism.UI;

namespace Prism.Host;

internal sealed partial class Session
{
    // Where a segment's quads are converted to, grown when one doesn't fit.
    QuadInstance[] _scratch = new QuadInstance[256];
    // What a segment converted this frame and not kept holds, valid until the next segment is converted.
    readonly ConvertedSegment _unkept = new();

    /// <summary>One frame: the engine's commands and input in; the UI laid out and painted, its quads, root ranges, events,
    /// flags, cursor and caret out. Returns the number of quads written.</summary>
    internal unsafe int Frame(FrameArgs* frame)
    {
        if (frame->Size < sizeof(FrameArgs)) throw new InvalidOperationException($"frame args of {frame->Size} bytes, {sizeof(FrameArgs)} expected");
        var started = Stopwatch.GetTimestamp();
        _mouseRoot = frame->MouseRoot; _keyRoot = frame->KeyRoot;
        QuadWriter.Time = frame->Time;
        Apply(new ReadOnlySpan<byte>(frame->Commands, frame->CommandBytes));
        // Game fonts that arrived, or a changed glyph override or emoji family, change the fonts text is drawn with.
        var fontsArrived = _text?.AddArrivedFonts() ?? false;
        if (fontsArrived || _glyphOverridesChanged)
        {
            foreach (var r in _roots) FontsChanged(r.Root);
            _glyphOverridesChanged = false;
        }
        ProcessInput(new ReadOnlySpan<InputRecord>(frame->Inputs, frame->InputCount), frame->InputFlags);
        // The engine's IME composition goes to the focused text input.
        var entry = FocusedEntry();
        var composition = frame->Composition is not null && frame->CompositionLength > 0 ? new string((char*)frame->Composition, 0, frame->CompositionLength) : null;
        if (entry is not null && (entry.Composition != composition || entry.CompositionCaret != frame->CompositionCaret))
        {
            entry.Composition = composition;
            entry.CompositionCaret = frame->CompositionCaret;
        }

        SortRoots();
        var order = _drawOrder;
        var screen = new Vector2(frame->ScreenWidth, frame->ScreenHeight);
        long layoutTicks = 0, paintTicks = 0;
        foreach (var r in order)
        {
            var laying = Stopwatch.GetTimestamp();
            var size = r.IsWorld ? r.WorldSize : r.ScreenSize ?? screen;
            r.Root.Layout(size, size.Y);
            var painting = Stopwatch.GetTimestamp();
            r.Root.Paint(r.DrawList);
            DrawInspectorHighlight(r);
            layoutTicks += painting - laying;
            paintTicks += Stopwatch.GetTimestamp() - painting;
        }
        ReportPaintSizes();
        ImagesChanged();
        _paintFrame++;

        // Each root's segments in draw order, whole segments while they fit; the need is counted either way.
        var glyphs = _text?.Glyphs;
        var quads = frame->Quads is null ? [] : new Span<QuadInstance>(frame->Quads, frame->QuadCapacity);
        var ranges = frame->Ranges is null ? [] : new Span<RootRange>(frame->Ranges, frame->RangeCapacity);
        int count = 0, needed = 0, skipped = 0, glyphQuads = 0, rangeCount = 0;
        var full = false;
        foreach (var r in order)
        {
            var first = count;
            foreach (var segment in r.DrawList.Segments)
            {
                var converted = Converted(segment, glyphs);
                needed += converted.Needed; skipped += converted.Skipped; glyphQuads += converted.GlyphQuads;
                full |= count + converted.Count > quads.Length;
                if (full) continue;
                converted.Instances.AsSpan(0, converted.Count).CopyTo(quads[count..]);
                count += converted.Count;
            }
            if (rangeCount < ranges.Length)
                ranges[rangeCount++] = new RootRange { Id = r.Id, First = first, Count = count - first, Flags = Flags(r, count > first) };
        }
        // The ramps and glyph texels the quads above use reach the engine before it draws them.
        _gradients.Flush(_images.Upload);
        var texting = Stopwatch.GetTimestamp();
        _text?.SendGlyphData(Exports.GlyphData);
        frame->TextMs = Ms(Stopwatch.GetTimestamp() - texting);

        // Events go out when they fit; otherwise they wait for a frame with room, the engine told how much it needs.
        _events.End();
        frame->EventsNeeded = _events.Length;
        frame->EventBytes = 0;
        if (frame->Events is not null && _events.Length <= frame->EventCapacity)
        {
            _events.Bytes.CopyTo(new Span<byte>(frame->Events, frame->EventCapacity));
            frame->EventBytes = _events.Length;
            _events.Clear();
        }
        frame->OutFlags = OutFlags();
        frame->Cursor = CursorCode();
        var caret = entry?.CaretRect ?? default;
        (frame->CaretX, frame->CaretY, frame->CaretHeight) = (caret.X, caret.Y, caret.Height);
        (frame->QuadCount, frame->QuadsNeeded, frame->QuadsSkipped, frame->GlyphQuads) = (count, needed, skipped, glyphQuads);
        frame->RangeCount = rangeCount;
        frame->PanelCount = _panels.Count;
        (frame->LayoutMs, frame->PaintMs) = (Ms(layoutTicks), Ms(paintTicks));
        frame->ManagedMs = Ms(Stopwatch.GetTimestamp() - started);
        return count;
    }

    static float Ms(long ticks) => (float)(ticks * 1000.0 / Stopwatch.Frequency);

    static RootFlags Flags(RootEntry r, bool draws) =>
        (r.Layer == PopupLayer ? RootFlags.Popup : 0) | (r.IsWorld ? RootFlags.World : 0) | (r.IsOverlay ? RootFlags.Overlay : 0)
        | (Displays(r.Root) ? RootFlags.Displays : 0) | (draws ? RootFlags.Draws : 0);

    /// <summary>A segment's quads for the renderer: those kept from an earlier frame while nothing they came from can have
    /// changed, else converted now, and kept when every quad is unchanging.</summary>
    ConvertedSegment Converted(UiPaintSegment segment, GlyphCache? glyphs)
    {
        if (segment.Cache.RendererState is ConvertedSegment kept && kept.Version == segment.Version && kept.Glyphs == glyphs
            && kept.Generation == (glyphs?.Generation ?? 0))
            return kept;
        int count = 0, needed = 0, skipped = 0, glyphQuads = 0;
        var unchanging = true;
        foreach (ref readonly var q in segment.Quads)
        {
            if (!QuadWriter.Supports(q.Mode, glyphs!)) { skipped++; continue; }
            unchanging &= Unchanging(q, glyphs);
            var written = QuadWriter.Write(q, _scratch.AsSpan(count), glyphs!, out var instances, _gradients);
            if (written < instances && count + instances > _scratch.Length)
            {
                Array.Resize(ref _scratch, Math.Max(_scratch.Length * 2, count + instances));
                written = QuadWriter.Write(q, _scratch.AsSpan(count), glyphs!, out instances, _gradients);
            }
            count += written; needed += instances;
            if (q.Mode == UiQuadMode.Glyph) glyphQuads++;
        }
        if (unchanging)
        {
            KeepConverted(segment, glyphs, _scratch.AsSpan(0, count), needed, skipped, glyphQuads);
            return (ConvertedSegment)segment.Cache.RendererState!;
        }
        segment.Cache.RendererState = null;
        (_unkept.Instances, _unkept.Count, _unkept.Needed, _unkept.Skipped, _unkept.GlyphQuads) = (_scratch, count, needed, skipped, glyphQuads);
        return _unkept;
    }
}
