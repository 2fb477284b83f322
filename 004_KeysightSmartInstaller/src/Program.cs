/*
 * Starts the installer. It builds the shared services, configures the Avalonia app with them, and
 * then either runs the job without a window or opens the wizard, depending on the Quiet flag of
 * the installation context's configuration.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.Extensions;
using Keysight.SmartInstaller.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Installer;

public static class Program
{
    /// <summary>
    /// With --quiet the job runs without a window; otherwise the wizard opens.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var services = new ServiceCollection().AddCommonServices().BuildServiceProvider();
        var builder = AppBuilder.Configure(() => new App { Services = services })
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI();
        if (services.GetRequiredService<InstallationContext>().InstallConfiguration.Quiet)
            builder.RunInQuietMode(services);
        else
            builder.StartWithClassicDesktopLifetime(args);
    }
}
