using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// What one operating system does to install, register, find, uninstall and launch an installation.
/// </summary>
public interface IPlatformInstaller
{
    /// <summary>Each line of the installer's log.</summary>
    event Action<LogMessage>? MessageLogged;

    string GetDefaultInstallationPath(InstallationContext context);
    string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness);
    ExistingInstallation? GetExistingInstallation(InstallationContext context);
    bool IsDotNetInstalled(InstallationContext context);
    void InstallDotNet(InstallationContext context);
    void Install(InstallationContext context);
    void Uninstall(InstallationContext context);
    void RegisterInstallation(InstallationContext context);
    void UnregisterInstallation(InstallationContext context);
    void LaunchExecutable(InstallationContext context);
}
