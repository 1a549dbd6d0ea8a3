using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Prism.Host.Markup;

/// <summary>
/// Compiles a spec's markup to the binary form the game reads: a deduplicated string pool,
/// the compiled expression programs, the attribute value templates and an indexed node
/// array, behind a "PMK1" header.
///
/// Compile throws <see cref="MarkupException"/> where the markup is malformed or exceeds
/// the limits below.
///
/// Expressions are interpreted programs rather than source: markup is data, comparisons are rare, and a program can
/// be cached where reevaluation pays for itself.
/// </summary>
public static class MarkupCompiler
{
    // Markup is author input: bound the memory a bad one can cost the client.
    public const int MaxTextLength = 256 * 1024;

    public const int MaxDepth = 64;
    public const int MaxNodes = 4096;
    public const int MaxAttributes = 64;

    // The expression language. Bounded for the same reason: expressions are authored
    // markup, and evaluation is per slot.
    public const int MaxExpressionLength = 1024;
    public const int MaxExpressionDepth = 32;
    public const int MaxProgramOps = 256;

    public static Document Compile(string text, string chunk)
    {
        if (text.Length > MaxTextLength)
        {
            throw new MarkupException($"{chunk}: markup is longer than {MaxTextLength / 1024} KB");
        }

        var doc = new Document();

        new Prism.Host.Markup.MarkupCompiler.Parser(text, chunk, doc).ParseDocument();

        return doc;
    }

    internal static bool IsIdentifier(string s)
    {
        // Between 1 and 128 characters, starting with a letter or underscore; unlike Identifier,
        // it takes no '-', '.' or ':'.
        return s.Length is > 0 and <= 128 && (char.IsLetter(s[0]) || s[0] == '_') &&
               s.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// Writes the header, then the string pool, the programs, the templates and the nodes,
    /// each prefixed with its count or length.
    /// </summary>
    public static byte[] Serialize(Document doc)
    {
        // Intern every string first, in node order, so the pool is complete before it is written.
        foreach (Node node in doc.Nodes)
        {
            // Node tags and attribute names and values are interned first, so every index written
            // in the node section already exists when the pool is written; strings from templates
            // were interned at compile time.
            doc.String(node.Tag);

            foreach (Attr attr in node.Attrs)
            {
                doc.String(attr.Name);

                if (attr.Kind != AttrKind.Bound)
                {
                    doc.String(attr.Value);
                }
            }
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8);

        // Written as the four raw ASCII bytes with no length prefix; the ReadOnlySpan overload
        // writes them as is.
        writer.Write("PMK1"u8);

        // Counts and indices are 4-byte little-endian ints from BinaryWriter.
        writer.Write(doc.Strings.Count);

        foreach (string s in doc.Strings)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);

            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        writer.Write(doc.Programs.Count);

        foreach (byte[] program in doc.Programs)
        {
            writer.Write(program.Length);
            writer.Write(program);
        }

        writer.Write(doc.Templates.Count);

        foreach (List<(bool Dynamic, int Reference)> template in doc.Templates)
        {
            writer.Write(template.Count);

            foreach ((bool dynamic, int reference) in template)
            {
                writer.Write(dynamic ? (byte) 1 : (byte) 0);
                writer.Write(reference);
            }
        }

        writer.Write(doc.Nodes.Count);

        foreach (Node node in doc.Nodes)
        {
            writer.Write(node.Parent);
            writer.Write(doc.String(node.Tag));
            writer.Write(node.Line);
            writer.Write(node.Attrs.Count);

            foreach (Attr attr in node.Attrs)
            {
                writer.Write((byte) attr.Kind);
                writer.Write(doc.String(attr.Name));
                // Bound attributes store a template index in this slot, all others store a string
                // index; the kind byte just before it says which.
                writer.Write(attr.Kind == AttrKind.Bound ? attr.Template : doc.String(attr.Value));
            }
        }

        writer.Flush();

        return stream.ToArray();
    }

    public enum AttrKind : byte
    {
        /// A literal value.
        Static,

        /// A value template; Template indexes the document's templates.
        Bound,
        Ref,
        Event
    }

