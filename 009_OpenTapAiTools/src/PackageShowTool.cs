/*
 * Exposes package inspection as a read-only tool. It copies its parameters onto a
 * PackageShowAction and runs it through PackageToolRunner against the installation under
 * AppContext.BaseDirectory, asking for the shared package-read permission.
 */
using OpenTap.Ai.Models;
using OpenTap.Package;

namespace OpenTap.Ai.Tools;

/// <summary>Show information about an OpenTAP package.</summary>
[Display("package_show", "Show information about an OpenTAP package.", "OpenTAP", -10000)]
[ContextFree]
public class PackageShowTool : ITextTool
{
    [Display("package", "Package name or path to a .TapPackage file.")]
    public string Package { get; set; } = "";

    [Display("version", "Semantic version selector. Leave empty for the latest release, or use 'any' to allow prerelease versions.")]
    public string Version { get; set; } = "";

    [Display("repository", "Package repository URL. Leave empty to use the configured repositories.")]
    public string Repository { get; set; } = "";

    [Display("offline", "Do not query HTTP repositories.")]
    public bool Offline { get; set; }

    [Display("includeFiles", "Include all files contained in the package.")]
    public bool IncludeFiles { get; set; }

    [Display("includePlugins", "Include all plugins contained in the package.")]
    public bool IncludePlugins { get; set; }

    /// <inheritdoc />
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Read;

    /// <inheritdoc />
    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) => PackagePermission.Read;

    /// <inheritdoc />
    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        // A null, empty or whitespace package name returns an error string at once, so no package
        // thread is started.
        if (string.IsNullOrWhiteSpace(Package))
            return Task.FromResult("Error: 'package' is required.");

        // Repository becomes a one-element list, or null when blank. Offline, IncludeFiles and
        // IncludePlugins pass straight through, and the name may also be a .TapPackage path.
        return PackageToolRunner.RunAsync(new PackageShowAction
        {
            Name = Package,
            Version = Version,
            Repository = string.IsNullOrWhiteSpace(Repository) ? null : [Repository],
            Offline = Offline,
            IncludeFiles = IncludeFiles,
            IncludePlugins = IncludePlugins,
            Target = AppContext.BaseDirectory,
        }, ct);
    }
}
