// Stand-in for the Prism UI engine: style sheets, their rules and selectors, and the library sheets are loaded from.
using System.Text;

namespace Prism.UI;

/// <summary>Where sheets that are not registered come from: the text of a file, or null when there is none.</summary>
public interface IFileProvider
{
    string? ReadAllText(string path);
}

/// <summary>One rule: its selectors, its declarations and where it stands in load order.</summary>
public sealed class StyleBlock
{
    internal StyleBlock(string selectorText, List<Selector> selectors, int loadOrder)
    {
        SelectorText = selectorText; Selectors = selectors; LoadOrder = loadOrder;
    }

    public string SelectorText { get; }
    public Styles Styles { get; } = new();
    /// <summary>Later rules win over earlier ones of equal specificity.</summary>
    public int LoadOrder { get; set; }
    internal List<Selector> Selectors { get; }
}

public sealed class StyleSheet
{
    static int s_loadOrder;

    public IReadOnlyList<StyleBlock> Nodes { get; }

    StyleSheet(List<StyleBlock> nodes) { Nodes = nodes; }

    /// <summary>Reads rules "selectors { declarations }"; comments, at-rules and rules without a valid selector are skipped.</summary>
    public static StyleSheet Parse(string text, string fileName)
    {
        var nodes = new List<StyleBlock>();
        text = StripComments(text);
        int i = 0;
        while (i < text.Length)
        {
            int open = text.IndexOf('{', i);
            if (open < 0) break;
            var head = text[i..open].Trim();
            int close = MatchingBrace(text, open);
            var body = text[(open + 1)..close];
            i = close + 1;
            // An at-rule ends at its ';' or its block, and is skipped with everything in it.
            int at = head.LastIndexOf(';');
            if (at >= 0) head = head[(at + 1)..].Trim();
            if (head.StartsWith('@')) continue;
            var selectors = Css.SplitTop(head, ',').Select(Selector.Parse).OfType<Selector>().ToList();
            if (selectors.Count == 0) continue;
            var block = new StyleBlock(head, selectors, Interlocked.Increment(ref s_loadOrder));
            block.Styles.SetInline(body);
            nodes.Add(block);
        }
        return new StyleSheet(nodes);
    }

    static int MatchingBrace(string text, int open)
    {
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0) return i;
        }
        return text.Length;
    }

    static string StripComments(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? text.Length : end + 1;
                continue;
            }
            result.Append(text[i]);
        }
        return result.ToString();
    }
}

/// <summary>A complex selector: compound parts from right to left, each with the combinator to the next one on its left.</summary>
internal sealed class Selector
{
    sealed class Compound
    {
        public string? Element;
        public string? Id;
        public readonly List<string> Classes = [];
        public PseudoClass Pseudo;
        public bool ChildOfNext;         // '>' between this part and the one on its left.
    }

    readonly List<Compound> _parts = [];     // Rightmost first.
    public int Specificity { get; private set; }

    public static Selector? Parse(string text)
    {
        var selector = new Selector();
        bool child = false;
        var parts = new List<(Compound, bool)>();
        foreach (var token in Css.Words(text.Replace(">", " > ")))
        {
            if (token == ">")
            {
                if (parts.Count == 0 || child) return null;
                child = true;
                continue;
            }
            var compound = ParseCompound(token);
            if (compound is null) return null;
            parts.Add((compound, child));
            child = false;
        }
        if (parts.Count == 0 || child) return null;
        // Read left to right; stored right to left, with each part told whether it must be a direct child of the next.
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            var (compound, childOfNext) = parts[i];
            compound.ChildOfNext = childOfNext;
            selector._parts.Add(compound);
            selector.Specificity += (compound.Id is null ? 0 : 10000) + 100 * (compound.Classes.Count + System.Numerics.BitOperations.PopCount((uint)compound.Pseudo))
                + (compound.Element is null ? 0 : 1);
        }
        return selector;
    }

    static Compound? ParseCompound(string token)
    {
        var c = new Compound();
        int i = 0;
        string Name()
        {
            int start = i;
            while (i < token.Length && (char.IsLetterOrDigit(token[i]) || token[i] is '-' or '_')) i++;
            return token[start..i];
        }
        if (token[0] == '*') i = 1;
        else if (char.IsLetter(token[0])) c.Element = Name().ToLowerInvariant();
        while (i < token.Length)
        {
            char kind = token[i++];
            if (kind == ':' && i < token.Length && token[i] == ':') return null;      // Pseudo-elements: not supported.
            var name = Name();
            if (name.Length == 0) return null;
            switch (kind)
            {
                case '.': c.Classes.Add(name); break;
                case '#': c.Id = name; break;
                case ':':
                    PseudoClass? flag = name.ToLowerInvariant() switch
                    {
                        "hover" => PseudoClass.Hover, "active" => PseudoClass.Active, "focus" => PseudoClass.Focus,
                        "checked" => PseudoClass.Checked, "disabled" => PseudoClass.Disabled,
                        "first-child" => PseudoClass.FirstChild, "last-child" => PseudoClass.LastChild, _ => null,
                    };
                    if (flag is null) return null;
                    c.Pseudo |= flag.Value;
                    break;
                default: return null;
            }
        }
        return c;
    }

    public bool Matches(Panel panel) => Matches(panel, 0);

    bool Matches(Panel? panel, int part)
    {
        if (panel is null || !Matches(panel, _parts[part])) return false;
        if (part + 1 == _parts.Count) return true;
        if (_parts[part].ChildOfNext) return Matches(panel.Parent, part + 1);
        for (var p = panel.Parent; p is not null; p = p.Parent)
            if (Matches(p, part + 1)) return true;
        return false;
    }

    static bool Matches(Panel panel, Compound c) =>
        (c.Element is null || c.Element == panel.ElementName)
        && (c.Id is null || c.Id == panel.Id)
        && c.Classes.TrueForAll(panel.HasClass)
        && (panel.PseudoClass & c.Pseudo) == c.Pseudo;
}

public static class StyleSheetParser
{
    /// <summary>The property an alias stands for: the stand-in knows no aliases, so the name itself.</summary>
    public static string GetPropertyFromAlias(string property) => property;
}

public static class StyleSheetLibrary
{
    static readonly Dictionary<string, string> s_virtual = [];
    static readonly Dictionary<string, StyleSheet> s_parsed = [];

    /// <summary>Where sheets that were not registered are read from.</summary>
    public static IFileProvider? Files { get; set; }

    /// <summary>Registers a sheet's text under a relative path of letters, digits, _ - . and /; false for another path.</summary>
    public static bool RegisterVirtual(string path, string content)
    {
        if (path.Length == 0 || path[0] == '/' || path.Split('/').Any(s => s is "" or "." or "..")
            || !path.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '/')) return false;
        lock (s_virtual)
        {
            s_virtual[path] = content;
            s_parsed.Remove(path);
        }
        return true;
    }

    /// <summary>A registered sheet (parsed once per registration), else the file's, else null.</summary>
    public static StyleSheet? Load(string path)
    {
        path = path.Trim().TrimStart('/');
        lock (s_virtual)
        {
            if (s_parsed.TryGetValue(path, out var parsed)) return parsed;
            if (s_virtual.TryGetValue(path, out var content)) return s_parsed[path] = StyleSheet.Parse(content, path);
        }
        return Files?.ReadAllText(path) is { } text ? StyleSheet.Parse(text, path) : null;
    }
}
