/*
 * Holds the two shared package requests: read_packages at read level and manage_packages at write
 * level, both labelled OpenTAP packages.
 */
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

internal static class PackagePermission
{
    internal static ToolPermissionRequest Read { get; } = ToolPermissionRequest.ForProvider(
        "read_packages",
        "OpenTAP packages",
        ToolPermissionLevel.Read);

    internal static ToolPermissionRequest Manage { get; } = ToolPermissionRequest.ForProvider(
        "manage_packages",
        "OpenTAP packages",
        ToolPermissionLevel.Write);
}
