using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// What this run does, from the arguments and the pages.
/// </summary>
public class InstallConfiguration
{
    public string Destination { get; set; } = "";
    public string InstallerPath { get; set; } = "";
    public bool Quiet { get; set; }
    public bool Verbose { get; set; }
    public bool IsUninstall { get; set; }
    public bool Clean { get; set; }
    public InstallationOption InstallationOption { get; set; } = InstallationOption.X64;
    public ExistingInstallation? ExistingInstallation { get; set; }
    public List<Option> Options { get; set; } = [];
}
