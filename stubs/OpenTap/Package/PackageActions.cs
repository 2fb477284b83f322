// Stands in for the host's package manager: `tap package list|show|install|uninstall` over local .TapPackage files.
using System.IO.Compression;
using OpenTap.Cli;

namespace OpenTap.Package;

/// <summary>
/// Lists, shows, installs and uninstalls packages, using the installation's package records and the
/// .TapPackage files in local repository folders; install first removes any installed version, then
/// extracts the package's listed zip entries into the installation folder and saves its package.xml
/// under Packages/&lt;name&gt;, and uninstall deletes those files and that record.
/// </summary>
[Display("list", "Lists installed packages or those in local repository folders.", Group: "package")]
public class PackageListAction : LockingPackageAction
{
    [UnnamedCommandLineArgument("name", Description = "Exact package name whose versions to list")]
    public string? Name { get; set; }

    [CommandLineArgument("installed", ShortName = "i", Description = "Only list installed packages")]
    public bool Installed { get; set; }

    [CommandLineArgument("version", Description = "Version selector: empty for releases, 'any' for all")]
    public string? Version { get; set; }

    [CommandLineArgument("repository", ShortName = "r", Description = "Local repository folder")]
    public string[]? Repository { get; set; }

    /// <summary>
    /// All is never read, so it does not change the list; in OpenTAP it also lists packages built
    /// for other platforms.
    /// </summary>
    [CommandLineArgument("all", ShortName = "a", Description = "Include packages for all platforms")]
    public bool All { get; set; }

    protected override int LockedExecute(Installation installation, CancellationToken cancellationToken)
    {
        var installed = installation.GetPackages();
        var packages = (Installed ? installed : installed.Concat(FromRepositories(Repository)))
            .OrderByDescending(p => p.Version)
            // Installed packages are listed whatever their version unless a selector is given.
            .Where(p => string.IsNullOrEmpty(Version) && installed.Contains(p) || VersionMatches(p.Version, Version));
        // Without a name, each package is listed once at its newest version; with one, all its versions.
        packages = string.IsNullOrEmpty(Name)
            ? packages.DistinctBy(p => p.Name.ToUpperInvariant())
            : packages.Where(p => SameName(p, Name)).DistinctBy(p => p.Version);
        foreach (var package in packages.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var current = installed.FirstOrDefault(p => SameName(p, package.Name));
            log.Info($"{package.Name} - {package.Version}" + (!Installed && current != null ? $" (installed: {current.Version})" : ""));
        }
        return 0;
    }
}

[Display("show", "Shows a package's details.", Group: "package")]
public class PackageShowAction : LockingPackageAction
{
    [UnnamedCommandLineArgument("name", Description = "Package name or .TapPackage file")]
    public string Name { get; set; } = "";

    [CommandLineArgument("version", Description = "Version selector: empty for the latest release, 'any' for all")]
    public string? Version { get; set; }

    [CommandLineArgument("repository", ShortName = "r", Description = "Local repository folder")]
    public string[]? Repository { get; set; }

    /// <summary>
    /// Offline is never read, because this stub looks only at files and local folders; OpenTAP also
    /// queries HTTP repositories unless it is set.
    /// </summary>
    [CommandLineArgument("offline", Description = "Do not query HTTP repositories")]
    public bool Offline { get; set; }

    [CommandLineArgument("include-files", Description = "List the package's files")]
    public bool IncludeFiles { get; set; }

    [CommandLineArgument("include-plugins", Description = "List the package's plug-in types")]
    public bool IncludePlugins { get; set; }

    protected override int LockedExecute(Installation installation, CancellationToken cancellationToken)
    {
        var installed = installation.FindPackage(File.Exists(Name) ? PackageDef.FromPackage(Name).Name : Name);
        var package = File.Exists(Name) ? PackageDef.FromPackage(Name)
            : installed != null && (string.IsNullOrEmpty(Version) || VersionMatches(installed.Version, Version)) ? installed
            : FromRepositories(Repository).FirstOrDefault(p => SameName(p, Name) && VersionMatches(p.Version, Version))
            ?? throw new InvalidOperationException($"Package '{Name}' was not found.");
        log.Info($"Name: {package.Name}");
        log.Info($"Version: {package.Version}");
        log.Info($"Description: {package.Description}");
        log.Info($"Installed: {installed?.Version.ToString() ?? "no"}");
        if (IncludeFiles)
            foreach (var file in package.Files) log.Info($"File: {file}");
        if (IncludePlugins && installed != null)
            foreach (var type in TypeData.GetDerivedTypes<ITapPlugin>().Where(t => installation.FindPackageContainingType(t)?.Name == installed.Name))
                log.Info($"Plugin: {type.Name}");
        return 0;
    }
}

