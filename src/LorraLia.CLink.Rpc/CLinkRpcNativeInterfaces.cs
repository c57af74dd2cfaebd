/*
 * Declares internal interfaces for the native side of RPC calls. These are a server stream writer
 * that accepts headers, trailers, payloads, completion or a fault; a unary backend exposing the
 * response bytes and metadata; a request stream the client writes to and completes; and a read
 * stream advanced with MoveNext and read through Current.
 */
using System.Collections.Generic;

namespace LorraLia.CLink.Rpc;

internal interface ICLinkRpcNativeServerStreamWriter
{
    void SetResponseMetadata(IReadOnlyList<CLinkRpcMetadataEntry> entries);

    void SetTrailers(IReadOnlyList<CLinkRpcMetadataEntry> entries);

    /// <summary>
    /// A scoped payload means an implementation cannot keep the span after the call returns.
    /// </summary>
    void Write(scoped ReadOnlySpan<byte> payload, CancellationToken cancellationToken);

    void Complete(CancellationToken cancellationToken);

    void Fault(CLinkRpcException exception);
}

internal interface ICLinkRpcUnaryResponseBackend : IDisposable
{
    ReadOnlySpan<byte> GetResponse(CancellationToken cancellationToken);

    IReadOnlyList<CLinkRpcMetadataEntry> ResponseMetadata { get; }

    IReadOnlyList<CLinkRpcMetadataEntry> Trailers { get; }
}

internal interface ICLinkRpcNativeRequestStream
{
    void Write(scoped ReadOnlySpan<byte> payload, CancellationToken cancellationToken);

    void Complete(CancellationToken cancellationToken);

    void Dispose();
}

internal interface ICLinkRpcNativeReadStream
{
    ReadOnlySpan<byte> Current { get; }

    IReadOnlyList<CLinkRpcMetadataEntry> ResponseMetadata { get; }

    IReadOnlyList<CLinkRpcMetadataEntry> Trailers { get; }

    bool MoveNext(CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the request stream's Dispose, the caller chooses here whether a cancel is sent.
    /// </summary>
    void Dispose(bool sendCancel);
}
