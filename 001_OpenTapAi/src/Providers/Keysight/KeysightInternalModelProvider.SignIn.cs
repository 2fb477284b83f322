using OpenTap.Ai.Models;
using OpenTap.Ai.Settings;

namespace OpenTap.Ai.Providers.Keysight;

public partial class KeysightInternalModelProvider
{
    /// <summary>
    /// Signs in with the OAuth device-authorization flow: shows the code and page, opens the page,
    /// polls for the token until the code expires, then stores the tokens and loads the models.
    /// </summary>
    public async Task SignInAsync(Action<SignInNotice> notify, CancellationToken ct)
    {
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = OAuthClientId,
            ["scope"] = Scope
        });
        using var request = CreateTokenRequest("/auth/device", body);
        var (status, json) = await SendAuthenticationRequestAsync(request, ct).ConfigureAwait(false);
        if ((int)status is < 200 or >= 300)
            throw new InvalidOperationException($"Sign-in failed (HTTP {(int)status}).");
        var device = ParseDeviceAuthorization(json);
        notify(new SignInNotice($"To sign in, open the page below and enter the code {device.UserCode}.",
            new Uri(device.VerificationUrl), device.UserCode));
        try
        {
            BrowserOpener(device.VerificationUrl);
        }
        catch (Exception ex)
        {
            // The notice already shows the page, so the user can open it by hand.
            Log.Debug(ProviderLog, "Could not open a browser: " + ex.Message);
        }

        LoginToken token;
        using (var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            expiry.CancelAfter(TimeSpan.FromSeconds(device.ExpiresIn));
            try
            {
                token = await PollDeviceTokenAsync(device, expiry.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new InvalidOperationException("Sign-in expired. Try again.");
            }
        }

        await authLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ApplyToken(token, OAuthClientId);
            ModelProviders.Current.Save();
        }
        finally
        {
            authLock.Release();
        }
        await RefreshModelsAsync(ct).ConfigureAwait(false);
        notify(new SignInNotice($"Signed in as {SignedInUser}."));
    }

    /// <summary>Native compaction of Responses models through the gateway's <c>/responses/compact</c>.</summary>
    public override async Task<CompactionResult> CompactAsync(ModelRequest request, CancellationToken ct)
    {
        if (!IsResponses(request.Model))
            return await base.CompactAsync(request, ct).ConfigureAwait(false);
        var token = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        return await responsesClient.CompactAsync(CreateOpenAIRequest(request, token), ct).ConfigureAwait(false);
    }
}
