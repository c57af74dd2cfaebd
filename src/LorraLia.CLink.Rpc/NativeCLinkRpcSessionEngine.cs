/*
 * Connects managed RPC callers and handlers to a native RPC session that either drives its own
 * connection or is fed frames through a host duplex transport. The constructor builds native
 * options, creates or attaches the session, may exchange the handshake, and may start a background
 * owner thread. That thread pumps native events and, in host-fed mode, also moves frames between
 * the session and the transport. Incoming calls are looked up by operation id and run on the owner
 * thread or on a shared bounded worker pool, with per-call cancellation sources keyed by native
 * call id. Outgoing calls start native calls and wrap them in managed objects that hold a session
 * reference until they are released. Every native call takes a reference on the session handle,
 * and a failure recorded by the owner thread makes later calls throw a typed session error.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using LorraLia.CLink.Interop;
using LorraLia.CLink.Materialization;
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// State is shared between the owner thread, handler worker threads and caller threads. The handler
/// dictionaries and the cancellation map are guarded by locking the dictionary itself. `disposed`
/// and `ownerStarted` are 0/1 flags changed with Interlocked.
/// </summary>
internal sealed unsafe class NativeCLinkRpcSessionEngine : IDisposable
{
    /// <summary>
    /// Method kinds passed to native registration and call start. `RegisterStream` and `StartCall`
    /// accept only the streaming range 2 to 4. `ToOperationKind` maps all four values to the
    /// managed operation kind.
    /// </summary>
    private const uint UnaryMethod = 1;
    private const uint ServerStreamingMethod = 2;
    private const uint ClientStreamingMethod = 3;
    private const uint DuplexStreamingMethod = 4;
    /// <summary>
    /// Event kinds returned by the native pump, dispatched in `HandleEvent`. Any other kind is
    /// returned from without action.
    /// </summary>
    private const uint IncomingCallEvent = 1;
    private const uint LogEvent = 2;
    private const uint GoodbyeEvent = 3;
    private const uint CallCancelledEvent = 5;
    /// <summary>
    /// In host-fed mode each owner iteration waits at most this long for an inbound frame, so event
    /// pumping and outbound draining keep running between receives.
    /// </summary>
    private static readonly TimeSpan HostReceiveSlice = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Static, so it is shared by every engine in the process. Worker count is twice the processor
    /// count clamped to 8..64: 4 cores give 8 workers, 16 give 32, 48 give 64. At most 4096 items
    /// can wait in the queue; past that, submissions are rejected and the call is answered with
    /// 429.
    /// </summary>
    private static readonly NativeHandlerExecutor HandlerExecutor = new(
        Math.Clamp(Environment.ProcessorCount * 2, 8, 64),
        4096);

    private readonly Dictionary<uint, UnaryRegistration> unaryHandlers = new();
    private readonly Dictionary<uint, StreamRegistration> streamHandlers = new();
    /// <summary>
    /// Holds entries only while a rescheduled unary handler or a stream handler is queued or
    /// running. Each source is linked to `stop`, and `HandleCallCancelled` looks it up by call id.
    /// </summary>
    private readonly Dictionary<ulong, CancellationTokenSource> serverCallCancellations = new();
    private readonly ICLinkRpcDuplexTransport transport;
    private readonly CLinkRpcSessionSafeHandle session;
    /// <summary>
    /// Reused for every outbound frame taken from the native session. Its length is the negotiated
    /// `MaxPhysicalFrameBytes`. Only the handshake step and the owner thread write into it.
    /// </summary>
    private readonly byte[] frameBuffer;
    private readonly TimeSpan transportTimeout;
    private readonly CLinkRpcMetadataProvider? requestMetadataProvider;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// True when the transport is a `CLinkConnectionRpcTransport` and the session was attached to
    /// it. `OwnerLoop` then uses `PumpDirect` instead of the take/feed cycle.
    /// </summary>
    private readonly bool direct;
    private Thread? ownerThread;
    /// <summary>
    /// Written only by `OwnerLoop` when the pump fails while the engine is not disposed.
    /// `ThrowIfDisposed` and `CreateRpcException` read it to surface the same session failure to
    /// later callers.
    /// </summary>
    private Exception? terminalException;
    private int ownerStarted;
    private int disposed;

    /// <summary>
    /// All three events are raised through `Task.Run`, so subscribers never run on the owner thread
    /// and cannot stall the pump.
    /// </summary>
    internal event Action<CLinkRpcLogEvent>? LogReceived;
    internal event Action<CLinkRpcGoodbyeEvent>? GoodbyeReceived;
    internal event Action<Exception>? SessionFailed;

    public NativeCLinkRpcSessionEngine(
        ICLinkRpcDuplexTransport transport,
        CLinkRpcOptions options,
        bool sendHandshake = true,
        bool startOwner = true)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        ArgumentNullException.ThrowIfNull(options);
        transportTimeout = options.CallTimeout;
        requestMetadataProvider = options.RequestMetadataProvider;
        // Rejected before any native resource exists, so nothing needs cleanup on this path.
        if (!sendHandshake && transport is CLinkConnectionRpcTransport)
        {
            throw new NotSupportedException(
                "Direct native CLinkRPC connections require the symmetric handshake.");
        }
        var nativeOptions = CreateNativeOptions(transport, options, sendHandshake);
        // A null profile becomes an empty array. The pointer is pinned only inside the `fixed`
        // block, so session creation and attachment both run inside it.
        byte[] profile = options.ProfileData ?? [];
        fixed (byte* profilePtr = profile)
        {
            nativeOptions.ProfileData = new CLinkNativeRpcBytes
            {
                Data = (nint)profilePtr,
                Length = (nuint)profile.Length
            };
            if (transport is CLinkConnectionRpcTransport connectionTransport)
            {
                // Direct mode: the connection transport attaches a native RPC session to itself,
                // and no frames pass through `frameBuffer` during normal pumping.
                session = connectionTransport.AttachNativeRpc(nativeOptions);
                direct = true;
            }
            else
            {
                // Host-fed mode: the native session exchanges frames through
                // `clink_rpc_session_take_frame` and `clink_rpc_session_feed_frame`. A non-Ok
                // create status throws before `session` is assigned.
                nint rawSession = 0;
                ThrowTransportStatus(
                    NativeMethods.clink_rpc_session_create_host_fed(ref nativeOptions, ref rawSession),
                    "create native host-fed RPC session");
                session = CLinkRpcSessionSafeHandle.FromIntPtr(rawSession);
            }
        }
        // Left uninitialized because `clink_rpc_session_take_frame` writes each frame before its
        // bytes are sent. The size already includes the `Math.Min` with the transport limit from
        // `CreateNativeOptions`.
        frameBuffer = GC.AllocateUninitializedArray<byte>((int)nativeOptions.MaxPhysicalFrameBytes);
        // If the handshake or thread start fails, the session, transport and stop source are
        // disposed before rethrowing, so a failed constructor leaves no live session behind.
        try
        {
            // The managed handshake exchange runs only for host-fed sessions. Direct sessions
            // never reach this path.
            if (!direct && sendHandshake)
            {
                ExchangeHandshake(options.CallTimeout);
            }
            if (startOwner)
            {
                StartOwner();
            }
        }
        catch
        {
            session.Dispose();
            transport.Dispose();
            stop.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Idempotent: `CompareExchange` lets only the first caller create the pump thread. Until it
    /// runs, no native events are dispatched and, for host-fed sessions, no frames move between the
    /// session and the transport.
    /// </summary>
    internal void StartOwner()
    {
        ThrowIfDisposed();
        if (Interlocked.CompareExchange(ref ownerStarted, 1, 0) != 0)
        {
            return;
        }
        try
        {
            ownerThread = new Thread(OwnerLoop) { IsBackground = true, Name = "CLinkRPC Native Pump" };
            ownerThread.Start();
        }
        catch
        {
            // Clearing the flag after a failed thread creation or start lets a later `StartOwner`
            // call try again.
            Volatile.Write(ref ownerStarted, 0);
            ownerThread = null;
            throw;
        }
    }

    /// <summary>
    /// Buffer-writing handler with no metadata. Unlike the other unary registration methods, its
    /// default route is `AlwaysOnRing` rather than `AlwaysReschedule`. The route decides per
    /// request whether the handler runs inline on the owner thread or on the worker pool.
    /// </summary>
    public void RegisterUnary(
        uint operationId,
        CLinkRpcHandler handler,
        int maxResponseBytes,
        CLinkRpcHandlerRoute? route = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Exactly one of the five handler slots is non-null. `InvokeUnary` checks them in a fixed
        // order to choose how to call it.
        RegisterUnaryCore(
            operationId,
            new UnaryRegistration(
                handler,
                null,
                null,
                null,
                null,
                route ?? CLinkRpcHandlerRoutes.AlwaysOnRing,
                maxResponseBytes));
    }

    /// <summary>
    /// Owned handlers return a `CLinkRpcOwnedPayload` instead of filling a supplied buffer.
    /// `InvokeUnary` disposes that payload after it is written, and checks its length against
    /// `maxResponseBytes`.
    /// </summary>
    public void RegisterOwnedUnary(
        uint operationId,
        CLinkRpcOwnedHandler handler,
        int maxResponseBytes,
        CLinkRpcHandlerRoute? route = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterUnaryCore(
            operationId,
            new UnaryRegistration(
                null,
                handler,
                null,
                null,
                null,
                route ?? CLinkRpcHandlerRoutes.AlwaysReschedule,
                maxResponseBytes));
    }

    public void RegisterOwnedFullMetadataUnary(
        uint operationId,
        CLinkRpcOwnedFullMetadataHandler handler,
        int maxResponseBytes,
        CLinkRpcHandlerRoute? route = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterUnaryCore(
            operationId,
            new UnaryRegistration(
                null,
                null,
                handler,
                null,
                null,
                route ?? CLinkRpcHandlerRoutes.AlwaysReschedule,
                maxResponseBytes));
    }

    /// <summary>
    /// The metadata variant receives request metadata but cannot set response metadata or trailers.
    /// The full-metadata variants below can.
    /// </summary>
    public void RegisterMetadataUnary(
        uint operationId,
        CLinkRpcMetadataHandler handler,
        int maxResponseBytes,
        CLinkRpcHandlerRoute? route = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterUnaryCore(
            operationId,
            new UnaryRegistration(
                null,
                null,
                null,
                handler,
                null,
                route ?? CLinkRpcHandlerRoutes.AlwaysReschedule,
                maxResponseBytes));
    }

    public void RegisterFullMetadataUnary(
        uint operationId,
        CLinkRpcFullMetadataHandler handler,
        int maxResponseBytes,
        CLinkRpcHandlerRoute? route = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterUnaryCore(
            operationId,
            new UnaryRegistration(
                null,
                null,
                null,
                null,
                handler,
                route ?? CLinkRpcHandlerRoutes.AlwaysReschedule,
                maxResponseBytes));
    }

    /// <summary>
    /// The managed entry is added before native registration, so an incoming call that arrives
    /// right after native registration finds its handler. If native registration fails, the entry
    /// is removed again. A duplicate id throws before any native call. A zero limit is allowed, and
    /// only negative limits are rejected.
    /// </summary>
    private void RegisterUnaryCore(uint operationId, UnaryRegistration registration)
    {
        if (registration.MaxResponseBytes < 0)
        {
            throw new ArgumentOutOfRangeException("maxResponseBytes");
        }
        ThrowIfDisposed();
        lock (unaryHandlers)
        {
            if (!unaryHandlers.TryAdd(operationId, registration))
            {
                throw new InvalidOperationException($"CLinkRPC operation {operationId} is already registered.");
            }
        }
        try
        {
            WithSession(raw => ThrowTransportStatus(
                NativeMethods.clink_rpc_session_register_method(raw, operationId, UnaryMethod),
                "register native unary method"));
        }
        catch
        {
            lock (unaryHandlers)
            {
                unaryHandlers.Remove(operationId);
            }
            throw;
        }
    }

    /// <summary>
    /// Copies the response into a managed array. The `finally` then releases the native lease,
    /// closes the call and drops the session reference, even if the copy throws. An empty response
    /// returns an empty array without reading the data pointer.
    /// </summary>
    public byte[] CallUnary(
        uint operationId,
        scoped ReadOnlySpan<byte> payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        IReadOnlyList<CLinkRpcMetadataEntry>? requestMetadata = null)
    {
        var result = CallUnaryDetailed(
            operationId,
            payload,
            timeout,
            cancellationToken,
            requestMetadata);
        try
        {
            return result.Length == 0
                ? []
                : new ReadOnlySpan<byte>((void*)result.Data, result.Length).ToArray();
        }
        finally
        {
            ReleaseUnaryResponse(in result);
        }
    }

    /// <summary>
    /// On success, the returned value keeps a session reference, the open native call and the
    /// response lease. The caller must pass it to `ReleaseUnaryResponse` once. On any failure, the
    /// `finally` closes the call and drops the reference itself.
    /// </summary>
    internal NativeUnaryResult CallUnaryDetailed(
        uint operationId,
        scoped ReadOnlySpan<byte> payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        IReadOnlyList<CLinkRpcMetadataEntry>? requestMetadata = null)
    {
        ThrowIfDisposed();
        bool retained = false;
        bool succeeded = false;
        CLinkNativeRpcCallHandle call = default;
        try
        {
            // This reference is held for the whole call and, on success, handed over to the result
            // instead of being released here.
            session.DangerousAddRef(ref retained);
            nint raw = session.DangerousGetHandle();
            var options = CLinkNativeRpcCallOptions.Create();
            options.TimeoutMs = CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout));
            // The metadata scope lives until this method returns, which covers the
            // `clink_rpc_call_start` that receives its pointer. A null scope is sent as pointer 0.
            using var metadataScope = CreateRequestMetadata(
                operationId,
                CLinkRpcOperationKind.Unary,
                requestMetadata);
            options.RequestMetadata = metadataScope?.Pointer ?? 0;
            // For an empty span, `GetPinnableReference` gives a null reference, so the native call
            // receives a null pointer with length 0.
            fixed (byte* payloadPtr = &payload.GetPinnableReference())
            {
                ThrowCallStartStatus(
                    NativeMethods.clink_rpc_call_start(
                        raw,
                        operationId,
                        UnaryMethod,
                        (nint)payloadPtr,
                        (nuint)payload.Length,
                        (nint)(&options),
                        ref call),
                    operationId,
                    UnaryMethod,
                    payload.Length);
            }
            var result = CLinkNativeRpcResult.Create();
            CLinkStatus status;
            // Waits in 10 ms slices only so the cancellation token is checked between them. The
            // overall limit is the `TimeoutMs` placed in the call options. After a cancel request,
            // `clink_rpc_call_cancel` is repeated on every pass until the wait returns something
            // other than Timeout.
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    NativeMethods.clink_rpc_call_cancel(
                        ref call,
                        CLinkRpcStatusCodes.StatusCanceled,
                        0);
                }
                status = NativeMethods.clink_rpc_call_wait(
                    ref call,
                    10,
                    ref result);
            }
            while (status == CLinkStatus.Timeout);
            ThrowTransportStatus(status, "wait for native unary call");
            // Any status code other than 200 becomes a `CLinkRpcException` built from the native
            // result. In that case response metadata and trailers are not copied.
            if (result.StatusCode != (int)System.Net.HttpStatusCode.OK)
            {
                throw CreateRpcException(result, operationId, call.CallId);
            }
            // Metadata is copied into managed objects so the returned value holds no pointers into
            // native metadata storage.
            var responseMetadata = CopyMetadata(result.ResponseMetadata);
            var trailers = CopyMetadata(result.Trailers);
            var message = CLinkNativeRpcMessageView.Create();
            // Reads the single response message at index 0. Its lease stays held until
            // `ReleaseUnaryResponse`.
            ThrowTransportStatus(
                NativeMethods.clink_rpc_call_read_response(ref call, 0, ref message),
                "read native unary response");
            // The native length is unsigned and is cast to `int` below. A longer message is
            // rejected, and the `finally` closes the call.
            if (message.Length > int.MaxValue)
            {
                throw new InvalidDataException("Native CLinkRPC response exceeds managed int32 limits.");
            }
            var managedResult = new NativeUnaryResult(
                this,
                call,
                message.Data,
                (int)message.Length,
                message.LeaseId,
                responseMetadata,
                trailers);
            succeeded = true;
            return managedResult;
        }
        finally
        {
            // A non-zero `Session` in the handle means `clink_rpc_call_start` succeeded, so there
            // is a native call to close.
            if (!succeeded && call.Session != 0)
            {
                NativeMethods.clink_rpc_call_close(ref call);
            }
            if (!succeeded && retained)
            {
                session.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// `Data` points into native memory and is valid only until `ReleaseUnaryResponse`. Copies of
    /// this struct share one native call and one lease, so only one copy may be released.
    /// </summary>
    internal readonly record struct NativeUnaryResult(
        NativeCLinkRpcSessionEngine Owner,
        CLinkNativeRpcCallHandle Call,
        nint Data,
        int Length,
        ulong LeaseId,
        IReadOnlyList<CLinkRpcMetadataEntry> ResponseMetadata,
        IReadOnlyList<CLinkRpcMetadataEntry> Trailers);

    /// <summary>
    /// Discards the copied response. Transport, status and cancellation errors still propagate from
    /// `CallUnary`.
    /// </summary>
    internal void SendTechnical(
        uint operationId,
        scoped ReadOnlySpan<byte> payload,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        _ = CallUnary(
            operationId,
            payload,
            timeout,
            cancellationToken);
    }

    /// <summary>
    /// Releases the lease before closing the call. The `finally` drops the session reference taken
    /// in `CallUnaryDetailed` even if a native call throws.
    /// </summary>
    internal void ReleaseUnaryResponse(in NativeUnaryResult result)
    {
        try
        {
            var call = result.Call;
            if (call.Session != 0)
            {
                NativeMethods.clink_rpc_call_release_message(ref call, result.LeaseId);
                NativeMethods.clink_rpc_call_close(ref call);
            }
        }
        finally
        {
            session.DangerousRelease();
        }
    }

    /// <summary>
    /// Accepts only the three streaming kinds. It uses the same add, register natively, then roll
    /// back on failure order as `RegisterUnaryCore`.
    /// </summary>
    internal void RegisterStream(
        uint operationId,
        uint methodKind,
        NativeStreamHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (methodKind is < ServerStreamingMethod or > DuplexStreamingMethod)
        {
            throw new ArgumentOutOfRangeException(nameof(methodKind));
        }
        ThrowIfDisposed();
        lock (streamHandlers)
        {
            if (!streamHandlers.TryAdd(operationId, new StreamRegistration(methodKind, handler)))
            {
                throw new InvalidOperationException($"CLinkRPC operation {operationId} is already registered.");
            }
        }
        try
        {
            WithSession(raw => ThrowTransportStatus(
                NativeMethods.clink_rpc_session_register_method(raw, operationId, methodKind),
                "register native streaming method"));
        }
        catch
        {
            lock (streamHandlers)
            {
                streamHandlers.Remove(operationId);
            }
            throw;
        }
    }

    /// <summary>
    /// Unlike `CallUnaryDetailed`, the session reference is dropped as soon as the call has
    /// started. Each later `NativeClientCall` operation takes its own reference. The request
    /// metadata scope is freed when this method returns.
    /// </summary>
    internal NativeClientCall StartCall(
        uint operationId,
        uint methodKind,
        scoped ReadOnlySpan<byte> initialPayload,
        TimeSpan timeout,
        IReadOnlyList<CLinkRpcMetadataEntry>? requestMetadata = null)
    {
        ThrowIfDisposed();
        if (methodKind is < ServerStreamingMethod or > DuplexStreamingMethod)
        {
            throw new ArgumentOutOfRangeException(nameof(methodKind));
        }
        var options = CLinkNativeRpcCallOptions.Create();
        options.TimeoutMs = CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout));
        using var metadataScope = CreateRequestMetadata(
            operationId,
            ToOperationKind(methodKind),
            requestMetadata);
        options.RequestMetadata = metadataScope?.Pointer ?? 0;
        CLinkNativeRpcCallHandle call = default;
        bool retained = false;
        try
        {
            session.DangerousAddRef(ref retained);
            fixed (byte* payloadPtr = &initialPayload.GetPinnableReference())
            {
                ThrowCallStartStatus(
                    NativeMethods.clink_rpc_call_start(
                        session.DangerousGetHandle(),
                        operationId,
                        methodKind,
                        (nint)payloadPtr,
                        (nuint)initialPayload.Length,
                        (nint)(&options),
                        ref call),
                    operationId,
                    methodKind,
                    initialPayload.Length);
            }
        }
        finally
        {
            if (retained)
            {
                session.DangerousRelease();
            }
        }
        // The returned wrapper owns the native call handle, and its `Dispose` closes the call.
        return new NativeClientCall(this, call, operationId, methodKind);
    }

    internal void RegisterServerStreamingHandler(
        uint operationId,
        CLinkRpcServerStreamingHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Adapter that discards request metadata and delegates to the metadata-aware registration.
        RegisterMetadataServerStreamingHandler(
            operationId,
            (initialPayload, _, writer, cancellationToken) =>
            {
                handler.Invoke(initialPayload, writer, cancellationToken);
            });
    }

    internal void RegisterMetadataServerStreamingHandler(
        uint operationId,
        CLinkRpcMetadataServerStreamingHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The wrapper runs on a pool worker started by `HandleStreamEvent`. A normal return
        // completes the stream with 200. Any exception, including one from `Complete`, is turned
        // into a stream-scoped fault through `ToHandlerException`.
        RegisterStream(operationId, ServerStreamingMethod, (call, initialPayload, metadata, cancellationToken) =>
        {
            var nativeWriter = new NativeServerStreams(call, transportTimeout, operationId);
            var writer = new CLinkRpcServerStreamWriter(nativeWriter);
            try
            {
                handler.Invoke(initialPayload, metadata, writer, cancellationToken);
                // `NativeServerCall.Complete` resets its completed flag when it throws, so the
                // catch below can still send a failure status.
                writer.Complete(cancellationToken);
            }
            catch (Exception ex)
            {
                writer.Fault(ToHandlerException(ex, operationId));
            }
        });
    }

    internal void RegisterClientStreamingHandler(
        uint operationId,
        CLinkRpcClientStreamingHandler handler,
        int maxResponseBytes)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterMetadataClientStreamingHandler(
            operationId,
            (reader, _, _, response, cancellationToken) =>
                handler.Invoke(reader, response, cancellationToken),
            maxResponseBytes);
    }

    /// <summary>
    /// Client-streaming shape: the handler reads every request item and writes one response into a
    /// pooled buffer of exactly `maxResponseBytes`. That response is sent as a single stream item
    /// before completion.
    /// </summary>
    internal void RegisterMetadataClientStreamingHandler(
        uint operationId,
        CLinkRpcMetadataClientStreamingHandler handler,
        int maxResponseBytes)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (maxResponseBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxResponseBytes));
        }
        RegisterStream(operationId, ClientStreamingMethod, (call, _, metadata, cancellationToken) =>
        {
            var nativeStream = new NativeServerStreams(call, transportTimeout, operationId);
            byte[]? rented = null;
            try
            {
                // `Math.Max(1, …)` means a zero limit still rents a real array. The handler sees a
                // span of exactly `maxResponseBytes`, even when the pool returns a larger array.
                rented = ArrayPool<byte>.Shared.Rent(Math.Max(1, maxResponseBytes));
                var responseMetadata = new CLinkRpcResponseMetadata(
                    nativeStream);
                var request = new CLinkRpcStreamReader(nativeStream);
                int length = handler.Invoke(
                    request,
                    metadata,
                    responseMetadata,
                    rented.AsSpan(0, maxResponseBytes),
                    cancellationToken);
                // The unsigned comparison also rejects negative lengths: -1 becomes 4294967295,
                // which exceeds any limit.
                if ((uint)length > (uint)maxResponseBytes)
                {
                    throw new InvalidDataException(
                        "CLinkRPC client-streaming handler returned a response length outside its registered buffer.");
                }
                // Only the first `length` bytes are sent. Whatever the handler left beyond them in
                // the rented array is not transmitted.
                nativeStream.Write(rented.AsSpan(0, length), cancellationToken);
                nativeStream.Complete(cancellationToken);
            }
            catch (Exception ex)
            {
                nativeStream.Fault(ToHandlerException(ex, operationId));
            }
            finally
            {
                if (rented is not null)
                {
                    // The rented buffer goes back to the pool on success, on fault and when `Rent`
                    // itself throws; `rented` is still null in that last case.
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        });
    }

    internal void RegisterDuplexStreamingHandler(
        uint operationId,
        CLinkRpcDuplexStreamingHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterMetadataDuplexStreamingHandler(
            operationId,
            (reader, _, writer, cancellationToken) =>
            {
                handler.Invoke(reader, writer, cancellationToken);
            });
    }

    internal void RegisterMetadataDuplexStreamingHandler(
        uint operationId,
        CLinkRpcMetadataDuplexStreamingHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Duplex shape: the same `NativeServerStreams` object is both reader and writer, and
        // completion and faulting follow the server-streaming wrapper.
        RegisterStream(operationId, DuplexStreamingMethod, (call, _, metadata, cancellationToken) =>
        {
            var nativeStreams = new NativeServerStreams(call, transportTimeout, operationId);
            var writer = new CLinkRpcServerStreamWriter(nativeStreams);
            try
            {
                var reader = new CLinkRpcStreamReader(nativeStreams);
                handler.Invoke(reader, metadata, writer, cancellationToken);
                writer.Complete(cancellationToken);
            }
            catch (Exception ex)
            {
                writer.Fault(ToHandlerException(ex, operationId));
            }
        });
    }

    /// <summary>
    /// A token that is already cancelled throws before a native call exists. Otherwise the token is
    /// registered for the call's lifetime inside `NativeClientStreams`.
    /// </summary>
    internal CLinkRpcServerStreamingCall StartServerStreamingCall(
        uint operationId,
        scoped ReadOnlySpan<byte> request,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        IReadOnlyList<CLinkRpcMetadataEntry>? requestMetadata = null)
    {
        ThrowIfCallStartCancelled(operationId, cancellationToken);
        var call = StartCall(operationId, ServerStreamingMethod, request, timeout, requestMetadata);
        var nativeResponses = new NativeClientStreams(call, timeout, operationId, cancellationToken);
        var responses = new CLinkRpcResponseStream(nativeResponses);
        return new CLinkRpcServerStreamingCall(responses);
    }

    internal CLinkRpcClientStreamingCall StartClientStreamingCall(
        uint operationId,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        IReadOnlyList<CLinkRpcMetadataEntry>? requestMetadata = null)
    {
        ThrowIfCallStartCancelled(operationId, cancellationToken);
        // Client-streaming and duplex calls start with an empty initial payload. Request items
        // follow through `Write`.
        var call = StartCall(operationId, ClientStreamingMethod, [], timeout, requestMetadata);
        var nativeStreams = new NativeClientStreams(call, timeout, operationId, cancellationToken);
        var requests = new CLinkRpcRequestStream(nativeStreams);
        // The same `nativeStreams` object serves as the request stream and as the backend that
        // reads the single final response.
        return new CLinkRpcClientStreamingCall(requests, nativeStreams);
    }

    internal CLinkRpcDuplexStreamingCall StartDuplexStreamingCall(
        uint operationId,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        IReadOnlyList<CLinkRpcMetadataEntry>? requestMetadata = null)
    {
        ThrowIfCallStartCancelled(operationId, cancellationToken);
        var call = StartCall(operationId, DuplexStreamingMethod, [], timeout, requestMetadata);
        var nativeStreams = new NativeClientStreams(call, timeout, operationId, cancellationToken);
        var requests = new CLinkRpcRequestStream(nativeStreams);
        var responses = new CLinkRpcResponseStream(nativeStreams);
        return new CLinkRpcDuplexStreamingCall(requests, responses);
    }

    /// <summary>
    /// Client-side wrapper around one native streaming call. Each native operation runs under its
    /// own session reference. Response metadata and trailers stay empty until `Wait` has seen the
    /// terminal result.
    /// </summary>
    internal sealed class NativeClientCall : IDisposable
    {
        private readonly NativeCLinkRpcSessionEngine owner;
        private readonly uint operationId;
        private readonly uint methodKind;
        private CLinkNativeRpcCallHandle call;
        private int disposed;
        private IReadOnlyList<CLinkRpcMetadataEntry> responseMetadata = [];
        private IReadOnlyList<CLinkRpcMetadataEntry> trailers = [];

        public NativeClientCall(
            NativeCLinkRpcSessionEngine owner,
            CLinkNativeRpcCallHandle call,
            uint operationId,
            uint methodKind)
        {
            this.owner = owner;
            this.call = call;
            this.operationId = operationId;
            this.methodKind = methodKind;
        }

        public IReadOnlyList<CLinkRpcMetadataEntry> ResponseMetadata => responseMetadata;

        public IReadOnlyList<CLinkRpcMetadataEntry> Trailers => trailers;

        /// <summary>
        /// Stream write statuses go through `ThrowStreamOperationStatus`, so capacity limits and
        /// timeouts surface as stream-scoped `CLinkRpcException`s rather than IO errors.
        /// </summary>
        public void Write(ReadOnlySpan<byte> payload, TimeSpan timeout)
        {
            ThrowIfDisposed();
            bool retained = false;
            try
            {
                owner.session.DangerousAddRef(ref retained);
                fixed (byte* payloadPtr = &payload.GetPinnableReference())
                {
                    ThrowStreamOperationStatus(
                        NativeMethods.clink_rpc_call_write_request(
                            ref call,
                            (nint)payloadPtr,
                            (nuint)payload.Length,
                            CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout))),
                        operationId,
                        call.CallId,
                        "write native stream request");
                }
            }
            finally
            {
                if (retained)
                {
                    owner.session.DangerousRelease();
                }
            }
        }

        public void CompleteRequest(TimeSpan timeout)
        {
            ThrowIfDisposed();
            // Signals the end of the request stream. The timeout is converted to native
            // milliseconds.
            owner.WithSession(_ => ThrowTransportStatus(
                NativeMethods.clink_rpc_call_complete_request(
                    ref call,
                    CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout))),
                "complete native request stream"));
        }

        /// <summary>
        /// Throws when the response stream has ended. That shape fits the single response expected
        /// by `GetResponse`.
        /// </summary>
        public byte[] Read(TimeSpan timeout)
        {
            if (TryRead(timeout, out var payload))
            {
                return payload;
            }
            throw new IOException("Native CLinkRPC response stream completed without another item.");
        }

        /// <summary>
        /// Passes `uint.MaxValue` as the message selector, where the unary path passes 0. Each
        /// successful read copies the payload and releases its lease before returning.
        /// </summary>
        public bool TryRead(TimeSpan timeout, out byte[] result)
        {
            ThrowIfDisposed();
            var message = CLinkNativeRpcMessageView.Create();
            var status = owner.WithSession(_ =>
                NativeMethods.clink_rpc_call_read_response(ref call, uint.MaxValue, ref message));
            // ChannelClosed marks the end of responses. `Wait` then collects the terminal result
            // and throws for any status other than 200, so a failed stream ends with an exception
            // rather than `false`.
            if (status == CLinkStatus.ChannelClosed)
            {
                Wait(timeout);
                result = [];
                return false;
            }
            if (status != CLinkStatus.Ok)
            {
                // Checked before mapping the status, so reads after engine disposal or session
                // failure report that condition instead of a raw transport status.
                owner.ThrowIfDisposed();
                ThrowTransportStatus(status, "read native stream response");
            }
            // A zero-length item yields an empty array. The checked cast throws
            // `OverflowException` for lengths above `int.MaxValue`.
            result = message.Length == 0
                ? []
                : new ReadOnlySpan<byte>((void*)message.Data, checked((int)message.Length)).ToArray();
            owner.WithSession(_ => ThrowTransportStatus(
                NativeMethods.clink_rpc_call_release_message(ref call, message.LeaseId),
                "release native stream response"));
            return true;
        }

        /// <summary>
        /// Metadata is stored before the status check, so `ResponseMetadata` and `Trailers` can be
        /// read even after a failed call.
        /// </summary>
        public void Wait(TimeSpan timeout)
        {
            ThrowIfDisposed();
            var result = CLinkNativeRpcResult.Create();
            owner.WithSession(_ => ThrowTransportStatus(
                NativeMethods.clink_rpc_call_wait(
                    ref call,
                    CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout)),
                    ref result),
                "wait for native stream terminal"));
            responseMetadata = CopyMetadata(result.ResponseMetadata);
            trailers = CopyMetadata(result.Trailers);
            if (result.StatusCode != (int)System.Net.HttpStatusCode.OK)
            {
                throw owner.CreateRpcException(result, operationId, call.CallId);
            }
        }

        /// <summary>
        /// Does nothing after disposal. Native errors are swallowed because this runs from
        /// cancellation callbacks, where a throw would surface in the thread that cancelled the
        /// token.
        /// </summary>
        public void Cancel()
        {
            if (Volatile.Read(in disposed) == 0)
            {
                owner.WithSessionNoThrow(_ => NativeMethods.clink_rpc_call_cancel(
                    ref call,
                    CLinkRpcStatusCodes.StatusCanceled,
                    0));
            }
        }

        /// <summary>
        /// `Exchange` closes the native call at most once. Resetting the handle to default leaves
        /// later operations with an empty handle.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            owner.WithSessionNoThrow(_ => NativeMethods.clink_rpc_call_close(ref call));
            call = default;
        }

        private void ThrowIfDisposed()
        {
            if (Volatile.Read(in disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(NativeClientCall));
            }
        }
    }

    /// <summary>
    /// Adapts a client call to the request, read and unary-response stream interfaces. A lifetime
    /// token registration cancels the native call; per-operation tokens are registered only while
    /// each operation runs. `terminal` records that responses have ended, and dispose uses it to
    /// decide whether to send a cancel.
    /// </summary>
    private sealed class NativeClientStreams :
        ICLinkRpcNativeRequestStream,
        ICLinkRpcNativeReadStream,
        ICLinkRpcUnaryResponseBackend
    {
        private readonly NativeClientCall call;
        private readonly TimeSpan timeout;
        private readonly uint operationId;
        private readonly CancellationTokenRegistration lifetimeCancellation;
        private int requestCompleted;
        private int terminal;
        private int disposed;
        private byte[] current = [];

        public NativeClientStreams(
            NativeClientCall call,
            TimeSpan timeout,
            uint operationId,
            CancellationToken cancellationToken)
        {
            this.call = call;
            this.timeout = timeout;
            this.operationId = operationId;
            // `UnsafeRegister` does not flow the execution context. The static lambda takes the
            // call as state, so no closure is allocated.
            lifetimeCancellation = cancellationToken.CanBeCanceled
                ? cancellationToken.UnsafeRegister(static state => ((NativeClientCall)state!).Cancel(), call)
                : default;
        }

        public ReadOnlySpan<byte> Current => current;

        public IReadOnlyList<CLinkRpcMetadataEntry> ResponseMetadata => call.ResponseMetadata;

        public IReadOnlyList<CLinkRpcMetadataEntry> Trailers => call.Trailers;

        public void Write(scoped ReadOnlySpan<byte> payload, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            ThrowIfCancelled(cancellationToken);
            using var _ = RegisterCancellation(cancellationToken);
            call.Write(payload, timeout);
        }

        public void Complete(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            ThrowIfCancelled(cancellationToken);
            // Only one `CompleteRequest` is sent. If it fails, the flag is cleared so the caller
            // can try again.
            if (Interlocked.Exchange(ref requestCompleted, 1) != 0)
            {
                return;
            }
            using var _ = RegisterCancellation(cancellationToken);
            try
            {
                call.CompleteRequest(timeout);
            }
            catch
            {
                Volatile.Write(ref requestCompleted, 0);
                throw;
            }
        }

        public bool MoveNext(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            ThrowIfCancelled(cancellationToken);
            using var _ = RegisterCancellation(cancellationToken);
            // `false` is returned only for a stream that ended with status 200, because `TryRead`
            // throws for any other terminal status.
            if (!call.TryRead(timeout, out var payload))
            {
                current = [];
                Volatile.Write(ref terminal, 1);
                return false;
            }
            current = payload;
            return true;
        }

        /// <summary>
        /// Reads exactly one item, then waits for the terminal status. Later calls return the
        /// cached bytes without touching the native call. If no item arrives, `Read` throws
        /// `IOException`.
        /// </summary>
        public ReadOnlySpan<byte> GetResponse(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            ThrowIfCancelled(cancellationToken);
            if (Volatile.Read(in terminal) != 0)
            {
                return current;
            }
            using var _ = RegisterCancellation(cancellationToken);
            current = call.Read(timeout);
            call.Wait(timeout);
            Volatile.Write(ref terminal, 1);
            return current;
        }

        /// <summary>
        /// Disposing only the request side cancels the call when the request was never completed
        /// and no terminal result was seen. The native call is closed later by `DisposeCore`.
        /// </summary>
        void ICLinkRpcNativeRequestStream.Dispose()
        {
            if (Volatile.Read(in requestCompleted) == 0 && Volatile.Read(in terminal) == 0)
            {
                call.Cancel();
            }
        }

        void ICLinkRpcNativeReadStream.Dispose(bool sendCancel) => DisposeCore(sendCancel);

        /// <summary>
        /// Cancels only when responses have not ended, so disposing after normal completion sends
        /// no cancel.
        /// </summary>
        public void Dispose() => DisposeCore(sendCancel: Volatile.Read(in terminal) == 0);

        /// <summary>
        /// The lifetime registration is removed first, so the token can no longer trigger `Cancel`
        /// on this call. The call is then optionally cancelled and always closed, and the buffered
        /// item is dropped.
        /// </summary>
        private void DisposeCore(bool sendCancel)
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            lifetimeCancellation.Dispose();
            if (sendCancel && Volatile.Read(in terminal) == 0)
            {
                call.Cancel();
            }
            call.Dispose();
            current = [];
        }

        private CancellationTokenRegistration RegisterCancellation(CancellationToken cancellationToken)
        {
            return cancellationToken.CanBeCanceled
                ? cancellationToken.UnsafeRegister(static state => ((NativeClientCall)state!).Cancel(), call)
                : default;
        }

        /// <summary>
        /// The native call is cancelled before throwing, so the remote side sees the cancellation
        /// as well as the local caller.
        /// </summary>
        private void ThrowIfCancelled(CancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                return;
            }
            call.Cancel();
            throw new CLinkRpcException(
                CLinkRpcStatusCodes.StatusCanceled,
                "CLinkRPC stream operation was canceled.",
                operationId: operationId,
                origin: CLinkRpcErrorOrigin.Local,
                scope: CLinkRpcErrorScope.Stream,
                retryHint: CLinkRpcRetryHint.SameSession);
        }

        private void ThrowIfDisposed()
        {
            if (Volatile.Read(in disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(NativeClientStreams));
            }
        }
    }

    /// <summary>
    /// Server-side wrapper handed to stream handlers. Response metadata is held until the first
    /// successful `Write` or until completion; trailers are sent only at completion. `completed`
    /// makes `Complete` and `Fail` one-shot, and it is reset when either fails.
    /// </summary>
    internal sealed class NativeServerCall
    {
        private readonly NativeCLinkRpcSessionEngine owner;
        private CLinkNativeRpcCallHandle call;
        private int completed;
        private IReadOnlyList<CLinkRpcMetadataEntry> responseMetadata = [];
        private IReadOnlyList<CLinkRpcMetadataEntry> trailers = [];

        public NativeServerCall(NativeCLinkRpcSessionEngine owner, CLinkNativeRpcCallHandle call)
        {
            this.owner = owner;
            this.call = call;
        }

        /// <summary>
        /// Entries are validated and copied to an array, so later changes to the caller's list do
        /// not affect what is sent.
        /// </summary>
        public void SetResponseMetadata(IReadOnlyList<CLinkRpcMetadataEntry> entries)
        {
            ArgumentNullException.ThrowIfNull(entries);
            CLinkRpcMetadataValidation.ValidateList(entries);
            responseMetadata = entries.ToArray();
        }

        public void SetTrailers(IReadOnlyList<CLinkRpcMetadataEntry> entries)
        {
            ArgumentNullException.ThrowIfNull(entries);
            CLinkRpcMetadataValidation.ValidateList(entries);
            trailers = entries.ToArray();
        }

        public byte[] Read(TimeSpan timeout)
        {
            if (TryRead(timeout, out var payload))
            {
                return payload;
            }
            throw new IOException("Native CLinkRPC request stream completed without another item.");
        }

        /// <summary>
        /// ChannelClosed means the request stream has ended and yields `false`. Unlike the client
        /// side, there is no terminal wait here. Each payload is copied, then its lease is
        /// released.
        /// </summary>
        public bool TryRead(TimeSpan timeout, out byte[] result)
        {
            var message = CLinkNativeRpcMessageView.Create();
            var status = owner.WithSession(_ =>
                NativeMethods.clink_rpc_server_read_request(
                    ref call,
                    CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout)),
                    ref message));
            if (status == CLinkStatus.ChannelClosed)
            {
                result = [];
                return false;
            }
            ThrowTransportStatus(status, "read native server stream request");
            result = message.Length == 0
                ? []
                : new ReadOnlySpan<byte>((void*)message.Data, checked((int)message.Length)).ToArray();
            owner.WithSession(_ => ThrowTransportStatus(
                NativeMethods.clink_rpc_call_release_message(ref call, message.LeaseId),
                "release native server stream request"));
            return true;
        }

        /// <summary>
        /// Pending response metadata rides on the first write that succeeds, then is cleared. If
        /// `SetResponseMetadata` is called again later, the new entries ride on the next write.
        /// </summary>
        public void Write(ReadOnlySpan<byte> payload, TimeSpan timeout)
        {
            uint timeoutMs = CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout));
            using var metadataScope = responseMetadata.Count == 0
                ? null
                : new NativeMetadataScope(responseMetadata);
            bool retained = false;
            try
            {
                owner.session.DangerousAddRef(ref retained);
                fixed (byte* payloadPtr = &payload.GetPinnableReference())
                {
                    // WouldBlock is retried with a single spin and the same native timeout on each
                    // attempt. Any other status ends the loop: Ok returns, and everything else
                    // throws through `ThrowTransportStatus`.
                    while (true)
                    {
                        var status = NativeMethods.clink_rpc_server_write_response(
                            ref call,
                            (nint)payloadPtr,
                            (nuint)payload.Length,
                            metadataScope?.Pointer ?? 0,
                            timeoutMs);
                        if (status != CLinkStatus.WouldBlock)
                        {
                            ThrowTransportStatus(status, "write native server stream response");
                            responseMetadata = [];
                            return;
                        }
                        Thread.SpinWait(1);
                    }
                }
            }
            finally
            {
                if (retained)
                {
                    owner.session.DangerousRelease();
                }
            }
        }

        /// <summary>
        /// Metadata never carried by a write is staged first, then the stream completes with the
        /// given status and trailers. A detail pointer of 0 sends no message. A second call is
        /// ignored unless the first one threw.
        /// </summary>
        public void Complete(int statusCode, TimeSpan timeout)
        {
            if (Interlocked.Exchange(ref completed, 1) != 0)
            {
                return;
            }
            try
            {
                StageResponseMetadata();
                using var nativeTrailers = trailers.Count == 0 ? null : new NativeMetadataScope(trailers);
                owner.WithSession(_ => ThrowTransportStatus(
                    NativeMethods.clink_rpc_server_complete(
                        ref call,
                        statusCode,
                        0,
                        nativeTrailers?.Pointer ?? 0,
                        CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout))),
                    "complete native server stream"));
            }
            catch
            {
                Volatile.Write(ref completed, 0);
                throw;
            }
        }

        /// <summary>
        /// The exception's message is sent as UTF-8 detail text along with its status code. Staging
        /// metadata and taking the session reference happen inside the `try`, so a failure there
        /// also clears `completed`.
        /// </summary>
        public void Fail(CLinkRpcException exception, TimeSpan timeout)
        {
            ArgumentNullException.ThrowIfNull(exception);
            if (Interlocked.Exchange(ref completed, 1) != 0)
            {
                return;
            }
            var message = Encoding.UTF8.GetBytes(exception.Message);
            using var nativeTrailers = trailers.Count == 0 ? null : new NativeMetadataScope(trailers);
            bool retained = false;
            try
            {
                StageResponseMetadata();
                owner.session.DangerousAddRef(ref retained);
                fixed (byte* messagePtr = message)
                {
                    var detail = new CLinkUtf8Span
                    {
                        Data = messagePtr,
                        Length = (nuint)message.Length
                    };
                    ThrowTransportStatus(
                        NativeMethods.clink_rpc_server_complete(
                            ref call,
                            exception.StatusCode,
                            (nint)(&detail),
                            nativeTrailers?.Pointer ?? 0,
                            CLinkTimeout.ToNativeMilliseconds(timeout, nameof(timeout))),
                        "fail native server stream");
                }
            }
            catch
            {
                Volatile.Write(ref completed, 0);
                throw;
            }
            finally
            {
                if (retained)
                {
                    owner.session.DangerousRelease();
                }
            }
        }

        /// <summary>
        /// Native errors are ignored, so closing the call from a `finally` cannot replace an
        /// exception already in flight.
        /// </summary>
        public void Close() => owner.WithSessionNoThrow(
            _ => NativeMethods.clink_rpc_call_close(ref call));

        /// <summary>
        /// Used when completion is reached before any write has carried the staged metadata. The
        /// pending list is cleared only after native staging succeeds.
        /// </summary>
        private void StageResponseMetadata()
        {
            if (responseMetadata.Count == 0)
            {
                return;
            }
            using var nativeMetadata = new NativeMetadataScope(responseMetadata);
            owner.WithSession(_ => ThrowTransportStatus(
                NativeMethods.clink_rpc_server_set_response_metadata(
                    ref call,
                    nativeMetadata.Pointer),
                "stage native server response metadata"));
            responseMetadata = [];
        }
    }

    /// <summary>
    /// Teardown order: mark disposed, stop the owner loop, cancel the native session to wake
    /// waiters, then dispose the transport so blocked sends and receives fail. Next it waits up to
    /// 2 s for the owner thread and releases the session handle. Because every native call holds a
    /// SafeHandle reference, the handle is freed only after the last reference is released.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        stop.Cancel();
        WithSessionNoThrow(raw => NativeMethods.clink_rpc_session_cancel(raw));
        // Transport errors are ignored so the remaining teardown steps still run.
        try { transport.Dispose(); } catch { }
        var thread = ownerThread;
        // Skips the join when `Dispose` runs on the owner thread itself, since a thread cannot
        // wait for its own exit.
        if (thread is not null && thread.IsAlive && thread.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            thread.Join(TimeSpan.FromSeconds(2));
        }
        session.Dispose();
        stop.Dispose();
    }

    private void ExchangeHandshake(TimeSpan timeout)
    {
        // A host-fed server cannot read a client's handshake until it has emitted its
        // own handshake frame. Drain that half of the symmetric exchange first.
        DrainOneOutbound(timeout);
        // Blocks for exactly one peer frame. A timeout or transport error propagates to the
        // constructor, which then tears down the session and transport.
        byte[] peer = transport.Receive(timeout);
        WithSession(raw =>
        {
            fixed (byte* peerPtr = peer)
            {
                ThrowTransportStatus(
                    NativeMethods.clink_rpc_session_feed_frame(raw, (nint)peerPtr, (nuint)peer.Length),
                    "feed native RPC peer handshake");
            }
        });
    }

    /// <summary>
    /// Holds one session reference for the whole loop, so the handle cannot be freed while it
    /// pumps. Any exception ends the loop. If the engine is not disposed, the exception becomes the
    /// terminal error, the native session is cancelled to wake waiters, and `SessionFailed` is
    /// raised. Exceptions raised after disposal are dropped.
    /// </summary>
    private void OwnerLoop()
    {
        bool retained = false;
        try
        {
            session.DangerousAddRef(ref retained);
            nint raw = session.DangerousGetHandle();
            while (!stop.IsCancellationRequested)
            {
                bool progressed = direct ? PumpDirect(raw) : PumpHostFed(raw);
                if (!progressed)
                {
                    // An idle iteration spins once and loops again. In host-fed mode, the 1 ms
                    // receive slice is what paces the loop.
                    Thread.SpinWait(1);
                }
            }
        }
        catch (Exception ex)
        {
            if (Volatile.Read(in disposed) == 0)
            {
                // A `CLinkRpcException` is kept as it is. Any other exception is wrapped as a 503
                // transport failure with a reconnect hint.
                var terminal = ex as CLinkRpcException ?? new CLinkRpcException(
                    (int)System.Net.HttpStatusCode.ServiceUnavailable,
                    $"The native CLinkRPC owner stopped because the underlying transport failed: {ex.Message}",
                    origin: CLinkRpcErrorOrigin.Transport,
                    scope: CLinkRpcErrorScope.Session,
                    retryHint: CLinkRpcRetryHint.Reconnect,
                    innerException: ex);
                Volatile.Write(ref terminalException, terminal);
                WithSessionNoThrow(raw => NativeMethods.clink_rpc_session_cancel(raw));
                var callback = SessionFailed;
                if (callback is not null)
                {
                    _ = Task.Run(() => callback(terminal));
                }
            }
        }
        finally
        {
            if (retained)
            {
                session.DangerousRelease();
            }
        }
    }

    private bool PumpDirect(nint raw)
    {
        var rpcEvent = CLinkNativeRpcEvent.Create();
        // Passes `uint.MaxValue` as the wait argument. WouldBlock and Timeout mean no event; any
        // other non-Ok status ends the owner loop.
        var status = NativeMethods.clink_rpc_session_pump_wait(
            raw,
            uint.MaxValue,
            ref rpcEvent);
        if (status is CLinkStatus.WouldBlock or CLinkStatus.Timeout)
        {
            return false;
        }
        ThrowTransportStatus(status, "pump direct native RPC session");
        HandleEvent(rpcEvent);
        return true;
    }

    /// <summary>
    /// Each pass dispatches queued events, sends outbound frames (including responses written by
    /// inline handlers), then receives at most one inbound frame. `|=` does not short-circuit, so
    /// all three steps run every pass.
    /// </summary>
    private bool PumpHostFed(nint raw)
    {
        bool activity = PumpAvailable(raw);
        activity |= DrainOutbound(raw);
        activity |= ReceiveAvailable(raw);
        return activity;
    }

    private bool PumpAvailable(nint raw)
    {
        bool progressed = false;
        // Handles at most 64 events per pass, so a burst of inbound calls cannot starve outbound
        // draining and receiving.
        for (int budget = 0; budget < 64; ++budget)
        {
            var rpcEvent = CLinkNativeRpcEvent.Create();
            var status = NativeMethods.clink_rpc_session_pump_try(raw, ref rpcEvent);
            if (status == CLinkStatus.WouldBlock)
            {
                break;
            }
            ThrowTransportStatus(status, "pump native RPC session");
            progressed = true;
            HandleEvent(rpcEvent);
        }
        return progressed;
    }

    private bool DrainOutbound(nint raw)
    {
        bool progressed = false;
        // Sends at most 64 frames per pass, each with `transportTimeout`. A blocking `Send`
        // therefore delays all other owner-thread work.
        for (int budget = 0; budget < 64; ++budget)
        {
            ulong length;
            CLinkStatus status;
            fixed (byte* framePtr = frameBuffer)
            {
                status = NativeMethods.clink_rpc_session_take_frame(
                    raw,
                    (nint)framePtr,
                    (nuint)frameBuffer.Length,
                    out length);
            }
            if (status == CLinkStatus.WouldBlock)
            {
                break;
            }
            ThrowTransportStatus(status, "take native RPC output frame");
            transport.Send(frameBuffer.AsSpan(0, checked((int)length)), transportTimeout);
            progressed = true;
        }
        return progressed;
    }

    /// <summary>
    /// Only `TimeoutException` means "no frame this slice". Any other transport exception escapes
    /// and ends the owner loop.
    /// </summary>
    private bool ReceiveAvailable(nint raw)
    {
        try
        {
            byte[] frame = transport.Receive(HostReceiveSlice);
            Feed(raw, frame);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private void Feed(nint raw, ReadOnlySpan<byte> frame)
    {
        fixed (byte* framePtr = &frame.GetPinnableReference())
        {
            ThrowTransportStatus(
                NativeMethods.clink_rpc_session_feed_frame(raw, (nint)framePtr, (nuint)frame.Length),
                "feed native RPC frame");
        }
    }

    /// <summary>
    /// Runs on the owner thread. Cancellation and technical events are handled first. Incoming
    /// non-unary calls go to the stream path. Unary calls are looked up by operation id, and an
    /// unknown id is answered with 404 and closed.
    /// </summary>
    private void HandleEvent(CLinkNativeRpcEvent rpcEvent)
    {
        if (rpcEvent.Kind == CallCancelledEvent)
        {
            HandleCallCancelled(rpcEvent.Call.CallId);
            return;
        }
        if (rpcEvent.Kind is LogEvent or GoodbyeEvent)
        {
            HandleTechnicalEvent(rpcEvent);
            return;
        }
        if (rpcEvent.Kind != IncomingCallEvent)
        {
            return;
        }
        if (rpcEvent.MethodKind != UnaryMethod)
        {
            HandleStreamEvent(rpcEvent);
            return;
        }
        UnaryRegistration registration;
        lock (unaryHandlers)
        {
            if (!unaryHandlers.TryGetValue(rpcEvent.OperationId, out registration))
            {
                CompleteError(rpcEvent, (int)System.Net.HttpStatusCode.NotFound);
                return;
            }
        }
        // This span borrows the native payload. It stays valid only until the payload lease is
        // released.
        var request = rpcEvent.Payload.Length == 0
            ? ReadOnlySpan<byte>.Empty
            : new ReadOnlySpan<byte>((void*)rpcEvent.Payload.Data, checked((int)rpcEvent.Payload.Length));
        try
        {
            // Metadata is copied before the route runs, so it survives the payload release on the
            // reschedule path.
            var requestMetadata = CopyMetadata(rpcEvent.Metadata);
            var routeContext = new CLinkRpcHandlerRouteContext(
                rpcEvent.OperationId,
                request,
                registration.MaxResponseBytes);
            // The route sees the borrowed request. For `Reschedule`, the payload is copied and the
            // native lease released before queueing. Otherwise the handler runs inline on the
            // owner thread with `releasePayload` true, and `InvokeUnary` releases the lease after
            // writing the response.
            if (registration.Route.Invoke(routeContext) == CLinkRpcHandlerDispatch.Reschedule)
            {
                byte[] detachedRequest = request.ToArray();
                // The route runs on the owner thread. Release the native borrow before
                // the queue boundary instead of retaining it in a long-lived closure.
                ReleaseEventPayload(rpcEvent);
                RescheduleUnary(
                    rpcEvent,
                    registration,
                    detachedRequest,
                    requestMetadata);
                return;
            }
            InvokeUnary(rpcEvent, registration, null, requestMetadata, true, stop.Token);
            // Inline path: `InvokeUnary` handles its own failures by answering with 500, so the
            // call is closed here in either case.
            _ = NativeMethods.clink_rpc_call_close(ref rpcEvent.Call);
        }
        catch
        {
            // Reached when metadata copying, the route or a payload release throws.
            // `CompleteError` answers 500, releases the payload (a second release attempt on the
            // reschedule path is ignored) and closes the call.
            CompleteError(rpcEvent, (int)System.Net.HttpStatusCode.InternalServerError);
        }
    }

    /// <summary>
    /// Each queued call gets a cancellation source keyed by call id. A duplicate id is answered
    /// with 503 at once and closed. After submission, the work item owns the call: it removes the
    /// map entry, disposes the source and closes the call when the handler finishes. A full queue
    /// is answered with 429.
    /// </summary>
    private void RescheduleUnary(
        CLinkNativeRpcEvent rpcEvent,
        UnaryRegistration registration,
        byte[] request,
        IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata)
    {
        // Linked to `stop`, so disposing the engine also cancels handlers that are queued or
        // running.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        lock (serverCallCancellations)
        {
            if (!serverCallCancellations.TryAdd(rpcEvent.Call.CallId, cancellation))
            {
                cancellation.Dispose();
                _ = NativeMethods.clink_rpc_server_complete(
                    ref rpcEvent.Call,
                    (int)System.Net.HttpStatusCode.ServiceUnavailable,
                    0,
                    0,
                    0);
                _ = NativeMethods.clink_rpc_call_close(ref rpcEvent.Call);
                return;
            }
        }
        bool accepted = HandlerExecutor.TrySubmit(() =>
        {
            try
            {
                InvokeUnary(
                    rpcEvent,
                    registration,
                    request,
                    requestMetadata,
                    false,
                    cancellation.Token);
            }
            finally
            {
                // Removal happens before Dispose, so HandleCallCancelled on the owner thread
                // cannot look up a source that has already been disposed under the lock. A Cancel
                // that races Dispose after the lookup is ignored by HandleCallCancelled.
                lock (serverCallCancellations)
                {
                    serverCallCancellations.Remove(rpcEvent.Call.CallId);
                }
                cancellation.Dispose();
                _ = NativeMethods.clink_rpc_call_close(ref rpcEvent.Call);
            }
        });
        if (!accepted)
        {
            lock (serverCallCancellations)
            {
                serverCallCancellations.Remove(rpcEvent.Call.CallId);
            }
            cancellation.Dispose();
            _ = NativeMethods.clink_rpc_server_complete(
                ref rpcEvent.Call,
                (int)System.Net.HttpStatusCode.TooManyRequests,
                0,
                0,
                0);
            _ = NativeMethods.clink_rpc_call_close(ref rpcEvent.Call);
        }
    }

    /// <summary>
    /// The payload is copied, its lease released and the call closed before any callback runs. A
    /// close failure throws into the owner loop. A correlation id of 0 is reported as null.
    /// </summary>
    private void HandleTechnicalEvent(CLinkNativeRpcEvent rpcEvent)
    {
        var payload = rpcEvent.Payload.Length == 0
            ? []
            : new ReadOnlySpan<byte>((void*)rpcEvent.Payload.Data, checked((int)rpcEvent.Payload.Length)).ToArray();
        ReleaseEventPayload(rpcEvent);
        ThrowTransportStatus(
            NativeMethods.clink_rpc_call_close(ref rpcEvent.Call),
            "close native technical call");
        if (rpcEvent.Kind == LogEvent)
        {
            var callback = LogReceived;
            if (callback is not null)
            {
                var value = new CLinkRpcLogEvent(
                    Encoding.UTF8.GetString(payload),
                    payload,
                    rpcEvent.CorrelationId == 0 ? null : rpcEvent.CorrelationId,
                    rpcEvent.OperationId);
                _ = Task.Run(() => callback(value));
            }
            return;
        }
        // Only Log and Goodbye events reach this method, so any non-Log event here is a goodbye.
        var goodbye = GoodbyeReceived;
        if (goodbye is not null)
        {
            var value = new CLinkRpcGoodbyeEvent(
                Encoding.UTF8.GetString(payload),
                payload,
                rpcEvent.CorrelationId == 0 ? null : rpcEvent.CorrelationId,
                rpcEvent.OperationId);
            _ = Task.Run(() => goodbye(value));
        }
    }

    /// <summary>
    /// The request comes from the copied array on the reschedule path, or from the borrowed native
    /// payload inline. Handler precedence: owned full-metadata, owned, full-metadata, metadata,
    /// then plain. The response and its metadata are written, the inline payload is released, then
    /// the call completes with 200 and trailers. Any exception becomes a best-effort 500.
    /// </summary>
    private void InvokeUnary(
        CLinkNativeRpcEvent rpcEvent,
        UnaryRegistration registration,
        byte[]? copiedRequest,
        IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
        bool releasePayload,
        CancellationToken cancellationToken)
    {
        byte[]? rentedResponse = null;
        CLinkRpcOwnedPayload ownedResponse = default;
        IReadOnlyList<CLinkRpcMetadataEntry> responseMetadata = [];
        IReadOnlyList<CLinkRpcMetadataEntry> trailers = [];
        try
        {
            var request = copiedRequest is not null
                ? copiedRequest.AsSpan()
                : rpcEvent.Payload.Length == 0
                    ? ReadOnlySpan<byte>.Empty
                    : new ReadOnlySpan<byte>((void*)rpcEvent.Payload.Data, checked((int)rpcEvent.Payload.Length));
            if (registration.OwnedFullMetadataHandler is not null)
            {
                // Built over the two locals by reference. Whatever the handler sets there is read
                // below when writing the response and staging trailers.
                var metadata = new CLinkRpcResponseMetadata(ref responseMetadata, ref trailers);
                ownedResponse = registration.OwnedFullMetadataHandler.Invoke(
                    request,
                    requestMetadata,
                    metadata,
                    registration.MaxResponseBytes,
                    cancellationToken);
                if (ownedResponse.Length > registration.MaxResponseBytes)
                {
                    throw new InvalidDataException(
                        "CLinkRPC owned full-metadata handler returned a response length outside its registered limit.");
                }
                WriteUnaryResponse(rpcEvent, ownedResponse.Span, responseMetadata);
            }
            else if (registration.OwnedHandler is not null)
            {
                ownedResponse = registration.OwnedHandler.Invoke(
                    request,
                    registration.MaxResponseBytes,
                    cancellationToken);
                if (ownedResponse.Length > registration.MaxResponseBytes)
                {
                    throw new InvalidDataException(
                        "CLinkRPC owned handler returned a response length outside its registered limit.");
                }
                WriteUnaryResponse(rpcEvent, ownedResponse.Span, null);
            }
            else
            {
                // Limits above 1024 bytes use a pooled array sliced to the limit; smaller limits
                // use the stack. For example, 4096 rents an array and slices 4096 bytes, 512 uses
                // a 512-byte stack buffer, and 0 gives an empty span.
                if (registration.MaxResponseBytes > 1024)
                {
                    rentedResponse = ArrayPool<byte>.Shared.Rent(registration.MaxResponseBytes);
                }
                var response = rentedResponse is not null
                    ? rentedResponse.AsSpan(0, registration.MaxResponseBytes)
                    : stackalloc byte[registration.MaxResponseBytes];
                int length = registration.FullMetadataHandler is not null
                    ? InvokeFullMetadataUnary(
                        registration.FullMetadataHandler,
                        request,
                        requestMetadata,
                        response,
                        cancellationToken,
                        out responseMetadata,
                        out trailers)
                    : registration.MetadataHandler is not null
                        ? registration.MetadataHandler(
                            request,
                            requestMetadata,
                            response,
                            cancellationToken)
                        : registration.Handler(request, response, cancellationToken);
                // The unsigned comparison rejects negative lengths as well as oversized ones.
                if ((uint)length > (uint)registration.MaxResponseBytes)
                {
                    throw new InvalidDataException(
                        "CLinkRPC handler returned a response length outside its registered buffer.");
                }
                WriteUnaryResponse(rpcEvent, response[..length], responseMetadata);
            }
            // The borrowed request span is not used past this point, so the inline lease is
            // released before the final completion.
            if (releasePayload)
            {
                ReleaseEventPayload(rpcEvent);
            }
            using var nativeTrailers = trailers.Count == 0 ? null : new NativeMetadataScope(trailers);
            ThrowTransportStatus(
                NativeMethods.clink_rpc_server_complete(
                    ref rpcEvent.Call,
                    (int)System.Net.HttpStatusCode.OK,
                    0,
                    nativeTrailers?.Pointer ?? 0,
                    0),
                "complete native unary response");
        }
        catch
        {
            if (releasePayload)
            {
                ReleaseEventPayloadNoThrow(rpcEvent);
            }
            // Statuses are ignored, because a failing error reply must not escape to the owner
            // thread or to the worker pool.
            _ = NativeMethods.clink_rpc_server_complete(
                ref rpcEvent.Call,
                (int)System.Net.HttpStatusCode.InternalServerError,
                0,
                0,
                0);
        }
        finally
        {
            // Runs on every path. `ownedResponse` is still default when no owned handler ran, and
            // the rented buffer goes back to the pool.
            ownedResponse.Dispose();
            if (rentedResponse is not null)
            {
                ArrayPool<byte>.Shared.Return(rentedResponse);
            }
        }
    }

    /// <summary>
    /// Collects response metadata and trailers into fresh locals passed by reference. They are
    /// copied to the `out` parameters only after the handler returns. If the handler throws, the
    /// exception propagates and the `out` values are never used.
    /// </summary>
    private static int InvokeFullMetadataUnary(
        CLinkRpcFullMetadataHandler handler,
        ReadOnlySpan<byte> request,
        IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
        Span<byte> response,
        CancellationToken cancellationToken,
        out IReadOnlyList<CLinkRpcMetadataEntry> responseMetadata,
        out IReadOnlyList<CLinkRpcMetadataEntry> trailers)
    {
        IReadOnlyList<CLinkRpcMetadataEntry> collectedMetadata = [];
        IReadOnlyList<CLinkRpcMetadataEntry> collectedTrailers = [];
        var metadata = new CLinkRpcResponseMetadata(ref collectedMetadata, ref collectedTrailers);
        int length = handler(
            request,
            requestMetadata,
            metadata,
            response,
            cancellationToken);
        responseMetadata = collectedMetadata;
        trailers = collectedTrailers;
        return length;
    }

    /// <summary>
    /// Passes a native timeout of 0. A null or empty metadata list sends no metadata view.
    /// </summary>
    private static void WriteUnaryResponse(
        CLinkNativeRpcEvent rpcEvent,
        scoped ReadOnlySpan<byte> responsePayload,
        IReadOnlyList<CLinkRpcMetadataEntry>? responseMetadata = null)
    {
        using var nativeMetadata = responseMetadata is { Count: > 0 }
            ? new NativeMetadataScope(responseMetadata)
            : null;
        fixed (byte* responsePtr = &responsePayload.GetPinnableReference())
        {
            ThrowTransportStatus(
                NativeMethods.clink_rpc_server_write_response(
                    ref rpcEvent.Call,
                    (nint)responsePtr,
                    (nuint)responsePayload.Length,
                    nativeMetadata?.Pointer ?? 0,
                    0),
                "write native unary response");
        }
    }

    /// <summary>
    /// The registered kind must match the event's kind, so a duplex call to a server-streaming id
    /// is answered with 404. Payload and metadata are copied, and the native lease released, on the
    /// owner thread before handoff. The worker removes the map entry, disposes the source and
    /// closes the call when the handler ends.
    /// </summary>
    private void HandleStreamEvent(CLinkNativeRpcEvent rpcEvent)
    {
        StreamRegistration registration;
        lock (streamHandlers)
        {
            if (!streamHandlers.TryGetValue(rpcEvent.OperationId, out registration)
                || registration.MethodKind != rpcEvent.MethodKind)
            {
                CompleteError(rpcEvent, (int)System.Net.HttpStatusCode.NotFound);
                return;
            }
        }
        byte[] initialPayload = rpcEvent.Payload.Length == 0
            ? []
            : new ReadOnlySpan<byte>((void*)rpcEvent.Payload.Data, checked((int)rpcEvent.Payload.Length)).ToArray();
        var requestMetadata = CopyMetadata(rpcEvent.Metadata);
        ReleaseEventPayload(rpcEvent);
        var call = new NativeServerCall(this, rpcEvent.Call);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        lock (serverCallCancellations)
        {
            if (!serverCallCancellations.TryAdd(rpcEvent.Call.CallId, cancellation))
            {
                cancellation.Dispose();
                // TimeSpan.Zero makes these completions non-blocking from the owner thread.
                // A failed completion is ignored so it cannot reach OwnerLoop, and Close still runs.
                try
                {
                    call.Complete(
                        (int)System.Net.HttpStatusCode.ServiceUnavailable,
                        TimeSpan.Zero);
                }
                catch
                {
                }
                call.Close();
                return;
            }
        }
        bool accepted = HandlerExecutor.TrySubmit(() =>
        {
            try
            {
                registration.Handler(call, initialPayload, requestMetadata, cancellation.Token);
            }
            catch
            {
                // The registered wrappers already complete or fault the stream, so this 500 is
                // ignored when the call is already completed. If it throws, the `finally` still
                // runs and the executor swallows the exception.
                call.Complete(
                    (int)System.Net.HttpStatusCode.InternalServerError,
                    TimeSpan.Zero);
            }
            finally
            {
                lock (serverCallCancellations)
                {
                    serverCallCancellations.Remove(rpcEvent.Call.CallId);
                }
                cancellation.Dispose();
                call.Close();
            }
        });
        // A full worker queue is answered with 429. The completion's own failure is ignored, so
        // `Close` still runs.
        if (!accepted)
        {
            lock (serverCallCancellations)
            {
                serverCallCancellations.Remove(rpcEvent.Call.CallId);
            }
            cancellation.Dispose();
            try
            {
                call.Complete(
                    (int)System.Net.HttpStatusCode.TooManyRequests,
                    TimeSpan.Zero);
            }
            catch
            {
            }
            call.Close();
        }
    }

    /// <summary>
    /// Runs on the owner thread when the native side reports a cancelled call. Ids with no entry
    /// are ignored, such as finished calls and unary calls handled inline.
    /// </summary>
    private void HandleCallCancelled(ulong callId)
    {
        CancellationTokenSource? cancellation;
        lock (serverCallCancellations)
        {
            serverCallCancellations.TryGetValue(callId, out cancellation);
        }
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The call finished and disposed its source after the lookup; nothing is left to cancel.
        }
    }

    /// <summary>
    /// Every native status here is ignored, so answering an unknown or failed call cannot end the
    /// owner loop.
    /// </summary>
    private void CompleteError(CLinkNativeRpcEvent rpcEvent, int statusCode)
    {
        ReleaseEventPayloadNoThrow(rpcEvent);
        _ = NativeMethods.clink_rpc_server_complete(ref rpcEvent.Call, statusCode, 0, 0, 0);
        _ = NativeMethods.clink_rpc_call_close(ref rpcEvent.Call);
    }

    private void ReleaseEventPayload(CLinkNativeRpcEvent rpcEvent)
    {
        ThrowTransportStatus(
            NativeMethods.clink_rpc_call_release_message(ref rpcEvent.Call, rpcEvent.Payload.LeaseId),
            "release native inbound call payload");
    }

    private void ReleaseEventPayloadNoThrow(CLinkNativeRpcEvent rpcEvent)
    {
        _ = NativeMethods.clink_rpc_call_release_message(ref rpcEvent.Call, rpcEvent.Payload.LeaseId);
    }

    /// <summary>
    /// Expects one frame to be ready. WouldBlock or any other non-Ok status throws through
    /// `ThrowTransportStatus`.
    /// </summary>
    private void DrainOneOutbound(TimeSpan timeout)
    {
        WithSession(raw =>
        {
            ulong length;
            fixed (byte* framePtr = frameBuffer)
            {
                ThrowTransportStatus(
                    NativeMethods.clink_rpc_session_take_frame(
                        raw,
                        (nint)framePtr,
                        (nuint)frameBuffer.Length,
                        out length),
                    "take native RPC handshake");
            }
            transport.Send(frameBuffer.AsSpan(0, checked((int)length)), timeout);
        });
    }

    /// <summary>
    /// Wire version is 5 for `Version5` and 6 otherwise. Checked casts throw `OverflowException`
    /// for negative limits. The physical frame limit is the smaller of the option and the transport
    /// limit: 65536 with a 16384 transport gives 16384. Features are zero for version 5; otherwise
    /// the configured flags are OR'd with 8. `Flags` is 1 only when the handshake is skipped.
    /// </summary>
    private static CLinkNativeRpcSessionOptions CreateNativeOptions(
        ICLinkRpcDuplexTransport transport,
        CLinkRpcOptions options,
        bool sendHandshake)
    {
        var native = default(CLinkNativeRpcSessionOptions);
        ThrowTransportStatus(
            NativeMethods.clink_rpc_session_options_init(ref native),
            "initialize native RPC options");
        native.WireVersion = options.WireMode == CLinkRpcWireMode.Version5 ? 5u : 6u;
        native.MaxPhysicalFrameBytes = checked(
            (uint)Math.Min(options.MaxPhysicalFrameBytes, transport.MaxFrameBytes));
        native.MaxPayloadBytes = checked((uint)options.MaxBufferedMessageBytes);
        native.StreamReceiveWindowItems = checked((uint)options.StreamReceiveWindowItems);
        // The stream receive window is capped by the buffered message limit: a 1048576-byte window
        // with a 262144-byte limit becomes 262144.
        native.StreamReceiveWindowBytes = checked(
            (uint)Math.Min(options.StreamReceiveWindowBytes, options.MaxBufferedMessageBytes));
        native.MaxBufferedStreamItems = checked((uint)options.MaxBufferedStreamItems);
        native.MaxBufferedStreamBytes = checked((uint)options.MaxBufferedStreamBytes);
        native.ReceiveBatchSize = checked((uint)options.ReceiveBatchSize);
        native.BusySpinWaitIterations = checked((uint)options.BusySpinWaitIterations);
        native.TransportTimeoutMs = CLinkTimeout.ToNativeMilliseconds(
            options.CallTimeout,
            nameof(options.CallTimeout));
        native.ProfileId = options.ProfileId;
        native.ProfileVersion = options.ProfileVersion;
        native.Features = options.WireMode == CLinkRpcWireMode.Version5
            ? 0UL
            : (ulong)options.Features | 8UL;
        native.Flags = sendHandshake ? 0UL : 1UL;
        return native;
    }

    /// <summary>
    /// Provider entries and explicit entries are merged by `CLinkRpcMetadataValidation.Merge`, then
    /// the merged list is validated. An empty result returns null, so the call options carry
    /// pointer 0. The caller disposes the returned scope.
    /// </summary>
    private NativeMetadataScope? CreateRequestMetadata(
        uint operationId,
        CLinkRpcOperationKind operationKind,
        IReadOnlyList<CLinkRpcMetadataEntry>? explicitEntries)
    {
        IReadOnlyList<CLinkRpcMetadataEntry>? sessionEntries = null;
        if (requestMetadataProvider is not null)
        {
            // A metadata provider is intentionally synchronous and its returned
            // snapshot is copied below before crossing into native storage.
            var context = new CLinkRpcMetadataProviderContext(operationId, operationKind);
            sessionEntries = requestMetadataProvider(context);
        }
        var merged = CLinkRpcMetadataValidation.Merge(sessionEntries, explicitEntries);
        if (merged.Count == 0)
        {
            return null;
        }
        CLinkRpcMetadataValidation.ValidateList(merged);
        return new NativeMetadataScope(merged);
    }

    private static CLinkRpcOperationKind ToOperationKind(uint methodKind) => methodKind switch
    {
        UnaryMethod => CLinkRpcOperationKind.Unary,
        ServerStreamingMethod => CLinkRpcOperationKind.ServerStreaming,
        ClientStreamingMethod => CLinkRpcOperationKind.ClientStreaming,
        DuplexStreamingMethod => CLinkRpcOperationKind.DuplexStreaming,
        _ => throw new ArgumentOutOfRangeException(nameof(methodKind))
    };

    /// <summary>
    /// A zero entry count returns an empty list without checking the header. Otherwise the header
    /// size must equal the managed struct size, the ABI version must be 1, the count must be within
    /// the maximum, and the entries pointer must be non-null. Each entry then needs lengths within
    /// `int.MaxValue` and a non-null pointer for any non-empty key or value.
    /// </summary>
    private static IReadOnlyList<CLinkRpcMetadataEntry> CopyMetadata(in CLinkNativeRpcMetadata metadata)
    {
        if (metadata.EntryCount == 0)
        {
            return [];
        }
        if ((int)metadata.Size != Marshal.SizeOf<CLinkNativeRpcMetadata>()
            || metadata.AbiVersion != 1
            || metadata.EntryCount > CLinkRpcMetadataValidation.MaxEntries
            || metadata.Entries == 0)
        {
            throw new InvalidDataException("Native CLinkRPC metadata view is malformed.");
        }

        var source = new ReadOnlySpan<CLinkNativeRpcMetadataEntry>(
            (void*)metadata.Entries,
            checked((int)metadata.EntryCount));
        var copied = new CLinkRpcMetadataEntry[source.Length];
        for (int index = 0; index < source.Length; ++index)
        {
            ref readonly var entry = ref source[index];
            if (entry.Key.Length > int.MaxValue
                || entry.Value.Length > int.MaxValue
                || (entry.Key.Length > 0 && entry.Key.Data == 0)
                || (entry.Value.Length > 0 && entry.Value.Data == 0))
            {
                throw new InvalidDataException("Native CLinkRPC metadata entry is malformed.");
            }
            // Keys are decoded as ASCII, so any byte above 127 becomes `?` in the managed string.
            // Values are copied unchanged.
            string key = Encoding.ASCII.GetString(new ReadOnlySpan<byte>(
                (void*)entry.Key.Data,
                checked((int)entry.Key.Length)));
            byte[] value = entry.Value.Length == 0
                ? []
                : new ReadOnlySpan<byte>((void*)entry.Value.Data, checked((int)entry.Value.Length)).ToArray();
            copied[index] = new CLinkRpcMetadataEntry(key, value);
        }
        return copied;
    }

    /// <summary>
    /// Native origin 1..5 and scope 1..3 map to the enum value one lower; anything else becomes
    /// Remote or Call. For example, origin 3 becomes enum value 2. Retry values 0..2 are cast
    /// directly, and others become Unknown. Session-scoped results carry no correlation or
    /// operation id.
    /// </summary>
    private CLinkRpcException CreateRpcException(
        in CLinkNativeRpcResult result,
        uint operationId,
        ulong correlationId)
    {
        int statusCode = result.StatusCode;
        string message = result.Message.Length == 0
            ? string.Empty
            : Encoding.UTF8.GetString(new ReadOnlySpan<byte>(
                (void*)result.Message.Data,
                checked((int)result.Message.Length)));
        var origin = result.Origin is >= 1 and <= 5
            ? (CLinkRpcErrorOrigin)(result.Origin - 1)
            : CLinkRpcErrorOrigin.Remote;
        var scope = result.Scope is >= 1 and <= 3
            ? (CLinkRpcErrorScope)(result.Scope - 1)
            : CLinkRpcErrorScope.Call;
        var retry = result.Retry <= 2
            ? (CLinkRpcRetryHint)result.Retry
            : CLinkRpcRetryHint.Unknown;
        // Applies only when the native result reports a Session origin and the owner loop has
        // recorded a session-scoped terminal error.
        if (origin == CLinkRpcErrorOrigin.Session
            && Volatile.Read(in terminalException) is CLinkRpcException terminal
            && terminal.Scope == CLinkRpcErrorScope.Session)
        {
            // A local owner wakes all pending waiters with the same typed terminal
            // exception. Preserve it, but keep the call/stream context that the
            // native wait request supplied.
            statusCode = terminal.StatusCode;
            message = terminal.RpcMessage;
            origin = terminal.Origin;
            scope = terminal.Scope;
            retry = terminal.RetryHint;
        }
        return new CLinkRpcException(
            statusCode,
            message,
            scope == CLinkRpcErrorScope.Session ? null : correlationId,
            scope == CLinkRpcErrorScope.Session ? null : operationId,
            origin: origin,
            scope: scope,
            retryHint: retry);
    }

    /// <summary>
    /// Disposal throws `ObjectDisposedException`. A recorded terminal error is rethrown as a new
    /// `CLinkRpcException` that copies its fields and keeps the original as the inner exception, so
    /// each caller gets a fresh exception object.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (Volatile.Read(in disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(NativeCLinkRpcSessionEngine));
        }
        var terminal = Volatile.Read(in terminalException);
        if (terminal is not null)
        {
            if (terminal is CLinkRpcException typed)
            {
                throw new CLinkRpcException(
                    typed.StatusCode,
                    typed.RpcMessage,
                    typed.CorrelationId,
                    typed.OperationId,
                    typed,
                    typed.Origin,
                    typed.Scope,
                    typed.RetryHint);
            }
            throw new CLinkRpcException(
                (int)System.Net.HttpStatusCode.ServiceUnavailable,
                terminal.Message,
                origin: CLinkRpcErrorOrigin.Session,
                scope: CLinkRpcErrorScope.Session,
                retryHint: CLinkRpcRetryHint.Reconnect,
                innerException: terminal);
        }
    }

    /// <summary>
    /// Brackets an action with a SafeHandle reference. `retained` is set only when
    /// `DangerousAddRef` succeeds, so a closed handle throws before the action runs and nothing is
    /// released.
    /// </summary>
    private void WithSession(Action<nint> action)
    {
        bool retained = false;
        try
        {
            session.DangerousAddRef(ref retained);
            action(session.DangerousGetHandle());
        }
        finally
        {
            if (retained)
            {
                session.DangerousRelease();
            }
        }
    }

    private T WithSession<T>(Func<nint, T> action)
    {
        bool retained = false;
        try
        {
            session.DangerousAddRef(ref retained);
            return action(session.DangerousGetHandle());
        }
        finally
        {
            if (retained)
            {
                session.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Swallows every exception, including the one from a closed handle. It is used on cancel,
    /// close and teardown paths.
    /// </summary>
    private void WithSessionNoThrow(Func<nint, CLinkStatus> action)
    {
        try { _ = WithSession(action); } catch { }
    }

    /// <summary>
    /// Ok returns. ProtocolFailure becomes a 400 and ChannelClosed a 503, both session-scoped with
    /// a reconnect hint. Any other status becomes an `IOException` that names the operation and the
    /// status.
    /// </summary>
    private static void ThrowTransportStatus(CLinkStatus status, string operation)
    {
        if (status == CLinkStatus.Ok)
        {
            return;
        }
        if (status == CLinkStatus.ProtocolFailure)
        {
            throw new CLinkRpcException(
                (int)System.Net.HttpStatusCode.BadRequest,
                $"Native CLinkRPC protocol validation failed while attempting to {operation}; the frame was malformed or a required feature was not negotiated.",
                origin: CLinkRpcErrorOrigin.Protocol,
                scope: CLinkRpcErrorScope.Session,
                retryHint: CLinkRpcRetryHint.Reconnect);
        }
        if (status == CLinkStatus.ChannelClosed)
        {
            throw new CLinkRpcException(
                (int)System.Net.HttpStatusCode.ServiceUnavailable,
                $"CLink transport closed while attempting to {operation}.",
                origin: CLinkRpcErrorOrigin.Transport,
                scope: CLinkRpcErrorScope.Session,
                retryHint: CLinkRpcRetryHint.Reconnect);
        }
        throw new IOException($"Failed to {operation}. Status={status}.");
    }

    /// <summary>
    /// LimitExceeded reports the payload length as an argument error. UnsupportedWireVersion gives
    /// a streaming-specific message for kinds 2 to 4, and a chunking message for unary calls.
    /// </summary>
    private static void ThrowCallStartStatus(
        CLinkStatus status,
        uint operationId,
        uint methodKind,
        int payloadLength)
    {
        switch (status)
        {
            case CLinkStatus.Ok:
                return;
            case CLinkStatus.LimitExceeded:
                throw new ArgumentOutOfRangeException(
                    "payload",
                    payloadLength,
                    "Payload exceeds negotiated CLinkRPC payload size.");
            case CLinkStatus.UnsupportedWireVersion when methodKind != UnaryMethod:
                throw new InvalidDataException(
                    "CLinkRPC streaming requires version 6 Streaming and StreamCredit features; version 5 is unary-only.");
            case CLinkStatus.UnsupportedWireVersion:
                throw new InvalidOperationException(
                    "CLinkRPC payload chunking was required but was not negotiated.");
            default:
                throw new IOException(
                    $"Failed to start native RPC operation {operationId}. Status={status}.");
        }
    }

    private static void ThrowIfCallStartCancelled(
        uint operationId,
        CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            return;
        }
        throw new CLinkRpcException(
            CLinkRpcStatusCodes.StatusCanceled,
            "CLinkRPC stream call was canceled before publication.",
            operationId: operationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession);
    }

    /// <summary>
    /// Capacity statuses become 429 and Timeout becomes 408, both stream-scoped and retryable on
    /// the same session. ChannelClosed is session-scoped with a reconnect hint. Anything else falls
    /// through to `ThrowTransportStatus`.
    /// </summary>
    private static void ThrowStreamOperationStatus(
        CLinkStatus status,
        uint operationId,
        ulong correlationId,
        string operation)
    {
        switch (status)
        {
            case CLinkStatus.Ok:
                return;
            case CLinkStatus.LimitExceeded or CLinkStatus.ResourceExhausted:
                throw new CLinkRpcException(
                    (int)System.Net.HttpStatusCode.TooManyRequests,
                    $"CLinkRPC stream capacity rejected {operation}.",
                    correlationId,
                    operationId,
                    origin: CLinkRpcErrorOrigin.Local,
                    scope: CLinkRpcErrorScope.Stream,
                    retryHint: CLinkRpcRetryHint.SameSession);
            case CLinkStatus.Timeout:
                throw new CLinkRpcException(
                    (int)System.Net.HttpStatusCode.RequestTimeout,
                    $"CLinkRPC stream timed out while attempting to {operation}.",
                    correlationId,
                    operationId,
                    origin: CLinkRpcErrorOrigin.Local,
                    scope: CLinkRpcErrorScope.Stream,
                    retryHint: CLinkRpcRetryHint.SameSession);
            case CLinkStatus.ChannelClosed:
                throw new CLinkRpcException(
                    (int)System.Net.HttpStatusCode.ServiceUnavailable,
                    $"CLinkRPC transport closed while attempting to {operation}.",
                    correlationId,
                    operationId,
                    origin: CLinkRpcErrorOrigin.Transport,
                    scope: CLinkRpcErrorScope.Session,
                    retryHint: CLinkRpcRetryHint.Reconnect);
            default:
                ThrowTransportStatus(status, operation);
                return;
        }
    }

    /// <summary>
    /// Keeps the status code of a `CLinkRpcException` and uses 500 for any other exception. The
    /// message and inner exception are kept, and the fault is always reported as local and
    /// stream-scoped.
    /// </summary>
    private static CLinkRpcException ToHandlerException(Exception exception, uint operationId)
    {
        return new CLinkRpcException(
            exception is CLinkRpcException typed ? typed.StatusCode : (int)System.Net.HttpStatusCode.InternalServerError,
            exception.Message,
            operationId: operationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession,
            innerException: exception);
    }

    /// <summary>
    /// One object serves as both reader and writer for a server-side call. Its metadata getters
    /// return empty lists because the server only sets metadata. `Dispose` only clears the buffered
    /// item; the worker in `HandleStreamEvent` closes the call.
    /// </summary>
    private sealed class NativeServerStreams : ICLinkRpcNativeReadStream, ICLinkRpcNativeServerStreamWriter
    {
        private readonly NativeServerCall call;
        private readonly TimeSpan timeout;
        private readonly uint operationId;
        private byte[] current = [];

        public NativeServerStreams(NativeServerCall call, TimeSpan timeout, uint operationId)
        {
            this.call = call;
            this.timeout = timeout;
            this.operationId = operationId;
        }

        public ReadOnlySpan<byte> Current => current;

        public IReadOnlyList<CLinkRpcMetadataEntry> ResponseMetadata => [];

        public IReadOnlyList<CLinkRpcMetadataEntry> Trailers => [];

        public void SetResponseMetadata(IReadOnlyList<CLinkRpcMetadataEntry> entries) =>
            call.SetResponseMetadata(entries);

        public void SetTrailers(IReadOnlyList<CLinkRpcMetadataEntry> entries) =>
            call.SetTrailers(entries);

        public bool MoveNext(CancellationToken cancellationToken)
        {
            // The token is checked only before each read or write. `TryRead` returns `false` once
            // the client has completed its request stream.
            ThrowIfCancelled(cancellationToken);
            if (!call.TryRead(timeout, out var payload))
            {
                current = [];
                return false;
            }
            current = payload;
            return true;
        }

        public void Write(scoped ReadOnlySpan<byte> payload, CancellationToken cancellationToken)
        {
            ThrowIfCancelled(cancellationToken);
            call.Write(payload, timeout);
        }

        public void Complete(CancellationToken cancellationToken)
        {
            ThrowIfCancelled(cancellationToken);
            call.Complete(
                (int)System.Net.HttpStatusCode.OK,
                timeout);
        }

        public void Fault(CLinkRpcException exception) => call.Fail(exception, timeout);

        public void Dispose(bool sendCancel) => current = [];

        private void ThrowIfCancelled(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new CLinkRpcException(
                    CLinkRpcStatusCodes.StatusCanceled,
                    "CLinkRPC server stream operation was canceled.",
                    operationId: operationId,
                    origin: CLinkRpcErrorOrigin.Local,
                    scope: CLinkRpcErrorScope.Stream,
                    retryHint: CLinkRpcRetryHint.SameSession);
            }
        }
    }

    /// <summary>
    /// The stream handler receives a copied initial payload and copied request metadata. The native
    /// lease for the initial payload has already been released when it runs.
    /// </summary>
    internal delegate void NativeStreamHandler(
        NativeServerCall call,
        byte[] initialPayload,
        IReadOnlyList<CLinkRpcMetadataEntry> requestMetadata,
        CancellationToken cancellationToken);

    /// <summary>
    /// Layout in one block: header, then the entry array, then the key and value bytes packed in
    /// entry order. For example, two entries with keys of 1 and 2 characters and values of 3 and 0
    /// bytes need 6 data bytes after the header and two entry slots.
    /// </summary>
    private sealed class NativeMetadataScope : IDisposable
    {
        private void* allocation;

        public NativeMetadataScope(IReadOnlyList<CLinkRpcMetadataEntry> entries)
        {
            // One allocation keeps the C ABI's borrowed metadata pointers valid for the
            // complete request/response staging call and cannot leak a managed byte[].
            nuint headerBytes = (nuint)sizeof(CLinkNativeRpcMetadata);
            nuint entryBytes = (nuint)(entries.Count * sizeof(CLinkNativeRpcMetadataEntry));
            nuint dataBytes = 0;
            for (int index = 0; index < entries.Count; ++index)
            {
                dataBytes = checked(
                    dataBytes
                    + (nuint)entries[index].Key.Length
                    + (nuint)entries[index].Value.Length);
            }
            allocation = NativeMemory.Alloc(checked(headerBytes + entryBytes + dataBytes));
            if (allocation == null)
            {
                throw new OutOfMemoryException("Failed to allocate native CLinkRPC metadata view.");
            }
            // The whole block is zeroed before the header, entries and bytes are written over it.
            NativeMemory.Clear(allocation, checked(headerBytes + entryBytes + dataBytes));
            var metadata = (CLinkNativeRpcMetadata*)allocation;
            *metadata = CLinkNativeRpcMetadata.Create();
            var nativeEntries = (CLinkNativeRpcMetadataEntry*)((nuint)allocation + headerBytes);
            var data = (byte*)((nuint)allocation + headerBytes + entryBytes);
            metadata->Entries = (nint)nativeEntries;
            metadata->EntryCount = checked((uint)entries.Count);
            for (int index = 0; index < entries.Count; ++index)
            {
                var source = entries[index];
                byte* key = data;
                for (int offset = 0; offset < source.Key.Length; ++offset)
                {
                    // Each key character is narrowed to one byte with a checked cast, so a
                    // character above 255 throws `OverflowException`.
                    key[offset] = checked((byte)source.Key[offset]);
                }
                data += source.Key.Length;
                byte* value = data;
                source.Value.Span.CopyTo(new Span<byte>(value, source.Value.Length));
                data += source.Value.Length;
                nativeEntries[index].Key = new CLinkNativeRpcBytes
                {
                    Data = (nint)key,
                    Length = (nuint)source.Key.Length
                };
                nativeEntries[index].Value = new CLinkNativeRpcBytes
                {
                    Data = (nint)value,
                    Length = (nuint)source.Value.Length
                };
            }
        }

        public nint Pointer => (nint)allocation;

        /// <summary>
        /// Nulls the pointer before freeing, so a second `Dispose` does nothing.
        /// </summary>
        public void Dispose()
        {
            var pointer = allocation;
            allocation = null;
            if (pointer != null)
            {
                NativeMemory.Free(pointer);
            }
        }
    }

    /// <summary>
    /// A fixed set of background threads shares one bounded queue guarded by its monitor.
    /// `TrySubmit` never blocks waiting for space; it returns `false` when the queue is full. The
    /// worker threads never exit.
    /// </summary>
    private sealed class NativeHandlerExecutor
    {
        private readonly Queue<Action> queue;
        private readonly int capacity;

        public NativeHandlerExecutor(int workerCount, int capacity)
        {
            this.capacity = capacity;
            queue = new Queue<Action>(capacity);
            for (int index = 0; index < workerCount; ++index)
            {
                new Thread(WorkerLoop)
                {
                    IsBackground = true,
                    Name = $"CLinkRPC Handler {index}"
                }.Start();
            }
        }

        public bool TrySubmit(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            lock (queue)
            {
                if (queue.Count >= capacity)
                {
                    return false;
                }
                queue.Enqueue(action);
                // One pulse per queued item wakes one waiting worker.
                Monitor.Pulse(queue);
                return true;
            }
        }

        private void WorkerLoop()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    // Rechecking the count in a loop puts a woken worker back to waiting if
                    // another worker already took the item.
                    while (queue.Count == 0)
                    {
                        Monitor.Wait(queue);
                    }
                    action = queue.Dequeue();
                }
                try
                {
                    action();
                }
                catch
                {
                    // The unary path owns its response boundary. A malformed post-response
                    // throw must not kill the shared executor.
                }
            }
        }
    }

    /// <summary>
    /// `Route` and `MaxResponseBytes` apply to every handler kind. Exactly one handler field is set
    /// by the registration method that built the record.
    /// </summary>
    private readonly record struct UnaryRegistration(
        CLinkRpcHandler? Handler,
        CLinkRpcOwnedHandler? OwnedHandler,
        CLinkRpcOwnedFullMetadataHandler? OwnedFullMetadataHandler,
        CLinkRpcMetadataHandler? MetadataHandler,
        CLinkRpcFullMetadataHandler? FullMetadataHandler,
        CLinkRpcHandlerRoute Route,
        int MaxResponseBytes);

    /// <summary>
    /// `MethodKind` must equal the kind on the incoming event, or `HandleStreamEvent` answers with
    /// 404.
    /// </summary>
    private readonly record struct StreamRegistration(
        uint MethodKind,
        NativeStreamHandler Handler);
}