    public sealed record Attr(
        AttrKind Kind,
        string Name,
        string Value,
        int Template //< For Bound.
    );

    public sealed class Node
    {
        public required string Tag;
        public int Line;
        public int Parent = -1;
        public readonly List<Attr> Attrs = [];
    }

    public sealed class Document
    {
        // The string pool, deduplicated, in order of first use.
        public int String(string s)
        {
            if (!_strings.TryGetValue(s, out int i))
            {
                i = Strings.Count;

                Strings.Add(s);

                _strings[s] = i;
            }

            return i;
        }

        public readonly List<Node> Nodes = [];
        public readonly List<string> Strings = [];

        /// <summary>
        /// The compiled expression programs, one per {{expr}} segment in the document.
        /// </summary>
        public readonly List<byte[]> Programs = [];

        /// <summary>
        /// Attribute value templates, one per attribute whose value holds {{expr}}
        /// segments: each part is a literal's string index or an expression's program index.
        /// </summary>
        public readonly List<List<(bool Dynamic, int Reference)>> Templates = [];

        // Ordinal, so strings that differ only in case stay distinct.
        private readonly Dictionary<string, int> _strings = new(StringComparer.Ordinal);
    }

    public sealed class MarkupException(string message) : Exception(message);

    // A small XML-like grammar: tags, attributes, quoted values, self-closing tags, comments
    // and character entities. A single <root> element wraps every document.
    private sealed class Parser(string src, string chunk, Document doc)
    {
        private int _pos;

        /// <summary>
        /// Counted again on each call, so it costs time linear in the position; it is used only for
        /// errors and for each element's start line.
        /// </summary>
        private int Line => 1 + src.AsSpan(0, Math.Min(_pos, src.Length)).Count('\n');

        private MarkupException Error(string message)
        {
            return new MarkupException($"{chunk}:{Line}: {message}");
        }

        public void ParseDocument()
        {
            var open = new Stack<int>();

            while (_pos < src.Length)
            {
                int lt = src.IndexOf('<', _pos);
                // Text between tags becomes a "text" attribute of the open element; runs of
                // whitespace only are dropped.
                string text = src[_pos..(lt < 0 ? src.Length : lt)];

                if (text.Trim().Length > 0)
                {
                    if (open.Count == 0)
                    {
                        throw Error("text outside <root>");
                    }

                    AddAttribute(open.Peek(), "text", CollapseText(text));
                }

                if (lt < 0)
                {
                    break;
                }

                _pos = lt;

                if (Starts("<!--"))
                {
                    int end = src.IndexOf("-->", _pos + 4, StringComparison.Ordinal);

                    if (end < 0)
                    {
                        throw Error("unterminated comment");
                    }

                    _pos = end + 3;
                }
                else if (Starts("</"))
                {
                    _pos += 2;

                    string name = Identifier();

                    SkipSpace();
                    Expect('>');

                    // Closing names are compared without regard to case, so <Root> ... </root> is
                    // accepted.
                    if (open.Count == 0 || !doc.Nodes[open.Peek()].Tag.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        throw Error($"</{name}> doesn't close the open element");
                    }

                    open.Pop();
                }
                else
                {
                    _pos++;

                    int line = Line;
                    string name = Identifier();

                    if (doc.Nodes.Count >= MaxNodes)
                    {
                        throw Error($"more than {MaxNodes} elements");
                    }

                    bool isRoot = doc.Nodes.Count == 0;

                    // The first element must be root and every later one must not be, so a second
                    // <root> is rejected even after the first has closed.
                    if (isRoot != name.Equals("root", StringComparison.OrdinalIgnoreCase) || (isRoot && open.Count != 0))
                    {
                        throw Error("markup must have a single <root> element around everything else");
                    }

                    var node = new Node { Tag = name, Parent = open.Count > 0 ? open.Peek() : -1, Line = line };

                    // Catches a non-root element opened after root has already closed.
                    if (!isRoot && open.Count == 0)
                    {
                        throw Error("markup must have a single <root> element around everything else");
                    }

                    doc.Nodes.Add(node);

                    int index = doc.Nodes.Count - 1;

                    ParseAttributes(index);

                    SkipSpace();

                    if (Starts("/>"))
                    {
                        _pos += 2;
                    }
                    else
                    {
                        Expect('>');

                        // Self-closing elements never push, so only elements with content count
                        // toward the depth.
                        if (open.Count >= MaxDepth)
                        {
                            throw Error($"elements nested deeper than {MaxDepth}");
                        }

                        open.Push(index);
                    }
                }
            }

            if (open.Count > 0)
            {
                throw Error($"<{doc.Nodes[open.Peek()].Tag}> is never closed");
            }

            if (doc.Nodes.Count == 0)
            {
                throw Error("markup must have a single <root> element");
            }
        }

