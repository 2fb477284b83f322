/*
 * Publishes one skill, package-management, whose location is an opentap-package URI, and serves
 * that URI as a markdown resource. ReadAsync checks the URI, reads the current installation's
 * packages, and appends them sorted below fixed front matter and tool guidance. The inventory
 * therefore reflects the installation at read time, not when the skill was listed. Reading needs
 * no approval, though a package-read request is still supplied when asked for.
 */
using System.Text;
using OpenTap.Ai.Models;
using OpenTap.Package;

namespace OpenTap.Ai.Tools;

/// <summary>Provides the OpenTAP package-management tool instructions and installed-package inventory.</summary>
[Display("Package Management Skill", "Describes OpenTAP package-management tools and the currently installed packages.", null, -10000)]
[ContextFree]
public sealed class PackageManagementSkillProvider : ISkillProvider, IResourceProvider
{
    internal const string Location = "opentap-package://management/SKILL.md";

    /// <inheritdoc />
    public string Scheme => "opentap-package";

    /// <inheritdoc />
    public IReadOnlyList<SkillInfo> GetSkills(IterationContext context) => [
        new SkillInfo(
            "package-management",
            "Use when finding, inspecting, installing, updating, or uninstalling OpenTAP packages. Includes the packages currently installed and explains the available package tools.",
            Location)];

    /// <inheritdoc />
    public bool RequiresApproval(Uri uri, ToolCallContext context) => false;

    /// <inheritdoc />
    public ToolPermissionRequest GetApprovalRequest(Uri uri, ToolCallContext context) => PackagePermission.Read;

    /// <inheritdoc />
    public Task<IReadOnlyList<ResourceContent>> ReadAsync(Uri uri, IterationContext context, CancellationToken ct)
    {
        // Cancellation is checked once, before any work; the inventory read and text building
        // below are not interrupted.
        ct.ThrowIfCancellationRequested();
        // Any URI other than the exact skill location, including a relative one, raises a
        // ToolException.
        if (!IsSkillUri(uri))
            throw new ToolException($"Package-management skill '{uri}' was not found.");

        // Sorted by name ignoring case, then by version, so several versions of one name appear in
        // ascending order.
        var packages = Installation.Current.GetPackages()
            .OrderBy(package => package.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(package => package.Version)
            .ToArray();
        var body = new StringBuilder(
            """
            ---
            name: package-management
            description: Manage OpenTAP packages using the package tools and the live installed-package inventory.
            ---

            # OpenTAP package management

            Use the package tools instead of invoking `tap package` through a shell. Package operations target the current OpenTAP installation.

            ## Available tools

            - `opentap_package_list` lists installed packages by default. Set `installedOnly` to false to search configured repositories. An exact `package` name lists that package's versions; empty or null lists package names (not a substring search). `version: ""` normally shows releases, but may fall back to prereleases for a named package without releases. Set `version: "any"` to include prereleases. For a named repository package, `allPlatforms` includes incompatible platforms; version filtering still applies. To discover packages by partial name, list all packages and inspect the names.
            - `opentap_package_show` inspects package metadata, dependencies, files, and plugins. It accepts a package name or local `.TapPackage` path. Use `includeFiles` or `includePlugins` only when those details are needed.
            - `opentap_package_install` installs or updates package names or local `.TapPackage` files. It resolves dependencies, is non-interactive, and prevents downgrades by default. Use `checkOnly` first for repository installs or updates, review dependency and foundational-package changes, and then perform the requested installation.
            - `opentap_package_uninstall` removes installed packages. Confirm the exact package with `opentap_package_list` first and do not bypass dependency failures.

            Read operations require package-read permission. Install and uninstall operations modify the installation and require package-management permission. Prefer compatible stable releases unless the user asks for a prerelease. After a change, list the installed packages again and verify that the expected version is present. A host restart may be needed before newly installed plugin types are visible.

            ## Currently installed packages

            """);
        // An empty inventory still yields a complete document, with an explicit line instead of an
        // empty section.
        if (packages.Length == 0)
            body.AppendLine("No installed packages were reported.");
        else
        {
            foreach (var package in packages)
                body.Append("- `").Append(Escape(package.Name)).Append("` ").AppendLine(Escape(package.Version.ToString()));
        }

        // The content is tagged with the requested URI's absolute form as text/markdown and
        // returned as an already completed task.
        IReadOnlyList<ResourceContent> contents = [new TextResourceContent(uri.AbsoluteUri, body.ToString(), "text/markdown")];
        return Task.FromResult(contents);
    }

    private static bool IsSkillUri(Uri uri)
        => uri.IsAbsoluteUri && string.Equals(uri.AbsoluteUri, Location, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Escaping backticks and turning line breaks into spaces keeps a name or version from closing
    /// the inline code span or splitting its list item.
    /// </summary>
    private static string Escape(string value)
        => value.Replace("`", "\\`", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
}
