/*
 * Runs the headless install synchronously through the QuietInstaller resolved from the container,
 * then returns the same builder for chaining.
 */
using System;
using Avalonia;
using Keysight.SmartInstaller.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller.Extensions;

public static class AppBuilderExtensions
{
    public static AppBuilder RunInQuietMode(this AppBuilder builder, IServiceProvider services)
    {
        services.GetRequiredService<QuietInstaller>().QuietInstall();

        return builder;
    }
}
