/*
 * Tests MarkupCompiler, which turns markup into a Document of nodes, attributes, templates and
 * strings, and ExpressionCompiler, which compiles {{ }} expressions into bytecode. Fails compiles
 * under the source name "c", which is why every expected message starts with "c:" and a line
 * number. Ops walks the compiled bytes, writing each opcode's name (plus the distance for jumps)
 * and skipping its operand bytes, so tests can compare the instruction sequence as text.
 */
using Prism.Host.Markup;
using static Prism.Host.Markup.MarkupCompiler;

namespace Prism.Tests.Host;

public class MarkupTests
{
    static MarkupException Fails(string markup) => Assert.Throws<MarkupException>(() => Compile(markup, "c"));

    /// <summary>
    /// The root's text content ends up as a "text" attribute on node 0.
    /// </summary>
    static string Text(string body) => Compile($"<root>{body}</root>", "c").Nodes[0].Attrs.Single(a => a.Name == "text").Value;

    /// <summary>A program's opcodes with the jump distances, operands left out.</summary>
    static string Ops(string expression)
    {
        // The expression is compiled against an empty Document.
        var code = ExpressionCompiler.Compile(expression, new Document());
        var ops = new List<string>();
        for (int i = 0; i < code.Length;)
        {
            var op = (ExpressionCompiler.Op) code[i++];
            // A jump's 2-byte operand is read low byte first, then the high byte shifted left by
            // 8.
            ops.Add(op is ExpressionCompiler.Op.JumpIfFalseKeep or ExpressionCompiler.Op.JumpIfTrueKeep ? $"{op}:{code[i] | code[i + 1] << 8}" : op.ToString());
            // Operand sizes for each opcode; an opcode missing from this table is read as having
            // none, which would throw the rest of the walk out of step.
            i += op switch
            {
                ExpressionCompiler.Op.Number or ExpressionCompiler.Op.IndexNumber => 8,
                ExpressionCompiler.Op.String or ExpressionCompiler.Op.Field or ExpressionCompiler.Op.Index => 4,
                ExpressionCompiler.Op.JumpIfFalseKeep or ExpressionCompiler.Op.JumpIfTrueKeep or ExpressionCompiler.Op.Call => 2,
                _ => 0,
            };
        }
        return string.Join(" ", ops);
    }

    [Theory]
    [InlineData("a &amp; b &lt;&gt; &quot;&apos;", "a & b <> \"'")]
    [InlineData("&#65;&#x42;&#0;&#xD800;", "AB\uFFFD\uFFFD")]
    [InlineData("&bogus; &amp &verylongname;", "&bogus; &amp &verylongname;")]
    [InlineData("  a \n\t  b  ", "a b")]
    [InlineData("a&nbsp;&nbsp;b", "a\u00A0\u00A0b")]
    public void EntitiesAndTextCollapse(string body, string text) => Assert.Equal(text, Text(body));

    [Fact]
    public void AttributeKinds()
    {
        // Single quotes allow double quotes inside the value; @Click becomes the event "click"; a
        // {{ }} value becomes Bound with an empty Value; a bare name is Static with an empty
        // Value.
        var attrs = Compile("<root a='x \"y\"' ref=\"r\" @Click=\"Go\" b=\"{{ x }}\" c />", "c").Nodes[0].Attrs;
        Assert.Equal([(AttrKind.Static, "a", "x \"y\""), (AttrKind.Ref, "ref", "r"), (AttrKind.Event, "click", "Go"), (AttrKind.Bound, "b", ""), (AttrKind.Static, "c", "")],
            attrs.Select(a => (a.Kind, a.Name, a.Value)));
    }

    [Theory]
    [InlineData("ref=\"1x\"", "c:1: ref=\"1x\" must be a name")]
    [InlineData("@=\"Go\"", "c:1: expected a name")]
    [InlineData("@click=\"go()\"", "c:1: @click=\"go()\" must name a method")]
    [InlineData("a=b", "c:1: attribute a: value must be quoted")]
    [InlineData("b=\"{{ x \"", "c:1: unterminated {{")]
    [InlineData("b=\"{{ x + }}\"", "c:1: {{ x + }}: unexpected 'end of expression'")]
    public void AttributeErrors(string attribute, string message) => Assert.Equal(message, Fails($"<root {attribute} />").Message);

    [Fact]
    public void TemplatesInterleaveLiteralsAndPrograms()
    {
        var doc = Compile("<root a=\"n: {{ x }}{{ y }}!\" />", "c");
        var parts = doc.Templates[doc.Nodes[0].Attrs[0].Template];
        // The dynamic parts refer to programs 0 and 1 in order; the literal parts refer to entries
        // in Strings.
        Assert.Equal([(false, "n: "), (true, "0"), (true, "1"), (false, "!")],
            parts.Select(p => (p.Dynamic, p.Dynamic ? p.Reference.ToString() : doc.Strings[p.Reference])));
        Assert.Equal(2, doc.Programs.Count);
    }

