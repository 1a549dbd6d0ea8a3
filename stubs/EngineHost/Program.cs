// Stand-in for the engine (InterfaceSystem and the game): one short scene through Prism.Host's exports.
namespace EngineHost;

public static class Program
{
    public static int Main()
    {
        int started = Calls.Initialize(Engine.Api());
        Console.WriteLine($"Initialize: {started}{(started < 0 ? " " + Calls.LastError().Split('\n')[0] : "")}");
        if (started < 0) return 1;

        // A small UI at scale 1, so the game's units are pixels.
        var ui = new Commands().CreateRoot(1).SetRootOptions(1, 0, 1f).SetStyle(1, "flex-direction", "column")
            .CreatePanel(2, 1, "Label").SetText(2, "Hello, Prism")
            .CreatePanel(3, 1, "Button").SetText(3, "Play")
            .CreatePanel(4, 1, "TextEntry").SetProperty(4, "placeholder", "Name")
            .CreatePanel(5, 1, "Panel").SetInlineStyle(5, "width: 200px; height: 60px; background-color: #3050a0; border: 2px solid white; border-radius: 8px; box-shadow: 0 4px 8px black")
            .CreatePanel(6, 1, "Panel").SetInlineStyle(6, "width: 200px; height: 20px; background-image: linear-gradient(to right, red, blue)")
            .CreatePanel(7, 1, "InputGlyph").SetProperty(7, "key", "A");
        Print("UI", Calls.Frame(ui.ToArray(), time: 0));

        // A click in the middle of the button, then typing into the entry. Queries: 2 bounds, 3 value, 4 focused.
        float[] bounds = Array.ConvertAll((Calls.Query(2, 3) ?? "0 0 0 0").Split(' '), s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
        (int x, int y) = ((int) (bounds[0] + bounds[2] / 2), (int) (bounds[1] + bounds[3] / 2));
        Print("click", Calls.Frame([], [Inputs.Cursor(x, y), Inputs.Button(0, true), Inputs.Button(0, false)], time: 0.1));
        // Key codes are the engine's: 11 is A, 64 is Enter.
        Print("typing", Calls.Frame(new Commands().Focus(4).ToArray(),
            [Inputs.Key(11, true), Inputs.Char('A'), Inputs.Key(11, false), .. "da".Select(c => Inputs.Char(c)), Inputs.Key(64, true)], time: 0.2));
        Console.WriteLine($"Query: button bounds {string.Join(" ", bounds)}; entry value \"{Calls.Query(3, 4)}\"; focused {Calls.Query(4, 0)}");

        const string Markup = """
            <root>
                <label class="title">Hello &amp; welcome</label>
                <button @click="OnPlay" text="{{ upper(name) .. '!' }}" />
            </root>
            """;
        byte[]? program = Calls.CompileMarkup(Markup, "scene");
        Console.WriteLine(program is null
            ? $"CompileMarkup: error {Calls.LastError()}"
            : $"CompileMarkup: {program.Length} bytes, {System.Text.Encoding.ASCII.GetString(program, 0, 4)}");

        Calls.Shutdown();
        Console.WriteLine($"Shutdown; Query after it: {Calls.Query(4, 0) ?? "none"} ({Calls.LastError().Split('\n')[0]})");
        return 0;
    }

    static void Print(string step, FrameResult frame)
    {
        Console.WriteLine($"Frame ({step}): {frame.Result}, {frame.Quads.Length} quads, {frame.Args.GlyphQuads} glyph quads, {Engine.Textures.Count} textures, {Engine.GlyphUploads.Count} glyph uploads");
        foreach (var range in frame.Ranges) Console.WriteLine($"  root {range.Id}: quads {range.First}..{range.First + range.Count - 1}, {range.Flags}");
        foreach (var quad in frame.Quads.DistinctBy(q => q.Xform1.Z)) Console.WriteLine($"  quad {quad.Rect} mode {quad.Xform1.Z} colour {quad.Color:X8}");
        foreach (var e in frame.Events) Console.WriteLine($"  event {e}");
    }
}
