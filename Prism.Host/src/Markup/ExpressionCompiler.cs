using System.Globalization;

using Prism.UI;

namespace Prism.Host.Markup;

/// <summary>
/// Compiles a markup expression (<c>{...}</c> or <c>show=</c>) into a small stack program.
/// Markup is a DATA format: expressions never execute user code.
///
/// Source vocabulary: numbers, quoted strings, <c>true</c>/<c>false</c>/<c>nil</c>,
/// field names (match document, then widget id, then state), <c>.name</c> and
/// <c>["key"]</c>/<c>[number]</c> suffixes (nil on a missing step — never an error),
/// unary <c>not</c> and <c>-</c>, the binary operators below, and a fixed set of
/// pure functions (the small built-in library markup can call).
///
/// Operator vocabulary follows Lua (and Prism's scss): <c>..</c> is string
/// concatenation (numbers join too), <c>==</c>, <c>~=</c> and <c>!=</c> compare
/// (a <c>!=</c> is a <c>~=</c>), and <c>and</c> / <c>or</c> / <c>not</c> are the
/// logic words (C-style <c>&amp;&amp;</c> / <c>||</c> are not the vocabulary).
/// </summary>
public static class ExpressionCompiler
{
    private static readonly Dictionary<string, (Builtin Kind, int Min, int Max)> s_builtins =
        new(StringComparer.Ordinal)
        {
            ["upper"]  = (Builtin.Upper, 1, 1),
            ["lower"]  = (Builtin.Lower, 1, 1),
            ["len"]    = (Builtin.Len,   1, 1),
            ["round"]  = (Builtin.Round, 1, 2),
            ["floor"]  = (Builtin.Floor, 1, 1),
            ["ceil"]   = (Builtin.Ceil,  1, 1),
            ["abs"]    = (Builtin.Abs,   1, 1),
            ["min"]    = (Builtin.Min,   2, 8),
            ["max"]    = (Builtin.Max,   2, 8),
            ["phrase"] = (Builtin.Phrase, 1, 1),
        };

    /// <summary>Compiles expression source into bytecode within the document's limits.</summary>
    public static byte[] Compile(string source, MarkupCompiler.Document doc)
    {
        // The length cap runs before tokenizing, so an oversized source costs nothing beyond this
        // check.
        if (source.Length > MarkupCompiler.MaxExpressionLength)
            throw new MarkupCompiler.MarkupException($"longer than {MarkupCompiler.MaxExpressionLength} characters");
        var tokens = Tokenize(source);
        var compiler = new Compiler(tokens, doc);
        compiler.Expression(0);
        // Expression(0) stops at the first token it cannot use, so leftover input such as a stray
        // ')' is caught here rather than silently dropped.
        if (compiler.Peek.Kind != TokenKind.End)
            throw new MarkupCompiler.MarkupException($"unexpected '{compiler.Peek.Text}'");
        return compiler.Code.ToArray();
    }

    private enum TokenKind { Name, Number, String, Symbol, End }
    private readonly record struct Token(TokenKind Kind, string Text, double Number = 0.0);

