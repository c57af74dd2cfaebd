/*
 * Hosts a proto RPC service on a CLink listener. Start opens a runtime and listener, and the
 * constructor launches a background loop that accepts connections, plus a second loop that accepts
 * sessions when the address needs explicit admission. Each accepted connection is set up on its
 * own task, which builds an implementation through the factory, registers its handlers and wraps
 * the connection in a transport and CLinkRpcSession. Sessions collect in concurrent bags that
 * Dispose empties after stopping the loops, and the disposed flag coordinates with setups still in
 * flight.
 */
namespace LorraLia.CLink.Rpc;

using System.Collections.Concurrent;
using System.Threading;

public sealed class CLinkProtoRpcServer : IDisposable
{
    private readonly CLinkRuntime runtime;
    private readonly CLinkListener listener;
    private readonly string address;
    private readonly CLinkProtoRpcServerOptions options;
    private readonly CLinkProtoRpcServiceDescriptor service;
    private readonly Func<CLinkProtoRpcServiceContext, CLinkProtoRpcServiceBase> implementationFactory;
    private readonly Task acceptConnectionsTask;
    /// <summary>
    /// Stays null when the address needs no explicit session admission; Dispose checks for that.
    /// </summary>
    private readonly Task acceptSessionsTask;
    /// <summary>
    /// Cancelled by Dispose; both accept loops test it on every iteration.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly ConcurrentBag<CLinkRpcSession> rpcSessions = new();
    /// <summary>
    /// Sessions from AcceptSessionsLoop are only held here so that Dispose can release them.
    /// </summary>
    private readonly ConcurrentBag<CLinkSession> acceptedSessions = new();
    /// <summary>
    /// 0 until Dispose first runs, then 1; StartAcceptedConnection also reads it.
    /// </summary>
    private int disposed;

    private CLinkProtoRpcServer(
        CLinkRuntime runtime,
        CLinkListener listener,
        string address,
        CLinkProtoRpcServerOptions options,
        CLinkProtoRpcServiceDescriptor service,
        Func<CLinkProtoRpcServiceContext, CLinkProtoRpcServiceBase> implementationFactory)
    {
        this.runtime = runtime;
        this.listener = listener;
        this.address = address;
        this.options = options;
        this.service = service;
        this.implementationFactory = implementationFactory;
        // The loops start here, so the listener must already be open.
        acceptConnectionsTask = Task.Run(AcceptConnectionsLoop);
        if (CLinkRpcEndpointConnector.RequiresExplicitSessionAdmission(address))
        {
            acceptSessionsTask = Task.Run(AcceptSessionsLoop);
        }
    }

    public CLinkProtoRpcServiceDescriptor Service => service;

    public string ProfileFingerprint => service.Profile.Fingerprint;

    public static CLinkProtoRpcServer Start(
        string address,
        CLinkProtoRpcServiceDescriptor service,
        CLinkProtoRpcServiceBase implementation,
        CLinkProtoRpcServerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(implementation);
        // The factory returns the same object for every connection, so all callers share one
        // implementation.
        return Start(address, service, _ => implementation, options);
    }

    public static CLinkProtoRpcServer Start(
        string address,
        CLinkProtoRpcServiceDescriptor service,
        Func<CLinkProtoRpcServiceContext, CLinkProtoRpcServiceBase> factory,
        CLinkProtoRpcServerOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("CLink proto RPC listener address must not be empty.", nameof(address));
        }

        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(factory);
        // Query parameters in the address can override the frame size and buffered message size.
        options = (options ?? new CLinkProtoRpcServerOptions())
            .WithAddressOverrides(address);
        // maxPayloadSize is removed before the listener opens; it only feeds
        // MaxBufferedMessageBytes.
        var listenerAddress = CLinkRpcEndpointConnector.RemoveQuery(address, "maxPayloadSize");
        var runtime = CLinkRuntime.Create();
        try
        {
            var listener = runtime.OpenListener(new CLinkListenerOptions
            {
                Address = listenerAddress,
            });
            return new CLinkProtoRpcServer(runtime, listener, address, options, service, factory);
        }
        catch
        {
            // If opening the listener fails, the runtime is released before the exception
            // propagates.
            runtime.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Only the first caller proceeds; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first means a Cancelled status from the listener ends the loops instead of
        // being retried.
        stop.Cancel();
        listener.Dispose();
        WaitFor(acceptConnectionsTask);
        if (acceptSessionsTask is not null)
        {
            WaitFor(acceptSessionsTask);
        }

        while (rpcSessions.TryTake(out var session))
        {
            session.Dispose();
        }

        while (acceptedSessions.TryTake(out var acceptedSession))
        {
            acceptedSession.Dispose();
        }

        stop.Dispose();
        runtime.Dispose();
    }

