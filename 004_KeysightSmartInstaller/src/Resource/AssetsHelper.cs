using Avalonia.Platform;

namespace Keysight.SmartInstaller.Resource;

public static class AssetsHelper
{
    /// <summary>
    /// Opens a file of the installer's Assets folder.
    /// </summary>
    public static Stream GetStream(string name) => AssetLoader.Open(new Uri($"avares://Installer/Assets/{name}"));
}
