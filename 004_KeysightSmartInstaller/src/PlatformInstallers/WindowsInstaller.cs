/*
 * Implements the Windows side of the installer. It checks for and installs the .NET desktop
 * runtime, creates the destination and sets its permissions, lets the base class copy files, then
 * adds Start Menu shortcuts and file associations. Registration writes an Add/Remove Programs
 * entry under HKLM and copies the running executable and an icon into a per-machine folder, where
 * they serve as the uninstaller. Lookup, unregistration and uninstall search HKCU and HKLM, in
 * both registry views, for the same key built from the installer ID. Shell integration is tracked
 * in a saved record keyed by that ID, so uninstall and upgrade remove exactly what an earlier run
 * created.
 */
using Avalonia.Controls;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.Resource;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Installer;
using Keysight.SmartInstaller.Components;
using Package = Keysight.SmartInstaller.Models.Package;

namespace Keysight.SmartInstaller.PlatformInstallers;

[SupportedOSPlatform("windows")]
public class WindowsInstaller : PlatformInstallerBase
{
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a reboot-time delete could not be
    /// scheduled. A null new name together with the delay flag asks Windows to delete the file at
    /// the next restart.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, int dwFlags);

    /// <summary>
    /// MessageBoxW under another name; used only to tell the user that the application was not
    /// launched.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int ShowLaunchWarning(nint owner, string text, string caption, uint type);

    /// <summary>
    /// MoveFileEx flag that defers the operation until the system restarts.
    /// </summary>
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

    /// <summary>
    /// MessageBox style flags combined with bitwise OR: a single OK button, an information icon,
    /// and task modality so the box blocks the thread's windows even without an owner handle.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONINFORMATION = 0x00000040;
    private const uint MB_TASKMODAL = 0x00002000;

    /// <summary>
    /// Download sources used only when no bundled runtime installer is found; the one picked
    /// follows the chosen installation option.
    /// </summary>
    private const string OnlineDotnet10InstallerX86 = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.11/windowsdesktop-runtime-10.0.11-win-x86.exe";
    private const string OnlineDotnet10InstallerX64 = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.11/windowsdesktop-runtime-10.0.11-win-x64.exe";

    /// <summary>
    /// True when this process runs as 64-bit (8-byte pointers). A 32-bit process on 64-bit Windows
    /// reports false.
    /// </summary>
    private static bool Is64BitHost => IntPtr.Size == 8;

    public override void InstallDotNet(InstallationContext context)
    {
        // Only X86 selects the x86 build; X64 and any other option, None included, get the x64
        // build.
        var dotnetFileName = context.InstallConfiguration.InstallationOption == InstallationOption.X86 ? "dotnet10-win-x86.exe" : "dotnet10-win-x64.exe";
        // Resolved against the current working directory, so the installer's own folder must be
        // the working directory for the bundled Files folder to be found.
        var dotnetInstaller = Path.Combine(Directory.GetCurrentDirectory(), "Files", dotnetFileName);
        if (!File.Exists(dotnetInstaller))
        {
            LogHeader("Downloading .NET...");
            var onlineInstaller = context.InstallConfiguration.InstallationOption == InstallationOption.X86 
                ? OnlineDotnet10InstallerX86 
                : OnlineDotnet10InstallerX64;

            try
            {
                // The download is written to the same Files path checked above, so a later run
                // finds it and skips the download.
                new WebClient().DownloadFile(onlineInstaller, dotnetInstaller);
            }
            catch (Exception)
            {
                // Any download error, such as no network or a read-only Files folder, is replaced
                // by a message asking for a manual install. The original exception is not kept.
                throw new InstallerException("Failed to download .NET install script. " +
                                             "Please manually install .NET and try again.");
            }

            LogHeader("Installing .NET...");
            // Runs the runtime installer elevated, with a progress-only UI and no automatic
            // restart; a nonzero exit code aborts the installation.
            var exitCode = ProcessHelpers.Exec(dotnetInstaller, "/passive /norestart", LogInfo, elevate: true);
            if (exitCode != 0)
                throw new Exception("Could not install .NET");
        }
        else
        {
            LogHeader("Installing .NET...");
            var exitCode = ProcessHelpers.Exec(dotnetInstaller, "/passive /norestart", LogInfo, elevate: true);
            if (exitCode != 0)
                throw new DotNetInstallException($"Failed to install .NET, got exit code: {exitCode}");
        }
    }

