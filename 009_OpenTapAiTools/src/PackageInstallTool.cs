/*
 * Exposes package installation as a tool whose parameters are copied onto a PackageInstallAction
 * and run through PackageToolRunner against the installation under AppContext.BaseDirectory. It
 * asks for the shared package-management permission. The result is the runner's text output or an
 * error string.
 */
using OpenTap.Ai.Models;
using OpenTap.Package;

namespace OpenTap.Ai.Tools;

/// <summary>Install or update OpenTAP packages.</summary>
[Display("package_install", "Install one or more OpenTAP packages.", "OpenTAP", -10000)]
[ContextFree]
public class PackageInstallTool : ITextTool
{
    [Display("packages", "Package names or paths to .TapPackage files to install.")]
    public string[] Packages { get; set; } = null!;

    [Display("version", "Semantic version selector. Leave empty for the latest release, or use 'any' to allow prerelease versions.")]
    public string Version { get; set; } = "";

    [Display("repository", "Package repository URL. Leave empty to use the configured repositories.")]
    public string Repository { get; set; } = "";

    [Display("checkOnly", "Check whether the packages can be installed without installing or downloading them.")]
    public bool CheckOnly { get; set; }

    [Display("noDowngrade", "Do not install when the same or a newer version is already installed.")]
    public bool NoDowngrade { get; set; } = true;

    /// <inheritdoc />
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Write;

    /// <inheritdoc />
    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) => PackagePermission.Manage;

    /// <inheritdoc />
    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        // A null or empty array fails the length pattern, and blank entries are rejected too.
        // Either way an error string is returned before any package work starts, and nothing is
        // thrown.
        if (Packages?.Length is not > 0 || Packages.Any(string.IsNullOrWhiteSpace))
            return Task.FromResult("Error: 'packages' must contain at least one package name or path.");

        // A blank repository becomes null, which the parameter text describes as using the
        // configured repositories. Prompts are disabled, and NoDowngrade defaults to true.
        return PackageToolRunner.RunAsync(new PackageInstallAction
        {
            Packages = Packages,
            // Package management tools resolve dependencies by default.
            InstallDependencies = true,
            NonInteractive = true,
            Version = Version,
            Repository = string.IsNullOrWhiteSpace(Repository) ? null : [Repository],
            CheckOnly = CheckOnly,
            NoDowngrade = NoDowngrade,
            Target = AppContext.BaseDirectory,
        }, ct);
    }
}
