/*
 * Maps the tool set's resource providers onto MCP resource listings and reads. ListAsync asks each
 * provider in turn. It keeps only items whose absolute URI uses that provider's scheme, drops
 * repeated URIs, and logs and skips a provider that throws. ReadAsync routes a URI to the single
 * provider owning its scheme and converts the returned contents to protocol types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using OpenTap;
using OpenTap.Ai.Models;
using McpResource = ModelContextProtocol.Protocol.Resource;

namespace OpenTap.Ai.Mcp;

internal static class McpResourceSet
{
    /// <summary>
    /// Uses the McpHost name, so these messages appear under the host's log source.
    /// </summary>
    static readonly TraceSource log = Log.CreateSource(nameof(McpHost));

    public static async Task<ListResourcesResult> ListAsync(
        IterationContext context,
        CancellationToken ct)
    {
        List<McpResource> resources = [];
        // Ordinal comparison means URIs that differ only in case are both kept; for an exact
        // duplicate, the first provider to list it wins.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var provider in context.ResourceProviders)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                foreach (var info in await provider.ListResourcesAsync(context, ct))
                {
                    ct.ThrowIfCancellationRequested();
                    // An invalid or relative URI leaves itemUri null, and the item is skipped.
                    _ = Uri.TryCreate(info.Uri, UriKind.Absolute, out var itemUri);
                    if (itemUri is null ||
                        !itemUri.Scheme.Equals(provider.Scheme, StringComparison.OrdinalIgnoreCase) ||
                        !seen.Add(info.Uri))
                    {
                        continue;
                    }
                    resources.Add(new McpResource
                    {
                        Uri = info.Uri,
                        Name = info.Name,
                        Title = info.Title,
                        Description = info.Description,
                        MimeType = info.MimeType
                    });
                }
            }
#pragma warning disable CA1031 // A failed provider must not prevent the others from being listed.
            catch (Exception ex) when (ex is not OperationCanceledException)
#pragma warning restore CA1031
            {
                // Cancellation is excluded from the catch, so it stops the whole listing instead
                // of being logged as a provider failure.
                Log.Warning(log,
                    $"Resource provider {provider.GetType().Name} failed to list resources: {ex.Message}");
            }
        }
        return new ListResourcesResult { Resources = resources };
    }

    public static async Task<ReadResourceResult> ReadAsync(
        string? path,
        IterationContext context,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null or relative path is rejected as invalid parameters.
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri))
            throw new McpProtocolException("An absolute resource URI is required.", McpErrorCode.InvalidParams);

        List<IResourceProvider> providers = [.. context.ResourceProviders
            .Where(provider => provider.Scheme.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase))];
        if (providers.Count == 0)
            throw new McpProtocolException("Resource not found: " + path, McpErrorCode.ResourceNotFound);
        // Two providers claiming the same scheme raise an internal error rather than picking one
        // of them.
        if (providers.Count > 1)
        {
            throw new McpProtocolException(
                $"Multiple resource providers own scheme '{uri.Scheme}'.",
                McpErrorCode.InternalError);
        }

        try
        {
            var contents = await providers[0].ReadAsync(uri, context, ct);
            return new ReadResourceResult
            {
                Contents = [.. contents.Select(ToProtocol)]
            };
        }
        catch (ToolException ex)
        {
            // A ToolException from the provider becomes ResourceNotFound with the same message;
            // other exceptions propagate unchanged.
            throw new McpProtocolException(ex.Message, McpErrorCode.ResourceNotFound);
        }
    }

    /// <summary>
    /// Text maps field for field; a blob's string is encoded as UTF-8 bytes, and any other content
    /// subtype throws.
    /// </summary>
    static ResourceContents ToProtocol(ResourceContent content) => content switch
    {
        TextResourceContent text => new TextResourceContents
        {
            Uri = text.Uri,
            MimeType = text.MimeType,
            Text = text.Text
        },
        BlobResourceContent blob => new BlobResourceContents
        {
            Uri = blob.Uri,
            MimeType = blob.MimeType,
            Blob = System.Text.Encoding.UTF8.GetBytes(blob.Blob)
        },
        _ => throw new InvalidOperationException(
            $"Unsupported resource content type '{content.GetType().Name}'.")
    };
}
