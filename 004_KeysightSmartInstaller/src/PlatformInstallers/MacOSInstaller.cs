/*
 * Stands in for macOS in the shared installer. Only the default paths and the
 * existing-installation lookup answer: they give the home folder, the configured destination and
 * no installation. Every other step throws PlatformNotSupportedException. An install job therefore
 * fails at the .NET check, and an uninstall fails at its first step.
 */
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// macOS is not supported: each step says so.
/// </summary>
public class MacOSInstaller : PlatformInstallerBase
{
    /// <summary>
    /// This is the tap program that the shared Install and UninstallAllPackages would run inside
    /// the installation folder.
    /// </summary>
    protected override string TapExecutableFileName => "tap";

    /// <summary>
    /// A new exception is built for each call, so every throw carries its own stack trace.
    /// </summary>
    private static Exception NotSupported() => new PlatformNotSupportedException("Installing on macOS is not supported.");

    public override string GetDefaultInstallationPath(InstallationContext context) =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public override string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness) =>
        context.InstallConfiguration.Destination;
    public override ExistingInstallation? GetExistingInstallation(InstallationContext context) => null;
    public override bool IsDotNetInstalled(InstallationContext context) => throw NotSupported();
    public override void InstallDotNet(InstallationContext context) => throw NotSupported();
    public override void Install(InstallationContext context) => throw NotSupported();
    public override void Uninstall(InstallationContext context) => throw NotSupported();
    public override void RegisterInstallation(InstallationContext context) => throw NotSupported();
    public override void UnregisterInstallation(InstallationContext context) => throw NotSupported();
    public override void OnLaunchExecutable(InstallationContext context, string executablePath) => throw NotSupported();
}
