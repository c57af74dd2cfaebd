/*
 * Declares handler delegates that see request metadata, and the ref struct through which handlers
 * set response headers and trailers. CLinkRpcResponseMetadata has one of two modes, fixed by its
 * constructor. In one mode it forwards to a native stream writer. In the other it stores the list
 * into caller variables captured by reference. Both setters reject null and validate the list
 * before it reaches either target.
 */
using System.Collections.Generic;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// Returns the number of bytes written into response; this handler cannot set response headers or
/// trailers.
/// </summary>
public delegate int CLinkRpcMetadataHandler(
    ReadOnlySpan<byte> request,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    Span<byte> response,
    CancellationToken cancellationToken);

/// <summary>
/// Like CLinkRpcMetadataHandler, but it is also given responseMetadata, so it can set headers and
/// trailers.
/// </summary>
public delegate int CLinkRpcFullMetadataHandler(
    ReadOnlySpan<byte> request,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcResponseMetadata responseMetadata,
    Span<byte> response,
    CancellationToken cancellationToken);

public delegate int CLinkRpcMetadataClientStreamingHandler(
    CLinkRpcStreamReader requestStream,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcResponseMetadata responseMetadata,
    Span<byte> response,
    CancellationToken cancellationToken);

public delegate void CLinkRpcMetadataDuplexStreamingHandler(
    CLinkRpcStreamReader requestStream,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

public delegate void CLinkRpcMetadataServerStreamingHandler(
    ReadOnlySpan<byte> request,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

/// <summary>
/// Gives back an owned payload rather than a byte count, with maxResponseBytes passed in by the
/// caller.
/// </summary>
public delegate CLinkRpcOwnedPayload CLinkRpcOwnedFullMetadataHandler(
    ReadOnlySpan<byte> request,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcResponseMetadata responseMetadata,
    int maxResponseBytes,
    CancellationToken cancellationToken);

/// <summary>
/// The context is passed as a readonly reference, so the provider reads it without a copy being
/// made.
/// </summary>
public delegate IReadOnlyList<CLinkRpcMetadataEntry> CLinkRpcMetadataProvider(
    in CLinkRpcMetadataProviderContext context);

/// <summary>
/// As a ref struct it can hold spans over the caller's variables, so an instance cannot escape to
/// the heap or outlive the frame that made it.
/// </summary>
public ref struct CLinkRpcResponseMetadata
{
    private readonly ICLinkRpcNativeServerStreamWriter? native;
    /// <summary>
    /// One-element spans that alias the caller's variables; they stay default when native is set.
    /// </summary>
    private readonly Span<IReadOnlyList<CLinkRpcMetadataEntry>> responseMetadataTarget;
    private readonly Span<IReadOnlyList<CLinkRpcMetadataEntry>> trailersTarget;

    internal CLinkRpcResponseMetadata(ICLinkRpcNativeServerStreamWriter native)
    {
        this.native = native;
        responseMetadataTarget = default;
        trailersTarget = default;
    }

    internal CLinkRpcResponseMetadata(
        ref IReadOnlyList<CLinkRpcMetadataEntry> responseMetadata,
        ref IReadOnlyList<CLinkRpcMetadataEntry> trailers)
    {
        native = null;
        // A span of length 1 over the ref parameter means that writing element 0 assigns the
        // caller's variable directly.
        responseMetadataTarget = System.Runtime.InteropServices.MemoryMarshal.CreateSpan(
            ref responseMetadata,
            1);
        trailersTarget = System.Runtime.InteropServices.MemoryMarshal.CreateSpan(
            ref trailers,
            1);
    }

    public void SetResponseMetadata(IReadOnlyList<CLinkRpcMetadataEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        CLinkRpcMetadataValidation.ValidateList(entries);
        // Native mode takes precedence; in stored mode, each call overwrites the list the caller's
        // variable held before.
        if (native is not null)
        {
            native.SetResponseMetadata(entries);
            return;
        }

        // On a default instance native is null and this span is empty, so indexing 0 throws
        // IndexOutOfRangeException.
        responseMetadataTarget[0] = entries;
    }

    /// <summary>
    /// Mirrors SetResponseMetadata, but goes to native SetTrailers or to trailersTarget.
    /// </summary>
    public void SetTrailers(IReadOnlyList<CLinkRpcMetadataEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        CLinkRpcMetadataValidation.ValidateList(entries);
        if (native is not null)
        {
            native.SetTrailers(entries);
            return;
        }

        trailersTarget[0] = entries;
    }
}
