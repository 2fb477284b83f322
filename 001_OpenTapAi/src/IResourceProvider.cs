using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using OpenTap.Ai.Models;

namespace OpenTap.Ai;

/// <summary>Provides readable resources for a uri scheme.</summary>
public interface IResourceProvider : ITapPlugin
{
    /// <summary>The uri scheme handled by this provider.</summary>
    string Scheme { get; }

    /// <summary>Returns true if reading the resource must be allowed before execution.</summary>
    bool RequiresApproval(Uri uri, ToolCallContext context);

    /// <summary>Build the user-visible approval request for reading the resource.</summary>
    ToolPermissionRequest GetApprovalRequest(Uri uri, ToolCallContext context);

    /// <summary>Read the contents of a resource.</summary>
    Task<IReadOnlyList<ResourceContent>> ReadAsync(Uri uri, IterationContext context, CancellationToken ct);

    /// <summary>List the resources offered by this provider. None by default.</summary>
    Task<IReadOnlyList<ResourceInfo>> ListResourcesAsync(IterationContext context, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<ResourceInfo>>(Array.Empty<ResourceInfo>());
}

/// <summary>Metadata used by resource listing tools.</summary>
public sealed record ResourceInfo(
    string Uri,
    string Name,
    string Description = null,
    string MimeType = null,
    string Title = null);

/// <summary>Content returned from a resource read.</summary>
public abstract record ResourceContent(string Uri, string MimeType);

/// <summary>Inline text resource content.</summary>
public sealed record TextResourceContent(string Uri, string Text, string MimeType = "text/plain")
    : ResourceContent(Uri, MimeType)
{
    /// <summary>Serialize an object as JSON text content.</summary>
    public static TextResourceContent FromObject(string uri, object value) =>
        new(uri, System.Text.Json.JsonSerializer.Serialize(value,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            "application/json");
}

/// <summary>Inline binary resource content encoded as base64.</summary>
public sealed record BlobResourceContent(string Uri, string Blob, string MimeType = "application/octet-stream")
    : ResourceContent(Uri, MimeType);
