namespace OpenTap.Ai.Models;

/// <summary>
/// Ensures an <see cref="ISignInModelProvider"/> is signed in: <see cref="ISignInModelProvider.TryConnectAsync"/> first, and if that fails, <see cref="ISignInModelProvider.SignInAsync"/>.
/// </summary>
public static class SignInModelProviderExtensions
{
    /// <summary>
    /// <see cref="ISignInModelProvider.TryConnectAsync"/> first; if that returns <c>false</c>, <see cref="ISignInModelProvider.SignInAsync"/>.
    /// </summary>
    public static async Task ConnectAsync(this ISignInModelProvider provider, Action<SignInNotice> notify, CancellationToken ct)
    {
        // Sign-in runs only when the quiet connect fails, so a cached or still-valid session never
        // prompts the user or fires notify. Cancellation flows to both steps.
        if (!await provider.TryConnectAsync(ct).ConfigureAwait(false))
            await provider.SignInAsync(notify, ct).ConfigureAwait(false);
    }
}
