/*
 * Holds the install steps every platform shares and leaves the platform-specific ones abstract.
 * Install unzips the host package that matches the chosen architecture into the destination, files
 * its package.xml under Packages/<name> and calls OnOpenTapInstalled. It then runs the newly
 * installed tap once for each checked option. UninstallAllPackages removes every recorded package
 * with a single call to the existing installation's tap. All output, including the lines that
 * child processes print, leaves through MessageLogged, and StartProcess is where this class
 * launches processes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;
using Avalonia.Logging;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// The steps every platform shares: the host framework's package is laid into the destination, then
/// each chosen option is installed by the installed tap.
/// </summary>
public abstract class PlatformInstallerBase : IPlatformInstaller
{
    public event Action<LogMessage>? MessageLogged;

    protected abstract string TapExecutableFileName { get; }

    public abstract string GetDefaultInstallationPath(InstallationContext context);
    public abstract string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness);
    public abstract ExistingInstallation? GetExistingInstallation(InstallationContext context);
    public abstract bool IsDotNetInstalled(InstallationContext context);
    public abstract void InstallDotNet(InstallationContext context);
    public abstract void Uninstall(InstallationContext context);
    public abstract void RegisterInstallation(InstallationContext context);
    public abstract void UnregisterInstallation(InstallationContext context);
    public abstract void OnLaunchExecutable(InstallationContext context, string executablePath);

    protected virtual void OnOpenTapInstalled(InstallationContext context)
    {
    }

    public virtual void Install(InstallationContext context)
    {
        var destination = context.InstallConfiguration.Destination;
        // Package files are looked up under the process's current directory, not under the
        // executable's folder.
        var files = Path.Combine(Directory.GetCurrentDirectory(), "Files");
        // Takes the first host package whose architecture matches the chosen option, and otherwise
        // the first one listed. An empty list throws at the index.
        var host = context.Installer.OpenTap.FirstOrDefault(t => new Architecture(t.Architecture).Matches(context.InstallConfiguration.InstallationOption))
                   ?? context.Installer.OpenTap[0];

        // A .TapPackage is a zip of the package's files with its package.xml at the root, which is
        // recorded as Packages/<name>/package.xml, the way tap records the packages it installs.
        LogHeader($"Installing {host.File} into '{destination}'");
        // overwriteFiles lets an install over an existing folder replace the files that are
        // already there.
        ZipFile.ExtractToDirectory(Path.Combine(files, host.File), destination, overwriteFiles: true);
        var packageXml = Path.Combine(destination, "package.xml");
        // The package.xml must carry a Name attribute, because its value names the record folder,
        // for example Packages/OpenTAP.
        var record = Path.Combine(destination, "Packages", (string)XDocument.Load(packageXml).Root!.Attribute("Name")!);
        Directory.CreateDirectory(record);
        // With overwrite, a record left by an earlier install of the same package is replaced.
        File.Move(packageXml, Path.Combine(record, "package.xml"), overwrite: true);
        // Runs after the host is in place and before any option, since the options are installed
        // by the tap that was just unpacked.
        OnOpenTapInstalled(context);

        // Unchecked options are skipped. Each checked option is installed from
        // Files/<name>.TapPackage with the destination as working directory, and the first nonzero
        // exit code stops the remaining options.
        foreach (var option in context.InstallConfiguration.Options.Where(o => o.IsChecked))
        {
            LogHeader($"Installing {option.Name}");
            var exitCode = StartProcess(Path.Combine(destination, TapExecutableFileName),
                ["package", "install", "--non-interactive", Path.Combine(files, option.Name + ".TapPackage")], false, destination);
            if (exitCode != 0)
                throw new InstallerException($"Installing '{option.Name}' failed with exit code {exitCode}.");
        }
    }

    /// <summary>
    /// Uninstalls every package recorded in the existing installation with its own tap.
    /// </summary>
    protected int UninstallAllPackages(InstallationContext context)
    {
        var location = context.InstallConfiguration.ExistingInstallation!.Location;
        // Package names are the folder names under Packages, which match the records that Install
        // writes.
        var packages = Directory.GetDirectories(Path.Combine(location, "Packages")).Select(Path.GetFileName).ToList();
        LogHeader("Uninstalling packages");
        // All packages go to one tap call, and its exit code is returned rather than thrown, so
        // the caller decides what a failure means.
        return StartProcess(Path.Combine(location, TapExecutableFileName), ["package", "uninstall", "--non-interactive", .. packages!], false, location);
    }

    public void LaunchExecutable(InstallationContext context)
    {
        // Without a LaunchOnExit entry nothing is launched; otherwise its executable is resolved
        // inside the destination.
        if (context.Installer.LaunchOnExit is { } launch)
            OnLaunchExecutable(context, Path.Combine(context.InstallConfiguration.Destination, launch.Executable));
    }

    /// <summary>
    /// Runs the program in targetDir, logging what it prints, and returns its exit code.
    /// </summary>
    protected virtual int StartProcess(string executable, List<string> arguments, bool runPrivileged, string targetDir)
    {
        var startInfo = new ProcessStartInfo(executable, arguments);
        // A null targetDir keeps the default working directory.
        if (targetDir != null)
            startInfo.WorkingDirectory = targetDir;
        // ProcessHelpers.Run gets LogInfo as the sink for the lines the process prints.
        return ProcessHelpers.Run(startInfo, LogInfo);
    }

    /// <summary>
    /// Each message reaches only the current subscribers; with no subscriber it is dropped.
    /// </summary>
    protected void LogHeader(string message) => MessageLogged?.Invoke(new LogMessage(message) { IsHeader = true });
    protected void LogInfo(string message) => MessageLogged?.Invoke(new LogMessage(message));
    protected void LogDebug(string message) => MessageLogged?.Invoke(new LogMessage(message) { LogLevel = LogEventLevel.Debug });
    protected void LogWarning(string message) => MessageLogged?.Invoke(new LogMessage(message) { LogLevel = LogEventLevel.Warning });
    protected void LogError(string message) => MessageLogged?.Invoke(new LogMessage(message) { LogLevel = LogEventLevel.Error });
}
