/*
 * Lets callers tell a sign-in failure, tagged with status 401 Unauthorized, apart from a provider
 * that could not be reached.
 */
using System.Net.Http;

namespace OpenTap.Ai.Models;

public class SignInRequiredException : HttpRequestException
{
    public SignInRequiredException(string message, System.Exception? innerException = null)
        : base(message, innerException, System.Net.HttpStatusCode.Unauthorized)
    {
    }
}

public class ProviderConnectionException : HttpRequestException
{
    public ProviderConnectionException(System.Exception innerException)
        : base("Cannot reach AI provider.", innerException)
    {
    }
}
