// Stands in for the host's package manager: the base of the `tap package` actions and local repositories.
using OpenTap.Cli;

namespace OpenTap.Package;

public delegate void ProgressUpdateDelegate(int progressPercent, string message);

public abstract class PackageAction : ICliAction
{
    protected static readonly TraceSource log = Log.CreateSource("Package");

    public event ProgressUpdateDelegate? ProgressUpdate;
    public event Action<Exception>? Error;

    public abstract int Execute(CancellationToken cancellationToken);

    protected void RaiseProgressUpdate(int progressPercent, string message) => ProgressUpdate?.Invoke(progressPercent, message);
    protected void RaiseError(Exception ex) => Error?.Invoke(ex);
}

/// <summary>An action on the installation in Target; a failure is logged, raised as Error and returns 1.</summary>
public abstract class LockingPackageAction : PackageAction
{
    [CommandLineArgument("target", ShortName = "t", Description = "The installation folder to act on")]
    public string Target { get; set; } = Installation.Current.Folder;

    protected abstract int LockedExecute(Installation installation, CancellationToken cancellationToken);

    public override int Execute(CancellationToken cancellationToken)
    {
        try { return LockedExecute(new Installation(Target), cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Error(ex.Message);
            RaiseError(ex);
            return 1;
        }
    }

    /// <summary>The packages of the local repository folders (*.TapPackage files), newest first.</summary>
    internal static IEnumerable<PackageDef> FromRepositories(string[]? repositories) => (repositories ?? [])
        .Where(Directory.Exists)
        .SelectMany(folder => Directory.GetFiles(folder, "*.TapPackage"))
        .Select(PackageDef.FromPackage)
        .OrderByDescending(p => p.Version);

    /// <summary>"" keeps releases, "any" keeps all, else the version must equal or start with the selector.</summary>
    internal static bool VersionMatches(SemanticVersion version, string? selector) => selector switch
    {
        null or "" => version.PreRelease is null,
        "any" => true,
        _ => version.ToString().StartsWith(selector, StringComparison.OrdinalIgnoreCase),
    };

    internal static bool SameName(PackageDef package, string name) => string.Equals(package.Name, name, StringComparison.OrdinalIgnoreCase);
}
