using System.Text;
using Prism.UI;

namespace Prism.Host.Native;

/// <summary>
/// IFileProvider over InterfaceSystem's mounted aux directory.
/// </summary>
internal sealed class GameFileProvider : IFileProvider
{
    /// <summary>
    /// 4 * 1024 * 1024, so 4,194,304 bytes.
    /// </summary>
    private const int MaxFileBytes = 4 * 1024 * 1024;

    private static readonly byte[] s_gamePathId = "GAME\0"u8.ToArray();

    /// <summary>A file of the "GAME" search path as text, or null when it is missing or over <see cref="MaxFileBytes"/>.</summary>
    public string? ReadAllText(string path)
    {
        byte[]? bytes = Exports.ReadFile(s_gamePathId, path, MaxFileBytes);
        return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }
}
