/*
 * Finds the repository root by walking up from the test output folder, or else from this source
 * file's build-time path, to the folder holding Prism.slnx. Bundled fonts are read from
 * Prism.Host/fonts and test fonts from tests/Prism.Tests/Data/Fonts. Every library made here
 * starts with Inter roman and italic.
 */
using System.Runtime.CompilerServices;
using Prism.Text.Fonts;
using Prism.UI;

namespace Prism.Tests.Text;

/// <summary>The bundled fonts and the test fonts, found from the folder that holds Prism.slnx.</summary>
internal static class TextData
{
    /// <summary>
    /// Set once on first use of TextData; it throws if neither starting point has Prism.slnx above
    /// it.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(Source())
        ?? throw new DirectoryNotFoundException("no folder above the tests holds Prism.slnx");

    /// <summary>
    /// The compiler fills in this file's path, which helps when the test output lives outside the
    /// repository.
    /// </summary>
    private static string Source([CallerFilePath] string path = "") => path;

    private static string? FindRoot(string from)
    {
        // The walk ends at the filesystem root, where Parent is null.
        for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Prism.slnx"))) return dir.FullName;
        return null;
    }

    public static byte[] Bundled(string name) => File.ReadAllBytes(Path.Combine(Root, "Prism.Host", "fonts", name));

    public static byte[] Font(string name) => File.ReadAllBytes(Path.Combine(Root, "tests", "Prism.Tests", "Data", "Fonts", name));

    /// <summary>Inter, roman and italic, then the named test fonts.</summary>
    public static FontLibrary Library(params string[] fonts)
    {
        // The caller owns the returned library and must dispose it, as the tests do with using.
        var library = new FontLibrary();
        library.AddFont(Bundled("Inter-roman.var.ttf"));
        library.AddFont(Bundled("Inter-italic.var.ttf"));
        foreach (string font in fonts) library.AddFont(Font(font));
        return library;
    }

    public static TextSpec Spec => new() { FontFamily = "Inter", FontSize = 16, FontWeight = 400 };
}