    private void AcceptConnectionsLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            // Waiting with AcceptPollTimeout lets the loop recheck stop between waits.
            var status = listener.AcceptWait(options.AcceptPollTimeout, out var connection, out var acceptResult);
            switch (status)
            {
                case CLinkStatus.Timeout:
                case CLinkStatus.Default:
                    continue;
                // Cancelled ends the loop only once stop was requested; otherwise it falls through
                // to the failure branch below.
                case CLinkStatus.Cancelled when stop.IsCancellationRequested:
                    return;
            }

            if (status != CLinkStatus.Ok || connection is null)
            {
                if (!stop.IsCancellationRequested)
                {
                    // A 10 ms back-off keeps a persistent error from spinning this thread.
                    Thread.Sleep(10);
                }

                continue;
            }

            // Handshake and profile validation must not block unrelated incoming
            // callers. A stalled or malicious caller may only affect its own
            // accepted connection; the broker keeps accepting others.
            _ = Task.Run(() => StartAcceptedConnection(connection, acceptResult));
        }
    }

    private void AcceptSessionsLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            var status = listener.AcceptSessionWait(
                options.AcceptPollTimeout,
                out var session,
                out _);
            switch (status)
            {
                case CLinkStatus.Timeout:
                case CLinkStatus.Default:
                    continue;
                case CLinkStatus.Cancelled when stop.IsCancellationRequested:
                    return;
            }

            if (status == CLinkStatus.Ok && session is not null)
            {
                acceptedSessions.Add(session);
            }
            else if (!stop.IsCancellationRequested)
            {
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Runs on a pool task for each connection. Any setup failure disposes the half-built session
    /// and the connection, and the exception goes no further.
    /// </summary>
    private void StartAcceptedConnection(CLinkConnection connection, CLinkAcceptResult acceptResult)
    {
        CLinkRpcSession? rpcSession = null;
        try
        {
            var context = new CLinkProtoRpcServiceContext(address, acceptResult.Channel, service);
            // A null implementation from the factory counts as a setup failure.
            var implementation = implementationFactory(context)
                ?? throw new InvalidOperationException("CLink proto RPC service factory returned null.");
            var handlers = service.CreateHandlerRegistrations(implementation, context, options);
            var streams = service.CreateStreamHandlerRegistrations(implementation, context, options);
            rpcSession = new CLinkRpcSession(
                new CLinkConnectionRpcTransport(
                    connection,
                    GetEffectiveMaxPhysicalFrameBytes(connection, options.MaxPhysicalFrameBytes)),
                options.ToSessionOptions(service),
                handlers,
                streams);
            rpcSessions.Add(rpcSession);
            // A Dispose that began meanwhile may have drained the bag before this Add, so the
            // session is disposed here as well; a second Dispose is a no-op.
            if (Interlocked.CompareExchange(ref disposed, 0, 0) != 0)
            {
                rpcSession.Dispose();
            }
            // Clearing the local hands ownership to the bag, so the catch block never disposes a
            // stored session.
            rpcSession = null;
        }
        catch
        {
            rpcSession?.Dispose();
            connection.Dispose();
        }
    }

    /// <summary>
    /// Uses the smaller of the configured and negotiated packet sizes; 0, or a value above
    /// int.MaxValue, falls back to the configured value. Example: configured 1,048,576 plus the
    /// header size and negotiated 65,536 gives 65,536.
    /// </summary>
    private static int GetEffectiveMaxPhysicalFrameBytes(
        CLinkConnection connection,
        int configuredMaxPhysicalFrameBytes)
    {
        var negotiated = connection.ChannelInfo.MaxPacketSize;
        if (negotiated == 0 || negotiated > int.MaxValue)
        {
            return configuredMaxPhysicalFrameBytes;
        }

        return Math.Min(configuredMaxPhysicalFrameBytes, checked((int)negotiated));
    }

    /// <summary>
    /// Waits up to 2 seconds and swallows exceptions, so Dispose keeps releasing resources even if
    /// a loop faulted or is still running.
    /// </summary>
    private static void WaitFor(Task task)
    {
        try
        {
            task.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }
}
