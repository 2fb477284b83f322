/*
 * Drives the Keysight device-code sign-in against a fake HTTP handler that logs each request's
 * path and form body and answers by path. Each provider gets the handler through its Http
 * property, a browser opener that records URLs, and a poll delay that returns at once. One test
 * walks through sign-in, model listing and token refresh; the other checks that a refused sign-in
 * leaves the provider signed out.
 */
using System.Net;
using System.Text;
using OpenTap.Ai.Providers.Keysight;

namespace OpenTap.Ai.Tests;

[Collection("model server")]
public class KeysightSignInTests
{
    private const string DeviceJson = """
        {"device_code":"dc","user_code":"ABCD-EFGH","verification_uri":"https://login.example/device",
         "verification_uri_complete":"https://login.example/device?user_code=ABCD-EFGH","expires_in":600,"interval":5}
        """;

    /// <summary>The sign-in service's endpoints, answered through the provider's Http seam.</summary>
    private sealed class Service(Func<string, string, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Requests with no body, such as a model listing, reach the answer function with an
            // empty form.
            var form = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            // Path and form are logged together so a test can search any request for a grant type.
            Requests.Add(request.RequestUri!.AbsolutePath + " " + form);
            var (status, body) = answer(request.RequestUri.AbsolutePath, form);
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static string TokenJson()
    {
        // Base64url without padding, the segment encoding of a JWT.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Issuer and audience use the provider's own constants, expiry is one hour ahead, and the
        // email is what SignedInUser is expected to report.
        var payload = $$"""{"iss":"{{KeysightInternalModelProvider.Issuer}}","aud":"{{KeysightInternalModelProvider.OAuthClientId}}","typ":"ID","exp":{{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}},"email":"user@example.com"}""";
        return $$"""{"id_token":"{{Part("{\"alg\":\"none\"}")}}.{{Part(payload)}}.sig","refresh_token":"refresh"}""";
    }

    /// <summary>
    /// PollDelay finishes at once, so the five-second interval in DeviceJson never slows a test.
    /// </summary>
    private static KeysightInternalModelProvider Provider(Service service, List<string> opened) => new()
    {
        Http = new HttpClient(service),
        BrowserOpener = opened.Add,
        PollDelay = (_, _) => Task.CompletedTask,
    };

    [Fact]
    public async Task Device_sign_in_stores_the_account_lists_models_and_refreshes()
    {
        var polls = 0;
        // The switch arms short-circuit, so polls counts only token posts that carry a device
        // code. The first gets authorization_pending and later ones get a token. Any other path
        // gets a model list that names one id twice.
        var service = new Service((path, form) => path switch
        {
            _ when path.EndsWith("/auth/device") => (HttpStatusCode.OK, DeviceJson),
            _ when path.EndsWith("/token") && form.Contains("device_code") && ++polls == 1 =>
                (HttpStatusCode.BadRequest, """{"error":"authorization_pending"}"""),
            _ when path.EndsWith("/token") => (HttpStatusCode.OK, TokenJson()),
            _ => (HttpStatusCode.OK, """{"data":[{"id":"gpt-6-sol"},{"id":"gpt-6-sol"}]}"""),
        });
        var opened = new List<string>();
        var notices = new List<SignInNotice>();
        var provider = Provider(service, opened);

        await provider.SignInAsync(notices.Add, CancellationToken.None);

        Assert.Equal("ABCD-EFGH", notices[0].UserCode);
        Assert.Equal(["https://login.example/device?user_code=ABCD-EFGH"], opened);
        Assert.Equal(2, polls);
        Assert.True(provider.IsSignedIn);
        Assert.Equal("user@example.com", provider.SignedInUser);
        // The duplicate id shows up as a single model.
        Assert.Equal(1_050_000, Assert.Single(provider.AvailableModels).ContextWindow);

        // An expiry of zero makes the stored token stale, so connecting must go through a refresh
        // request.
        provider.TokenExpiresAtUnixTime = 0;
        Assert.True(await provider.TryConnectAsync(CancellationToken.None));
        Assert.Contains(service.Requests, request => request.Contains("grant_type=refresh_token"));
    }

    [Theory]
    [InlineData("access_denied", "Sign-in declined. Try again.")]
    [InlineData("expired_token", "Sign-in expired. Try again.")]
    public async Task A_refused_device_sign_in_leaves_the_provider_signed_out(string error, string message)
    {
        // Every token poll gets the error, so sign-in fails on the first poll.
        var service = new Service((path, _) => path.EndsWith("/auth/device")
            ? (HttpStatusCode.OK, DeviceJson)
            : (HttpStatusCode.BadRequest, $$"""{"error":"{{error}}"}"""));
        var provider = Provider(service, []);

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SignInAsync(_ => { }, CancellationToken.None));

        Assert.Equal(message, failure.Message);
        Assert.False(provider.IsSignedIn);
        // No account was stored, so there is nothing to connect with.
        Assert.False(await provider.TryConnectAsync(CancellationToken.None));
    }
}
