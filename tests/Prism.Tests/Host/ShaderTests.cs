/*
 * Tests shader loading end to end through the exported calls, then each piece on its own: the .vcs
 * reader, the LZMA decoder, the .vmt parser and ShaderLibrary's resolution of parameters. Data
 * finds test files beside this source file, and Game reads from the test game folder or gives
 * null. Draw points the engine at that folder, creates two ScreenSpace panels with the same
 * properties, and keeps only the screen-space instances of one frame drawn at time 2.5. The unit
 * tests build a ShaderLibrary whose ReadFile hook reads game files and can record which paths were
 * asked for.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using EngineHost;
using Prism.Host;
using Prism.Host.Native;
using Prism.Host.Shaders;
using Prism.UI;

namespace Prism.Tests.Host;

// In the Exports collection as a whole: the unit tests below log through the sink the Exports tests read.
[Collection("Exports")]
public class ShaderTests : IDisposable
{
    /// <summary>
    /// Saved at construction and restored in Dispose, because Draw changes the engine-wide game
    /// folder.
    /// </summary>
    readonly string _gameFolder = Engine.GameFolder;

    public void Dispose() => Engine.GameFolder = _gameFolder;

    /// <summary>
    /// CallerFilePath makes the path relative to this source file's folder, whatever the working
    /// directory.
    /// </summary>
    static string Data(string name, [CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file)!, "../Data/Shaders", name);

    static byte[]? Game(string path) => File.Exists(Data("game/" + path)) ? File.ReadAllBytes(Data("game/" + path)) : null;

    /// <summary>Starts a session over the test game folder and draws two 100x50 ScreenSpace panels (2 and 3) of these
    /// `key=value` properties after <paramref name="commands"/>; the shader instances drawn.</summary>
    static QuadInstance[] Draw(Commands commands, string properties)
    {
        Engine.GameFolder = Data("game");
        // Initialize answers 0 on success; it runs after GameFolder is set, so the session reads
        // the test game.
        Assert.Equal(0, Calls.Initialize(Engine.Api()));
        commands.CreateRoot(1);
        foreach (uint id in (uint[])[2, 3])
        {
            commands.CreatePanel(id, 1, "ScreenSpace").SetStyle(id, "width", "100px").SetStyle(id, "height", "50px");
            // Each line is split at its first '=', so a value may itself contain '='.
            foreach (var line in properties.Split('\n'))
                commands.SetProperty(id, line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
        }
        // The time of 2.5 appears as the time constant in the assertions below.
        return Calls.Frame(commands.ToArray(), time: 2.5).Quads
            .Where(q => q.Xform1.Z is QuadWriter.ModeScreenSpace or QuadWriter.ModeScreenSpaceData).ToArray();
    }

    [Fact]
    public void RegisteredShader_DrawsItsProgram_Textures_Constants_AndTime()
    {
        // glow is registered with its program, two textures and c1; the panels pick it by name and
        // add c2_y.
        var q = Draw(new Commands().RegisterShader("glow", "pixshader=prism_test_ps20\nbasetexture=materials/prism/noise.vtf\ntexture1=backdrop\nc1=1 2 3 4"),
            "shader=glow\nc2_y=5");
        // The program is read and created once for both panels, from the file's bytecode.
        var (program, code) = Engine.Shaders.Single();
        // The bytecode handed to the engine equals what VcsFile reads from the .vcs file.
        Assert.Equal(VcsFile.Bytecode(Game("shaders/fxc/prism_test_ps20.vcs")!, out _, out _), code);
        // Three instances per panel: program, data and one constant instance.
        Assert.Equal(6, q.Length);
        // q[3] begins panel 3; its constant instance packs three constants, with slots 0, 1 and 2
        // a byte each in BorderRight.
        Assert.Equal(((uint)program, 2f, 3u, 0x020100u), (q[3].BorderLeft, q[4].Xform1.X, q[5].Color, q[5].BorderRight));
        // The base texture, noise.vtf, loads as a texture 2 pixels wide.
        Assert.Equal(2, Engine.Textures[(int)q[0].BorderTop].Width);
        // Slot 0 holds the time 2.5 because no c0 is set; c1 and c2 follow in Xform0 and Clip.
        Assert.Equal((new Vector4(2.5f, 0, 0, 0), new Vector4(1, 2, 3, 4), new Vector4(0, 5, 0, 0)), (q[2].Rect, q[2].Xform0, q[2].Clip));
    }

    [Fact]
    public void MaterialShader_Draws()
    {
        var q = Draw(new Commands(), "material=prism/panel");
        // Time and c0 (both register 0), c1, c4, c5 from the .vmt; its $texture1 _rt_FullFrameFB is the backdrop.
        Assert.Equal((1u, 2f, 5u, 0x04010000u, 5u), (q[0].BorderLeft, q[1].Xform1.X, q[2].Color, q[2].BorderRight, q[2].BorderBottom));
        Assert.Equal(2, Engine.Textures[(int)q[0].BorderTop].Width);
    }

    [Theory]
    [InlineData("pixshader=prism_test_vs20", "shaders/fxc/prism_test_vs20.vcs is a vertex shader")]
    [InlineData("pixshader=missing", "shaders/fxc/missing.vcs wasn't found")]
    [InlineData("pixshader=../up", "\"../up\" isn't a shader name")]
    [InlineData("shader=nothing", "no shader \"nothing\" is registered")]
    public void FaultyShader_IsLoggedOnce_AndDrawsNothing(string properties, string message)
    {
        // Counted beforehand so that log lines from earlier tests don't matter.
        int logged = Engine.Log.Count(l => l.Text.Contains(message));
        Assert.Empty(Draw(new Commands(), properties));
        // Both panels draw with the same fault, yet the message is logged only once more.
        Assert.Equal(logged + 1, Engine.Log.Count(l => l.Text.Contains(message)));
        // No program is created for a faulty shader.
        Assert.Empty(Engine.Shaders);
    }

    [Fact]
    public void Shutdown_ReleasesThePrograms()
    {
        Draw(new Commands(), "pixshader=prism_test_ps20");
        // Shutdown releases the one program that was created, id 1.
        Calls.Shutdown();
        Assert.Empty(Engine.Shaders);
        Assert.Equal(1, Engine.ReleasedShaders[^1]);
    }

    [Theory]
    [InlineData(0, 0, "ps_2_0")] // a stored block's first record
    [InlineData(0, 1, "ps_2_x")] // its second record
    [InlineData(1, 0, "ps_3_0")] // a duplicate of 2 (its first pair), an LZMA block
    [InlineData(3, 0, "no static combo 3")] // 3 -> 1 isn't followed on to 2
    [InlineData(0, 2, "no dynamic combo 2 in static combo 0")]
    public void Vcs_FindsCombos(int staticCombo, int dynamicCombo, string expected)
    {
        var code = VcsFile.Bytecode(File.ReadAllBytes(Data("combos.vcs")), out string error, out _, staticCombo, dynamicCombo);
        // Whichever applies, the error or the decoded code's shader model must end with the
        // expected text.
        Assert.EndsWith(expected, code is null ? error : VcsFile.Model(code));
    }

    // combos.vcs: version at 0, directory entries at 20, combo 0's offset at 32, duplicate count at 52; combo 0 at 80
    // (a stored block's size word, record length at 88, ps_2_0 code at 92 ending at 108); combo 2's LZMA block at 148
    // (unpacked size at 152, packed size at 156, packed data at 165).
    [Theory]
    [InlineData(0, 5u, "shader file version 5")]
    [InlineData(0, 7u, "not a shader file")]
    [InlineData(-1, 0u, "(too short)")]
    [InlineData(20, 1000u, "(header)")]
    [InlineData(52, 1000u, "(duplicates)")]
    [InlineData(32, 52u, "(combo offsets)")]
    [InlineData(80, 0x80001000u, "(block size)")]
    [InlineData(80, 0xC0000038u, "unsupported shader file packing")]
    [InlineData(88, 0x7FFFFFFFu, "(combo record)")]
    [InlineData(92, 0xFFFF0100u, "unsupported shader model")]
    [InlineData(108, 0u, "(no end token)")]
    [InlineData(148, 0u, "(LZMA header)")]
    [InlineData(152, 0x01000000u, "unpacks to more than 8 MB")]
    [InlineData(156, 0x7FFFFFFFu, "(LZMA sizes)")]
    [InlineData(165, 1u, "(LZMA data)")]
    public void Vcs_RejectsBadFiles(int offset, uint value, string error)
    {
        var file = File.ReadAllBytes(Data("combos.vcs"));
        // A negative offset truncates the file to 20 bytes instead of patching a word.
        if (offset < 0) file = file[..20];
        else BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(offset), value);
        // Faults at 148 and beyond lie in combo 2's LZMA block, so combo 2 is asked for; all the
        // others ask for combo 0.
        Assert.Null(VcsFile.Bytecode(file, out string reason, out _, offset >= 148 ? 2 : 0));
        Assert.Contains(error, reason);
    }

    /// <summary>The text packed in text.lzma (.lzma "alone": 5 property bytes, an 8-byte size, the packed data).</summary>
    static byte[] Text()
    {
        // The text comes from a fixed linear congruential sequence, so only the packed file is
        // stored and the expected text is rebuilt here.
        string[] words = ["alpha", "beta", "gamma", "delta", "epsilon", "zeta", "eta", "theta"];
        long x = 1;
        return System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 300).Select(_ =>
        {
            // After the mask x stays below 2^31, so x * 1103515245 stays below 2^62 and fits in a
            // long.
            x = (x * 1103515245 + 12345) & 0x7FFFFFFF;
            // Bits 16 and up pick one of the eight words, and x % 10 adds a digit.
            return $"{words[(x >> 16) % 8]}{x % 10} ";
        })));
    }

    [Theory]
    [InlineData("")]
    [InlineData("truncated")]
    [InlineData("first byte")] // the range coder's first byte must be 0
    [InlineData("longer")] // the end marker comes before the size asked for
    [InlineData("properties")]
    public void Lzma_DecodesOnlyWholeStreams(string fault)
    {
        var file = File.ReadAllBytes(Data("text.lzma"));
        // The file's own 8-byte size field is skipped, and the expected length is passed to Decode
        // instead.
        byte[] text = Text(), properties = file[..5], packed = file[13..];
        // Half the packed data cannot yield the whole text.
        if (fault == "truncated") packed = packed[..(packed.Length / 2)];
        if (fault == "first byte") packed[0] = 1;
        // 225 is out of range, since a valid LZMA properties byte is below 9 * 5 * 5 = 225.
        if (fault == "properties") properties[0] = 225;
        // For "longer", one byte more is asked for than the stream holds.
        var decoded = Lzma.Decode(properties, packed, text.Length + (fault == "longer" ? 1 : 0));
        // Only the untouched stream decodes; every fault gives null rather than partial output.
        Assert.Equal(fault == "" ? text : null, decoded);
    }

    [Fact]
    public void Vmt_ReadsParameters_SkipsNestedBlocksAndConditionals()
    {
        // The reason is ignored because this file must parse.
        var material = VmtFile.Parse(Game("materials/prism/panel.vmt")!, out _)!;
        Assert.Equal(("screenspace_general", true), (material.Shader, material.HasProxies));
        // Only top-level $ keys remain, sorted here for the comparison; nested blocks and
        // conditional keys are skipped.
        Assert.Equal(["$additive", "$alpha_blend", "$basetexture", "$c0_y", "$c1_x", "$c4_x", "$c5_x", "$pixshader", "$texture1"], material.Params.Keys.Order());
        // Values stay as the text written, including the backslash in the texture path.
        Assert.Equal(("3", "0.5", "prism\\noise"), (material.Params["$c0_y"], material.Params["$c1_x"], material.Params["$basetexture"]));
    }

    [Theory]
    [InlineData("", "not a material")]
    [InlineData("s { { } }", "a block without a name")]
    [InlineData("s { $a }", "a key without a value")]
    [InlineData("s { $a 1", "the material's block isn't closed")]
    [InlineData("s { p { $a 1 }", "the material's block isn't closed")]
    [InlineData("s { p { $a 1 ", "a nested block isn't closed")]
    [InlineData("s { p {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}} }", "nests too deep")] // 33 blocks below s
    [InlineData("s { p {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}} }", "")]
    [InlineData("s { $a 1 }", "larger than 64 KB")] // padded past the limit
    public void Vmt_ChecksStructureAndLimits(string text, string error)
    {
        // The last case is padded with spaces to one byte over the limit, so only its size is at
        // fault.
        if (error.StartsWith("larger")) text = text.PadRight(VmtFile.MaxBytes + 1);
        var material = VmtFile.Parse(System.Text.Encoding.UTF8.GetBytes(text), out string reason);
        // An empty error marks the one case that must parse, and Contains("") then always holds.
        Assert.Equal(error == "", material is not null);
        Assert.Contains(error, reason);
    }

    /// <summary>
    /// Missing files read as null; when a list is passed, each path asked for is added to it.
    /// </summary>
    static ShaderLibrary Library(List<string>? reads = null) => new() { ReadFile = (_, path) => { reads?.Add(path); return Game(path); } };

    /// <summary>A screen space with the parameters of `key=value` lines, set as the game sets them: as properties.</summary>
    static ScreenSpace Space(string parameters)
    {
        var space = new ScreenSpace();
        // Empty lines are dropped, so a trailing newline does no harm.
        foreach (var line in parameters.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            space.SetProperty(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
        return space;
    }

    /// <summary>
    /// Renders resolved constants as "time" when time is automatic, then " slot:x,y,z,w" for each
    /// constant, in invariant culture so decimals use '.'.
    /// </summary>
    static string Constants(ShaderLibrary.Resolved r) => (r.AutoTime ? "time" : "") + string.Concat(r.Constants.Select(c =>
        FormattableString.Invariant($" {c.Slot}:{c.Value.X},{c.Value.Y},{c.Value.Z},{c.Value.W}")));

    [Fact]
    public void Resolve_DefinitionMaterial_Definition_OwnMaterial_OwnParameters_InRisingPrecedence()
    {
        var reads = new List<string>();
        var library = Library(reads);
        // The definition names its own material and sets c3 through c5.
        library.Define("glow", "material=prism/def\nc3_x=2\nc4_x=2\nc5_x=2\nshader=other");
        // The panel picks the definition, names a second material and sets c5 itself.
        var resolved = library.Resolve(Space("shader=glow\nmaterial=prism/panel\nc5_x=4"));
        // A second resolve over panel.vmt checks that reads are cached.
        library.Resolve(Space("material=prism/panel"));
        Assert.Equal((1, null), (resolved.Program, resolved.Error));
        // The texture sources in order; backdrop stands where panel.vmt names _rt_FullFrameFB, and
        // the fourth source is empty.
        Assert.Equal("game://materials/prism/noise.vtf backdrop game://materials/prism/def.vtf ", string.Join(" ", resolved.Sources[..4]));
        // c3 keeps the definition's 2, c4 takes panel.vmt's 3 over the definition's 2, and c5
        // takes the panel's own 4; c0_y and c1_x come from panel.vmt.
        Assert.Equal("time 0:0,3,0,0 1:0.5,0,0,0 2:1,0,0,0 3:2,0,0,0 4:3,0,0,0 5:4,0,0,0", Constants(resolved));
        // Each material and the program are read once.
        Assert.Equal(["materials/prism/def.vmt", "materials/prism/panel.vmt", "shaders/fxc/prism_test_ps20.vcs"], reads);
    }

    /// <summary>
    /// Setting c0's x component drops the automatic time unless time=on is given, while c0_y alone
    /// keeps it.
    /// </summary>
    [Theory]
    [InlineData("c1=1 2 3 4\nc1_y=9", "time 1:1,9,3,4")] // a component on top of the whole vector
    [InlineData("c10={1,2}\nc3_w=1e40\nc3_y=x\nc2_z=5", "time 2:0,0,5,0 3:0,0,0,0 10:1,2,0,0")] // slots in order; junk is 0
    [InlineData("c0=[1 2]", " 0:1,2,0,0")] // c0 gives up the time
    [InlineData("c0_x=1", " 0:1,0,0,0")]
    [InlineData("c0_y=2", "time 0:0,2,0,0")]
    [InlineData("c0_x=1\ntime=on", "time 0:1,0,0,0")]
    [InlineData("time=off", "")]
    public void Resolve_PacksConstants(string parameters, string expected) =>
        Assert.Equal(expected, Constants(Library().Resolve(Space(parameters))));

    /// <summary>
    /// Blend names match regardless of case, and an unknown name gives 0.
    /// </summary>
    [Theory]
    [InlineData("blend=opaque", 1f)]
    [InlineData("blend=Additive", 2f)]
    [InlineData("blend=premultiplied", 3f)]
    [InlineData("blend=screen", 0f)]
    public void Resolve_NamesTheBlend(string parameters, float blend) => Assert.Equal(blend, Library().Resolve(Space(parameters)).Blend);

    /// <summary>
    /// $alpha_blend wins over $additive, and $alpha_blend_color_overlay gives premultiplied.
    /// </summary>
    [Theory]
    [InlineData("$additive=1", "additive")]
    [InlineData("$additive=1;$alpha_blend=1", "alpha")]
    [InlineData("$alpha_blend_color_overlay=true;$additive=1", "premultiplied")]
    public void Material_FoldsBlendFlags(string flags, string blend) =>
        Assert.Equal(blend, ShaderLibrary.FromMaterial(flags.Split(';').Select(f => f.Split('=')).ToDictionary(f => f[0], f => f[1]))["blend"]);

    [Theory]
    [InlineData("tint=rgba(255, 0, 0, 0.5)", 0f, 0.5f)]
    [InlineData("tint=no colour", 1f, 1f)]
    public void Resolve_ParsesTheTint(string parameters, float green, float alpha)
    {
        var tint = Library().Resolve(Space(parameters)).Tint;
        // A tint that doesn't parse leaves R, G and A at 1.
        Assert.Equal((1f, green, alpha), (tint.R, tint.G, tint.A));
    }

    [Theory]
    [InlineData("material=prism/missing", "materials/prism/missing.vmt wasn't found")]
    [InlineData("material=prism/other", "materials/prism/other.vmt uses unlitgeneric, not screenspace_general")]
    [InlineData("material=../x", "\"../x\" isn't a material path")]
    [InlineData("c1=1", "no pixshader")]
    public void Resolve_ReportsMaterialFaults(string parameters, string error)
    {
        var resolved = Library().Resolve(Space(parameters));
        // A fault leaves Program at 0 with the message in Error.
        Assert.Equal((0, error), (resolved.Program, resolved.Error));
    }
}
