/*
 * Declares delegate shapes for proto service methods that also receive request metadata. Each one
 * is given the service instance, its context and the method descriptor, along with the request (as
 * a span or a stream reader), the request metadata list and a cancellation token. Client streaming
 * fills a response span and returns an int. Server and duplex streaming send results through a
 * stream writer.
 */
using System.Collections.Generic;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// Reads requests from a stream reader and can set headers or trailers through responseMetadata.
/// </summary>
public delegate int CLinkProtoRpcMetadataClientStreamingMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    CLinkRpcStreamReader requestStream,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcResponseMetadata responseMetadata,
    Span<byte> response,
    CancellationToken cancellationToken);

/// <summary>
/// There is no response span or response metadata here, so any output goes through responseStream.
/// </summary>
public delegate void CLinkProtoRpcMetadataDuplexStreamingMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    CLinkRpcStreamReader requestStream,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

public delegate void CLinkProtoRpcMetadataServerStreamingMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    ReadOnlySpan<byte> request,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

/// <summary>
/// Returns an owned payload instead of filling a caller span, and is also handed maxResponseBytes
/// and the response metadata.
/// </summary>
public delegate CLinkRpcOwnedPayload CLinkProtoRpcOwnedMetadataMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    ReadOnlySpan<byte> request,
    IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
    CLinkRpcResponseMetadata responseMetadata,
    int maxResponseBytes,
    CancellationToken cancellationToken);
