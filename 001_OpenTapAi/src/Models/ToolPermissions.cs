namespace OpenTap.Ai.Models;

/// <summary>
/// Coarse risk of a tool, ordered so that a higher value is riskier; synonyms share one value.
/// </summary>
public enum ToolPermissionLevel
{
    None = 0,
    Default = None,
    Read = 1,
    Investigate = Read,
    Write = 2,
    WorkspaceWrite = Write,
    Execute = 3,
    Command = Execute,
    ReflectAndExecute = Execute,
    High = Execute,
    /// <summary>Above every level the always-allow setting can name, so the user is always asked.</summary>
    AlwaysAsk = 4,
}

/// <summary>A remembered answer for a permission key; synonyms share one value.</summary>
public enum ToolPermissionState
{
    Deny = 0,
    Denied = Deny,
    Allow = 1,
    Allowed = Allow,
    Approved = Allow,
}

/// <summary>
/// An answer to an approval request, ordered by risk: denials below zero, allowances above it;
/// synonyms share one value.
/// </summary>
public enum ToolApproval
{
    DenyAlways = -2,
    AlwaysDeny = DenyAlways,
    DenyForSessionOnly = -1,
    DenyOnce = 0,
    Deny = DenyOnce,
    AllowOnce = 1,
    Allow = AllowOnce,
    Once = AllowOnce,
    AllowForSessionOnly = 2,
    AllowSession = AllowForSessionOnly,
    Session = AllowForSessionOnly,
    AllowAlways = 3,
    AlwaysAllow = AllowAlways,
    Always = AllowAlways,
}
