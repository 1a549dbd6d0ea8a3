using Prism.UI;

namespace Prism.Host.Native;

/// <summary>
/// IFileProvider over InterfaceSystem's mounted aux directory.
/// </summary>
internal sealed partial class GameFileProvider : IFileProvider
{
    /// <summary>
    /// 4 * 1024 * 1024, so 4,194,304 bytes.
    /// </summary>
    private const int MaxFileBytes = 4 * 1024 * 1024;

    private static readonly byte[] s_gameBytes = "GAME\0"u8.ToArray();
}
