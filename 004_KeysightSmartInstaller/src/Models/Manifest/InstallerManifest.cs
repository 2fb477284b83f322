using System.Text.Json;
using System.Text.Json.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

/// <summary>
/// The installer's manifest (Files/manifest.json): what is installed, where, and how it is shown.
/// </summary>
public class InstallerManifest
{
    public string ID { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string URL { get; set; } = "";
    public string DefaultInstallDir { get; set; } = "";
    public string EULA { get; set; } = "";
    public string SetupIcon { get; set; } = "";
    public string SideImage { get; set; } = "";
    public LaunchOnExit? LaunchOnExit { get; set; }
    public List<OpenTapPackage> OpenTap { get; set; } = [];
    public List<Option> Options { get; set; } = [];

    [JsonPropertyName("startmenu")]
    public List<StartMenuShortcut> StartMenuShortcuts { get; set; } = [];

    public static InstallerManifest Load(string file) =>
        JsonSerializer.Deserialize<InstallerManifest>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
}

/// <summary>
/// The host framework's package for one architecture; File is a .TapPackage in the Files folder.
/// </summary>
public class OpenTapPackage
{
    public string Version { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string File { get; set; } = "";
}

public class LaunchOnExit
{
    /// <summary>Relative to the install destination.</summary>
    public string Executable { get; set; } = "";
    public string DisplayText { get; set; } = "";
    public bool Checked { get; set; }
}

public class StartMenuShortcut
{
    public string Identifier { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Relative to the install destination.</summary>
    public string Executable { get; set; } = "";
    public string? Icon { get; set; }
    public string? Group { get; set; }
    public List<FileAssociation> FileAssociations { get; set; } = [];
}

public class FileAssociation
{
    public string Extension { get; set; } = "";
    public string Args { get; set; } = "";
    public string? Description { get; set; }
}