    /// <summary>
    /// Writes the Add/Remove Programs entry, then puts an uninstaller and icon in the per-machine
    /// data folder. Version and size are best effort: their failures are swallowed so registration
    /// still completes.
    /// </summary>
    public override void RegisterInstallation(InstallationContext context)
    {
        // The icon ships as an embedded asset, so it is first written to a real file; the fixed
        // temp name means each run overwrites the same file.
        using var iconStream = AssetsHelper.GetStream("SetupIcon.ico");
        // Extract icon to temp directory
        var tempIconPath = Path.Combine(Path.GetTempPath(), "SetupIcon.ico");
        using (var fileStream = new FileStream(tempIconPath, FileMode.Create, FileAccess.Write))
        {
            iconStream.CopyTo(fileStream);
        }
        
        // When the process is 32-bit on 64-bit Windows, this key goes to the 32-bit registry view,
        // which is why lookup and removal check both views.
        var key = Registry.LocalMachine.CreateSubKey(GetUninstallKey(context));
        if (key == null)
            throw new Exception("Failed to register application in Add/Remove Programs.");
        // The uninstaller lives under CommonApplicationData\<installer ID>, outside the
        // installation folder, so deleting that folder leaves it in place.
        var uninstallDir = GetUninstallDirectory(context);
        var uninstallerPath = Path.Combine(uninstallDir, "uninstall.exe");
        var iconPath = Path.Combine(Path.GetDirectoryName(uninstallerPath)!, "SetupIcon.ico");

        key.SetValue("DisplayName", context.Installer.Name);
        // Both uninstall commands run the copied installer executable with --uninstall; the quotes
        // keep paths containing spaces intact.
        key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" --uninstall");
        // The destination is stored with backslashes; the next line repeats the same path under a
        // second value name.
        key.SetValue("InstallLocation", context.InstallConfiguration.Destination.Replace("/", "\\") ?? "");
        key.SetValue("Inno Setup CodeFile: InstallDir", context.InstallConfiguration.Destination.Replace("/", "\\") ?? "");
        key.SetValue("InstallDate", DateTime.Today.ToString("yyyyMMdd"));
        key.SetValue("DisplayIcon", iconPath);
        key.SetValue("Publisher", context.Installer.Publisher);
        key.SetValue("HelpLink", context.Installer.URL);
        // Hides the Modify and Repair buttons in Add/Remove Programs, leaving only Uninstall.
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
        // Stored as the enum name, for example X64, so that TryGetExistingInstallationFromView can
        // parse it back with Enum.Parse.
        key.SetValue("Bitness", context.InstallConfiguration.InstallationOption.ToString());
        
        // Try to get version from OpenTAP package.xml
        try
        {
            // package.xml is read before the version check. If reading it throws, no version
            // values are written, even when the installer's own version would parse.
            var package = Package.FromXml(Path.Combine(context.InstallConfiguration.Destination, "Packages/OpenTAP/package.xml"));
            // The installer's own version wins, and the OpenTAP package version is used only when
            // that fails to parse. For example, an installer version of 1.2.3 stores VersionMajor
            // 1 and VersionMinor 2.
            if (SemanticVersion.TryParse(context.Installer.Version, out var ns) || (package is not null && SemanticVersion.TryParse(package.Version, out ns))) 
            {
                key.SetValue("DisplayVersion", ns.ToString());
                key.SetValue("VersionMajor", ns.Major);
                key.SetValue("VersionMinor", ns.Minor);
            }
        }
        catch
        {
            // ignored
        }

