namespace OpenTap.Ai.Options;

public record ToolPermissionRequest(string Key, string Description)
{
    /// <summary>
    /// Key identifies the permission being asked for; Description is the prompt text shown to the
    /// user.
    /// </summary>
    public static ToolPermissionRequest ForTool(string key, string toolName, ToolPermissionLevel permissionLevel) =>
        new(key, $"Allow tool '{toolName}' to '{Action(permissionLevel)}'");

    public static ToolPermissionRequest ForProvider(string key, string providerName, ToolPermissionLevel permissionLevel) =>
        new(key, $"Allow tools from '{providerName}' to '{Action(permissionLevel)}'");
    
    /// <summary>
    /// None maps to "read", so a request is never worded as asking for nothing; unlisted enum
    /// values throw.
    /// </summary>
    private static string Action(ToolPermissionLevel permissionLevel) => permissionLevel switch
    {
        ToolPermissionLevel.None or ToolPermissionLevel.Read => "read",
        ToolPermissionLevel.Write => "write",
        ToolPermissionLevel.Execute => "execute",
        _ => throw new ArgumentOutOfRangeException(nameof(permissionLevel))
    };
}
