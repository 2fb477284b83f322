namespace Keysight.SmartInstaller.Models;

/// <summary>
/// Bitness of the installation.
/// </summary>
public enum InstallationOption
{
    None,
    X64,
    X86
}
