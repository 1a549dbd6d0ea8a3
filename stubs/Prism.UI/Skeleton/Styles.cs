// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public class Styles
{
    public static IEnumerable<StyleProperty>? LonghandsOf(string property) => throw new NotImplementedException();
    public Dictionary<string, string>? CustomProperties { get; set; }
    public List<DeferredStyle>? Deferred { get; set; }
    public bool Set(string property, string value) => throw new NotImplementedException();
    public void SetInline(string css) => throw new NotImplementedException();
    public void Unset(StyleProperty property) => throw new NotImplementedException();
    public void SetObject(StyleProperty property, object? value) => throw new NotImplementedException();
    public void Touch() => throw new NotImplementedException();
    public T? GetObject<T>(StyleProperty property) where T : class => throw new NotImplementedException();
    public int GetEnumValue(StyleProperty property, int fallback) => throw new NotImplementedException();
}
