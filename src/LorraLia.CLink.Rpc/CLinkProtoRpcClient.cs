/*
 * Opens a client connection to an address, wraps it in an RPC session configured from a proto
 * service descriptor, and exposes unary and streaming calls keyed by each method descriptor's
 * operation id. Connect is the only way to build an instance. It applies address query overrides
 * to the options, opens the connection, caps the frame size to what the channel reports, and hands
 * transport ownership to the session. Every call method forwards to that one shared session and
 * uses the options' CallTimeout when no timeout is given. Dispose sends a goodbye, then releases
 * the session and the connection.
 */
using System.Threading;

namespace LorraLia.CLink.Rpc;

public sealed class CLinkProtoRpcClient : IDisposable
{
    /// <summary>
    /// Connection handle returned by the connector; Dispose releases it last, after the session
    /// built on top of it.
    /// </summary>
    private readonly OpenedClientConnection opened;
    private readonly CLinkProtoRpcClientOptions options;
    private readonly CLinkRpcSession session;

    private CLinkProtoRpcClient(
        OpenedClientConnection opened,
        CLinkRpcSession session,
        CLinkProtoRpcServiceDescriptor service,
        CLinkProtoRpcClientOptions options)
    {
        this.opened = opened;
        this.session = session;
        this.options = options;
        Service = service;
    }

    public CLinkProtoRpcServiceDescriptor Service { get; }

    public string ProfileFingerprint => Service.Profile.Fingerprint;

    public CLinkRpcSession Session => session;

    public CLinkChannelInfo ConnectionInfo => opened.Connection.ChannelInfo;

    public static CLinkProtoRpcClient Connect(
        string address,
        CLinkProtoRpcServiceDescriptor service,
        CLinkProtoRpcClientOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        // Address query values replace the frame and buffered-message limits before the connection
        // is opened, so the connector and the session see the same limits.
        options = (options ?? new CLinkProtoRpcClientOptions()).WithAddressOverrides(address);
        var opened = CLinkRpcEndpointConnector.OpenClient(address, options);
        // If building the transport or session throws, the connection opened above would be left
        // open, so it is disposed before the exception is rethrown.
        try
        {
            // With ownsTransport set to true the session is responsible for the transport, so the
            // client disposes the session and never the transport directly.
            var session = new CLinkRpcSession(
                new CLinkConnectionRpcTransport(
                    opened.Connection,
                    GetEffectiveMaxPhysicalFrameBytes(opened.Connection, options.MaxPhysicalFrameBytes)),
                options.ToSessionOptions(service),
                ownsTransport: true);
            return new CLinkProtoRpcClient(opened, session, service, options);
        }
        catch
        {
            opened.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Picks the smaller of the configured frame limit and the channel's max packet size. A channel
    /// value of 0, or one above int.MaxValue that cannot be cast to int, keeps the configured
    /// limit. Example: a configured 1048576 plus the header size and a channel max of 65536 give
    /// 65536.
    /// </summary>
    private static int GetEffectiveMaxPhysicalFrameBytes(CLinkConnection connection, int configuredMaxPhysicalFrameBytes)
    {
        var connectionMax = connection.ChannelInfo.MaxPacketSize;
        if (connectionMax == 0 || connectionMax > int.MaxValue)
        {
            return configuredMaxPhysicalFrameBytes;
        }

        return Math.Min(configuredMaxPhysicalFrameBytes, (int)connectionMax);
    }

    public CLinkRpcResponse Call(
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> payload,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(method);
        // The descriptor's operation id selects the remote method; a null timeout falls back to
        // options.CallTimeout.
        return session.Call(method.OperationId, payload, timeout ?? options.CallTimeout, cancellationToken);
    }

    public void Dispose()
    {
        try
        {
            try
            {
                // The one-second cap bounds how long disposal waits on the peer.
                session.SendGoodbye("dispose", timeout: TimeSpan.FromSeconds(1));
            }
            catch
            {
                // The local side is being disposed; a failed graceful goodbye must not
                // prevent releasing the local connection resources.
            }

            // The session, which owns the transport over this connection, is disposed before the
            // connection itself.
            session.Dispose();
            opened.Dispose();
        }
        catch
        {
        }
    }

    public CLinkRpcServerStreamingCall StartServerStreamingCall(
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> payload,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(method);
        return session.StartServerStreamingCall(
            method.OperationId,
            payload,
            timeout ?? options.CallTimeout,
            cancellationToken);
    }

    public CLinkRpcClientStreamingCall StartClientStreamingCall(
        CLinkProtoRpcMethodDescriptor method,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(method);
        return session.StartClientStreamingCall(
            method.OperationId,
            timeout ?? options.CallTimeout,
            cancellationToken);
    }

    public CLinkRpcDuplexStreamingCall StartDuplexStreamingCall(
        CLinkProtoRpcMethodDescriptor method,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(method);
        return session.StartDuplexStreamingCall(
            method.OperationId,
            timeout ?? options.CallTimeout,
            cancellationToken);
    }
}