[Display("install", "Installs packages from .TapPackage files or local repository folders.", Group: "package")]
public class PackageInstallAction : LockingPackageAction
{
    [UnnamedCommandLineArgument("packages", Description = "Package names or .TapPackage files")]
    public string[] Packages { get; set; } = [];

    [CommandLineArgument("version", Description = "Version selector: empty for the latest release, 'any' for all")]
    public string? Version { get; set; }

    [CommandLineArgument("repository", ShortName = "r", Description = "Local repository folder")]
    public string[]? Repository { get; set; }

    /// <summary>
    /// InstallDependencies is never read, and dependencies are never installed here; OpenTAP
    /// resolves and installs a package's dependencies when it is set.
    /// </summary>
    [CommandLineArgument("dependencies", Description = "Install dependencies")]
    public bool InstallDependencies { get; set; }

    [CommandLineArgument("non-interactive", Description = "Never ask for user input")]
    public bool NonInteractive { get; set; }

    [CommandLineArgument("check-only", Description = "Only check that the packages can be installed")]
    public bool CheckOnly { get; set; }

    [CommandLineArgument("no-downgrade", Description = "Skip a package when the same or a newer version is installed")]
    public bool NoDowngrade { get; set; }

    protected override int LockedExecute(Installation installation, CancellationToken cancellationToken)
    {
        foreach (var name in Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var package = File.Exists(name) ? PackageDef.FromPackage(name)
                : FromRepositories(Repository).FirstOrDefault(p => SameName(p, name) && VersionMatches(p.Version, Version))
                ?? throw new InvalidOperationException($"Package '{name}' was not found.");
            var installed = installation.FindPackage(package.Name);
            if (NoDowngrade && installed != null && installed.Version.CompareTo(package.Version) >= 0)
            {
                log.Info($"{installed.Name} {installed.Version} is already installed.");
                continue;
            }
            if (CheckOnly)
            {
                log.Info($"{package.Name} {package.Version} can be installed.");
                continue;
            }
            if (installed != null) PackageUninstallAction.Remove(installation, installed);
            RaiseProgressUpdate(0, $"Installing {package.Name} {package.Version}.");
            using (var zip = ZipFile.OpenRead(package.PackageSource!))
                foreach (var entry in zip.Entries.Where(e => package.Files.Contains(e.FullName)))
                {
                    var destination = Path.Combine(installation.Folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, true);
                }
            package.SaveTo(Path.Combine(installation.Folder, "Packages", package.Name, "package.xml"));
            log.Info($"Installed {package.Name} {package.Version}.");
        }
        return 0;
    }
}

[Display("uninstall", "Uninstalls packages.", Group: "package")]
public class PackageUninstallAction : LockingPackageAction
{
    [UnnamedCommandLineArgument("packages", Description = "Names of installed packages")]
    public string[] Packages { get; set; } = [];

    [CommandLineArgument("non-interactive", Description = "Never ask for user input")]
    public bool NonInteractive { get; set; }

    [CommandLineArgument("ignore-missing", Description = "Succeed when a package is not installed")]
    public bool IgnoreMissing { get; set; }

    protected override int LockedExecute(Installation installation, CancellationToken cancellationToken)
    {
        foreach (var name in Packages)
        {
            var installed = installation.FindPackage(name);
            if (installed == null && IgnoreMissing)
                log.Info($"Package '{name}' is not installed.");
            else
            {
                Remove(installation, installed ?? throw new InvalidOperationException($"Package '{name}' is not installed."));
                log.Info($"Uninstalled {installed.Name} {installed.Version}.");
            }
        }
        return 0;
    }

    /// <summary>Deletes the package's files and its record (and its Packages folder when that is left empty).</summary>
    internal static void Remove(Installation installation, PackageDef package)
    {
        foreach (var file in package.Files)
            File.Delete(Path.Combine(installation.Folder, file));
        var record = Path.Combine(installation.Folder, "Packages", package.Name);
        File.Delete(Path.Combine(record, "package.xml"));
        if (Directory.Exists(record) && !Directory.EnumerateFileSystemEntries(record).Any())
            Directory.Delete(record);
    }
}