        private void ParseAttributes(int node)
        {
            while (true)
            {
                SkipSpace();

                if (_pos >= src.Length)
                {
                    throw Error("unterminated element");
                }

                char c = src[_pos];

                if (c == '/' || c == '>')
                {
                    return;
                }

                string name = Identifier(true);

                SkipSpace();

                string value = "";

                if (_pos < src.Length && src[_pos] == '=')
                {
                    _pos++;
                    SkipSpace();

                    if (_pos >= src.Length || (src[_pos] != '"' && src[_pos] != '\''))
                    {
                        throw Error($"attribute {name}: value must be quoted");
                    }

                    char quote = src[_pos++];
                    // The value runs to the next matching quote, so the other quote kind may
                    // appear inside it, and entities are decoded after the span is found.
                    int close = src.IndexOf(quote, _pos);

                    if (close < 0)
                    {
                        throw Error($"attribute {name}: unterminated value");
                    }

                    value = Decode(src[_pos..close]);
                    _pos = close + 1;
                }

                AddAttribute(node, name, value);
            }
        }

        private void AddAttribute(int node, string name, string value)
        {
            Node element = doc.Nodes[node];

            // Checked before adding, so at most MaxAttributes attributes are kept; text
            // segments count toward it too.
            if (element.Attrs.Count >= MaxAttributes)
            {
                throw Error($"more than {MaxAttributes} attributes");
            }

            if (name.Equals("ref", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsIdentifier(value))
                {
                    throw Error($"ref=\"{value}\" must be a name");
                }

                element.Attrs.Add(new Attr(AttrKind.Ref, "ref", value, -1));
            }
            else if (name.StartsWith('@'))
            {
                if (name.Length < 2 || !IsIdentifier(value))
                {
                    throw Error($"{name}=\"{value}\" must name a method");
                }

                // The '@' is removed and the event name lowercased, so @Click and @click become
                // the same event.
                element.Attrs.Add(new Attr(AttrKind.Event, name[1..].ToLowerInvariant(), value, -1));
            }
            else if (value.Contains("{{", StringComparison.Ordinal))
            {
                element.Attrs.Add(new Attr(AttrKind.Bound, name, "", CompileTemplate(value)));
            }
            else
            {
                element.Attrs.Add(new Attr(AttrKind.Static, name, value, -1));
            }
        }

        // A value holding {{expr}} segments: the literal runs interleave with the compiled
        // expressions, evaluated at bind time and concatenated.
        private int CompileTemplate(string text)
        {
            var parts = new List<(bool Dynamic, int Reference)>();
            int at = 0;

            while (at < text.Length)
            {
                int open = text.IndexOf("{{", at, StringComparison.Ordinal);

                if (open < 0)
                {
                    // The trailing literal is added even when it is the whole value, so a template
                    // always has at least one part.
                    parts.Add((false, doc.String(text[at..])));

                    break;
                }

                if (open > at)
                {
                    parts.Add((false, doc.String(text[at..open])));
                }

                int close = text.IndexOf("}}", open + 2, StringComparison.Ordinal);

                if (close < 0)
                {
                    throw Error("unterminated {{");
                }

                string source = text[(open + 2)..close];

                try
                {
                    doc.Programs.Add(ExpressionCompiler.Compile(source, doc));
                }
                catch (MarkupException ex)
                {
                    // The inner message is wrapped again with this chunk and line so the error
                    // points at the attribute.
                    throw Error($"{{{{ {source.Trim()} }}}}: {ex.Message}");
                }

                parts.Add((true, doc.Programs.Count - 1));
                at = close + 2;
            }

            doc.Templates.Add(parts);

            return doc.Templates.Count - 1;
        }

