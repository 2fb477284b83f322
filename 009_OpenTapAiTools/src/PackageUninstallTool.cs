/*
 * Exposes package removal as a tool. It validates the names, copies them with IgnoreMissing onto a
 * non-interactive PackageUninstallAction, and runs it through PackageToolRunner, requesting the
 * shared package-management permission.
 */
using OpenTap.Ai.Models;
using OpenTap.Package;

namespace OpenTap.Ai.Tools;

/// <summary>Uninstall OpenTAP packages.</summary>
[Display("package_uninstall", "Uninstall one or more OpenTAP packages.", "OpenTAP", -10000)]
[ContextFree]
public class PackageUninstallTool : ITextTool
{
    [Display("packages", "Names of installed packages to uninstall.")]
    public string[] Packages { get; set; } = null!;

    [Display("ignoreMissing", "Succeed when a named package is not installed.")]
    public bool IgnoreMissing { get; set; }

    /// <inheritdoc />
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Write;

    /// <inheritdoc />
    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) => PackagePermission.Manage;

    /// <inheritdoc />
    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        // A null or empty array, or any blank name, returns an error string before the runner is
        // started.
        if (Packages?.Length is not > 0 || Packages.Any(string.IsNullOrWhiteSpace))
            return Task.FromResult("Error: 'packages' must contain at least one package name.");

        return PackageToolRunner.RunAsync(new PackageUninstallAction
        {
            Packages = Packages,
            NonInteractive = true,
            IgnoreMissing = IgnoreMissing,
            Target = AppContext.BaseDirectory,
        }, ct);
    }
}
