/*
 * Drives the host's exported entry points through Calls, with the API table that Engine builds,
 * and checks the results and the text of Calls.LastError. The tests cover starting, restarting and
 * shutting a session, refusing a mismatched table, copying the last error into a short buffer, and
 * compiling markup. The class belongs to the "Exports" collection, which turns off parallel runs
 * because Exports keeps its state in statics. So each test starts or shuts the session itself
 * before it asserts anything.
 */
using System.Diagnostics;
using System.Text;
using EngineHost;
using Prism.Host.Native;

namespace Prism.Tests.Host;

[Collection("Exports")]
public class ExportsTests
{
    const string Markup = "<root>\n  <label text=\"{{ name }}\" />\n</root>";

    [Fact]
    public void InitializeStartsASession()
    {
        // Version lines logged by earlier tests are counted first, so the assertion sees exactly
        // one new line from this start.
        int versions = Engine.Log.Count(l => l.Text.StartsWith("Prism.Host "));
        Assert.Equal(0, Calls.Initialize(Engine.Api()));
        Assert.Equal(versions + 1, Engine.Log.Count(l => l.Text.StartsWith("Prism.Host ") && l.Text.Contains(" on .NET ")));
        // The bundled fonts load on the first start of the process.
        Assert.Contains(Engine.Log, l => l.Text.Contains("font families (Inter"));
    }

    [Theory]
    [InlineData(25u, 0)]
    [InlineData(26u, 8)]
    public void InitializeRefusesAnotherTable(uint version, int shortBy)
    {
        // Both rows are refused: version 25 with a full-size table, and version 26 with a table 8
        // bytes short. Either a wrong version or a wrong size is enough, and the message names
        // v26.
        var api = Engine.Api();
        api.Version = version;
        api.Size -= (uint) shortBy;
        Assert.Equal(-1, Calls.Initialize(api));
        Assert.Contains("native API mismatch (managed expects v26)", Calls.LastError());
    }

    [Fact]
    public void InitializeAgainReplacesTheSession()
    {
        Calls.Initialize(Engine.Api());
        Calls.Frame(new Commands().CreateRoot(1).CreatePanel(2, 1, "Label").ToArray());
        Assert.NotNull(Calls.Query(2, 2));
        // After the second Initialize, panel 2 from the first session is gone, so the same query
        // that found it now returns null.
        Calls.Initialize(Engine.Api());
        Assert.Null(Calls.Query(2, 2));
    }

    [Fact]
    public void ShutdownLeavesNothingToCall()
    {
        Calls.Initialize(Engine.Api());
        Calls.Shutdown();
        Assert.Equal(-1, Calls.Frame([]).Result);
        Assert.Contains("not initialized", Calls.LastError());
        Assert.Equal(-1, Calls.Query(2, 1, "", null));
        Assert.Contains("not initialized", Calls.LastError());
    }

    [Fact]
    public void CopyLastErrorCutsAndTerminates()
    {
        // Shutting down first makes the next Query fail, which leaves a known error to copy.
        Calls.Shutdown();
        Calls.Query(2, 1, "", null);
        byte[] full = Encoding.UTF8.GetBytes(Calls.LastError());
        var buffer = Enumerable.Repeat((byte) 0xFF, 8).ToArray();
        // The return value is the full length, not what fit. For example, a 30-byte message copies
        // 7 bytes and then a 0 into the 8-byte buffer, and the 0xFF fill shows nothing was written
        // past it.
        Assert.Equal(full.Length, Calls.LastError(buffer));
        Assert.Equal([.. full[..7], 0], buffer);
    }

    [Fact]
    public void CompileMarkupProbesCopiesAndCaches()
    {
        // A null buffer only probes for the length. A buffer one byte short gets nothing written
        // (it stays all zero) but reports the same length.
        int length = Calls.CompileMarkup(Markup, "scene", null);
        var small = new byte[length - 1];
        Assert.Equal(length, Calls.CompileMarkup(Markup, "scene", small));
        Assert.All(small, b => Assert.Equal(0, b));
        byte[] program = Calls.CompileMarkup(Markup, "scene")!;
        Assert.Equal("PMK1", Encoding.ASCII.GetString(program, 0, 4));
        // A second compile of the same markup gives the same bytes.
        Assert.Equal(program, Calls.CompileMarkup(Markup, "scene"));
    }

    [Fact]
    public void CompileMarkupErrorIsTheBareMessage()
    {
        Assert.Equal(-1, Calls.CompileMarkup("<root>\n  <label>", "scene", null));
        // The message is the source name and line plus the error, with no prefix.
        Assert.Equal("scene:2: <label> is never closed", Calls.LastError());
    }

    [Fact]
    public void ProgramExitsZero()
    {
        // Runs the built host as its own dotnet process from the test output folder, expecting a
        // clean exit.
        using var process = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Prism.Host.dll"));
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
