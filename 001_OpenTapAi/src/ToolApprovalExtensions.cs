namespace OpenTap.Ai;

internal static class ToolApprovalExtensions
{
    /// <summary>
    /// Three views of one answer: proceed now, what to remember, and whether to keep it past the
    /// session.
    /// </summary>
    extension(ToolApproval approval)
    {
        /// <summary>
        /// True if the call should proceed right now.
        /// </summary>
        public bool IsAllowed =>
            approval is ToolApproval.AllowOnce or ToolApproval.AllowAlways or ToolApproval.AllowForSessionOnly;

        /// <summary>The permission state to persist to the remembered manager, or null for one-shot answers.</summary>
        public ToolPermissionState? Remembered() =>
            approval switch
            {
                ToolApproval.AllowAlways or ToolApproval.AllowForSessionOnly => ToolPermissionState.Allow,
                ToolApproval.DenyAlways or ToolApproval.DenyForSessionOnly => ToolPermissionState.Deny,
                _ => null,
            };

        // Only the Always answers outlive the session; ForSessionOnly answers are remembered but
        // not persisted.
        public bool IsPersistent =>
            approval is ToolApproval.AllowAlways or ToolApproval.DenyAlways;
    }
}