        try
        {
            var dirInfo = new DirectoryInfo(context.InstallConfiguration.Destination);
            // Sums the size of every file in the installation tree; any access error skips
            // EstimatedSize without failing registration.
            var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
            var size = 0L;
            foreach (var file in files)
            {
                size += file.Length;
            }
            // Dividing bytes by 1024 gives kilobytes: 5,242,880 bytes is stored as 5120.
            key.SetValue("EstimatedSize", size / 1024L, RegistryValueKind.DWord);
        }
        catch
        {
            // ignored
        }
        

        if (!Directory.Exists(uninstallDir))
            Directory.CreateDirectory(uninstallDir);
        if (File.Exists(uninstallerPath))
        {
            // If the executable is running it cannot be deleted, so it is moved away instead.
            try
            {
                File.Delete(uninstallerPath);
            }
            catch (UnauthorizedAccessException)
            {
                // The GUID in the name avoids collisions with copies left in temp by earlier runs.
                var tempPath = Path.Combine(Path.GetTempPath(), $"uninstall_{Guid.NewGuid()}.exe");
                try
                {
                   File.Move(uninstallerPath, tempPath); 
                   // Once the copy has been moved aside, it is scheduled for deletion at reboot so
                   // it does not stay in temp.
                   MoveFileEx(tempPath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                catch (Exception e)
                {
                    LogWarning("Failed to move locked file to temp directory: Attempting to mark original file for deletion.");
                    LogInfo(e.Message);
                    // If we cannot move the file, mark the original file for deletion on reboot
                    if (!MoveFileEx(uninstallerPath, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                    {
                        // Read right after the failing call, before another Win32 call can
                        // overwrite the last-error value.
                        var error = Marshal.GetLastWin32Error();
                        LogError($"Failed to mark original file for deletion on reboot: {uninstallerPath}. Win32 error code: {error}");
                    }
                    else
                    {
                        LogInfo($"Marked locked file for deletion on reboot: {uninstallerPath}");
                    }
                }
                
            }
        }

        // The running executable itself becomes the uninstaller, which is why a running copy can
        // lock the target path handled above.
        var entryAssembly = Environment.ProcessPath!;
        // Overwrites any copy still present; the delete-or-move step above is what frees a locked
        // target.
        FileSystem.CopyWithRetry(entryAssembly, uninstallerPath, true, 5, 100, null);
        FileSystem.CopyWithRetry(tempIconPath, iconPath, true, 5, 100, null);
    }

    /// <summary>
    /// For example, an ID of abc gives &lt;CommonApplicationData&gt;\abc, with any forward slashes
    /// turned into backslashes.
    /// </summary>
    private static string GetUninstallDirectory(InstallationContext context)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), context.Installer.ID).Replace("/", "\\");
    }

    /// <summary>
    /// Removes the key from both HKCU and HKLM, because GetExistingInstallation accepts a
    /// registration from either hive.
    /// </summary>
    public override void UnregisterInstallation(InstallationContext context)
    {
        var subKey = GetUninstallKey(context);
        DeleteRegistryKeyTree(RegistryHive.CurrentUser, subKey);
        DeleteRegistryKeyTree(RegistryHive.LocalMachine, subKey);
        LogInfo("Unregistered application");
    }

