/*
 * Exposes package listing as a read-only tool. Its parameters map one to one onto a
 * PackageListAction built by CreateAction, which ExecuteAsync hands to PackageToolRunner. It
 * requests the shared package-read permission and does no validation, so an empty package name
 * reaches the action unchanged.
 */
using OpenTap.Ai.Models;
using OpenTap.Package;

namespace OpenTap.Ai.Tools;

/// <summary>List packages or versions of a package from the installation and repositories.</summary>
[Display("package_list", "List packages or versions of a named package from the installation and repositories.", "OpenTAP", -10000)]
[ContextFree]
public class PackageListTool : ITextTool
{
    [Display("package", "Exact package name whose versions to list. Leave empty or null to list all package names. Not a search filter.")]
    public string Package { get; set; } = "";

    [Display("installedOnly", "Only list packages installed in the current OpenTAP installation.")]
    public bool InstalledOnly { get; set; } = true;

    [Display("version", "Semantic version filter. Leave empty to list release versions, or use 'any' to include all prerelease versions.")]
    public string Version { get; set; } = "";

    [Display("repository", "Package repository URL. Leave empty to use the configured repositories.")]
    public string Repository { get; set; } = "";

    [Display("allPlatforms", "For a named repository package, include incompatible platforms; version filtering still applies.")]
    public bool AllPlatforms { get; set; }

    /// <inheritdoc />
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Read;

    /// <inheritdoc />
    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) => PackagePermission.Read;

    /// <inheritdoc />
    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
        => PackageToolRunner.RunAsync(CreateAction(), ct);

    /// <summary>
    /// Builds the action without running it. A blank repository becomes null, and the target is the
    /// running application's base directory.
    /// </summary>
    internal PackageListAction CreateAction() => new()
    {
        Name = Package,
        Installed = InstalledOnly,
        Version = Version,
        Repository = string.IsNullOrWhiteSpace(Repository) ? null : [Repository],
        All = AllPlatforms,
        Target = AppContext.BaseDirectory,
    };
}
