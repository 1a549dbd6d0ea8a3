using System.Text;

namespace Prism.Host.Native;

internal sealed partial class GameFileProvider
{
    /// <summary>A file of the "GAME" search path as text, or null when it is missing or over <see cref="MaxFileBytes"/>.</summary>
    public string? ReadAllText(string path)
    {
        byte[]? bytes = Exports.ReadFile(s_gameBytes, path, MaxFileBytes);
        return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }
}
