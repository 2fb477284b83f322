using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Installer;

public static class MainWindowTopLevel
{
    /// <summary>
    /// The launcher of the main window, or null without one.
    /// </summary>
    public static ILauncher? GetLauncher() =>
        TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow)?.Launcher;
}