    /// <summary>
    /// Deletes the uninstall registry subtree from the registry view the application was registered in (which may have been
    /// the 64-bit or 32-bit view). <see cref="RegistryKey.DeleteSubKeyTree(string, bool)"/> uses the default view, which cannot reliably
    /// delete keys belonging to the other view, so both are targeted explicitly.
    /// </summary>
    private static void DeleteRegistryKeyTree(RegistryHive hive, string subKeyPath)
    {
        // Opening each view explicitly reaches keys written by either a 64-bit or a 32-bit
        // process. A missing key is not an error.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                root.DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey: false);
            }
            catch
            {
                // Ignore - the key may not exist for this view.
            }
        }
    }

    public override void Install(InstallationContext context)
    {
        // On Windows older than version 6.2 without this update, the install always ends with an
        // exception, after an optional download.
        if (Environment.OSVersion.Version < new Version(6, 2) &&
            !IsKbInstalled("kb2999226"))
        {
            LogError("Windows KB2999226 Update for Universal C Runtime is not installed. " +
                     "This could cause issues running OpenTAP.");
            LogInfo("Try installing Windows KB2999226 Chain Update.");
            LogInfo("x64:");
            LogInfo("https://download.microsoft.com/download/1/1/5/11565A9A-EA09-4F0A-A57E-520D5D138140/Windows6.1-KB2999226-x64.msu");
            LogInfo("x86:");
            LogInfo("https://download.microsoft.com/download/4/F/E/4FE73868-5EDD-4B47-8B33-CE1BB7B2B16A/Windows6.1-KB2999226-x86.msu");
            // In quiet mode no dialog is shown and nothing is downloaded; otherwise the user's
            // answer is waited for synchronously.
            if (!context.InstallConfiguration.Quiet && MessageBox.Show("Missing Update for Universal C Runtime.",
                    "Windows KB2999226 Update for Universal C Runtime is not installed. " +
                    "This could cause issues running OpenTAP.\nDo you want to download this update?").GetAwaiter().GetResult())
            {
                // The update is only saved beside the installer, not installed. The user must run
                // it and then start setup again.
                var updateFile = Path.Combine(
                    Path.GetDirectoryName(context.InstallConfiguration.InstallerPath)!,
                    "KB2999226.msu");
                LogInfo($"Downloading Windows KB2999226 Chain Update to '{updateFile}'.");
                // The package chosen matches this process's bitness, not the chosen installation
                // option.
                new WebClient().DownloadFile(Is64BitHost
                    ? "https://download.microsoft.com/download/1/1/5/11565A9A-EA09-4F0A-A57E-520D5D138140/Windows6.1-KB2999226-x64.msu"
                    : "https://download.microsoft.com/download/4/F/E/4FE73868-5EDD-4B47-8B33-CE1BB7B2B16A/Windows6.1-KB2999226-x86.msu", updateFile);
            }
            throw new InstallerException("Please install the Windows Patch and try running this installer again.");
        }

        if (!Directory.Exists(context.InstallConfiguration.Destination))
        {
            LogHeader($"Creating destination directory: '{context.InstallConfiguration.Destination}'");
            Directory.CreateDirectory(context.InstallConfiguration.Destination);
        }

        // Grants Everyone full control on the destination before any file is copied; if that
        // fails, the install stops before base.Install runs.
        if (!SetDirectoryPermission(context.InstallConfiguration.Destination))
            throw new InstallerException("Could not set the right permission for installation");

        // The base class copies the files first. Shortcuts come afterwards because they point at
        // installed executables and icons.
        base.Install(context);
        CreateShellIntegration(context);
    }

    /// <summary>
    /// Creates the Start Menu shortcuts and file associations described by the manifest's <c>startmenu</c> field, after
    /// the files have been copied. Existing integration is removed first.
    /// </summary>
    private void CreateShellIntegration(InstallationContext context)
    {
        // Clears the integration recorded by a previous installation so an upgrade leaves no stale
        // shortcuts or associations; this runs even when the new manifest has no shortcuts.
        RemoveShellIntegration(context);

        var shortcuts = context.Installer.StartMenuShortcuts;
        // With no shortcuts, nothing is saved, so after the removal above no record remains.
        if (!shortcuts.Any())
            return;
        
        LogHeader("Creating Start Menu shortcuts");

        var record = new WindowsShellIntegration.Record();
        var anyAssociations = false;

        foreach (var shortcut in shortcuts)
        {
            try
            {
                // Made absolute from the destination, so a manifest entry such as bin\app.exe
                // becomes <destination>\bin\app.exe.
                var executablePath = Path.GetFullPath(Path.Combine(context.InstallConfiguration.Destination, shortcut.Executable));
                var iconPath = CopyShortcutIcon(context, shortcut);
                // Shortcuts without a group go into a Start Menu folder named after the installer.
                var groupFolder = WindowsShellIntegration.StartMenuFolder(string.IsNullOrWhiteSpace(shortcut.Group)
                    ? context.Installer.Name
                    : shortcut.Group!);
                var shortcutPath = Path.Combine(groupFolder, WindowsShellIntegration.SafeFileName(shortcut.DisplayName) + ".lnk");

                WindowsShellIntegration.CreateShortcut(shortcutPath, executablePath, iconPath, shortcut.DisplayName);
                // Each shortcut is recorded before its associations, so a later failure still
                // leaves it removable.
                record.Shortcuts.Add(shortcutPath);
                LogInfo($"Created '{shortcutPath}'");

                foreach (var association in shortcut.FileAssociations)
                {
                    // A missing description is built from the shortcut name and the extension:
                    // Editor and .abc give "Editor .abc file".
                    var description = string.IsNullOrWhiteSpace(association.Description)
                        ? $"{shortcut.DisplayName} {association.Extension} file"
                        : association.Description!;
                    // Associations go into the same record, so RemoveShellIntegration can undo
                    // them later.
                    WindowsShellIntegration.AddFileAssociation(record, association.Extension, executablePath, association.Args, description, iconPath);
                    anyAssociations = true;
                    LogInfo($"Associated '{association.Extension}' with '{executablePath}'");
                }
            }
            catch (Exception e)
            {
                // A failing shortcut is skipped with a warning, and the remaining shortcuts are
                // still processed.
                LogWarning($"Could not create the '{shortcut.DisplayName}' shortcut: {e.Message}");
            }
        }

        // The shell is notified once, after all associations, rather than once per extension.
        if (anyAssociations)
            WindowsShellIntegration.NotifyAssociationsChanged();

        // Record what was created, even if empty, so that a later uninstall/upgrade still removes what is installed.
        try
        {
            WindowsShellIntegration.Save(context.Installer.ID, record);
        }
        catch (Exception e)
        {
            LogWarning($"Could not save the Start Menu shortcut information; uninstalling will not remove them: {e.Message}");
        }
    }

    /// <summary>
    /// Copies a shortcut's icon (from the installer's bundled <c>Files/Icons</c>) into the installation directory and
    /// returns its path, or null if the shortcut has no icon.
    /// </summary>
    private static string? CopyShortcutIcon(InstallationContext context, StartMenuShortcut shortcut)
    {
        // A null, empty or whitespace icon name means no icon, and CreateShortcut then receives
        // null.
        if (string.IsNullOrWhiteSpace(shortcut.Icon))
            return null;

        // Icons come from Files\Icons under the working directory. The name may include
        // subfolders, which are recreated under <destination>\Icons.
        var source = Path.Combine(Directory.GetCurrentDirectory(), "Files", "Icons", shortcut.Icon!);
        var destination = Path.Combine(context.InstallConfiguration.Destination, "Icons", shortcut.Icon!);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Overwriting lets a reinstall replace an icon left by an earlier install.
        File.Copy(source, destination, overwrite: true);
        return Path.GetFullPath(destination);
    }

    /// <summary>
    /// Removes the shortcuts and file associations recorded for an existing installation of this installer ID. Keeps the
    /// record when removal fails, so that the next uninstall/upgrade can try again.
    /// </summary>
    private void RemoveShellIntegration(InstallationContext context)
    {
        try
        {
            // A null record means nothing was recorded for this ID, so there is nothing to undo.
            var record = WindowsShellIntegration.Load(context.Installer.ID);
            if (record is null)
                return;

            LogInfo("Removing Start Menu shortcuts and file associations");
            WindowsShellIntegration.Remove(record, LogWarning);
            // The record is deleted only after Remove returns; if anything throws, the catch below
            // logs it and the record stays for a later attempt.
            WindowsShellIntegration.Delete(context.Installer.ID);
        }
        catch (Exception e)
        {
            LogWarning($"Could not remove the Start Menu shortcuts and file associations: {e.Message}");
        }
    }

    public override ExistingInstallation? GetExistingInstallation(InstallationContext context)
    {
        // HKCU is searched before HKLM, so a per-user entry takes precedence over a per-machine
        // one with the same key.
        return GetExistingInstallation(context, "HKEY_CURRENT_USER") ?? GetExistingInstallation(context, "HKEY_LOCAL_MACHINE");
    }

    private static ExistingInstallation? GetExistingInstallation(InstallationContext context, string rootRegistryKey)
    {
        var subKey = GetUninstallKey(context);

        // Only these two hive names are accepted; any other string throws ArgumentException.
        var hive = rootRegistryKey switch
        {
            "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => throw new ArgumentException("Unsupported root registry key")
        };

        // The uninstall key may have been registered in either the 64-bit or the 32-bit registry view (depending on
        // whether a 32-bit installer on a 64-bit host registered it), so check both.
        var existingInstallation = TryGetExistingInstallationFromView(hive, RegistryView.Registry64, subKey, context);
        // The 32-bit view is tried only when the 64-bit view has no usable entry.
        return existingInstallation ?? TryGetExistingInstallationFromView(hive, RegistryView.Registry32, subKey, context);
    }

    private static ExistingInstallation? TryGetExistingInstallationFromView(RegistryHive hive, RegistryView view, string subKey, InstallationContext context)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(subKey);
        if (key is null)
            return null;

        var uninstallString = key.GetValue("UninstallString") as string;
        var installLocation = key.GetValue("InstallLocation") as string;
        var version = key.GetValue("DisplayVersion") as string;
        var bitness = key.GetValue("Bitness") as string;
        // A key without an uninstall command or an install location counts as no installation.
        if (string.IsNullOrWhiteSpace(uninstallString) || string.IsNullOrWhiteSpace(installLocation))
            return null;

        // Bitness is parsed from the enum name that RegisterInstallation wrote. Architecture comes
        // from the current configuration's option, not from the registry.
        return new ExistingInstallation
        {
            Version = version ?? null!,
            Location = installLocation!,
            Bitness = Enum.Parse<InstallationOption>(bitness!, ignoreCase: true),
            Architecture = context.InstallConfiguration.InstallationOption.ToString(),
            UninstallString = uninstallString
        };
    }

    protected override string TapExecutableFileName => "tap.exe";

    public override bool IsDotNetInstalled(InstallationContext context)
    {
        var installed = false;

        var prog = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // With the X86 option in a 64-bit process, the path is pointed at Program Files (x86),
        // where the 32-bit dotnet host lives.
        var x86 = context.InstallConfiguration.InstallationOption == InstallationOption.X86;
        if (x86 && Is64BitHost)
            prog = prog.Replace("Program Files", "Program Files (x86)");
        List<string> dotnetLocations = [Path.Combine(prog, @"dotnet\dotnet.exe")];
        // For every option other than X86, a second host under dotnet\x64 is also checked.
        if (!x86)
            dotnetLocations.Add(Path.Combine(prog, @"dotnet\x64\dotnet.exe"));
        foreach (var dotnetLocation in dotnetLocations)
        {
            if (File.Exists(dotnetLocation))
            {
                // Any output line containing "10." marks .NET as installed. Runtimes are listed
                // first; SDKs are listed only if no runtime line matched.
                ProcessHelpers.Exec(dotnetLocation, "--list-runtimes", (str) =>
                {
                    if (str.Contains("10."))
                        installed = true;
                }, elevate: true);

                if (installed)
                    return true;
                
                ProcessHelpers.Exec(dotnetLocation, "--list-sdks", (str) =>
                {
                    if (str.Contains("10."))
                        installed = true;
                }, elevate: true);

                if (installed)
                    return true;
            }
        }

        // Reached when no host exists at these locations or neither list matched.
        return false;
    }

    public override void Uninstall(InstallationContext context)
    {
        // Shell integration is removed first, even when no install location is known.
        RemoveShellIntegration(context);

        var existingPath = context.InstallConfiguration.ExistingInstallation?.Location;
        int uninstallExitCode = 0; 
        // Without a known location there are no files to remove, so only the registry entry is
        // deleted.
        if (existingPath is null)
        {
            UnregisterInstallation(context);
            return;
        }

        try
        {
            // A failure while removing packages is logged and uninstall continues, so folder
            // deletion and unregistration still run.
            uninstallExitCode = UninstallAllPackages(context);
        }
        catch (Exception e)
        {
            LogWarning($"Uninstalling all packages failed with exit code {uninstallExitCode} : {context.InstallConfiguration.ExistingInstallation?.Location}");
            LogInfo(e.Message);
            LogInfo("Continuing installation.");
        }

        // The folder is deleted only when Clean is set; otherwise only packages and registration
        // are removed.
        if (context.InstallConfiguration.Clean)
        {
            try
            {
                DeletePathWithRetry(existingPath);
            }
            catch (Exception e)
            {
                LogWarning($"Failed to completely remove existing installation directory: {context.InstallConfiguration.ExistingInstallation?.Location}");
                LogInfo(e.Message);
                LogInfo("Continuing installation.");
            }
        }

        // The registry entry is removed on every path through this method.
        UnregisterInstallation(context);
    }

    public override void OnLaunchExecutable(InstallationContext context, string executablePath)
    {
        // When setup runs elevated, it launches without elevation. If that fails, the application
        // is not started at all and the user is told in a message box.
        if (UnelevatedLauncher.IsElevated())
        {
            // Launch without elevation so the application does not inherit administrator privileges.
            if (UnelevatedLauncher.TryLaunch(executablePath, Path.GetDirectoryName(executablePath)!, out var error))
                return;

            LogWarning($"Could not launch without elevation ({error}). Skipping launch.");
            ShowLaunchWarning(nint.Zero,
                "Setup could not launch the application without administrator privileges. The application was not launched.\n\nYou can launch it manually after closing Setup.",
                "Application was not launched",
                MB_OK | MB_ICONINFORMATION | MB_TASKMODAL);
            return;
        }
        
        // Not elevated: just launch directly.
        MainWindowTopLevel.GetLauncher()?.LaunchUriAsync(new Uri(executablePath));
    }

    public override string GetDefaultInstallationPath(InstallationContext context)
    {
        // Returns the Program Files root without the installer's folder, unlike the
        // bitness-specific variant below.
        return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    }

    public override string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness)
    {
        // X64 maps to ProgramFiles and X86 to ProgramFilesX86; any other option, None included,
        // throws SwitchExpressionException.
        var programFiles = bitness switch
        {
            InstallationOption.X64 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            InstallationOption.X86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            _ => throw new SwitchExpressionException(bitness)
        };
        // For example, a DefaultInstallDir of App under X86 gives <ProgramFilesX86>\App.
        return Path.Combine(programFiles, context.Installer.DefaultInstallDir);
    }



    private static bool IsKbInstalled(string kb)
    {
        var isInstalled = false;
        // Each line of wmic's hotfix list is trimmed and compared with the KB name, ignoring case;
        // only an exact line match counts.
        ProcessHelpers.Exec("wmic", "qfe get Hotfixid", str =>
        {
            if (string.Compare(str.Trim(), kb, StringComparison.InvariantCultureIgnoreCase) == 0)
                isInstalled = true;
        }, elevate: true);
        return isInstalled;
    }

    /// <summary>
    /// Up to ten delete attempts one second apart give locks held by processes that just ended time
    /// to clear. A blank or missing path counts as done.
    /// </summary>
    private void DeletePathWithRetry(string path)
    {
        for (int i = 0; i < 10; i++)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                return;
            }
            catch (Exception)
            {
                // There is no sleep after the tenth attempt, so the worst case waits nine seconds
                // before falling back.
                if (i != 9)
                    Thread.Sleep(1000);
            }
        }

        // As a last resort, the folder is moved into temp under a unique name and scheduled for
        // deletion at reboot, which frees the original path.
        var tempPath = Path.Combine(Path.GetTempPath(), $"SmartInstaller_uninstall_{Guid.NewGuid()}");
        try
        {
            Directory.Move(path, tempPath);
            MoveFileEx(tempPath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            return;
        }
        catch (Exception e2)
        {
            LogWarning($"Failed to move the previous installtion directory to a temp directory");
            LogInfo(e2.Message);
        }

        // Reached only when both deleting and moving have failed.
        throw new InstallerException($"Failed to delete path: {path}");
    }

    static string GetUninstallKey(InstallationContext context)
    {
        // For example, ID abc gives ...\Uninstall\{abc}_is1. Every registry read, write and delete
        // here uses this same key.
        return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{" + context.Installer.ID + "}_is1";
    }

    /// <summary>
    /// When changing the ACL throws because its entries are not in canonical form, PowerShell
    /// rewrites the ACL once and the change is retried; a second failure propagates.
    /// </summary>
    static bool SetDirectoryPermission(string dir)
    {
        try
        {
            return SetDirectoryPermissionCore(dir);
        }
        catch (InvalidOperationException e) when (e.Message.Contains("not in canonical form"))
        {
            FixCanonicalAclWithPowerShell(dir);
            return SetDirectoryPermissionCore(dir);
        }
    }

    static bool SetDirectoryPermissionCore(string dir)
    {
        var directoryInfo = new DirectoryInfo(dir);
        var acl = directoryInfo.GetAccessControl();
        var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        // The first rule sets full control for Everyone on the directory itself only, replacing
        // any existing Everyone allow rule there.
        var rule = new FileSystemAccessRule(everyone, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
        acl.ModifyAccessRule(AccessControlModification.Set, rule, out var modified);
        if (!modified)
            return false;
        // The second rule is inherit-only: it gives full control to all child files and folders
        // but not to the directory, which the first rule already covers.
        rule = new FileSystemAccessRule(everyone, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
        acl.ModifyAccessRule(AccessControlModification.Add, rule, out modified);
        if (!modified)
            return false;
        // The ACL is written back only after both changes succeed; otherwise the directory stays
        // unchanged and false is returned.
        directoryInfo.SetAccessControl(acl);
        return true;
    }

    // Rewrites the directory's ACL through PowerShell, which stores it back in canonical form.
    static void FixCanonicalAclWithPowerShell(string dir)
    {
        // Inside a PowerShell single-quoted string, a quote is escaped by doubling it. PowerShell
        // also treats the typographic single quotes as quotes, so those are doubled as well: a'b
        // becomes a''b.
        var quotedDir = dir
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
        // PowerShell runs hidden and its exit code is not checked; whether the ACL got fixed shows
        // only in the retry that follows.
        System.Diagnostics.ProcessStartInfo psi = new()
        {
            FileName = "powershell",
            Arguments = $"-NoProfile -Command \"$acl = Get-Acl '{quotedDir}'; Set-Acl '{quotedDir}' $acl\"",
            UseShellExecute = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        using var process = System.Diagnostics.Process.Start(psi);
        // If no process starts, the method returns silently and the retried permission change
        // reports the outcome.
        if (process is null)
            return;

        process.WaitForExit();
    }
}
