using ModelContextProtocol.Client;

namespace OpenTap.Ai.Mcp;

/// <summary>MCP server reachable over HTTP.</summary>
[Display("HTTP MCP Server", "Connects to a remote MCP server over HTTP.")]
public class HttpMcpServer : McpServer
{
    /// <summary>URL of the remote MCP server.</summary>
    [Display("URL", "Endpoint of a remote MCP server, e.g. https://example.com/mcp.", "HTTP", Order: 3)]
    public virtual string Url { get; set; } = "";

    /// <summary>Value for the Authorization header.</summary>
    [Display("Authorization", "Value for the Authorization header sent to an HTTP server, e.g. 'Bearer <token>'.", "HTTP", Order: 4)]
    public virtual string Authorization { get; set; } = "";

    /// <summary>Creates an HTTP MCP server with default display settings.</summary>
    public HttpMcpServer()
    {
        Name = "HTTP";
        // The rule keeps an empty URL from reaching the Uri constructor in CreateTransport, which
        // would throw.
        Rules.Add(() => !string.IsNullOrWhiteSpace(Url), "URL must be set.", nameof(Url));
    }

    /// <inheritdoc/>
    protected override IClientTransport CreateTransport()
    {
        HttpClientTransportOptions options = new()
        {
            Name = Name,
            Endpoint = new Uri(Url),
        };

        // The header is sent only when a value is set, so a blank setting sends no Authorization
        // header at all.
        options.AdditionalHeaders = string.IsNullOrWhiteSpace(Authorization)
            ? null
            : new Dictionary<string, string>
            {
                ["Authorization"] = Authorization,
            };

        return new HttpClientTransport(options);
    }
}
