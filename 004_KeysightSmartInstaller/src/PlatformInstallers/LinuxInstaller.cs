/*
 * Installs, registers, launches and removes the application for the current non-root Linux user,
 * under the home folder's .local/share tree. Install creates the destination and looks for a .NET
 * runtime of major version 9 or above, putting that runtime's folder first on PATH. It then lets
 * the base class do the package work and writes .desktop entries and MIME registrations that start
 * the app through the dotnet path it found. A JSON registration file, keyed by installer ID,
 * records version, location and shortcuts; GetExistingInstallation and Uninstall read it back to
 * find what to remove. Privileged steps run through a generated shell script started with pkexec,
 * which afterwards hands ownership of the install folder back to the invoking user.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.Helpers;
using Environment = System.Environment;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// Platform-specific installer implementation for Linux.
/// </summary>
[SupportedOSPlatform("linux")]
public class LinuxInstaller : PlatformInstallerBase
{
    /// <summary>
    /// Lowest .NET runtime major version FindDotnet accepts: a --list-runtimes line reporting 8 is
    /// passed over, while 9 or 10 is accepted.
    /// </summary>
    private static readonly int DotnetMinimumVersion = 9;
    /// <summary>
    /// Applied to the registration file, so only the owner can rewrite it while every user can read
    /// it.
    /// </summary>
    private const UnixFileMode Perm644 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead; // rw-r--r--
    /// <summary>
    /// Applied to created directories, the generated pkexec script and the tap binary, all of which
    /// need the execute bit to be entered or run.
    /// </summary>
    private const UnixFileMode Perm755 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute; // rwxr-xr-x

    /// <inheritdoc/>
    public override string GetDefaultInstallationPath(InstallationContext context)
    {
        // Base folder for the registration record; a home of /home/u yields /home/u/.local/share.
        // The path is built by concatenation, so it has no trailing slash.
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.local/share";
    }

    /// <inheritdoc/>
    public override string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness)
    {
        // The bitness argument has no effect: the configured destination is returned for every
        // option.
        return context.InstallConfiguration.Destination;
    }

    /// <inheritdoc/>
    public LinuxInstaller()
    {
        // Runs on construction, so a root process exits with code 1 before any other member runs.
        // geteuid reports the effective ID, so a run under sudo is caught as well.
        if (UserRunningAsRoot())
        {
            Console.WriteLine("The Installer does not support being run as root.");
            Environment.Exit(1);
        }
    }
    
    /// <inheritdoc/>
    public override void Install(InstallationContext context)
    {
        if (!Directory.Exists(context.InstallConfiguration.Destination))
        {
            LogHeader($"Creating destination directory: '{context.InstallConfiguration.Destination}'");
            // Created as rwxr-xr-x up front, so the base install writes into a directory that
            // already exists with known permissions.
            Directory.CreateDirectory(context.InstallConfiguration.Destination, Perm755);
        }
        
        // Runs before base.Install, so a found runtime's folder is already prepended to PATH for
        // child processes started later. When no runtime is found, the shortcuts fall back to the
        // bare command name and rely on PATH at launch.
        if (FindDotnet(context, out string dotnetPath) == false)
        {
            dotnetPath = "dotnet";
        }
        
        base.Install(context);
        
        // Shortcuts come last because their Exec lines embed dotnetPath and point at executables
        // the base install placed in the destination.
        CreateShortcuts(context, dotnetPath);
    }

    /// <summary>
    /// Creates the necessary shortcuts on linux.
    /// </summary>
    /// <param name="context">The installation context</param>
    /// <param name="dotnetPath">The dotnet path that will be used to execute the shortcut</param>
    protected virtual void CreateShortcuts(InstallationContext context, string dotnetPath)
    {
        // Entries are written only when the manifest lists at least one start-menu shortcut; with
        // none, no .desktop or MIME files are touched.
        if (context.Installer.StartMenuShortcuts.Any())
        {
            // Until we have a proper bundling story, also create a desktop entry,
            // so that the application shows up in the applications list
            CreateDesktopShortcut(context, dotnetPath);
        }
    }

    /// <inheritdoc/>
    public override ExistingInstallation? GetExistingInstallation(InstallationContext context)
    {
        var registrationFile = GetInstallRegistrationFile(context);
        // A missing file means there is no prior install. Otherwise the JSON written by
        // RegisterInstallation is deserialized, and malformed content surfaces as a JsonException
        // from the serializer.
        if (File.Exists(registrationFile) == false)
            return null;
        
        return JsonSerializer.Deserialize<ExistingInstallation>(File.ReadAllText(registrationFile));
    }

    /// <inheritdoc/>
    protected override int StartProcess(string executable, List<string> arguments, bool runPrivileged, string targetDir)
    {
        // Unprivileged runs go straight to the base implementation; only the privileged path
        // builds a script.
        if (runPrivileged == false)
        {
            return base.StartProcess(executable, arguments, runPrivileged, targetDir);
        }

        // The folder holding the executable is the one whose ownership the script resets after the
        // root-run command.
        var installDir = Path.GetDirectoryName(executable);
        // Resolved before elevation because the script runs as root under pkexec. The invoking
        // user's numeric uid and gid must therefore be written into the chown line now.
        var user = GetUserInfo(Environment.UserName);
        
        if (user == null)
        {
            throw new Exception("Failed to lookup user");
        }
        
        // The executable, each argument and PATH pass through ShellQuote, so spaces or quotes
        // inside them stay single words in the script.
        var s = new
        {
            Executable = ShellQuote(executable),
            ExecutableDir = targetDir,
            Arguments = string.Join(' ', arguments.Select(ShellQuote)),
            UserId = user.UserId,
            GroupId = user.GroupId,
            UserPath = ShellQuote(Environment.GetEnvironmentVariable("PATH")),
        };
        
        // pkexec starts programs with a reset environment, so the caller's PATH is exported first.
        // The closing chown returns files created as root in the install folder to the caller.
        var script =
$"""
#!/bin/sh
echo "Installing system wide packages"
export PATH={s.UserPath}
{s.Executable} {s.Arguments}
echo "Correcting permissions in installation folder"
chown -R {s.UserId}:{s.GroupId} {ShellQuote(installDir)}
""";
        
        var scriptPath = Path.Combine(Environment.CurrentDirectory, "install-packages.sh");
        // Written into the current directory and made rwxr-xr-x because pkexec runs it as a
        // program; an earlier script of the same name is overwritten.
        File.WriteAllText(scriptPath, script);
        File.SetUnixFileMode(scriptPath, Perm755);
        
        const string pkexecPath = "pkexec";
        // runPrivileged is passed through unchanged to the base implementation, with pkexec as the
        // program and the script path as its only argument.
        return base.StartProcess(pkexecPath, [scriptPath], runPrivileged, targetDir);
    }

    /// <summary>
    /// Quotes a value as a single word for a POSIX shell script.
    /// </summary>
    private static string ShellQuote(string? value)
    {
        // Each embedded single quote becomes '"'"' (close the quote, add a double-quoted quote,
        // reopen), so it's becomes 'it'"'"'s'. Null maps to the empty quoted word ''.
        return "'" + (value ?? "").Replace("'", "'\"'\"'") + "'";
    }

    /// <inheritdoc/>
    protected override string TapExecutableFileName => "tap";
    
    /// <summary>
    /// Gets the path to the installation registration file.
    /// </summary>
    protected string GetInstallRegistrationFile(InstallationContext context)
    {
        // The file sits in a fixed vendor folder under .local/share and is named by installer ID
        // alone, with no extension. ID abc under /home/u gives /home/u/.local/share/<vendor>/abc.
        return Path.Combine(GetDefaultInstallationPath(context), "Keysight", context.Installer.ID);
    }

    /// <inheritdoc/>
    public override void InstallDotNet(InstallationContext context)
    {
        LogInfo("Downloading .NET install script...");
        try
        {
            using var httpClient = new HttpClient();
            // The install script is saved into the current directory. Any network or HTTP failure
            // is rethrown as an InstallerException that tells the user to install .NET by hand.
            var content = httpClient.GetStringAsync("https://dot.net/v1/dotnet-install.sh").GetAwaiter().GetResult();
            File.WriteAllText("dotnet-install.sh", content);
        }
        catch (Exception)
        {
            throw new InstallerException($"Failed to download .NET install script. Please manually install .NET and try again.");
        }
        
        // Installs only the runtime, channel 10.0, at the script's default location, the user's
        // ~/.dotnet, which is one of the folders FindDotnet checks. A nonzero bash exit code
        // aborts with a plain Exception.
        if (ProcessHelpers.Exec("bash", $"\"dotnet-install.sh\" --runtime dotnet --channel 10.0", LogDebug, quiet: true) != 0)
        {
            throw new Exception($"Could not install .NET");
        }
    }
    
    /// <summary>
    /// Asserts that dotnet is in the system path. If not it will add it to the path. 
    /// </summary>
    /// <param name="context">The installation context.</param>
    protected bool FindDotnet(InstallationContext context, out string path)
    {
        // Attempt to resolve the dotnet path
        List<string> directories = 
        [
            Path.Combine("/", "bin"),
            Path.Combine("/", "sbin"),
            Path.Combine("/", "usr", "bin"),
            Path.Combine("/", "usr", "sbin"),
            Path.Combine("/", "usr", "local", "bin"),
            Path.Combine("/", "usr", "local", "sbin"),
            Path.Combine("/", "usr", "local", "share", "dotnet"),
            Path.Combine("/", "usr", "local", "share", "dotnet", "x64"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet"),
        ];
        
        // Fixed locations are tried first, then each PATH entry in order. Empty PATH segments are
        // dropped, so a::b yields only a and b.
        var pathVariable = Environment.GetEnvironmentVariable("PATH") ?? "";
        var splitPaths = pathVariable.Split(':', StringSplitOptions.RemoveEmptyEntries);
        directories.AddRange(splitPaths);

        foreach (var directory in directories)
        {
            var dotnetPath = Path.Combine(directory, "dotnet");
            // Folders without a dotnet file are skipped before any process is started.
            if (directory != "" && File.Exists(dotnetPath) == false)
            {
                continue;
            }
            
            bool found = false;
            try
            {
                // Runs dotnet --list-runtimes and scans the output the callback receives. A line
                // such as 'Microsoft.NETCore.App 9.0.1 [...]' with a major of at least 9 sets
                // found.
                ProcessHelpers.Exec(dotnetPath, "--list-runtimes", output =>
                {
                    // Only the digits after the runtime name are captured, so 10.0.0 yields 10 and
                    // passes, while 8.0.11 yields 8 and is ignored.
                    var match = new Regex(@".*Microsoft.NETCore.App (?<Major>\d+).*", RegexOptions.Compiled).Match(output);
                    if (match.Success && int.Parse(match.Groups["Major"].Value) >= DotnetMinimumVersion)
                    {
                        found = true;
                    }
                }, quiet: true);
            }
            catch (Exception)
            {
                // Not found yet.
                continue;
            }

            // A binary that fails to start lands in the catch above and the search moves to the
            // next folder; a runtime below 9 leaves found false with the same effect.
            if (found)
            {
                if (directory != "")
                {
                    // Prepending the winning folder makes later plain dotnet calls in this
                    // process, and in its children, resolve to the same runtime.
                    Environment.SetEnvironmentVariable("PATH", $"{directory}:{Environment.GetEnvironmentVariable("PATH")}");
                }
                path = dotnetPath;
                return true;
            }
        }

        // No folder qualified: the out value is null and false is returned.
        path = null;
        return false;
    }

    /// <inheritdoc/>
    public override bool IsDotNetInstalled(InstallationContext context)
    {
        // Uses the same search, so a successful check also prepends the runtime folder to PATH.
        return FindDotnet(context, out _);
    }

    /// <inheritdoc/>
    public override void RegisterInstallation(InstallationContext context)
    {
        // Version falls back to the first entry of OpenTap when the installer has none, so an
        // empty OpenTap list throws here. Bitness is stored as X64 whatever option was chosen.
        var registration = new ExistingInstallation
        {
            Version = string.IsNullOrEmpty(context.Installer.Version) ? context.Installer.OpenTap[0].Version : context.Installer.Version,
            Location = context.InstallConfiguration.Destination,
            Architecture = context.InstallConfiguration.InstallationOption.ToString(),
            Shortcuts = context.Installer.StartMenuShortcuts.ToList(),
            Bitness = InstallationOption.X64
        };
        
        var serialized = JsonSerializer.Serialize(registration);
        var registrationFile = GetInstallRegistrationFile(context);
        var directory = Path.GetDirectoryName(registrationFile);
        
        if (!Directory.Exists(registrationFile) && directory != null)
        {
            // The parent folder is created as rwxr-xr-x, then the file is written, overwriting any
            // earlier registration, and set to rw-r--r--.
            Directory.CreateDirectory(directory, Perm755);
        }
        
        File.WriteAllText(registrationFile, serialized);
        File.SetUnixFileMode(registrationFile, Perm644);
        LogHeader("Successfully registered installation");
    }

    /// <inheritdoc/>
    public override void UnregisterInstallation(InstallationContext context)
    {
        var installationFile = GetInstallRegistrationFile(context);
        if (File.Exists(installationFile))
        {
            File.Delete(installationFile);
        }

        // The shared vendor folder is removed only once it is empty, so registrations of other
        // installers kept beside this one survive. A missing folder makes the enumeration throw
        // DirectoryNotFoundException.
        var installationDirectory = Path.Combine(GetDefaultInstallationPath(context), "Keysight");
        if (!Directory.EnumerateFileSystemEntries(installationDirectory).Any())
        {
            Directory.Delete(installationDirectory);
        }
    }
    
    /// <inheritdoc/>
    public override void OnLaunchExecutable(InstallationContext context, string executablePath)
    {
        var launchWorkingDir = Path.GetDirectoryName(executablePath);
        var launchExeName = Path.GetFileNameWithoutExtension(executablePath);
        // For an executable named X, a sibling X.dll is started as dotnet X.dll; without one, the
        // file itself is run. For example, /a/Editor picks /a/Editor.dll when it is present.
        var launchDll = Path.Combine(launchWorkingDir, $"{launchExeName}.dll");
        
        string launchBinary;
        string? launchArgs = null;
        
        if (File.Exists(launchDll))
        {
            // Use dotnet to launch the dll
            FindDotnet(context, out string dotnetPath);
            // FindDotnet also prepends the runtime folder to PATH, and the started process
            // inherits that environment because UseShellExecute is false.
            launchBinary = dotnetPath;
            
            launchArgs = launchDll;
        }
        else
        {
            // Fallback to launching executable directly
            launchBinary = executablePath;
        }

        // The working directory is the executable's folder.
        var psi = new ProcessStartInfo
        {
            FileName = launchBinary,
            WorkingDirectory = launchWorkingDir,
            UseShellExecute = false,
        };

        if (launchArgs != null)
        {
            psi.Arguments = launchArgs;
        }

        // The process is not awaited and no handle is kept.
        Process.Start(psi);
    }
    
    /// <summary>
    /// For each shortcut, copies its icon and writes a visible launcher entry, then one hidden
    /// entry per file association. Associations are collected so every MIME type is registered in
    /// one pass at the end.
    /// </summary>
    private void CreateDesktopShortcut(InstallationContext context, string dotnetPath)
    {
        LogHeader("Creating .desktop entries");
        var handledAssociations = new List<(FileAssociation assoc, StartMenuShortcut app)>();

        foreach (var shortcut in context.Installer.StartMenuShortcuts)
        {
            var iconPath = "";
            if (!string.IsNullOrWhiteSpace(shortcut.Icon))
            {
                var installedIconPath = Path.Combine(context.InstallConfiguration.Destination, "Icons", shortcut.Icon);
                // Icons are copied from Files/Icons under the current working directory into Icons
                // under the destination, overwriting older copies. An Icon value that contains
                // subfolders keeps them, which is why the parent is created.
                var iconPathLocation = Path.Combine(Directory.GetCurrentDirectory(), "Files", "Icons", shortcut.Icon);

                // Create Icon Subfolder if it does not exists
                var installedIconFolderPath = Path.GetDirectoryName(installedIconPath);
                if (!Directory.Exists(installedIconFolderPath))
                {
                    Directory.CreateDirectory(installedIconFolderPath);
                }
                
                File.Copy(iconPathLocation, installedIconPath, true);
                iconPath = installedIconPath;
            }

            var exePath = Path.Combine(context.InstallConfiguration.Destination, shortcut.Executable);

            string versionSource;
            try
            {
                // The executable's file version fills the Version key, for example 2.3.1; if
                // reading it throws, 1.0.0 is used instead.
                var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                versionSource =
                    $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}";
            }
            catch (Exception)
            {
                versionSource = "1.0.0";
            }

            // Exec always runs the executable through dotnetPath, with both paths quoted.
            // StartupWMClass is the executable name without extension, which lets the desktop
            // match windows to this entry.
            var approaveShortcut = $"""
[Desktop Entry]
Icon={iconPath}
Exec="{dotnetPath}" "{exePath}"
Name={shortcut.DisplayName}
Path={context.InstallConfiguration.Destination}
Version={versionSource}
Type=Application
Categories=Development
StartupWMClass={Path.GetFileNameWithoutExtension(shortcut.Executable)}
Terminal=false
""";
            // Parent created on demand because a fresh profile may have no
            // ~/.local/share/applications folder.
            Directory.CreateDirectory(Path.GetDirectoryName(GetShortcutInstallPath(shortcut))!);
            File.WriteAllText(GetShortcutInstallPath(shortcut), approaveShortcut);
            
            // Handle file associations
            if (shortcut.FileAssociations != null && shortcut.FileAssociations.Any())
            {
                foreach (var assoc in shortcut.FileAssociations)
                {
                    LogHeader($"{shortcut.DisplayName} is associated with the extension type {assoc.Extension}");
                    
                    handledAssociations.Add((assoc, shortcut));

                    // The name is a fixed prefix, the shortcut identifier and the extension
                    // without its dot: identifier ed with .abc gives <prefix>_ed_abc.desktop.
                    // RegisterAllMimeTypes and Uninstall rebuild the same name.
                    var assocShortcut = $"keysight_{shortcut.Identifier}_{assoc.Extension.TrimStart('.')}.desktop";
                    // NoDisplay keeps this entry out of menus. The MIME type is application/x-
                    // plus the lower-cased extension, so .ABC becomes application/x-abc, and
                    // assoc.Args follow the executable unquoted.
                    var assocShortcutContents = 
$"""
[Desktop Entry]
Icon={iconPath}
Exec="{dotnetPath}" "{exePath}" {assoc.Args}
Name={shortcut.DisplayName} ({assoc.Extension})
Path={context.InstallConfiguration.Destination}
Version={versionSource}
Type=Application
NoDisplay=true
MimeType=application/x-{assoc.Extension.TrimStart('.').ToLower()};
Terminal=false
""";
                    var assocShortcutPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
                        ".local", 
                        "share", 
                        "applications", 
                        assocShortcut
                    );
                    
                    Directory.CreateDirectory(Path.GetDirectoryName(assocShortcutPath)!);
                    File.WriteAllText(assocShortcutPath, assocShortcutContents);
                }
            }
        }
        
        // MIME registration runs once, after every association entry exists, because xdg-mime
        // default refers to these .desktop files by name.
        if (handledAssociations.Any())
        {
            RegisterAllMimeTypes(handledAssociations);
        }
    }
    
    /// <summary>
    /// Writes one package file with a mime-type element per association and rebuilds the user MIME
    /// database from it. It then makes each association's hidden desktop entry the default handler
    /// for its type.
    /// </summary>
    private void RegisterAllMimeTypes(IEnumerable<(FileAssociation assoc, StartMenuShortcut app)> associations)
    {
        var mimeDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
            ".local", "share", "mime", "packages");
        Directory.CreateDirectory(mimeDir);
        var mimeFilePath = Path.Combine(mimeDir, "keysight-tap.xml");

        var mimeXml = new StringBuilder();
        mimeXml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        mimeXml.AppendLine($"<mime-info xmlns=\"http://www.freedesktop.org/standards/shared-mime-info\">");

        foreach (var (assoc, _) in associations)
        {
            var mimeType = $"application/x-{assoc.Extension.TrimStart('.').ToLower()}";
            mimeXml.AppendLine($"  <mime-type type=\"{mimeType}\">");
            mimeXml.AppendLine($"    <comment>Keysight {assoc.Extension} file</comment>");
            // The glob keeps the extension's original case, for example *.ABC, while the type name
            // is lower-cased.
            mimeXml.AppendLine($"    <glob pattern=\"*{assoc.Extension}\"/>");
            mimeXml.AppendLine("  </mime-type>");
        }
        mimeXml.AppendLine("</mime-info>");
        File.WriteAllText(mimeFilePath, mimeXml.ToString());

        // update-mime-database compiles the packages folder into the user's MIME cache, which is
        // what makes the new globs take effect.
        RunProcess("update-mime-database", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "mime"));

        foreach (var (assoc, app) in associations)
        {
            var mimeType = $"application/x-{assoc.Extension.TrimStart('.').ToLower()}";
            var assocShortcut = $"keysight_{app.Identifier}_{assoc.Extension.TrimStart('.')}.desktop";
            RunProcess("xdg-mime", $"default {assocShortcut} {mimeType}");
        }
    }

    /// <summary>
    /// Runs a tool to completion with its output redirected and not read. Any exception, including
    /// a missing tool, is logged and not rethrown, so MIME and desktop refreshes are best effort.
    /// </summary>
    private void RunProcess(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var p = Process.Start(psi)!;
            p.WaitForExit();
        }
        catch (Exception ex)
        {
            LogError($"Failed to run {exe} {args}: {ex.Message}");
        }
    }

    /// <summary>
    /// The same path is used when writing and when deleting an entry, keyed by shortcut identifier.
    /// </summary>
    private string GetShortcutInstallPath(StartMenuShortcut shortcut) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
        ".local", 
        "share", 
        "applications", 
        $"keysight_{shortcut.Identifier}.desktop");

    /// <inheritdoc/>
    public override void Uninstall(InstallationContext context)
    {
        // Delete all packages
        int uninstallAllPackagesExitCode = 0;
        // Taken from the stored registration; ExistingInstallation must already be set when
        // Uninstall is called.
        var installLocation = context.InstallConfiguration.ExistingInstallation.Location;
        try
        {
            // A failure here is logged and uninstall goes on; the exit code in the warning stays
            // at its initial 0 because the throw skips the assignment.
            uninstallAllPackagesExitCode = UninstallAllPackages(context);
        }
        catch (Exception ex)
        {
            LogWarning($"Uninstalling all packages failed with exit code {uninstallAllPackagesExitCode} : {context.InstallConfiguration.ExistingInstallation?.Location}");
            LogInfo(ex.Message);
            LogInfo("Continuing installation.");
        }
        
        // Need to delete the installation directory before the other stuff because this could requires elevation
        if (context.InstallConfiguration.Clean)
        {
            try
            {
                if (Directory.Exists(installLocation))
                {
                    // Check if we need elevated privileges to delete the directory
                    if (NeedsRootToDelete(installLocation))
                    {
                        // Use elevated process to delete the directory
                        var exitCode = StartProcess("pkexec", ["rm", "-rf", "--", installLocation], false, null);
                        // A nonzero code becomes an exception, which the catch below turns into a
                        // warning, so removal of desktop entries still runs.
                        if (exitCode != 0)
                        {
                            throw new InstallerException($"Failed to delete directory '{installLocation}' with elevated privileges. Exit code: {exitCode}");
                        }
                    }
                    else
                    {
                        Directory.Delete(installLocation, true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning($"Failed to completely remove existing installation directory: {context.InstallConfiguration.ExistingInstallation?.Location}");
                LogInfo(ex.Message);
                LogInfo("Continuing installation.");
            }
        }

        
        // Remove desktop entries on Linux
        try
        {
            // Shortcuts come from the stored registration, not the current manifest, so the
            // entries that the earlier install wrote are the ones removed.
            var existingShortcuts = context.InstallConfiguration.ExistingInstallation.Shortcuts ?? new List<StartMenuShortcut>();
            foreach (var shortcut in existingShortcuts)
            {
                // Delete main app shortcut
                var appDesktopPath = GetShortcutInstallPath(shortcut);
                if (File.Exists(appDesktopPath))
                {
                    File.Delete(appDesktopPath);
                    LogHeader($"Removed desktop shortcut: {appDesktopPath}");
                }
                
                // Removed file associations
                foreach (var assoc in shortcut.FileAssociations ?? Enumerable.Empty<FileAssociation>())
                {
                    // Built with the same naming as CreateDesktopShortcut, so it matches the file
                    // written there.
                    var assocShortcut = $"keysight_{shortcut.Identifier}_{assoc.Extension.TrimStart('.')}.desktop";
                    var assocDesktop = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".local",
                        "share",
                        "applications",
                        assocShortcut
                    );
                    if (File.Exists(assocDesktop))
                    {
                        File.Delete(assocDesktop);
                        LogHeader($"Removed file association desktop entry: {assocDesktop}");
                    }
                }
            }
            // Delete mime definition
            var mimePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share", "mime", "packages", "keysight-tap.xml"
            );
            // The single shared MIME package file is deleted whichever shortcuts had associations.
            if (File.Exists(mimePath))
            {
                File.Delete(mimePath);
                LogHeader($"Removed MIME definition XML: {mimePath}");
            }

            // Both caches are refreshed so that removed types and entries disappear; RunProcess
            // only logs tool failures.
            RunProcess("update-mime-database", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "mime"));
            RunProcess("update-desktop-database", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications"));
        }
        catch (Exception ex)
        {
            // Any file-system failure while removing entries aborts the uninstall with an
            // InstallerException that wraps the cause.
            throw new InstallerException($"Failed to completely remove existing installation: {context.InstallConfiguration.ExistingInstallation?.Location}", ex);
        }
    }

    /// <inheritdoc/>
    protected override void OnOpenTapInstalled(InstallationContext context)
    {
        var tapPath = Path.Combine(context.InstallConfiguration.Destination, TapExecutableFileName);
        if (File.Exists(tapPath))
        {
            // Given rwxr-xr-x so the tap binary can be run directly.
            File.SetUnixFileMode(tapPath, Perm755);
        }
    }

    /// <summary>
    /// Patches the user rc file for the current user with the installation directory added to PATH.
    /// Appends existing env variable (if present) to the PATH variable instead of replacing it.
    /// </summary>
    private void PatchRcFile()
    {
        // Uses the login shell reported by getent to pick one rc file; a shell outside the known
        // five throws.
        var user = GetUserInfo(Environment.UserName);
        if (user == null)
        {
            throw new Exception("Failed to lookup user");
        }

        var rcPath = user.Shell switch
        {
            Shell.Bash => Path.Combine(user.HomeDirectory, ".bashrc"),
            Shell.Fish => Path.Combine(user.HomeDirectory, ".config", "fish", "config.fish"),
            Shell.Zsh => Path.Combine(user.HomeDirectory, ".zshrc"),
            Shell.Ksh => Path.Combine(user.HomeDirectory, ".kshrc"),
            Shell.Tcsh => Path.Combine(user.HomeDirectory, ".tcshrc"),
            _ => null
        };
        
        if (rcPath == null)
        {
            throw new Exception("Could not detect the user shell");
        }

        var rcDir = Path.GetDirectoryName(rcPath);
        // Only fish's nested config folder may need creating; rc files that sit directly in the
        // home folder skip this step.
        if (rcDir != null && rcDir != user.HomeDirectory && !Directory.Exists(rcDir))
        {
            Directory.CreateDirectory(rcDir);
        }

        if (!File.Exists(rcPath))
        {
            // An empty file is created so EnsureEnvExistsInFile can read its lines.
            using var _ = File.Create(rcPath);
        }

        EnsureEnvExistsInFile(user.Shell, rcPath, new Dictionary<string, string> {
            { "DOTNET_ROOT", "$HOME/.dotnet" },
            { "PATH", "$DOTNET_ROOT:$DOTNET_ROOT/tools:$PATH" },
        });
    }
    
    /// <summary>
    /// Builds each variable's line in the shell's own syntax and appends only lines not already
    /// present exactly (trailing spaces ignored), under a marker comment, so a second run adds
    /// nothing. For tcsh, PATH becomes setenv PATH $DOTNET_ROOT\:$DOTNET_ROOT/tools\:$PATH.
    /// </summary>
    private void EnsureEnvExistsInFile(Shell shell, string rcFile, Dictionary<string, string> envs)
    {
        var lines = File.ReadAllLines(rcFile);
        var missingLines = new List<string>();
        foreach (var (name, value) in envs)
        {
            string? expectedLine = shell switch
            {
                Shell.Bash or Shell.Zsh or Shell.Ksh => $"export {name}={value}",
                Shell.Fish => $"set -gx {name} {value}",
                Shell.Tcsh => $"setenv {name} {value.Replace(":", "\\:")}",
                _ => null
            };
            
            // An unknown shell stops the method before anything is written, even for variables
            // already checked.
            if (expectedLine == null)
            {
                LogInfo("Could not determine which shell file to patch");
                return;
            }

            bool exists = lines.Any(l => l.TrimEnd() == expectedLine);
            if (!exists)
            {
                missingLines.Add(expectedLine);
            }
        }

        if (missingLines.Count == 0)
        {
            return;
        }

        LogInfo($"Patching shell rc file: {rcFile}");
        using var sw = File.AppendText(rcFile);
        // A blank line separates the appended block from whatever ends the file.
        sw.WriteLine();
        sw.WriteLine("# Added by Keysight SmartInstaller");
        foreach (var missingLine in missingLines)
        {
            sw.WriteLine(missingLine);
        }
    }

    /// <summary>
    /// Parses one passwd line, name:password:uid:gid:gecos:home:shell. For example,
    /// u:x:1000:1000::/home/u:/bin/zsh yields uid 1000, gid 1000, home /home/u and Shell.Zsh. An
    /// unknown user gives empty output, and indexing the split fields then throws instead of
    /// returning null.
    /// </summary>
    private static UserInfo? GetUserInfo(string usernameOrUserId)
    {
        // We call getent for getting user name because environment.username is apparently not the correct method
        var psi = new ProcessStartInfo();
        psi.FileName = "getent";
        psi.ArgumentList.Add("passwd");
        psi.ArgumentList.Add(usernameOrUserId);
        psi.RedirectStandardOutput = true;
        var stdout = Process.Start(psi)?.StandardOutput.ReadToEnd();
        
        if (stdout == null) return null;
        var fields = stdout.TrimEnd().Split(':');

        var username = fields[0];
        var password = fields[1];
        var userId = int.Parse(fields[2]);
        var groupId = int.Parse(fields[3]);
        var gecos = fields[4];
        var home = fields[5];
        // Matched on the last path segment, so /usr/bin/bash and /bin/bash both map to Bash; any
        // other shell is Unknown.
        var shell = fields[6].TrimEnd().Split(Path.DirectorySeparatorChar).Last() switch
        {
            "bash" => Shell.Bash,
            "fish" => Shell.Fish,
            "zsh" => Shell.Zsh,
            "ksh" => Shell.Ksh,
            "tcsh" => Shell.Tcsh,
            _ => Shell.Unknown
        };
        
        return new UserInfo(username, password, userId, groupId, gecos, home, shell);
    }

    /// <summary>
    /// Tests if the user is unable to delete the specified directory.
    /// This indicates that we need elevated privileges to delete it.
    /// </summary>
    public static bool NeedsRootToDelete(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false; // nothing to delete
            }

            var tempParent = Path.GetDirectoryName(path);

            // If there is no parent dir, something's definitely wrong
            if (string.IsNullOrEmpty(tempParent) || !Directory.Exists(tempParent))
                return true;

            // Renaming the folder to <name>.testdelete and back needs write access to the parent,
            // the same access that deleting the folder entry needs. If both moves succeed, plain
            // deletion is attempted without elevation.
            var tempPath = Path.Combine(tempParent, Path.GetFileName(path) + ".testdelete");
            Directory.Move(path, tempPath);     // Move out
            Directory.Move(tempPath, path);     // Move back

            return false; // We CAN delete it, so no root required
        }
        catch (UnauthorizedAccessException)
        {
            return true; // No permission → requires root
        }
        catch (IOException)
        {
            // Could be:
            // - In use by another process
            // - Locked
            // → treat as needing root
            return true;
        }
        catch
        {
            // If we can’t determine → assume root needed
            return true;
        }
    }
    
    /// <summary>
    /// Gets whether the user is running as root.
    /// </summary>
    private bool UserRunningAsRoot()
    {
        // Effective user ID 0 means root.
        return Geteuid() == 0;
    }

    /// <summary>
    /// Gets the effective user ID of the current user.
    /// </summary>
    private uint Geteuid()
    {
        // Thin wrapper over the libc import declared at the end of the class.
        return geteuid();
    }
    
    /// <summary>
    /// Login shells the rc patching knows about; Unknown makes PatchRcFile and
    /// EnsureEnvExistsInFile give up.
    /// </summary>
    private enum Shell
    {
        Unknown,
        Bash,
        Fish,
        Zsh,
        Ksh,
        Tcsh,
    }

    /// <summary>
    /// Fields follow the seven passwd columns in order.
    /// </summary>
    private record UserInfo(string Username, string Password, int UserId, int GroupId, string Gecos, string HomeDirectory, Shell Shell);
    
    /// <summary>
    /// P/Invoke into the C library; geteuid always succeeds, so no error handling is needed.
    /// </summary>
    [DllImport("libc")] internal static extern uint geteuid();
}
