/*
 * Registers the installer's services in the container and builds two of them by factory. The
 * platform installer is picked by the running operating system, and the command-line arguments are
 * parsed and checked when first resolved. Page view models are transient, so each request gets a
 * fresh one. The log sink, platform installer, context, arguments and services are singletons
 * shared by the whole app. Factory exceptions therefore appear when a service is first requested,
 * not when AddCommonServices runs.
 */
using System;
using System.Linq;
using Avalonia.Logging;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCommonServices(this IServiceCollection collection)
    {
        collection.AddTransient<MainWindowViewModel>();
        collection.AddTransient<DestinationViewModel>();
        collection.AddTransient<FailedViewModel>();
        collection.AddTransient<InstallViewModel>();
        collection.AddTransient<LicenseViewModel>();
        collection.AddTransient<OptionsViewModel>();
        collection.AddTransient<PreOptionsViewModel>();
        collection.AddTransient<WelcomeViewModel>();

        // The timestamp is taken when the sink is first resolved, which gives a name of the form
        // log-yyyy-MM-dd_HH-mm-ss.txt.
        collection.AddSingleton<ILogSink>(_ => new FileLogSink($"log-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt"));
        collection.AddSingleton(GetPlatformInstaller);
        collection.AddSingleton<ResourceExtractor>();
        collection.AddSingleton<InstallationContext>();
        collection.AddSingleton(GetArguments);
        collection.AddSingleton<QuietInstaller>();
        collection.AddSingleton<InstallService>();

        return collection;
    }

    private static IPlatformInstaller GetPlatformInstaller(IServiceProvider provider)
    {
        // The checks run in order and the first match wins; any other operating system makes
        // resolution throw.
        if (OperatingSystem.IsWindows())
        {
            return new WindowsInstaller();
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxInstaller();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacOSInstaller();
        }

        throw new PlatformNotSupportedException("Platform not supported.");
    }

    private static ArgumentCollection GetArguments(IServiceProvider provider)
    {
        var parser = new ArgumentsParser();
        parser.AllOptions.Add("installer-path", 'i', true);
        parser.AllOptions.Add("uninstall", 'u', false, "Do uninstall.");
        parser.AllOptions.Add("dest", 'd', true, "Destination to install.");
        parser.AllOptions.Add("quiet", 'q', false, "Do not show any window.");
        parser.AllOptions.Add("verbose", 'v', false, "Verbose output on errors.");
        parser.AllOptions.Add("option", 'o', true, "Any option to enable.");
        parser.AllOptions.Add("bitness", 'b', true, "Bitness to install, can be either 'x64' or 'x86'.");

        // The first element of GetCommandLineArgs is the program itself, so it is skipped before
        // parsing.
        var arguments = parser.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());

        // Leftover positional words make resolution fail; for example, the words "foo bar" give
        // "Unknown arguments: foo, bar".
        if (arguments.UnnamedArguments.Length > 0)
        {
            throw new Exception($"Unknown arguments: {string.Join(", ", arguments.UnnamedArguments)}");
        }

        if (arguments.MissingArguments.Count > 0)
        {
            throw new Exception($"Missing arguments: {string.Join(", ", arguments.MissingArguments)}");
        }

        return arguments;
    }
}
