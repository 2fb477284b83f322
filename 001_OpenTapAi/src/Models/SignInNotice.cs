namespace OpenTap.Ai.Models;

/// <summary>
/// Instructions and progress from <see cref="ISignInModelProvider.SignInAsync"/>, delivered through its notify callback.
/// Conversational clients render, the MCP surface logs.
/// </summary>
/// <param name="Message">Human-readable notice text, shown verbatim.</param>
/// <param name="Url">Page to open for a browser login, otherwise <c>null</c>.</param>
/// <param name="UserCode">Code for a device-code login, otherwise <c>null</c>.</param>
public sealed record SignInNotice(string Message, Uri? Url = null, string? UserCode = null)
{
    /// <summary>
    /// The URL goes on its own line after the message so a logged notice keeps the link openable;
    /// the user code never appears in this text.
    /// </summary>
    public override string ToString() => Url is null ? Message : $"{Message}\n{Url}";
}