    private static List<Token> Tokenize(string s)
    {
        var list = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                list.Add(new Token(TokenKind.Name, s[start..i]));
                continue;
            }
            // A leading dot starts a number only when a digit follows, so ".5" is a number while
            // ".name" and ".." stay symbols.
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                int start = i;
                // A sign is consumed only right after e or E, so "1e-3" is one number while "1-3"
                // splits into 1, '-', 3. Malformed runs like "1.2.3" are gathered whole and then
                // rejected by TryParse.
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' ||
                    ((s[i] == '+' || s[i] == '-') &&
                     (s[i - 1] == 'e' || s[i - 1] == 'E')))) i++;
                if (!double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out double num))
                    throw new MarkupCompiler.MarkupException($"bad number '{s[start..i]}'");
                list.Add(new Token(TokenKind.Number, s[start..i], num));
                continue;
            }
            if (c == '"' || c == '\'')
            {
                var sb = new System.Text.StringBuilder();
                i++;
                while (true)
                {
                    if (i >= s.Length) throw new MarkupCompiler.MarkupException("unterminated string");
                    char ch = s[i++];
                    if (ch == c) break;
                    // A backslash as the last character before the end falls through and is
                    // appended literally; the loop then reports the string unterminated.
                    if (ch == '\\' && i < s.Length)
                    {
                        char esc = s[i++];
                        // Only \n and \t are translated; any other escaped character, including
                        // the quote itself and a backslash, stands for itself.
                        sb.Append(esc switch { 'n' => '\n', 't' => '\t', _ => esc });
                        continue;
                    }
                    sb.Append(ch);
                }
                list.Add(new Token(TokenKind.String, sb.ToString()));
                continue;
            }
            // Two-character symbols are tried before single ones so "<=" is not read as '<' then
            // '='.
            string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            // ".." is Lua's concat; "~=" is Lua's not-equal; "!=" is the C spelling of the
            // same level, so both produce the one NotEqual op.
            if (two == ".." || two == "==" || two == "~=" || two == "!=" || two == "<=" || two == ">=")
            {
                list.Add(new Token(TokenKind.Symbol, two));
                i += 2;
                continue;
            }
            // A lone '=', '!' or '~' is not in this set and ends in the error below.
            if ("+-*/%<>()[].,".Contains(c))
            {
                list.Add(new Token(TokenKind.Symbol, c.ToString()));
                i++;
                continue;
            }
            throw new MarkupCompiler.MarkupException($"unexpected '{c}'");
        }
        // The End token lets Peek and Take run past the last real token without bounds checks in
        // the parser.
        list.Add(new Token(TokenKind.End, "end of expression"));
        return list;
    }

    /// <summary>The bytecode opcodes.</summary>
    public enum Op : byte
    {
        Nil = 1, True, False,
        Number,            // f64
        String,            // u32 -> document string
        Field,             // u32 field name (resolved at render: match, id, state)
        Index,             // u32 string key
        IndexNumber,       // f64 number key (the [1] position form)
        Not, Negate,
        Add, Subtract, Multiply, Divide, Modulo, Concat,
        Equal, NotEqual, Less, LessEqual, Greater, GreaterEqual,
        /// <summary>
        /// The u16 distance is little-endian and counted from the byte after the two distance
        /// bytes.
        /// </summary>
        JumpIfFalseKeep,   // u16: jump when top is falsey (top kept) - "and" short-circuit
        JumpIfTrueKeep,    // u16: jump when top is truthy (top kept) - "or" short-circuit
        Pop,
        Call,              // u8 builtin, u8 argc
    }

    public enum Builtin : byte
    {
        Upper = 1, Lower, Len, Round, Floor, Ceil, Abs, Min, Max, Phrase,
    }

    private sealed class Compiler
    {
        private readonly List<Token> _tokens;
        private readonly MarkupCompiler.Document _doc;
        public readonly List<byte> Code;
        private int _next;
        private int _depth;
        private int _ops;

        public Compiler(List<Token> tokens, MarkupCompiler.Document doc)
        {
            _tokens = tokens;
            _doc = doc;
            Code = [];
        }

        public Token Peek => _tokens[_next];
        private Token Take() => _tokens[_next++];

        private bool Accept(TokenKind kind, string text)
        {
            if (Peek.Kind == kind && Peek.Text == text) { _next++; return true; }
            return false;
        }

        /// <summary>
        /// Only opcodes count toward the 256 limit; operand bytes do not.
        /// </summary>
        private void Emit(Op op)
        {
            if (++_ops > MarkupCompiler.MaxProgramOps)
                throw new MarkupCompiler.MarkupException($"more than {MarkupCompiler.MaxProgramOps} operations");
            Code.Add((byte)op);
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, so the reader must decode with the same
        /// order.
        /// </summary>
        private void EmitU32(int v) => Code.AddRange(BitConverter.GetBytes(v));
        private void EmitF64(double v) => Code.AddRange(BitConverter.GetBytes(v));

        /// <summary>
        /// Binary precedence levels, weakest first. Lua's shape: <c>or</c> &lt; <c>and</c>
        /// &lt; comparison &lt; <c>..</c> &lt; additive &lt; multiplicative. Concat sits
        /// above comparison (as in Lua) and is right-associative, handled in Expression.
        /// </summary>
        private static int Precedence(Token t)
        {
            // Name tokens are allowed so the words "and" and "or" get a precedence; any other name
            // returns -1 and ends the loop.
            if (t.Kind != TokenKind.Symbol && t.Kind != TokenKind.Name) return -1;
            return t.Text switch
            {
                "or" => 1,
                "and" => 2,
                "==" or "~=" or "!=" or "<=" or ">=" or "<" or ">" => 3,
                ".." => 4,
                "+" or "-" => 5,
                "%" or "*" or "/" => 6,
                _ => -1,
            };
        }

        public void Expression(int minPrecedence)
        {
            // _depth is decremented only on normal return; a thrown exception abandons the whole
            // compiler, so no unwinding is needed.
            if (++_depth > MarkupCompiler.MaxExpressionDepth)
                throw new MarkupCompiler.MarkupException($"nested deeper than {MarkupCompiler.MaxExpressionDepth}");
            Unary();
            while (true)
            {
                Token op = Peek;
                int prec = Precedence(op);
                // Using <= makes equal-precedence operators stop here and be picked up by the
                // caller's loop, which gives left associativity.
                if (prec < 0 || prec <= minPrecedence) break;
                _next++;
                if (op.Text == "and" || op.Text == "or")
                {
                    // Short-circuit, and the OPERAND is the value: keep the taken side
                    // on the stack and jump over the other.
                    Emit(op.Text == "and" ? Op.JumpIfFalseKeep : Op.JumpIfTrueKeep);
                    // patch records where the two placeholder bytes start so the jump distance can
                    // be written once the right side is compiled.
                    int patch = Code.Count;
                    Code.Add(0); Code.Add(0);            // u16 distance, patched below
                    // Pop runs only when the jump is not taken, discarding the left value so the
                    // right operand becomes the result.
                    Emit(Op.Pop);                        // the left operand gave way
                    Expression(prec);                    // left associative
                    // Example: with Pop at one byte and a right side of Number plus eight bytes,
                    // dist is 10, skipping Pop and the right side.
                    int dist = Code.Count - (patch + 2);
                    if (dist > 0xFFFF)
                        throw new MarkupCompiler.MarkupException("expression too long");
                    Code[patch] = (byte)dist;
                    Code[patch + 1] = (byte)(dist >> 8);
                    continue;
                }
                // ".." is right-associative (a .. b .. c parses as a .. (b .. c));
                // every other op is left-associative.
                Expression(op.Text == ".." ? prec - 1 : prec);
                Emit(op.Text switch
                {
                    "+" => Op.Add,
                    "-" => Op.Subtract,
                    "*" => Op.Multiply,
                    "/" => Op.Divide,
                    "%" => Op.Modulo,
                    ".." => Op.Concat,
                    "==" => Op.Equal,
                    "~=" or "!=" => Op.NotEqual,
                    "<" => Op.Less,
                    "<=" => Op.LessEqual,
                    ">" => Op.Greater,
                    _ => Op.GreaterEqual,
                });
            }
            _depth--;
        }

        private void Unary()
        {
            if (Accept(TokenKind.Name, "not"))
            {
                // Precedence 6 makes the operand bind tighter than every binary operator except
                // none at level 7, so "not a == b" means "(not a) == b" and "-a * b" means "-(a) *
                // b"... operands stop before any binary operator.
                Expression(6);
                Emit(Op.Not);
                return;
            }
            if (Accept(TokenKind.Symbol, "-"))
            {
                Expression(6);
                Emit(Op.Negate);
                return;
            }
            Primary();
        }

        private void Primary()
        {
            Token t = Take();
            switch (t.Kind)
            {
                case TokenKind.Number:
                    Emit(Op.Number);
                    EmitF64(t.Number);
                    return;
                case TokenKind.String:
                    Emit(Op.String);
                    // Strings are stored once in the document table; the bytecode carries only the
                    // table index.
                    EmitU32(_doc.String(t.Text));
                    return;
                case TokenKind.Symbol when t.Text == "(":
                    Expression(0);
                    if (!Accept(TokenKind.Symbol, ")")) throw new MarkupCompiler.MarkupException("expected ')'");
                    Suffixes();
                    return;
                case TokenKind.Name when t.Text == "nil":
                    Emit(Op.Nil);
                    return;
                case TokenKind.Name when t.Text == "true":
                    Emit(Op.True);
                    return;
                case TokenKind.Name when t.Text == "false":
                    Emit(Op.False);
                    return;
                // Logic words cannot start an operand; without this they would compile as field
                // lookups.
                case TokenKind.Name when t.Text is "and" or "or" or "not":
                    throw new MarkupCompiler.MarkupException($"unexpected '{t.Text}'");
                case TokenKind.Name:
                    // A name followed directly by '(' is a call; a function name cannot take
                    // suffixes.
                    if (Peek.Kind == TokenKind.Symbol && Peek.Text == "(")
                    {
                        Call(t.Text);
                        return;
                    }
                    Emit(Op.Field);
                    EmitU32(_doc.String(t.Text));
                    Suffixes();
                    return;
            }
            throw new MarkupCompiler.MarkupException($"unexpected '{t.Text}'");
        }

        /// <summary>Zero or more <c>.name</c>, <c>["key"]</c>, <c>[number]</c> suffixes.</summary>
        private void Suffixes()
        {
            while (true)
            {
                if (Accept(TokenKind.Symbol, "."))
                {
                    Token name = Take();
                    if (name.Kind != TokenKind.Name) throw new MarkupCompiler.MarkupException("expected a field name after '.'");
                    Emit(Op.Index);
                    EmitU32(_doc.String(name.Text));
                    continue;
                }
                if (Accept(TokenKind.Symbol, "["))
                {
                    Token key = Take();
                    if (key.Kind == TokenKind.String)
                    {
                        Emit(Op.Index);
                        EmitU32(_doc.String(key.Text));
                    }
                    else if (key.Kind == TokenKind.Number)
                    {
                        Emit(Op.IndexNumber);
                        EmitF64(key.Number);
                    }
                    else throw new MarkupCompiler.MarkupException("[ ] takes a string or number literal");
                    if (!Accept(TokenKind.Symbol, "]")) throw new MarkupCompiler.MarkupException("expected ']'");
                    continue;
                }
                break;
            }
        }

        private void Call(string name)
        {
            if (!s_builtins.TryGetValue(name, out var builtin))
                throw new MarkupCompiler.MarkupException($"unknown function '{name}' (markup can call {string.Join(", ", s_builtins.Keys)})");
            // Peek was checked to be '(' before Call was entered.
            Take();                                       // the '('
            int argc = 0;
            if (!Accept(TokenKind.Symbol, ")"))
            {
                while (true)
                {
                    Expression(0);
                    argc++;
                    if (Accept(TokenKind.Symbol, ")")) break;
                    if (!Accept(TokenKind.Symbol, ",")) throw new MarkupCompiler.MarkupException("expected ',' or ')'");
                }
            }
            // Arity is checked after arguments are compiled, so an argument's own error is
            // reported first.
            if (argc < builtin.Min || argc > builtin.Max)
                throw new MarkupCompiler.MarkupException($"{name} takes {builtin.Min}{(builtin.Max != builtin.Min ? "-" + builtin.Max : "")} arguments");
            Emit(Op.Call);
            // Both bytes fit: builtin kinds run to 10 and argc never exceeds the largest Max of 8.
            Code.Add((byte)builtin.Kind);
            Code.Add((byte)argc);
        }
    }
}
