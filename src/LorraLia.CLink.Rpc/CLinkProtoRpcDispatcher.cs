/*
 * Declares the handler delegate shapes and enumerations that the RPC dispatcher uses to describe
 * methods, errors and routing. Each call style has two forms: a plain handler that sees only
 * request data and a cancellation token, and a proto form that also receives the service instance,
 * its context and the method descriptor. Unary handlers either write into a caller-provided
 * response span and return an int, or return an owned payload bounded by maxResponseBytes.
 * Streaming handlers read from a CLinkRpcStreamReader, write to a CLinkRpcServerStreamWriter, or
 * do both.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using LorraLia.CLink;

namespace LorraLia.CLink.Rpc;

public delegate int CLinkProtoRpcClientStreamingMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    CLinkRpcStreamReader requestStream,
    Span<byte> response,
    CancellationToken cancellationToken);

public delegate void CLinkProtoRpcDuplexStreamingMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    CLinkRpcStreamReader requestStream,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

public delegate int CLinkProtoRpcMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    ReadOnlySpan<byte> request,
    Span<byte> response,
    CancellationToken cancellationToken);

/// <summary>
/// Unary takes 0 here, so each streaming kind is one higher than the same-named member of
/// CLinkRpcStreamMethodKind: ClientStreaming is 2 here but 1 there, and a direct integer cast
/// between the two enums would change the kind.
/// </summary>
public enum CLinkProtoRpcMethodKind
{
    Unary = 0,
    ServerStreaming = 1,
    ClientStreaming = 2,
    DuplexStreaming = 3,
}

/// <summary>
/// Gets no response span, unlike CLinkProtoRpcMethodHandler; the handler builds its own
/// CLinkRpcOwnedPayload and learns the response size limit through maxResponseBytes.
/// </summary>
public delegate CLinkRpcOwnedPayload CLinkProtoRpcOwnedMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    ReadOnlySpan<byte> request,
    int maxResponseBytes,
    CancellationToken cancellationToken);

public delegate void CLinkProtoRpcServerStreamingMethodHandler(
    CLinkProtoRpcServiceBase service,
    CLinkProtoRpcServiceContext context,
    CLinkProtoRpcMethodDescriptor method,
    ReadOnlySpan<byte> request,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

public enum CLinkRpcErrorOrigin
{
    Local = 0,
    Remote = 1,
    Transport = 2,
    Protocol = 3,
    Session = 4,
}

public enum CLinkRpcErrorScope
{
    Call = 0,
    Stream = 1,
    Session = 2,
}

public enum CLinkRpcRetryHint
{
    Never = 0,
    SameSession = 1,
    Reconnect = 2,
}

/// <summary>
/// Numeric status codes carried by CLinkRpcException.StatusCode; StatusCanceled is 499 and lies
/// outside the 4xx run used by the others.
/// </summary>
public static class CLinkRpcStatusCodes
{
    public const int StatusBadRequest = 400;
    public const int StatusNotFound = 404;
    public const int StatusTimeout = 408;
    public const int StatusCanceled = 499;
    public const int StatusResourceExhausted = 429;
    public const int StatusInternalError = 500;
    public const int StatusUnavailable = 503;
}

public delegate int CLinkRpcHandler(
    ReadOnlySpan<byte> request,
    Span<byte> response,
    CancellationToken cancellationToken);

public delegate void CLinkRpcServerStreamingHandler(
    ReadOnlySpan<byte> request,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

public enum CLinkRpcStreamMethodKind
{
    ServerStreaming = 0,
    ClientStreaming = 1,
    DuplexStreaming = 2,
}

public delegate int CLinkRpcClientStreamingHandler(
    CLinkRpcStreamReader requestStream,
    Span<byte> response,
    CancellationToken cancellationToken);

public delegate void CLinkRpcDuplexStreamingHandler(
    CLinkRpcStreamReader requestStream,
    CLinkRpcServerStreamWriter responseStream,
    CancellationToken cancellationToken);

public delegate CLinkRpcOwnedPayload CLinkRpcOwnedHandler(
    ReadOnlySpan<byte> request,
    int maxResponseBytes,
    CancellationToken cancellationToken);

/// <summary>
/// Takes the route context as a read-only reference and returns OnRing or Reschedule for the call.
/// </summary>
public delegate CLinkRpcHandlerDispatch CLinkRpcHandlerRoute(
    in CLinkRpcHandlerRouteContext context);

public enum CLinkRpcHandlerDispatch
{
    OnRing = 0,
    Reschedule = 1,
}

/// <summary>
/// Each member is a distinct bit, so several late frame kinds can be held in one value; for example
/// Credit | Payload is 1 | 4 = 5, and None (0) means no bit is set.
/// </summary>
[Flags]
internal enum StreamLateFrameKind
{
    None = 0,
    Credit = 1 << 0,
    InboundData = 1 << 1,
    Payload = 1 << 2,
    StreamCancel = 1 << 3,
    Error = 1 << 4,
    Response = 1 << 5,
}
