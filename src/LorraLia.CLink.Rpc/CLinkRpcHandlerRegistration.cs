namespace LorraLia.CLink.Rpc;

/// <summary>
/// One unary handler for a server session: either the span handler or the owned handler, with the
/// route that decides where it runs.
/// </summary>
public sealed class CLinkRpcHandlerRegistration
{
    /// <summary>
    /// Sentinel meaning the session's buffered message limit bounds the response.
    /// </summary>
    public const int UseSessionResponseLimit = -1;

    public CLinkRpcHandlerRegistration(
        uint operationId,
        CLinkRpcHandler handler,
        CLinkRpcHandlerRoute route,
        int maxResponseBytes = UseSessionResponseLimit)
    {
        OperationId = operationId;
        Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        Route = route ?? throw new ArgumentNullException(nameof(route));
        MaxResponseBytes = maxResponseBytes;
    }

    public CLinkRpcHandlerRegistration(
        uint operationId,
        CLinkRpcOwnedHandler ownedHandler,
        CLinkRpcHandlerRoute route,
        int maxResponseBytes = UseSessionResponseLimit)
    {
        OperationId = operationId;
        OwnedHandler = ownedHandler ?? throw new ArgumentNullException(nameof(ownedHandler));
        Route = route ?? throw new ArgumentNullException(nameof(route));
        MaxResponseBytes = maxResponseBytes;
    }

    public uint OperationId { get; }
    public CLinkRpcHandler? Handler { get; }
    public CLinkRpcOwnedHandler? OwnedHandler { get; }
    public CLinkRpcHandlerRoute Route { get; }
    public int MaxResponseBytes { get; }
}

/// <summary>
/// One streaming handler for a server session; only the delegate of its kind is set.
/// </summary>
public sealed class CLinkRpcStreamHandlerRegistration
{
    public const int UseSessionResponseLimit = -1;

    public CLinkRpcStreamHandlerRegistration(
        uint operationId,
        CLinkRpcStreamMethodKind kind,
        CLinkRpcServerStreamingHandler? serverStreaming,
        CLinkRpcClientStreamingHandler? clientStreaming,
        CLinkRpcDuplexStreamingHandler? duplexStreaming,
        int maxResponseBytes = UseSessionResponseLimit)
    {
        OperationId = operationId;
        Kind = kind;
        ServerStreaming = serverStreaming;
        ClientStreaming = clientStreaming;
        DuplexStreaming = duplexStreaming;
        MaxResponseBytes = maxResponseBytes;
    }

    public uint OperationId { get; }
    public CLinkRpcStreamMethodKind Kind { get; }
    public CLinkRpcServerStreamingHandler? ServerStreaming { get; }
    public CLinkRpcClientStreamingHandler? ClientStreaming { get; }
    public CLinkRpcDuplexStreamingHandler? DuplexStreaming { get; }
    public int MaxResponseBytes { get; }
}
