using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// The manifest (Files/manifest.json in the working directory) and the configuration the arguments give.
/// </summary>
public class InstallationContext
{
    public InstallerManifest Installer { get; }

    public InstallConfiguration InstallConfiguration { get; } = new();

    public bool BitnessDifference => InstallConfiguration.ExistingInstallation is { } existing
                                     && existing.Bitness != InstallConfiguration.InstallationOption;

    public InstallationContext(ArgumentCollection arguments, IPlatformInstaller installer)
    {
        Installer = InstallerManifest.Load(Path.Combine(Directory.GetCurrentDirectory(), "Files", "manifest.json"));
        var config = InstallConfiguration;
        config.Quiet = arguments.ContainsKey("quiet");
        config.Verbose = arguments.ContainsKey("verbose");
        config.IsUninstall = arguments.ContainsKey("uninstall");
        // An uninstall removes the folder (Uninstall reads Clean); quiet mode has no options page to set it.
        config.Clean = config.IsUninstall;
        config.InstallerPath = arguments.Value("installer-path") ?? Environment.ProcessPath ?? "";
        if (arguments.Value("bitness") is { } bitness)
            config.InstallationOption = Enum.Parse<InstallationOption>(bitness, ignoreCase: true);

        var chosen = arguments.GetValueOrDefault("option") ?? [];
        foreach (var option in Installer.Options)
        {
            option.Reevaluate();
            option.IsChecked |= chosen.Contains(option.Name, StringComparer.OrdinalIgnoreCase);
        }
        config.Options = Installer.Options;

        config.ExistingInstallation = installer.GetExistingInstallation(this);
        config.Destination = arguments.Value("dest") ?? Path.Combine(installer.GetDefaultInstallationPath(this), Installer.DefaultInstallDir);
    }
}
