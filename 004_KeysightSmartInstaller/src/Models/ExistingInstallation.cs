/*
 * Holds what is known about an installation found on the machine: version, location, bitness,
 * uninstall command and shortcuts. Version, Location and Architecture must be set when an instance
 * is created.
 */
using Keysight.SmartInstaller.Models.Manifest;
using System.Collections.Generic;

namespace Keysight.SmartInstaller.Models;

public class ExistingInstallation
{
    public required string Version { get; init; }

    public required string Location { get; init; }
    
    public required string Architecture { get; init; }
    
    public InstallationOption Bitness { get; init; }
    
    public string UninstallString { get; init; } = string.Empty;
    
    public List<StartMenuShortcut> Shortcuts {get; init;}
}
