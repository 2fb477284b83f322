namespace OpenTap.Ai.Options;

public record ToolPermissionRequest(string Key, string Description)
{
    /// <summary>The first line of the description, as a prompt's heading.</summary>
    public string Title => Description.Split('\n')[0];

    /// <summary>The rest of the description (the target and scope), or null when it has one line.</summary>
    public string? Subtitle => Description.IndexOf('\n') is var i and >= 0 ? Description[(i + 1)..].Trim() : null;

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
        ToolPermissionLevel.Execute or ToolPermissionLevel.AlwaysAsk => "execute",
        _ => throw new ArgumentOutOfRangeException(nameof(permissionLevel))
    };
}
