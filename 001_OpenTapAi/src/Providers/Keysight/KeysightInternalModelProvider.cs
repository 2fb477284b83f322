/*
 * Connects the application to a hosted model gateway: it signs users in with an OAuth device flow,
 * keeps the resulting ID and refresh tokens, and sends the ID token as a bearer token when listing
 * and streaming models. Token state lives in settings properties that are persisted through
 * ModelProviders.Current. Token reads, refreshes and sign-out all go through one semaphore, so
 * concurrent callers wait instead of racing. GetAccessTokenAsync gates every gateway call: it
 * returns the cached ID token while it has more than a minute left, and otherwise redeems the
 * refresh token and saves the result. Model ids starting "gpt-" stream through the OpenAI-style
 * client and all others through the Anthropic client.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers.Anthropic;
using OpenTap.Ai.Providers.OpenAI;

namespace OpenTap.Ai.Providers.Keysight;

using OpenTap.Ai.Settings;

/// <summary>
/// Keysight internal model provider implementation. This is internal and not intended for public use.
/// </summary>
[Display("Keysight", "Keysight internal models.", Order: -10000)]
[Browsable(false)]
public partial class KeysightInternalModelProvider : ModelProvider, ISignInModelProvider
{
    /// <summary>
    /// Shared by every instance unless Http is replaced. The 15-second timeout applies to whole
    /// requests, including model streams sent through this client.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly TraceSource ProviderLog = Log.CreateSource("Keysight");
    /// <summary>
    /// Provider gateway base URL.
    /// </summary>
    public const string GatewayUrl = "https://ai-gateway.example";
    /// <summary>
    /// Root for the model list and for both streaming clients' request URLs.
    /// </summary>
    internal const string ApiBaseUrl = GatewayUrl + "/v1";
    /// <summary>
    /// Used as the SignInRequiredException text whenever no usable token is held for the expected
    /// client id.
    /// </summary>
    internal const string MissingLoginMessage = "Sign in to the AI provider in AI Providers settings.";
    private readonly OpenAIClient client;
    private readonly OpenAIResponsesClient responsesClient;
    private readonly AnthropicClient anthropicClient;
    /// <summary>
    /// Sent as client_id in device polling, refresh and revoke, and checked against the ID token's
    /// audience and authorized party, so tokens issued for another client are rejected.
    /// </summary>
    internal const string OAuthClientId = "YOUR_OAUTH_CLIENT_ID";
    /// <summary>
    /// Used three ways: as the expected "iss" claim, as the host that device verification links
    /// must share, and as the base of the OAuth endpoints.
    /// </summary>
    internal const string Issuer = "https://login.example/auth/realms/Automation";
    internal const string OAuthOrigin = Issuer + "/protocol/openid-connect";
    internal const string Scope = "openid offline_access";

    /// <summary>
    /// Creates a Keysight provider instance.
    /// </summary>
    public KeysightInternalModelProvider() : this(new OpenAIResponsesClient(), new AnthropicClient())
    {
    }

    /// <summary>
    /// The token is kept as a SecureString and is turned back into plain text only when it is sent
    /// or checked.
    /// </summary>
    [Browsable(false)]
    /// <summary> Id token.</summary>
    public SecureString IdToken { get; set; } = new();
    [Browsable(false)]
    /// <summary> Refresh token.</summary>
    public SecureString RefreshToken { get; set; } = new SecureString();
    /// <summary>
    /// Compared with OAuthClientId before any token is used. Stored tokens become unusable if the
    /// configured client id changes.
    /// </summary>
    [Browsable(false)] /// <summary> Client id the tokens were issued for.</summary>
    public string TokenClientId { get; set; } = string.Empty;

    [Browsable(true)]
    [Display("Signed-in User", "Account used for models.", Group: "Authentication", Order: 1)]
    /// <summary> E-mail from issued ID token.</summary>
    public string SignedInUser { get; set; } = string.Empty;

    /// <summary>
    /// Instance field so that tests or callers can swap the transport. All auth, revoke and
    /// model-list requests go through it.
    /// </summary>
    internal HttpClient Http = DefaultHttp;
    /// <summary>
    /// Allows one holder at a time. GetAccessTokenAsync and SignOutAsync take it, so a caller
    /// waiting behind a refresh then finds the new token cached.
    /// </summary>
    private readonly SemaphoreSlim authLock = new(1, 1);
    /// <summary>
    /// Injectable for automated tests.
    /// </summary>
    internal Action<string> BrowserOpener = OpenBrowser;
    /// <summary> Injectable for automated tests.</summary>
    internal Func<TimeSpan, CancellationToken, Task> PollDelay = Task.Delay;
    [Browsable(false)]
    /// <summary> Id token expiration.</summary>
    public long TokenExpiresAtUnixTime { get; set; }
    /// <summary>
    /// Requires a matching client id plus at least one token. An expired ID token with no refresh
    /// token still counts, although GetAccessTokenAsync would then reject it.
    /// </summary>
    [Browsable(false)]
    /// <summary> Whether provider has signed-in credentials.</summary>
    public bool IsSignedIn => TokenClientId == OAuthClientId && (RefreshToken.Length > 0 || IdToken.Length > 0);

    internal KeysightInternalModelProvider(OpenAIResponsesClient responsesClient, AnthropicClient anthropicClient)
    {
        this.responsesClient = responsesClient;
        this.anthropicClient = anthropicClient;
        // The OpenAI-style client is built over the responses client that was passed in. Streaming
        // for "gpt-" models goes through this wrapper.
        client = new OpenAIClient(responsesClient);
        Name = "Keysight";
    }

    /// <summary>
    /// Replaced wholesale by RefreshModelsAsync on success and emptied on sign-out.
    /// </summary>
    [Browsable(false)]
    /// <summary> Live-discovered models.</summary>
    public override ModelDefinition[] AvailableModels { get; set; } = Array.Empty<ModelDefinition>();

    /// <summary>
    /// Validates that a stored sign-in can be used to refresh models.
    /// Does not open a browser or start a device flow.
    /// </summary>
    public async Task<bool> TryConnectAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // With no tokens at all, returns false without any network call.
        if (IdToken.Length == 0 && RefreshToken.Length == 0)
            return false;
        try
        {
            // Goes through GetAccessTokenAsync, so this may refresh and persist tokens. Connection
            // and HTTP errors propagate as ProviderConnectionException rather than becoming false.
            await RefreshModelsAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (SignInRequiredException)
        {
            // Only an explicit need to sign in is reported as false, for example a rejected
            // refresh grant or a malformed token.
            return false;
        }
    }

    [Browsable(true)]
    [Display("Sign In", Description: "Sign in to the AI provider.", Group: "Authentication", Order: 2)]
    /// <summary>
    /// Signs in via OAuth.
    /// </summary>
    public void SignIn()
    {
        // Runs the async sign-in on a thread-pool thread and blocks until it finishes, so the
        // settings button returns only after sign-in completes or fails. Each user-facing notice
        // is written to the provider log.
        Task.Run(() =>
        {
            return SignInAsync(notice => Log.Info(ProviderLog, notice.ToString()), CancellationToken.None);
        }).GetAwaiter().GetResult();
    }

    [Browsable(true)]
    [Display("Sign Out", Description: "Clear provider sign-in.", Group: "Authentication", Order: 3)]
    /// <summary>
    /// Clear provider sign-in.
    /// </summary>
    public void SignOut()
    {
        // Blocks the same way as SignIn. Local credentials are cleared even if revocation fails.
        Task.Run(() => { return SignOutAsync(CancellationToken.None); })
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// ExpiresIn and Interval are in seconds, as the device endpoint reports them.
    /// </summary>
    internal sealed record DeviceAuthorization(string DeviceCode, string UserCode, string VerificationUrl, int ExpiresIn, int Interval);
    /// <summary>
    /// Expires is the ID token's "exp" claim in Unix seconds. User is its "email" claim or empty.
    /// </summary>
    internal sealed record LoginToken(string IdToken, string RefreshToken, long Expires, string User);

    /// <summary>
    /// Parses and validates the device authorization reply. Any missing field, wrong JSON type or
    /// failed check becomes one InvalidOperationException with a generic message.
    /// </summary>
    internal static DeviceAuthorization ParseDeviceAuthorization(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var deviceCode = root.GetProperty("device_code").GetString() ?? "";
            var userCode = root.GetProperty("user_code").GetString() ?? "";
            // Prefers the complete verification link, which carries the user code, when it is a
            // non-blank string. Otherwise it falls back to the plain verification URI.
            var verificationUrl = root.TryGetProperty("verification_uri_complete", out var complete) && complete.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(complete.GetString())
                ? complete.GetString()!
                : root.GetProperty("verification_uri").GetString() ?? "";
            var expiresIn = root.GetProperty("expires_in").GetInt32();
            // Defaults to a 5-second poll interval when the server omits one.
            var interval = root.TryGetProperty("interval", out var value) ? value.GetInt32() : 5;
            // Rejects blank codes, a lifetime outside 1..3600 seconds, and an interval outside
            // 1..lifetime. Example: expires_in 600 with no interval gives 5 and passes. The link
            // must also be https on the same host and port as Issuer, so the browser is only sent
            // to the identity server.
            if (string.IsNullOrWhiteSpace(deviceCode) || string.IsNullOrWhiteSpace(userCode) ||
                expiresIn <= 0 || expiresIn > 3600 ||
                interval <= 0 || interval > expiresIn ||
                !Uri.TryCreate(verificationUrl, UriKind.Absolute, out var verificationUri) ||
                verificationUri.Scheme != "https" ||
                verificationUri.Authority != new Uri(Issuer).Authority)
                throw new FormatException();
            return new DeviceAuthorization(deviceCode, userCode, verificationUrl, expiresIn, interval);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            throw new InvalidOperationException("Invalid device sign-in response.");
        }
    }

    /// <summary>
    /// Waits one interval before each poll, then asks the token endpoint whether the user has
    /// approved. It leaves the loop only by returning a validated token or by throwing.
    /// </summary>
    private async Task<LoginToken> PollDeviceTokenAsync(DeviceAuthorization device, CancellationToken ct)
    {
        var interval = device.Interval;
        while (true)
        {
            await PollDelay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            using var body = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = device.DeviceCode,
                ["client_id"] = OAuthClientId
            });
            using var request = CreateTokenRequest("/token", body);
            var (status, response) = await SendAuthenticationRequestAsync(request, ct).ConfigureAwait(false);
            // Any 2xx reply is treated as approval. Its token is validated against OAuthClientId
            // and may throw SignInRequiredException.
            if ((int)status is >= 200 and < 300)
                return ParseLoginToken(response, OAuthClientId);

            // A non-JSON or non-object error body leaves error null, which ends in the generic
            // "HTTP n" failure below.
            string? error = null;
            try
            {
                using var doc = JsonDocument.Parse(response);
                if (doc.RootElement.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String)
                    error = value.GetString();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }

            // Pending approval and slow_down are only honored on a 400 status. The same error code
            // under another status fails the sign-in.
            if (status == HttpStatusCode.BadRequest && error == "authorization_pending")
                continue;
            if (status == HttpStatusCode.BadRequest && error == "slow_down")
            {
                // Each slow_down adds 5 seconds, and the longer interval persists. For example 5
                // becomes 10 and then 15.
                interval += 5;
                continue;
            }
            throw new InvalidOperationException(error switch
            {
                "access_denied" => "Sign-in declined. Try again.",
                "expired_token" => "Sign-in expired. Try again.",
                _ => $"Sign-in failed (HTTP {(int)status})."
            });
        }
    }

    /// <summary>
    /// Clears local credentials and revokes the signed-in tokens when possible.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        // Acquired before the try, so if this wait is cancelled nothing is cleared or released.
        await authLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var token = new NetworkCredential("", RefreshToken).Password;
            // Revocation is attempted only for a refresh token issued to the current client id.
            // Otherwise the sign-out is purely local.
            if (token.Length > 0 && TokenClientId == OAuthClientId)
            {
                try
                {
                    using var body = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["token"] = token, ["client_id"] = TokenClientId
                    });
                    using var request = CreateTokenRequest("/revoke", body);
                    // Failure statuses, transport errors and cancellations are logged as warnings
                    // and never stop the local clear below.
                    using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        Log.Warning(ProviderLog, "Signed out locally; server sign-out failed.");
                }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
                {
                    Log.Warning(ProviderLog, "Signed out locally; server sign-out failed.");
                }
            }
        }
        finally
        {
            // Runs in finally, so tokens, expiry, user and model list are reset even if revocation
            // throws something not caught above.
            IdToken = new SecureString();
            RefreshToken = new SecureString();
            TokenExpiresAtUnixTime = 0;
            TokenClientId = string.Empty;
            SignedInUser = string.Empty;
            AvailableModels = Array.Empty<ModelDefinition>();
            try
            {
                // Persists the cleared state. The nested finally releases the lock even if saving
                // throws.
                ModelProviders.Current.Save();
            }
            finally
            {
                authLock.Release();
            }
        }
    }

    /// <summary>
    /// Returns a bearer ID token, refreshing it when needed. Callers must be able to handle
    /// SignInRequiredException, ProviderConnectionException and InvalidOperationException.
    /// </summary>
    internal async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await authLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (TokenClientId != OAuthClientId)
                throw new SignInRequiredException(MissingLoginMessage);
            var id = new NetworkCredential("", IdToken).Password;
            // Keeps a 60-second margin. A token expiring 30 seconds from now is refreshed, and one
            // expiring in 5 minutes is reused.
            if (id.Length > 0 && TokenExpiresAtUnixTime > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60)
                return id;
            var refresh = new NetworkCredential("", RefreshToken).Password;
            if (refresh.Length == 0)
                throw new SignInRequiredException(MissingLoginMessage);
            var token = await PostTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = OAuthClientId,
                ["refresh_token"] = refresh
            }, OAuthClientId, ct).ConfigureAwait(false);
            // A reply without a new refresh token keeps the old one (see ApplyToken). The new
            // state is saved before the lock is released.
            ApplyToken(token, OAuthClientId);
            ModelProviders.Current.Save();
            return token.IdToken;
        }
        finally
        {
            authLock.Release();
        }
    }

    /// <summary>
    /// Posts a token request and validates the reply for clientId. Only an "invalid_grant" error
    /// means the stored grant is unusable. Every other non-2xx reply, including non-JSON bodies,
    /// becomes a configuration-style failure.
    /// </summary>
    private async Task<LoginToken> PostTokenAsync(Dictionary<string, string> form, string clientId, CancellationToken ct)
    {
        using var body = new FormUrlEncodedContent(form);
        using var request = CreateTokenRequest("/token", body);
        var (status, json) = await SendAuthenticationRequestAsync(request, ct).ConfigureAwait(false);
        if ((int)status is < 200 or >= 300)
        {
            var signInRequired = false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                signInRequired = doc.RootElement.ValueKind == JsonValueKind.Object &&
                                 doc.RootElement.TryGetProperty("error", out var error) &&
                                 error.ValueKind == JsonValueKind.String &&
                                 error.GetString() == "invalid_grant";
            }
            catch (JsonException) { }
            if (signInRequired)
                throw new SignInRequiredException("Sign-in expired. Sign in again.");
            throw new InvalidOperationException($"Sign-in failed (HTTP {(int)status}). Check the OAuth client configuration.");
        }
        return ParseLoginToken(json, clientId);
    }

    /// <summary>
    /// Returns the status and body for every HTTP status, leaving interpretation to the caller.
    /// Only transport-level failures are converted, into ProviderConnectionException.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> SendAuthenticationRequestAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            return (response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (IsConnectionFailure(ex, ct))
        {
            throw new ProviderConnectionException(ex);
        }
    }

    private HttpRequestMessage CreateTokenRequest(string path, HttpContent body) =>
        new(HttpMethod.Post, OAuthOrigin + path) { Content = body };

    /// <summary>
    /// Accepts a token reply only if its ID token is a three-part JWT whose payload claims match
    /// the expected issuer, client and type and has not expired. Any parse or claim failure becomes
    /// SignInRequiredException.
    /// </summary>
    internal static LoginToken ParseLoginToken(string json, string clientId)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var idToken = root.GetProperty("id_token").GetString() ?? "";
            var parts = idToken.Split('.');
            if (parts.Length != 3 || parts.Any(part => part.Length == 0))
                throw new FormatException();
            // Converts the base64url payload to standard base64 and pads it to a multiple of 4. A
            // 10-character segment becomes 12 characters with two "=". A 13-character segment
            // becomes 16 and fails decoding, which is then reported as an invalid token.
            var payloadText = parts[1].Replace('-', '+').Replace('_', '/');
            payloadText = payloadText.PadRight((payloadText.Length + 3) / 4 * 4, '=');
            using var payload = JsonDocument.Parse(Convert.FromBase64String(payloadText));
            var p = payload.RootElement;
            var expires = p.GetProperty("exp").GetInt64();
            var aud = p.GetProperty("aud");
            // "aud" may be a single string or an array. With an array, it is enough that one
            // string entry equals clientId.
            var audienceMatches = aud.ValueKind == JsonValueKind.String
                ? aud.GetString() == clientId
                : aud.ValueKind == JsonValueKind.Array && aud.EnumerateArray().Any(value => value.ValueKind == JsonValueKind.String && value.GetString() == clientId);
            // Also rejects an ID token already past "exp". "azp" is checked only when present, and
            // a non-string azp throws InvalidOperationException, which is caught below.
            if (p.GetProperty("iss").GetString() != Issuer || !audienceMatches ||
                p.GetProperty("typ").GetString() != "ID" || expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                (p.TryGetProperty("azp", out var azp) && azp.GetString() != clientId))
                throw new FormatException();
            return new LoginToken(idToken,
                doc.RootElement.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() ?? "" : "",
                expires,
                p.TryGetProperty("email", out var email) ? email.GetString() ?? "" : "");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            throw new SignInRequiredException("Invalid sign-in token. Sign in again.");
        }
    }

    /// <summary>
    /// Replaces the ID token, expiry, client id and user every time. The refresh token is replaced
    /// only when the reply carried one. Callers must hold authLock and save afterwards.
    /// </summary>
    private void ApplyToken(LoginToken token, string clientId)
    {
        IdToken = new NetworkCredential("", token.IdToken).SecurePassword;
        if (token.RefreshToken.Length > 0)
            RefreshToken = new NetworkCredential("", token.RefreshToken).SecurePassword;
        TokenExpiresAtUnixTime = token.Expires;
        TokenClientId = clientId;
        SignedInUser = token.User;
    }

    /// <summary>
    /// Linux and macOS use their desktop open commands. Elsewhere the URL is handed to the shell to
    /// open with its default handler.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        if (OperatingSystem.IsLinux())
            Process.Start("xdg-open", url);
        else if (OperatingSystem.IsMacOS())
            Process.Start("open", url);
        else
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    /// <summary>
    /// Refresh available models from server.
    /// </summary>
    [Browsable(true)]
    [Display("Refresh Models", Description: "Reload available models.", Group: "Connection", Order: 2)]
    public void RefreshModels()
    {
        // Blocks the settings button until the async refresh completes, and rethrows its
        // exceptions.
        Task.Run(() => { return RefreshModelsAsync(CancellationToken.None); }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Refresh available models from server.
    /// </summary>
    public async Task RefreshModelsAsync(CancellationToken ct)
    {
        // The bearer token is fetched before sending, so a sign-in problem surfaces as
        // SignInRequiredException before any model request is made.
        using var request = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + "/models");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync(ct).ConfigureAwait(false));
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // A 401 is wrapped below with no status code, while other failing statuses keep theirs.
        var protocolFailure = response.StatusCode == HttpStatusCode.Unauthorized;
        if (!protocolFailure && (int)response.StatusCode is >= 200 and < 300)
        {
            try
            {
                // AvailableModels changes only after the whole list parses. Parse errors become
                // ProviderConnectionException and leave the previous list in place.
                var models = ParseModels(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                AvailableModels = models;
                return;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException or OverflowException)
            {
                throw new ProviderConnectionException(ex);
            }
        }
        throw new ProviderConnectionException(new HttpRequestException(
            $"Provider gateway returned HTTP {(int)response.StatusCode}.",
            null,
            protocolFailure ? null : response.StatusCode));
    }

    /// <summary>
    /// Reads ids from the "data" array. Entries that are not objects or lack a string id are
    /// skipped, and blank or repeated ids are removed with a case-sensitive comparison.
    /// </summary>
    internal static ModelDefinition[] ParseModels(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Invalid model list from server.");
        var knownModels = DefaultModelInfo.All();
        return data.EnumerateArray()
            .Select(item =>
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("id", out var id) ||
                    id.ValueKind != JsonValueKind.String)
                    return null;
                return id.GetString();
            })
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select(id =>
            {
                // An exact id match wins. Otherwise dots and dashes are treated as equal, so
                // "x-1.5" matches a known "x-1-5" while keeping the server's id. Unknown ids get
                // context window 0 and no extra metadata.
                var known = knownModels.FirstOrDefault(model => model.Id == id)
                            ?? knownModels.FirstOrDefault(model => model.Id.Replace('.', '-') == id.Replace('.', '-'));
                return known is null
                    ? new ModelDefinition(id, 0)
                    : new ModelDefinition(id, known.ContextWindow, known.DisplayName,
                        known.MaxOutputTokens, known.InputModalities, known.OutputModalities,
                        known.ReasoningEfforts, known.DefaultReasoningEffort, known.FileInputMediaTypes);
            })
            .ToArray();
    }

    internal static bool IsAnthropic(string model) => model.StartsWith("claude-", StringComparison.OrdinalIgnoreCase);

    private static bool IsResponses(string model) => model.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Gets model capabilities.
    /// </summary>
    public override ModelCapabilities GetCapabilities(string model)
    {
        // All "gpt-" models report compaction without checking any list.
        if (IsResponses(model))
            return ModelCapabilities.Compaction;
        var normalized = model.Replace('.', '-');
        // "claude-" models qualify only if the built-in compaction list contains them, compared
        // case-insensitively with dots treated as dashes. Every other model reports None.
        return IsAnthropic(model) && DefaultModelInfo.Anthropic.Compaction().Any(definition => string.Equals(definition.Id.Replace('.', '-'), normalized, StringComparison.OrdinalIgnoreCase))
            ? ModelCapabilities.Compaction
            : ModelCapabilities.None;
    }

    internal OpenAIRequest CreateOpenAIRequest(ModelRequest turn, string bearerToken)
    {
        // "gpt-" models use the Responses endpoint and everything else uses Chat.
        // StreamResponseAsync only builds this request for "gpt-" models.
        var endpointKind = IsResponses(turn.Model) ? OpenAIEndpointKind.Responses : OpenAIEndpointKind.Chat;
        return new()
        {
            ProviderName = Name,
            BaseUrl = OpenAIClient.ResolveRequestUrl(ApiBaseUrl, endpointKind),
            EndpointKind = endpointKind,
            BearerToken = bearerToken,
            SystemPrompt = turn.SystemPrompt,
            Messages = turn.Messages,
            CompactedContext = turn.CompactedContext,
            Tools = turn.Tools,
            Model = turn.Model,
            MaxOutputTokens = turn.MaxOutputTokens,
            ReasoningEffort = turn.ReasoningEffort
        };
    }

    internal AnthropicRequest CreateAnthropicRequest(ModelRequest turn, string bearerToken)
    {
        // Compacted context can be replayed only by models that report compaction, so it fails
        // before any request is sent.
        if (turn.CompactedContext is not null && !GetCapabilities(turn.Model).HasFlag(ModelCapabilities.Compaction))
            throw new NotSupportedException("The selected model cannot replay native compacted context.");
        return new()
        {
            ProviderName = Name,
            BaseUrl = ApiBaseUrl,
            ApiKey = bearerToken,
            UseAuthorizationHeader = true,
            SystemPrompt = turn.SystemPrompt,
            Messages = turn.Messages,
            CompactedContext = turn.CompactedContext,
            Tools = turn.Tools,
            Model = turn.Model,
            MaxOutputTokens = turn.MaxOutputTokens,
            ReasoningEffort = turn.ReasoningEffort
        };
    }

    /// <summary>
    /// Streams model events from the Keysight provider.
    /// </summary>
    /// <param name="request"> The request to send to the model.</param>
    /// <param name="ct"> Cancellation token.</param>
    /// <returns></returns>
    public override async IAsyncEnumerable<StreamEvent> StreamResponseAsync(ModelRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The token is resolved before the first event, so sign-in and connection errors surface
        // before anything is yielded.
        var token = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (IsResponses(request.Model))
            await foreach (var ev in client.StreamAsync(CreateOpenAIRequest(request, token), ct).ConfigureAwait(false))
                yield return ev;
        else
            await foreach (var ev in anthropicClient.StreamAsync(CreateAnthropicRequest(request, token), ct).ConfigureAwait(false))
                yield return ev;
    }

    /// <summary>
    /// Treats as connection failures any HttpRequestException without a status code, any
    /// IOException, and any cancellation the caller did not request, such as the HttpClient
    /// timeout. A caller-requested cancellation propagates unchanged.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException { StatusCode: null } or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested;
}
