/*
 * Describes one generated proto RPC method: its position in the service, its request and response
 * type names, its kind, an optional per-method response limit, and the handler delegates that
 * serve it. The constructor validates everything and throws on the first problem. As a result, any
 * instance has a non-negative index equal to its operation id, non-blank names, and a handler for
 * its kind. ToRuntimeStreamKind maps the three streaming kinds onto the runtime's stream kinds and
 * rejects unary.
 */
namespace LorraLia.CLink.Rpc;

public sealed class CLinkProtoRpcMethodDescriptor
{
    /// <summary>
    /// Sentinel meaning the method has no limit of its own and the session's response limit
    /// applies; every other accepted value is a byte count of zero or more.
    /// </summary>
    public const int UseSessionResponseLimit = -1;

    public CLinkProtoRpcMethodDescriptor(
        int index,
        string name,
        string requestTypeName,
        string responseTypeName,
        CLinkProtoRpcMethodHandler? handler,
        int maxResponseBytes = UseSessionResponseLimit,
        CLinkProtoRpcMethodKind kind = CLinkProtoRpcMethodKind.Unary,
        CLinkProtoRpcServerStreamingMethodHandler? serverStreamingHandler = null,
        CLinkProtoRpcClientStreamingMethodHandler? clientStreamingHandler = null,
        CLinkProtoRpcDuplexStreamingMethodHandler? duplexStreamingHandler = null,
        CLinkProtoRpcOwnedMethodHandler? ownedHandler = null)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, "Method index must be non-negative.");
        }
        // Only -1 is allowed below zero: 0 and up are explicit limits, while -2 and below are
        // rejected.
        if (maxResponseBytes < UseSessionResponseLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxResponseBytes),
                maxResponseBytes,
                "Max response size must be non-negative or UseSessionResponseLimit.");
        }

        Index = index;
        // This cannot overflow because index was checked as non-negative above; the operation id
        // equals the index, so index 3 gives operation id 3.
        OperationId = checked((uint)index);
        Name = RequireNonEmpty(name, nameof(name));
        RequestTypeName = RequireNonEmpty(requestTypeName, nameof(requestTypeName));
        ResponseTypeName = RequireNonEmpty(responseTypeName, nameof(responseTypeName));
        Kind = kind;
        Handler = handler;
        OwnedHandler = ownedHandler;
        ServerStreamingHandler = serverStreamingHandler;
        ClientStreamingHandler = clientStreamingHandler;
        DuplexStreamingHandler = duplexStreamingHandler;
        MaxResponseBytes = maxResponseBytes;
        // Runs after every property is assigned because it reads the properties, not the
        // parameters.
        ValidateHandlerShape();
    }

    public int Index { get; }
    public uint OperationId { get; }
    public string Name { get; }
    public string RequestTypeName { get; }
    public string ResponseTypeName { get; }
    public int MaxResponseBytes { get; }
    public CLinkProtoRpcMethodKind Kind { get; }
    public CLinkProtoRpcMethodHandler? Handler { get; }
    public CLinkProtoRpcOwnedMethodHandler? OwnedHandler { get; }
    public CLinkProtoRpcServerStreamingMethodHandler? ServerStreamingHandler { get; }
    public CLinkProtoRpcClientStreamingMethodHandler? ClientStreamingHandler { get; }
    public CLinkProtoRpcDuplexStreamingMethodHandler? DuplexStreamingHandler { get; }

    /// <summary>
    /// Unary has no stream kind and throws here, so callers must filter unary methods out first, as
    /// the service descriptor's stream registration does.
    /// </summary>
    internal CLinkRpcStreamMethodKind ToRuntimeStreamKind()
    {
        return Kind switch
        {
            CLinkProtoRpcMethodKind.ServerStreaming => CLinkRpcStreamMethodKind.ServerStreaming,
            CLinkProtoRpcMethodKind.ClientStreaming => CLinkRpcStreamMethodKind.ClientStreaming,
            CLinkProtoRpcMethodKind.DuplexStreaming => CLinkRpcStreamMethodKind.DuplexStreaming,
            _ => throw new InvalidOperationException("Unary proto RPC methods do not have a stream runtime kind.")
        };
    }

    /// <summary>
    /// Requires the handler for the declared kind; a unary method accepts the span handler, the
    /// owned handler, or both. Handlers supplied for a different kind are not checked.
    /// </summary>
    private void ValidateHandlerShape()
    {
        switch (Kind)
        {
            case CLinkProtoRpcMethodKind.Unary:
                if (Handler == null && OwnedHandler == null)
                {
                    throw new ArgumentNullException(nameof(Handler));
                }
                break;
            case CLinkProtoRpcMethodKind.ServerStreaming:
                ArgumentNullException.ThrowIfNull(ServerStreamingHandler);
                break;
            case CLinkProtoRpcMethodKind.ClientStreaming:
                ArgumentNullException.ThrowIfNull(ClientStreamingHandler);
                break;
            case CLinkProtoRpcMethodKind.DuplexStreaming:
                ArgumentNullException.ThrowIfNull(DuplexStreamingHandler);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Unsupported generated proto RPC method kind.");
        }
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only strings; an accepted value is returned as given, not
    /// trimmed.
    /// </summary>
    private static string RequireNonEmpty(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value must not be empty.", parameterName);
        }
        return value;
    }
}