    [Theory]
    [InlineData("", "c:1: markup must have a single <root> element")]
    [InlineData("<a/>", "c:1: markup must have a single <root> element around everything else")]
    [InlineData("<root/><root/>", "c:1: markup must have a single <root> element around everything else")]
    [InlineData("<root></root>\n<a/>", "c:2: markup must have a single <root> element around everything else")]
    [InlineData("x<root/>", "c:1: text outside <root>")]
    [InlineData("<root><a></b></root>", "c:1: </b> doesn't close the open element")]
    [InlineData("<root>\n<a>\n</root>", "c:3: </root> doesn't close the open element")]
    [InlineData("<root><!-- x", "c:1: unterminated comment")]
    public void TheSingleRootElement(string markup, string message) => Assert.Equal(message, Fails(markup).Message);

    [Fact]
    public void RootNamesAnyCaseAndCommentsAreSkipped()
    {
        // The root tag and closing tags are matched in any case, so </B> closes <b>; the root's
        // Parent is -1, and each node keeps the line of its opening tag.
        var doc = Compile("<Root><!-- <x> --><a/>\n<b></B></root>", "c");
        Assert.Equal([("Root", -1, 1), ("a", 0, 1), ("b", 0, 2)], doc.Nodes.Select(n => (n.Tag, n.Parent, n.Line)));
    }

    [Theory]
    [InlineData(MaxDepth, true)]
    [InlineData(MaxDepth + 1, false)]
    public void DepthLimit(int depth, bool ok)
    {
        // The root counts as one level, so depth - 1 nested <a> elements make depth levels in all.
        string markup = string.Concat(Enumerable.Repeat("<root>", 1).Concat(Enumerable.Repeat("<a>", depth - 1))) + string.Concat(Enumerable.Repeat("</a>", depth - 1)) + "</root>";
        if (ok) Compile(markup, "c");
        else Assert.Equal($"c:1: elements nested deeper than {MaxDepth}", Fails(markup).Message);
    }

    [Theory]
    [InlineData(MaxAttributes, true)]
    [InlineData(MaxAttributes + 1, false)]
    public void AttributeLimit(int count, bool ok)
    {
        // Attributes a0 to a(count - 1), all empty.
        string markup = "<root " + string.Join(" ", Enumerable.Range(0, count).Select(i => $"a{i}=\"\"")) + "/>";
        if (ok) Compile(markup, "c");
        else Assert.Equal($"c:1: more than {MaxAttributes} attributes", Fails(markup).Message);
    }

    [Theory]
    [InlineData("a + b * c", "Field Field Field Multiply Add")]
    [InlineData("a * b + c", "Field Field Multiply Field Add")]
    [InlineData("a - b - c", "Field Field Subtract Field Subtract")]
    [InlineData("a .. b .. c", "Field Field Field Concat Concat")]
    [InlineData("a .. b == c", "Field Field Concat Field Equal")]
    [InlineData("a ~= b != c", "Field Field NotEqual Field NotEqual")]
    [InlineData("not a == b", "Field Not Field Equal")]
    [InlineData("-a * b", "Field Negate Field Multiply")]
    [InlineData("(a + b) * c", "Field Field Add Field Multiply")]
    [InlineData("a.b[\"c\"][1]", "Field Index Index IndexNumber")]
    public void PrecedenceAndAssociativity(string expression, string ops) => Assert.Equal(ops, Ops(expression));

    [Theory]
    [InlineData("a or b and c", "Field JumpIfTrueKeep:15 Pop Field JumpIfFalseKeep:6 Pop Field")]
    [InlineData("a and b or c", "Field JumpIfFalseKeep:6 Pop Field JumpIfTrueKeep:6 Pop Field")]
    public void AndOrJumpOverTheRightSide(string expression, string ops) => Assert.Equal(ops, Ops(expression));

    [Theory]
    [InlineData("round(a, 2)", null)]
    [InlineData("max(1, 2, 3, 4, 5, 6, 7, 8)", null)]
    [InlineData("upper()", "upper takes 1 arguments")]
    [InlineData("round(a, 1, 2)", "round takes 1-2 arguments")]
    [InlineData("print(a)", "unknown function 'print' (markup can call upper, lower, len, round, floor, ceil, abs, min, max, phrase)")]
    public void BuiltinArity(string expression, string? message)
    {
        // A call within range compiles to a program that ends with Call; max accepts eight
        // arguments.
        if (message is null) Assert.EndsWith("Call", Ops(expression));
        else Assert.Equal(message, Assert.Throws<MarkupException>(() => Ops(expression)).Message);
    }
}