        // Text collapses runs of whitespace to a single space; non-breaking spaces are kept
        // as they are.
        private static string CollapseText(string text)
        {
            var result = new StringBuilder(text.Length);
            bool separated = false;

            string decoded = Decode(text);

            for (int i = 0; i < decoded.Length; i++)
            {
                char c = decoded[i];

                // Decoding runs first, so &nbsp; becomes U+00A0 and survives the collapsing.
                if (char.IsWhiteSpace(c) && c != '\u00A0')
                {
                    separated = true;
                    continue;
                }

                // Whitespace at either end is dropped, but not a non-breaking space there.
                if (separated && result.Length > 0)
                {
                    result.Append(' ');
                }

                separated = false;
                result.Append(c);
            }

            return result.ToString();
        }

        private static readonly Dictionary<string, string> s_entities = new()
        {
            ["lt"] = "<", ["gt"] = ">", ["amp"] = "&", ["quot"] = "\"", ["apos"] = "'", ["nbsp"] = "\u00A0"
        };

        // Named, decimal and hexadecimal character references; anything else stays as written.
        private static string Decode(string s)
        {
            if (!s.Contains('&'))
            {
                return s;
            }

            var result = new StringBuilder(s.Length);

            for (int i = 0; i < s.Length; i++)
            {
                int semicolon = s[i] == '&' ? s.IndexOf(';', i + 1) : -1;

                // Only references of at most 9 characters between '&' and ';' are tried; a longer
                // or unknown one stays as literal text.
                if (semicolon > i + 1 && semicolon - i <= 10)
                {
                    string entity = s[(i + 1)..semicolon];
                    string? replacement =
                        entity.StartsWith("#x", StringComparison.OrdinalIgnoreCase) && int.TryParse(entity[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex)
                            ? CodePoint(hex)
                            : entity.StartsWith('#') && int.TryParse(entity[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int dec)
                                ? CodePoint(dec)
                                : s_entities.GetValueOrDefault(entity);

                    if (replacement != null)
                    {
                        result.Append(replacement);
                        i = semicolon;
                        continue;
                    }
                }

                result.Append(s[i]);
            }

            return result.ToString();
        }

        // Numeric character references accept code points up to Unicode's ceiling; zero and
        // surrogates become the replacement character.
        private static string? CodePoint(int cp)
        {
            // For example &#0; and &#xD800; both become U+FFFD.
            return cp is <= 0 or >= 0xD800 and <= 0xDFFF or > 0x10FFFF ? "\uFFFD" : char.ConvertFromUtf32(cp);
        }

        private bool Starts(string s)
        {
            return string.CompareOrdinal(src, _pos, s, 0, s.Length) == 0;
        }

        private void Expect(char c)
        {
            if (_pos >= src.Length || src[_pos] != c)
            {
                throw Error($"expected '{c}'");
            }

            _pos++;
        }

        private void SkipSpace()
        {
            while (_pos < src.Length && char.IsWhiteSpace(src[_pos]))
            {
                _pos++;
            }
        }

        // Names take letters, digits and - . : _; attribute names may start with '@'.
        private string Identifier(bool allowAt = false)
        {
            int start = _pos;

            if (allowAt && _pos < src.Length && src[_pos] == '@')
            {
                _pos++;
            }

            while (_pos < src.Length && (char.IsLetterOrDigit(src[_pos]) || src[_pos] is '-' or '.' or ':' or '_'))
            {
                _pos++;
            }

            // A lone '@' with no name after it is rejected the same as no name at all.
            if (_pos == start || (allowAt && _pos == start + 1 && src[start] == '@'))
            {
                throw Error("expected a name");
            }

            return src[start.._pos];
        }
    }
}
