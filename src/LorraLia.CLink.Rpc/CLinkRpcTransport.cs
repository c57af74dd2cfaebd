/*
 * Defines the transport contracts the RPC layer is built on: a public duplex transport that moves
 * whole frames under a timeout, and internal interfaces for polling, buffered receives, frame
 * sinks, scoped sends and reader workers.
 */
namespace LorraLia.CLink.Rpc;

public interface ICLinkRpcDuplexTransport : IDisposable
{
    int MaxFrameBytes { get; }

    void Send(
        ReadOnlySpan<byte> frame,
        TimeSpan timeout);

    byte[] Receive(TimeSpan timeout);
}

internal interface ICLinkRpcPollingTransport
{
    bool TryReceive(Span<byte> frame, out int receivedLength);

    /// <summary>
    /// Overload that takes a frame sink in place of a caller-supplied span.
    /// </summary>
    bool TryReceive(ICLinkRpcFrameSink frameSink, out int receivedLength);
}

internal interface ICLinkRpcFrameSink
{
    void OnFrame(ReadOnlySpan<byte> frame);
}

internal interface ICLinkRpcBufferedTransport
{
    int Receive(
        Span<byte> frame,
        TimeSpan timeout);
}

internal interface ICLinkRpcScopedSendTransport
{
    void Send(
        CLinkRpcFrameKind kind,
        ulong correlationId,
        uint operationId,
        ReadOnlySpan<byte> payload,
        TimeSpan timeout);
}

internal interface ICLinkRpcReaderWorker : IDisposable
{
    Task Completion { get; }

    void Start();

    bool Stop(TimeSpan timeout);
}
