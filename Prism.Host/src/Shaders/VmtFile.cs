using System.Text;

namespace Prism.Host.Shaders;

/// <summary>
/// A material file (<c>.vmt</c>): a KeyValues1 text – the block named for the shader, its parameters (texture paths, colours,
/// flag/float toggles), and possibly nested blocks such as <c>proxies</c>. The reading is pure and defensive throughout – a host
/// never trusts the assets it reads.
/// </summary>
internal static class VmtFile
{
    /// <summary>The largest material file accepted, and the deepest nesting of blocks.</summary>
    public const int MaxBytes = 64 * 1024;
    /// <summary>
    /// Bounds the nested-block depth counted by SkipBlock, not the shader block itself.
    /// </summary>
    private const int MaxDepth = 32;

    /// <summary>The material's shader name (lower-cased), its parameters (keys lower-cased), and whether it has a <c>proxies</c> block.</summary>
    public sealed record Material(string Shader, Dictionary<string, string> Params, bool HasProxies);

    /// <summary>
    /// Reads KeyValues1 text: whitespace-separated tokens; quoted strings; <c>// ...</c> comments to the end of the line; block braces
    /// as their own tokens. The block structure is checked: the shader block and every nested block must be closed. Nested blocks
    /// are skipped whole; one named <c>proxies</c> is noted in <see cref="Material.HasProxies"/>.
    /// </summary>
    public static Material? Parse(ReadOnlySpan<byte> data, out string error)
    {
        if (data.Length > MaxBytes) { error = $"the material is larger than {MaxBytes / 1024} KB"; return null; }
        // Invalid UTF-8 is replaced rather than rejected.
        var tokens = Tokenise(Encoding.UTF8.GetString(data));
        int i = 0;
        string? shader = Next(tokens, ref i);
        // The first token names the shader and must be followed by its block's opening brace.
        if (shader is null || shader == "{" || Next(tokens, ref i) != "{")
        { error = "not a material (expected: shader { ... })"; return null; }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        bool hasProxies = false;
        while (true)
        {
            string? token = Next(tokens, ref i);
            if (token is null) { error = "the material's block isn't closed"; return null; }
            if (token == "}") break;
            // A brace where a key is expected means a block with no name.
            if (token == "{") { error = "malformed material (a block without a name)"; return null; }
            string? value = Next(tokens, ref i);
            if (value is null) { error = "malformed material (a key without a value)"; return null; }
            if (value == "{")
            {
                // A nested block: a proxy block is noted for its name (proxies), and every nested block is skipped whole.
                // Depth is bounded on a file that nests deeply.
                hasProxies |= token.Equals("proxies", StringComparison.OrdinalIgnoreCase);
                if (!SkipBlock(tokens, ref i)) { error = "malformed material (a nested block isn't closed, or nests too deep)"; return null; }
                continue;
            }
            // A key directly before the closing brace has no value.
            if (value == "}") { error = "malformed material (a key without a value)"; return null; }
            // A repeated key, in any case, keeps its last value.
            parameters[token.ToLowerInvariant()] = value;
        }
        error = "";
        return new Material(shader.ToLowerInvariant(), parameters, hasProxies);
    }

    private static bool SkipBlock(List<string> tokens, ref int i)
    {
        // Depth counts open braces; a close brace with nothing open ends the block.
        int depth = 1; // we're already past a block's own "{"
        while (depth > 0)
        {
            string? token = Next(tokens, ref i);
            if (token is null) return false;
            // The depth limit is checked as each brace opens, so an over-deep file fails before
            // reading further.
            if (token == "{" && ++depth > MaxDepth) return false;
            if (token == "}") depth--;
        }
        return true;
    }

    /// <summary>
    /// Returns null past the last token, which callers treat as an unclosed or incomplete file.
    /// </summary>
    private static string? Next(List<string> tokens, ref int i) => i < tokens.Count ? tokens[i++] : null;

    /// <summary>The KeyValues1 tokenisation – deliberately conservative (unterminated quotes/braces degrade to the caller's structure error, never an exception).
    /// The token count is bounded, and every loop below advances, so a malformed file still terminates.</summary>
    private static List<string> Tokenise(string text)
    {
        var tokens = new List<string>();
        int i = 0;
        // At most 100000 tokens are made; text past that is dropped, and usually surfaces as an
        // unclosed block.
        while (i < text.Length && tokens.Count < 100_000)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) i++;
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; } // a comment runs to the end of the line
            else if (c == '{' || c == '}') { tokens.Add(c.ToString()); i++; }
            else if (c == '[')
            {
                // A KeyValues conditional ([$WIN32], [!$X360] …) is dropped, up to its closing bracket or the end of the line.
                while (i < text.Length && text[i] != ']' && text[i] != '\n') i++;
                // Steps over the closing bracket, or the newline when it is missing.
                i++;
            }
            else if (c == '"')
            {
                int close = text.IndexOf('"', i + 1);
                // An unterminated quote takes the rest of the text as its token.
                if (close < 0) close = text.Length;
                // Quoted text is kept as written, with no escapes, and may be empty.
                tokens.Add(text[(i + 1)..close]);
                i = close + 1;
            }
            else
            {
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('"' or '{' or '}')) i++;
                tokens.Add(text[start..i]);
            }
        }
        return tokens;
    }
}
