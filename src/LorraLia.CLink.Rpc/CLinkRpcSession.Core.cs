/*
 * Implements one end of a CLinkRPC session. The constructor sends the local handshake, then polls
 * until the peer's handshake arrives. After that it registers the unary and stream handlers and
 * starts a reader worker that runs RunOwnerLoop. Each pass of the owner loop sends the commands
 * that callers queued, sends the queued stream cancellations and dispatches a batch of received
 * frames, backing off with SpinOrYield when a pass does nothing. Unary callers claim one of 256
 * pending slots, whose index and generation make up the correlation id. Stream ids carry the top
 * bit and index 65536-slot state arrays. Removing a stream leaves a tombstone, so its late frames
 * are ignored for a quarantine period instead of stopping the session.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// One end of an RPC session over a duplex transport. Both ends finish the handshake in the
/// constructor; then one owner thread (the reader worker) sends queued commands and receives
/// frames, while callers wait on their pending slots.
/// </summary>
public sealed partial class CLinkRpcSession : IDisposable
{
    /// <summary>
    /// The pending slot's generation sits above its 32-bit index in a unary correlation id.
    /// </summary>
    private const int PendingCorrelationGenerationShift = 32;
    /// <summary>
    /// Bounds the number of concurrent unary calls. ClaimPendingCall throws ResourceExhausted when
    /// all slots are taken.
    /// </summary>
    private const int PendingCallCount = 256;
    private const int LocalPayloadBufferBytes = 1024;
    private const int CommandQueueCapacity = 256;
    private const int StreamCancellationQueueCapacity = 256;
    /// <summary>
    /// Every stream state array is indexed through GetStreamSlotIndex of the correlation id. A
    /// stream whose slot is already occupied is refused with a slot-exhausted error.
    /// </summary>
    private const int StreamSlotCount = 65536;
    /// <summary>
    /// Responses and errors whose correlation id carries this bit go to stream state. All others
    /// are matched against the pending unary slots.
    /// </summary>
    private const ulong StreamCorrelationFlag = 0x8000000000000000UL;

    private readonly ICLinkRpcDuplexTransport transport;
    private readonly CLinkRpcOptions options;
    private readonly bool ownsTransport;
    /// <summary>
    /// Taken by SendFrame and also by PublishClientStream around its own SendFrame call. Monitor
    /// locks are reentrant, so that nesting works.
    /// </summary>
    private readonly object logicalSendGate = new();
    /// <summary>
    /// StopSession cancels it. Its token is the one unary handlers receive, and it is also the
    /// fallback token for server stream handlers.
    /// </summary>
    private readonly CancellationTokenSource disposeCts = new();
    private readonly PendingCall[] pendingCalls = new PendingCall[PendingCallCount];
    private readonly SessionCommandQueue commandQueue = new(CommandQueueCapacity, LocalPayloadBufferBytes);
    private readonly StreamCancellationQueue streamCancellationQueue = new(StreamCancellationQueueCapacity);
    private readonly SessionFrameSink frameSink;
    private readonly Dictionary<uint, UnaryHandler> unaryHandlers = new();
    private readonly Dictionary<uint, StreamHandler> streamHandlers = new();
    private readonly Dictionary<PayloadAssemblyKey, PayloadAssembly> payloadAssemblies = new();
    /// <summary>
    /// Keyed by correlation id. RecordStreamTombstone writes entries that expire after
    /// PendingAbandonQuarantine, and TryIgnoreStreamTombstone reads them.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, StreamTombstone> streamTombstones = new();
    private readonly InboundStreamState?[] inboundStreams = new InboundStreamState?[StreamSlotCount];
    private readonly OutboundStreamState?[] outboundStreams = new OutboundStreamState?[StreamSlotCount];
    private readonly StreamUnaryResponseState?[] streamUnaryResponses = new StreamUnaryResponseState?[StreamSlotCount];
    private readonly StreamCallLifetime?[] clientStreamLifetimes = new StreamCallLifetime?[StreamSlotCount];
    private readonly CancellationTokenSource?[] serverStreamCancellations = new CancellationTokenSource?[StreamSlotCount];
    private readonly StreamBufferBudget streamBufferBudget;
    private readonly int streamReceiveWindowBytes;
    /// <summary>
    /// Allocated only for transports that do not poll. A polling transport delivers frames through
    /// frameSink instead, and this stays null.
    /// </summary>
    private readonly byte[]? receiveBuffer;
    private readonly ICLinkRpcReaderWorker readerWorker;
    private long nextStreamCorrelationId;
    private int nextPendingCall;
    private int disposed;
    private int stopRequested;
    private int transportDisposed;
    /// <summary>
    /// Recorded by RunOwnerLoop on its own thread and handed to the worker through the delegate
    /// passed to CLinkRpcReaderWorker.Create.
    /// </summary>
    private int readerThreadId;
    /// <summary>
    /// Zero until the peer's handshake is recorded. HandleFrame uses that zero to treat the first
    /// frame as the handshake, and CompleteHandshake polls it.
    /// </summary>
    private int peerMaxFrameBytes;
    private int peerMaxPayloadBytes;
    private CLinkRpcException? terminalException;
    /// <summary>
    /// When this is set, DrainStreamCancellations stops the whole session with it after sending
    /// what the queue holds.
    /// </summary>
    private CLinkRpcException? streamCancellationOverflow;

    /// <summary>
    /// The calling end: it serves no handlers.
    /// </summary>
    public CLinkRpcSession(ICLinkRpcDuplexTransport transport, CLinkRpcOptions options, bool ownsTransport = false)
        : this(transport, options, ownsTransport, [], [])
    {
    }

    /// <summary>
    /// The serving end: it owns its transport and serves the given handlers.
    /// </summary>
    public CLinkRpcSession(
        ICLinkRpcDuplexTransport transport,
        CLinkRpcOptions options,
        IReadOnlyList<CLinkRpcHandlerRegistration> handlers,
        IReadOnlyList<CLinkRpcStreamHandlerRegistration> streams)
        : this(transport, options, true, handlers, streams)
    {
    }

    private CLinkRpcSession(
        ICLinkRpcDuplexTransport transport,
        CLinkRpcOptions options,
        bool ownsTransport,
        IReadOnlyList<CLinkRpcHandlerRegistration> handlers,
        IReadOnlyList<CLinkRpcStreamHandlerRegistration> streams)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.ownsTransport = ownsTransport;
        frameSink = new SessionFrameSink(this);
        // The per-stream receive window never exceeds the buffered message limit. For example, a 1
        // MiB window with a 256 KiB limit grants 256 KiB.
        streamReceiveWindowBytes = Math.Min(options.StreamReceiveWindowBytes, options.MaxBufferedMessageBytes);
        streamBufferBudget = new StreamBufferBudget(options.MaxBufferedStreamItems, options.MaxBufferedStreamBytes);
        if (transport is not ICLinkRpcPollingTransport)
        {
            // A single buffer sized to the transport's largest frame is reused for every receive.
            receiveBuffer = new byte[transport.MaxFrameBytes];
        }

        // Converts the quarantine to stopwatch ticks once, and every pending slot gets that same
        // value.
        var quarantineTicks = ToStopwatchTicks(options.PendingAbandonQuarantine);
        for (var index = 0; index < pendingCalls.Length; index++)
        {
            pendingCalls[index] = new PendingCall(index, LocalPayloadBufferBytes, quarantineTicks);
        }

        try
        {
            // The handshake completes before handlers are registered and before the worker starts,
            // so the constructing thread receives the peer's handshake itself.
            CompleteHandshake();
            foreach (var handler in handlers)
            {
                // Only one of Handler and OwnedHandler is set, and the other passes through as
                // null. InvokeUnaryHandler checks OwnedHandler first. A duplicate operation id
                // makes Add throw, which fails construction.
                unaryHandlers.Add(handler.OperationId, new UnaryHandler(
                    handler.Handler!,
                    handler.OwnedHandler!,
                    handler.Route,
                    ResolveResponseLimit(handler.MaxResponseBytes)));
            }

            foreach (var stream in streams)
            {
                // A duplicate stream operation id also throws. Only the delegate that matches Kind
                // is used later, when the stream opens.
                streamHandlers.Add(stream.OperationId, new StreamHandler(
                    stream.Kind,
                    stream.ServerStreaming!,
                    stream.ClientStreaming!,
                    stream.DuplexStreaming!,
                    ResolveResponseLimit(stream.MaxResponseBytes)));
            }

            readerWorker = CLinkRpcReaderWorker.Create(
                RunOwnerLoop,
                () => Volatile.Read(ref readerThreadId),
                options.ReaderThreadProcessorIndex);
            readerWorker.Start();
        }
        catch
        {
            // Any failure during construction disposes the transport, but only when this session
            // owns it.
            DisposeTransport();
            throw;
        }
    }

    public CLinkRpcResponse Call(
        uint operationId,
        ReadOnlySpan<byte> payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ValidateOutboundPayload(payload);
        // The generation is read right after claiming, and every later step on the slot passes it.
        // That lets a completion from an earlier use of the slot be told apart.
        var pending = ClaimPendingCall(operationId);
        var generation = pending.Generation;
        // When the queue is full, the slot is completed with ResourceExhausted. The caller still
        // takes the normal wait and result path, which ends at once.
        if (!commandQueue.TryEnqueueCall(pending, generation, operationId, payload))
        {
            pending.TryCompleteException(generation, CreateSessionException(CLinkRpcStatusCodes.StatusResourceExhausted, "CLinkRPC command queue is full."));
        }

        bool completed;
        try
        {
            // Wait reports a timeout as false and a cancellation by throwing. Both paths abandon
            // the slot before throwing to the caller.
            completed = pending.Wait(generation, timeout, cancellationToken, options);
        }
        catch (OperationCanceledException ex)
        {
            AbandonPendingCall(pending, generation);
            throw new CLinkRpcException(CLinkRpcStatusCodes.StatusCanceled, "CLinkRPC call was canceled.", pending.CorrelationId, operationId, ex);
        }

        if (!completed)
        {
            AbandonPendingCall(pending, generation);
            throw new CLinkRpcException(CLinkRpcStatusCodes.StatusTimeout, $"CLinkRPC call timed out after {timeout}.", null, operationId);
        }

        try
        {
            // The result comes from the slot's pooled storage. If reading it fails, the slot is
            // released here, because no response will exist to release it.
            return pending.GetPooledResult(this, generation);
        }
        catch
        {
            pending.ReleaseCompleted(generation, this);
            throw;
        }
    }

    public void SendGoodbye(string reason, TimeSpan timeout)
    {
        ThrowIfStopped();
        var ack = new CommandAck();
        // Goodbye travels as a technical command with operation id 0 and the UTF-8 reason as its
        // payload.
        if (!commandQueue.TryEnqueueTechnicalCall(0, Encoding.UTF8.GetBytes(reason), ack))
        {
            throw CreateSessionException(CLinkRpcStatusCodes.StatusResourceExhausted, "CLinkRPC command queue is full.");
        }

        try
        {
            // Waits for the owner loop to send the frame. On a timeout or failure the ack is
            // cancelled, so TryBeginExecution later skips the command.
            ack.Wait(timeout, CancellationToken.None, options, this);
        }
        catch
        {
            ack.TryCancel();
            throw;
        }
    }

    public void Dispose()
    {
        // Only the first Dispose does the work. Later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Stopping first fails every waiting caller and ends the owner loop. The worker then gets
        // ReaderStopTimeout to finish before the transport is disposed.
        StopSession(CreateSessionException(CLinkRpcStatusCodes.StatusUnavailable, "CLinkRPC session was disposed."), failPending: true);
        readerWorker.Stop(ReaderStopTimeout);
        DisposeTransport();
    }

    public CLinkRpcServerStreamingCall StartServerStreamingCall(
        uint operationId,
        ReadOnlySpan<byte> payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ValidateOutboundPayload(payload);
        var correlationId = ClaimStreamCorrelationId();
        // The inbound state is registered before the open is sent, so the first items from the
        // peer find their slot.
        var inbound = AddClientInboundStream(correlationId, operationId);
        StartClientStream(correlationId, operationId, timeout, cancellationToken, payload, inbound, requests: false);
        return new CLinkRpcServerStreamingCall(new CLinkRpcResponseStream(inbound));
    }

    public CLinkRpcClientStreamingCall StartClientStreamingCall(
        uint operationId,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        var correlationId = ClaimStreamCorrelationId();
        // The single response is registered before the open. If the start fails, StartClientStream
        // removes it again.
        var response = new StreamUnaryResponseState(this, correlationId, operationId);
        if (!TryAddStreamUnaryResponse(response))
        {
            throw CreateStreamSlotExhaustedException(correlationId, operationId);
        }

        // There is no inbound stream here: a client-streaming call has a request side and a single
        // response.
        var outbound = StartClientStream(correlationId, operationId, timeout, cancellationToken, ReadOnlySpan<byte>.Empty, null, requests: true);
        return new CLinkRpcClientStreamingCall(new CLinkRpcRequestStream(this, outbound!), response);
    }

    public CLinkRpcDuplexStreamingCall StartDuplexStreamingCall(
        uint operationId,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        var correlationId = ClaimStreamCorrelationId();
        var inbound = AddClientInboundStream(correlationId, operationId);
        // A duplex call registers both sides: the inbound state first, then the outbound state
        // inside StartClientStream.
        var outbound = StartClientStream(correlationId, operationId, timeout, cancellationToken, ReadOnlySpan<byte>.Empty, inbound, requests: true);
        return new CLinkRpcDuplexStreamingCall(
            new CLinkRpcRequestStream(this, outbound!),
            new CLinkRpcResponseStream(inbound));
    }

    /// <summary>
    /// Puts the generation in the upper 32 bits and the slot index in the lower 32. Index 5 with
    /// generation 3 gives 0x0000_0003_0000_0005, and TryMatchPendingCall recovers the index by
    /// truncating to uint.
    /// </summary>
    internal static ulong BuildCorrelationId(int index, int generation) =>
        ((ulong)(uint)generation << PendingCorrelationGenerationShift) | (uint)index;

    internal static long CreateDeadline(TimeSpan timeout)
    {
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            // long.MaxValue is the deadline that never expires, because IsExpired treats it
            // specially.
            return long.MaxValue;
        }

        // Any negative timeout other than Infinite counts as zero and expires at once. A sum past
        // long.MaxValue saturates to the never-expiring value.
        var ticks = ToStopwatchTicks(timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
        var now = Stopwatch.GetTimestamp();
        return ticks > long.MaxValue - now ? long.MaxValue : now + ticks;
    }

    internal static bool IsExpired(long deadline) =>
        deadline != long.MaxValue && Stopwatch.GetTimestamp() >= deadline;

    /// <summary>
    /// Scales TimeSpan ticks (10 million per second) to Stopwatch ticks. With a 1 GHz Stopwatch, 1
    /// ms (10,000 ticks) becomes 1,000,000. Math.Min caps the double before the cast.
    /// </summary>
    internal static long ToStopwatchTicks(TimeSpan value) =>
        (long)Math.Min(value.Ticks * ((double)Stopwatch.Frequency / TimeSpan.TicksPerSecond), long.MaxValue);

    /// <summary>
    /// Spins first, then yields, then sleeps a millisecond, so an idle wait or owner loop backs
    /// off instead of holding a core.
    /// </summary>
    internal static void SpinOrYield(ref int spin, CLinkRpcOptions options)
    {
        // The first 16 calls spin, the next 16 yield, and every later call sleeps 1 ms. Callers
        // reset spin to 0 after useful work to start over. A BusySpinWaitIterations below 1 still
        // spins once.
        if (spin < 16)
        {
            Thread.SpinWait(Math.Max(1, options.BusySpinWaitIterations));
        }
        else if (spin < 32)
        {
            Thread.Yield();
        }
        else
        {
            Thread.Sleep(1);
        }

        // The counter is capped so that a long idle period cannot wrap it back into the spinning
        // phase.
        if (spin < int.MaxValue)
        {
            spin++;
        }
    }

    /// <summary>
    /// The shared pool may hand back a larger array, so callers slice it to the length they need.
    /// </summary>
    internal byte[] RentResponseBuffer(int length) => ArrayPool<byte>.Shared.Rent(length);

    internal void ReturnResponseBuffer(byte[] buffer) => ArrayPool<byte>.Shared.Return(buffer);

    internal void ReturnPooledResponse(object pending, int generation) =>
        ((PendingCall)pending).ReleaseCompleted(generation, this);

    /// <summary>
    /// If no terminal reason has been recorded yet, a generic unavailable exception is returned.
    /// </summary>
    internal CLinkRpcException GetTerminalException() =>
        Volatile.Read(ref terminalException) ?? CreateSessionException(CLinkRpcStatusCodes.StatusUnavailable, "CLinkRPC session is stopped.");

    internal CLinkRpcException CreateStreamProtocolException(CLinkRpcFrameHeader header, string message) =>
        CLinkRpcProtocol.CreateProtocolException(header, message);

    private void CompleteHandshake()
    {
        // Advertises the smaller of the transport's frame limit and the option's frame limit. A
        // null timeout makes SendPhysicalFrame use CallTimeout.
        SendPhysicalFrame(
            CLinkRpcFrameKind.Handshake,
            0,
            0,
            CLinkRpcProtocol.CreateHandshakePayload(options, Math.Min(transport.MaxFrameBytes, options.MaxPhysicalFrameBytes)),
            timeout: null);
        // CallTimeout bounds the whole wait for the peer's handshake. An infinite CallTimeout
        // waits forever.
        var deadline = CreateDeadline(options.CallTimeout);
        var spin = 0;
        // HandleFrame takes the first frame as the peer's handshake and records its limits.
        while (Volatile.Read(ref peerMaxFrameBytes) == 0)
        {
            // After a received frame the loop retries at once. Only an empty poll leads to
            // backoff.
            if (TryReceiveFrame())
            {
                continue;
            }

            if (IsExpired(deadline))
            {
                throw new CLinkRpcException(
                    CLinkRpcStatusCodes.StatusTimeout,
                    "CLinkRPC handshake timed out.",
                    origin: CLinkRpcErrorOrigin.Transport,
                    scope: CLinkRpcErrorScope.Session,
                    retryHint: CLinkRpcRetryHint.Reconnect);
            }

            SpinOrYield(ref spin, options);
        }
    }

    /// <summary>
    /// A negative limit such as UseSessionResponseLimit resolves to the outbound payload limit.
    /// Because registration follows the handshake, that limit already includes the peer's
    /// advertised payload limit.
    /// </summary>
    private int ResolveResponseLimit(int maxResponseBytes) =>
        maxResponseBytes < 0 ? GetMaxOutboundPayloadBytes() : maxResponseBytes;

    private int GetMaxOutboundFrameBytes()
    {
        var max = Math.Min(transport.MaxFrameBytes, options.MaxPhysicalFrameBytes);
        // Before the handshake the peer limit is zero and is ignored, so the local limits alone
        // apply.
        return peerMaxFrameBytes > 0 ? Math.Min(max, peerMaxFrameBytes) : max;
    }

    /// <summary>
    /// The outbound payload limit is the local buffered message limit, lowered to the peer's
    /// advertised payload limit once that is known.
    /// </summary>
    private int GetMaxOutboundPayloadBytes() =>
        peerMaxPayloadBytes > 0 ? Math.Min(options.MaxBufferedMessageBytes, peerMaxPayloadBytes) : options.MaxBufferedMessageBytes;

    private bool IsStopRequested() => Volatile.Read(ref stopRequested) != 0;

    private void ThrowIfStopped()
    {
        if (IsStopRequested())
        {
            throw GetTerminalException();
        }
    }

    private static CLinkRpcException CreateSessionException(int statusCode, string message, Exception? innerException = null) =>
        new(statusCode, message, innerException: innerException,
            origin: CLinkRpcErrorOrigin.Session,
            scope: CLinkRpcErrorScope.Session,
            retryHint: CLinkRpcRetryHint.Reconnect);

    private PendingCall ClaimPendingCall(uint operationId)
    {
        // The start index rotates, so successive calls begin their search at different slots. The
        // uint casts keep the modulo non-negative after the counter wraps past int.MaxValue.
        var start = Interlocked.Increment(ref nextPendingCall);
        for (var offset = 0; offset < pendingCalls.Length; offset++)
        {
            var pending = pendingCalls[(int)((uint)(start + offset) % (uint)pendingCalls.Length)];
            if (pending.TryClaim(operationId))
            {
                return pending;
            }
        }

        // All 256 slots are still waiting or in quarantine.
        throw new CLinkRpcException(CLinkRpcStatusCodes.StatusResourceExhausted, "CLinkRPC has no free pending call slot.", operationId: operationId);
    }

    private void AbandonPendingCall(PendingCall pending, int generation)
    {
        // A completion that won the race is released here, since nobody reads it.
        if (!pending.TryCancel(generation))
        {
            pending.ReleaseCompletedOrCompleting(generation, options, this);
        }
    }

    /// <summary>
    /// Stops the session once: the first reason is kept, waiting calls and streams fail with it,
    /// and the owner loop ends.
    /// </summary>
    private void StopSession(CLinkRpcException exception, bool failPending)
    {
        // The first caller wins the CompareExchange. Later calls return with no effect, so every
        // waiter sees the first reason.
        if (Interlocked.CompareExchange(ref terminalException, exception, null) is not null)
        {
            return;
        }

        Volatile.Write(ref stopRequested, 1);
        // Cancelling disposeCts signals every running unary handler through the token it received.
        disposeCts.Cancel();
        if (failPending)
        {
            // With failPending false, unary waiters are left to their own timeouts, while streams
            // fail either way.
            foreach (var pending in pendingCalls)
            {
                pending.TryCompleteTerminal(exception);
            }
        }

        FailAllStreams(exception);
    }

    private void DisposeTransport()
    {
        if (ownsTransport && Interlocked.Exchange(ref transportDisposed, 1) == 0)
        {
            transport.Dispose();
        }
    }

    private void RunOwnerLoop(CancellationToken cancellationToken)
    {
        Volatile.Write(ref readerThreadId, Environment.CurrentManagedThreadId);
        var spin = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested && !IsStopRequested())
            {
                // One pass handles up to 256 commands, every queued cancellation, then up to
                // ReceiveBatchSize frames. Any work resets the backoff.
                var worked = DrainCommands();
                worked |= DrainStreamCancellations();
                worked |= ReceiveFrames();
                if (worked)
                {
                    spin = 0;
                }
                else
                {
                    SpinOrYield(ref spin, options);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the session, including a protocol exception thrown while handling
            // a frame. An exception that is not a CLinkRpcException is wrapped as a transport
            // failure.
            StopSession(ex as CLinkRpcException ?? new CLinkRpcException(
                CLinkRpcStatusCodes.StatusUnavailable,
                $"CLinkRPC transport failed: {ex.Message}",
                innerException: ex,
                origin: CLinkRpcErrorOrigin.Transport,
                scope: CLinkRpcErrorScope.Session,
                retryHint: CLinkRpcRetryHint.Reconnect), failPending: true);
        }
        finally
        {
            // Payloads that are only partly received are disposed when the loop ends, whatever the
            // reason.
            foreach (var assembly in payloadAssemblies.Values)
            {
                assembly.Dispose();
            }

            payloadAssemblies.Clear();
            // A session stopped by its peer releases its connection at once.
            if (IsStopRequested())
            {
                DisposeTransport();
            }
        }
    }

    private bool DrainCommands()
    {
        var worked = false;
        // The pass is bounded by the queue capacity, so a steady flow of commands cannot starve
        // receiving.
        for (var count = 0; count < CommandQueueCapacity && commandQueue.TryDequeue(out var slot, out var sequence); count++)
        {
            try
            {
                ExecuteCommand(slot);
            }
            finally
            {
                // The slot is released even when the command throws, so the exception reaches
                // RunOwnerLoop without holding a queue slot.
                commandQueue.Release(sequence);
            }

            worked = true;
        }

        return worked;
    }

    private void ExecuteCommand(SessionCommandSlot slot)
    {
        switch (slot.Kind)
        {
            case SessionCommandKind.Call:
                var pending = slot.Pending!;
                // A call that has already timed out, been cancelled or been completed for this
                // generation is not sent.
                if (!pending.IsWaiting(slot.Generation))
                {
                    return;
                }

                try
                {
                    SendFrame(CLinkRpcFrameKind.Request, pending.CorrelationId, slot.OperationId, slot.Payload, timeout: null);
                }
                catch (Exception ex)
                {
                    // A failed send fails only this call, and the session keeps running.
                    pending.TryCompleteException(slot.Generation, CreateSessionException(CLinkRpcStatusCodes.StatusUnavailable, $"CLinkRPC request send failed: {ex.Message}", ex));
                }

                return;
            case SessionCommandKind.TechnicalCall:
                if (!slot.Ack!.TryBeginExecution())
                {
                    return;
                }

                try
                {
                    SendFrame(CLinkRpcFrameKind.Goodbye, 0, slot.OperationId, slot.Payload, timeout: null);
                    slot.Ack.Complete();
                }
                catch (Exception ex)
                {
                    // The ack reports the send error, and the session is still stopped below.
                    slot.Ack.Complete(ex);
                }

                // Having said goodbye, this end sends nothing more.
                StopSession(CreateSessionException(CLinkRpcStatusCodes.StatusUnavailable, "CLinkRPC session said goodbye."), failPending: true);
                return;
            case SessionCommandKind.UnaryHandlerResponse:
                // A response queued from a thread-pool handler is sent here, on the owner thread.
                SendFrame(CLinkRpcFrameKind.Response, slot.CorrelationId, slot.OperationId, slot.Payload, timeout: null);
                return;
            case SessionCommandKind.UnaryHandlerError:
                // The error payload is built here, on the owner thread, from the handler's
                // exception.
                SendFrame(CLinkRpcFrameKind.Error, slot.CorrelationId, slot.OperationId, CreateHandlerErrorPayload(slot.Exception!, slot.CorrelationId, slot.OperationId), timeout: null);
                return;
        }
    }

    private bool DrainStreamCancellations()
    {
        var worked = false;
        // Unlike commands, cancellations are drained with no limit per pass.
        while (streamCancellationQueue.TryDequeue(out var slot, out var sequence))
        {
            try
            {
                SendFrame(
                    CLinkRpcFrameKind.StreamCancel,
                    slot.CorrelationId,
                    slot.OperationId,
                    CLinkRpcProtocol.CreateErrorPayload(slot.StatusCode, slot.Message),
                    timeout: null);
            }
            finally
            {
                streamCancellationQueue.Release(sequence);
            }

            worked = true;
        }

        // Checked after draining, so cancellations already queued still go out before the session
        // stops.
        if (Volatile.Read(ref streamCancellationOverflow) is { } overflow)
        {
            StopSession(overflow, failPending: true);
        }

        return worked;
    }

    private bool ReceiveFrames()
    {
        // A ReceiveBatchSize below 1 still receives one frame per pass.
        for (var count = 0; count < Math.Max(1, options.ReceiveBatchSize); count++)
        {
            if (IsStopRequested() || !TryReceiveFrame())
            {
                // The pass counts as work when at least one frame arrived before the stop or the
                // empty poll.
                return count > 0;
            }
        }

        return true;
    }

    private bool TryReceiveFrame()
    {
        if (transport is ICLinkRpcPollingTransport polling)
        {
            // The polling transport hands frames to frameSink itself. Its result tells whether one
            // was delivered.
            return polling.TryReceive(frameSink, out _);
        }

        try
        {
            if (transport is ICLinkRpcBufferedTransport buffered)
            {
                // Each receive waits at most 1 ms. The TimeoutException it throws is read as no
                // frame, so the loop can get back to commands.
                HandleFrame(receiveBuffer.AsSpan(0, buffered.Receive(receiveBuffer, TimeSpan.FromMilliseconds(1))));
            }
            else
            {
                HandleFrame(transport.Receive(TimeSpan.FromMilliseconds(1)));
            }

            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private void HandleFrame(ReadOnlySpan<byte> frame)
    {
        var header = CLinkRpcProtocol.ReadFrameHeader(frame);
        var payload = frame[RpcFrameHeader.Size..];
        // Until the handshake is recorded, the first frame must be a valid handshake, and
        // ValidateHandshake throws otherwise.
        if (Volatile.Read(ref peerMaxFrameBytes) == 0)
        {
            var (maxFrameBytes, maxPayloadBytes) = CLinkRpcProtocol.ValidateHandshake(header, payload, options);
            peerMaxPayloadBytes = maxPayloadBytes;
            // Written last and with Volatile, so a reader that sees it non-zero also sees the
            // payload limit. A peer limit below 18 is raised to 18, one byte more than the header.
            Volatile.Write(ref peerMaxFrameBytes, Math.Max(RpcFrameHeader.Size + 1, maxFrameBytes));
            return;
        }

        HandleFrame(header, payload);
    }

    private void HandleFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        switch (header.Kind)
        {
            case CLinkRpcFrameKind.Request:
                HandleRequestFrame(header, payload);
                break;
            case CLinkRpcFrameKind.Response:
                HandleResponseFrame(header, payload);
                break;
            case CLinkRpcFrameKind.Error:
                HandleErrorFrame(header, payload);
                break;
            case CLinkRpcFrameKind.Goodbye:
                StopSession(new CLinkRpcException(
                    CLinkRpcStatusCodes.StatusUnavailable,
                    $"CLinkRPC peer said goodbye: {Encoding.UTF8.GetString(payload)}",
                    origin: CLinkRpcErrorOrigin.Remote,
                    scope: CLinkRpcErrorScope.Session,
                    retryHint: CLinkRpcRetryHint.Reconnect), failPending: true);
                break;
            case CLinkRpcFrameKind.StreamOpen:
                HandleStreamOpenFrame(header, payload);
                break;
            case CLinkRpcFrameKind.StreamItem:
                HandleStreamItemFrame(header, payload);
                break;
            case CLinkRpcFrameKind.StreamComplete:
                HandleStreamCompleteFrame(header, payload);
                break;
            case CLinkRpcFrameKind.StreamCancel:
                HandleStreamCancelFrame(header, payload);
                break;
            case CLinkRpcFrameKind.StreamCredit:
                HandleStreamCreditFrame(header, payload);
                break;
            case CLinkRpcFrameKind.PayloadStart:
                HandlePayloadStartFrame(header, payload);
                break;
            case CLinkRpcFrameKind.PayloadChunk:
                HandlePayloadChunkFrame(header, payload);
                break;
            case CLinkRpcFrameKind.PayloadEnd:
                HandlePayloadEndFrame(header);
                break;
            default:
                // Unexpected kinds, such as a second Handshake, throw a protocol exception that
                // ends the session through RunOwnerLoop.
                throw CreateStreamProtocolException(header, $"CLinkRPC frame kind {header.Kind} is not expected here.");
        }
    }

    private void HandleRequestFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        // An unknown operation is answered with a NotFound error, and the session goes on.
        if (!unaryHandlers.TryGetValue(header.OperationId, out var handler))
        {
            SendFrame(
                CLinkRpcFrameKind.Error,
                header.CorrelationId,
                header.OperationId,
                CLinkRpcProtocol.CreateErrorPayload(CLinkRpcStatusCodes.StatusNotFound, $"CLinkRPC operation {header.OperationId} is not registered."),
                timeout: null);
            return;
        }

        // The route sees the request in place. OnRing runs the handler now, on the owner thread.
        // Any other route copies the payload to the thread pool, because the span does not outlive
        // this call.
        var route = handler.Route(new CLinkRpcHandlerRouteContext(header.OperationId, payload, handler.MaxResponseBytes));
        if (route == CLinkRpcHandlerDispatch.OnRing)
        {
            InvokeUnaryHandler(header.CorrelationId, header.OperationId, payload, handler, onRing: true);
            return;
        }

        ThreadPool.UnsafeQueueUserWorkItem(
            static item => item.Run(),
            new UnaryHandlerWorkItem(this, header.CorrelationId, header.OperationId, payload.ToArray(), handler),
            preferLocal: false);
    }

    private void InvokeUnaryHandlerOnExecutor(ulong correlationId, uint operationId, byte[] payload, UnaryHandler handler) =>
        InvokeUnaryHandler(correlationId, operationId, payload, handler, onRing: false);

    /// <summary>
    /// On the ring the result is sent at once; a rescheduled handler hands it to the owner loop.
    /// </summary>
    private void InvokeUnaryHandler(ulong correlationId, uint operationId, ReadOnlySpan<byte> request, UnaryHandler handler, bool onRing)
    {
        byte[]? rented = null;
        var owned = CLinkRpcOwnedPayload.Empty;
        ReadOnlySpan<byte> response;
        try
        {
            if (handler.OwnedHandler is not null)
            {
                // The owned handler returns its own buffer. The plain handler writes into a rented
                // buffer sliced to exactly MaxResponseBytes.
                owned = handler.OwnedHandler(request, handler.MaxResponseBytes, disposeCts.Token);
                ValidateHandlerResponseLength(owned.Length, handler.MaxResponseBytes);
                response = owned.Span;
            }
            else
            {
                rented = RentResponseBuffer(handler.MaxResponseBytes);
                var buffer = rented.AsSpan(0, handler.MaxResponseBytes);
                var length = handler.Handler(request, buffer, disposeCts.Token);
                // A length of -1, or one above the buffer, throws inside the try and becomes an
                // error response through the catch below.
                ValidateHandlerResponseLength(length, buffer.Length);
                response = buffer[..length];
            }
        }
        catch (Exception ex)
        {
            // Both buffers are given back before the error is reported, since the error payload
            // does not use them.
            owned.Dispose();
            if (rented is not null)
            {
                ReturnResponseBuffer(rented);
            }

            if (onRing)
            {
                SendFrame(CLinkRpcFrameKind.Error, correlationId, operationId, CreateHandlerErrorPayload(ex, correlationId, operationId), timeout: null);
                return;
            }

            var spin = 0;
            // Off the ring, the error is queued for the owner loop. The loop spins while the queue
            // is full and gives up once the session stops.
            while (!commandQueue.TryEnqueueUnaryHandlerError(correlationId, operationId, ex) && !IsStopRequested())
            {
                SpinOrYield(ref spin, options);
            }

            return;
        }

        try
        {
            if (onRing)
            {
                SendFrame(CLinkRpcFrameKind.Response, correlationId, operationId, response, timeout: null);
                return;
            }

            var spin = 0;
            // The buffers are released in the finally block only after this enqueue loop has
            // ended.
            while (!commandQueue.TryEnqueueUnaryHandlerResponse(correlationId, operationId, response) && !IsStopRequested())
            {
                SpinOrYield(ref spin, options);
            }
        }
        finally
        {
            owned.Dispose();
            if (rented is not null)
            {
                ReturnResponseBuffer(rented);
            }
        }
    }

    /// <summary>
    /// A handler's exception reaches the caller with the status ToStreamException gives it.
    /// </summary>
    private byte[] CreateHandlerErrorPayload(Exception exception, ulong correlationId, uint operationId)
    {
        var error = ToStreamException(exception, correlationId, operationId, CLinkRpcErrorOrigin.Local);
        return CLinkRpcProtocol.CreateErrorPayload(error.StatusCode, error.RpcMessage);
    }

    private static void ValidateHandlerResponseLength(int length, int maxLength)
    {
        if (length < 0 || length > maxLength)
        {
            throw new InvalidOperationException(
                $"CLinkRPC handler returned response length {length} outside 0..{maxLength}.");
        }
    }

    private void HandleResponseFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        if ((header.CorrelationId & StreamCorrelationFlag) != 0)
        {
            // A late response of a stream that already ended is dropped.
            TryCompleteStreamUnaryResponse(header, payload);
            return;
        }

        // A response that no waiting slot matches belongs to an abandoned call and is dropped.
        if (TryMatchPendingCall(header, out var pending, out var generation))
        {
            // Completes the call only for the generation that the match above found still waiting.
            pending.TryCompleteResult(generation, payload, this);
        }
    }

    private void HandleErrorFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        var status = CLinkRpcProtocol.ReadErrorPayload(payload);
        // The stream flag decides whether the remote error fails a stream or a pending unary call.
        // In both cases the session continues.
        var isStream = (header.CorrelationId & StreamCorrelationFlag) != 0;
        var exception = new CLinkRpcException(
            status.StatusCode,
            status.Message,
            header.CorrelationId,
            header.OperationId,
            origin: CLinkRpcErrorOrigin.Remote,
            scope: isStream ? CLinkRpcErrorScope.Stream : CLinkRpcErrorScope.Call,
            retryHint: CLinkRpcRetryHint.SameSession);
        if (isStream)
        {
            TryFailStreamByError(header, exception);
        }
        else if (TryMatchPendingCall(header, out var pending, out var generation))
        {
            pending.TryCompleteException(generation, exception);
        }
    }

    private bool TryMatchPendingCall(CLinkRpcFrameHeader header, out PendingCall pending, out int generation)
    {
        // The low 32 bits give the slot index, and an index of 256 or more matches nothing. The
        // slot must also confirm the full id and the same operation id.
        var index = (uint)header.CorrelationId;
        pending = index < pendingCalls.Length ? pendingCalls[index] : null!;
        generation = 0;
        return pending is not null &&
            pending.TryMatchCorrelation(header.CorrelationId, out generation, out var operationId) &&
            operationId == header.OperationId;
    }

    private void HandleStreamOpenFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        var correlationId = header.CorrelationId;
        var operationId = header.OperationId;
        if (!streamHandlers.TryGetValue(operationId, out var handler))
        {
            // Like every refusal of an open, it leaves a tombstone for the frames the caller sends
            // before the refusal reaches it.
            RecordStreamTombstone(correlationId, operationId, GetCancellationTombstoneKinds(correlationId, true, true));
            SendFrame(
                CLinkRpcFrameKind.Error,
                correlationId,
                operationId,
                CLinkRpcProtocol.CreateErrorPayload(CLinkRpcStatusCodes.StatusNotFound, $"CLinkRPC stream operation {operationId} is not registered."),
                timeout: null);
            return;
        }

        // A reused correlation id is a protocol error that ends the session, unlike a missing
        // handler, which refuses only this stream.
        if (HasStreamCorrelation(correlationId))
        {
            throw CreateStreamProtocolException(header, "CLinkRPC StreamOpen reuses an active stream correlation.");
        }

        InboundStreamState? inbound = null;
        // Server streaming has no inbound side. Client and duplex handlers need both a budget and
        // a free slot for their inbound state.
        if (handler.Kind != CLinkRpcStreamMethodKind.ServerStreaming)
        {
            if (!TryCreateInboundStreamState(correlationId, operationId, false, out inbound))
            {
                SendStreamResourceExhausted(correlationId, operationId, CreateStreamBudgetExhaustedException(correlationId, operationId).RpcMessage);
                return;
            }

            if (!TryAddInboundStream(inbound!))
            {
                inbound!.Dispose(false);
                SendStreamResourceExhausted(correlationId, operationId, CreateStreamSlotExhaustedException(correlationId, operationId).RpcMessage);
                return;
            }
        }

        OutboundStreamState? outbound;
        try
        {
            // Client streaming has no outbound item side. The deadline of an outbound stream on
            // the serving end is unbounded.
            outbound = handler.Kind == CLinkRpcStreamMethodKind.ClientStreaming
                ? null
                : AddOutboundStream(correlationId, operationId, long.MaxValue);
        }
        catch (CLinkRpcException ex)
        {
            // A taken outbound slot disposes the new inbound state and refuses the open with the
            // exception's message. The session keeps running.
            inbound?.Dispose(false);
            SendStreamResourceExhausted(correlationId, operationId, ex.RpcMessage);
            return;
        }

        // Each stream gets a fresh cancellation source in its slot, and any source left in that
        // slot by an earlier stream is disposed.
        Interlocked.Exchange(ref serverStreamCancellations[GetStreamSlotIndex(correlationId)], new CancellationTokenSource())?.Dispose();
        if (inbound is not null)
        {
            // The inbound side receives its whole initial window as its first credit:
            // StreamReceiveWindowItems items and streamReceiveWindowBytes bytes.
            GrantStreamCredit(inbound, (uint)options.StreamReceiveWindowItems, (ulong)streamReceiveWindowBytes);
        }

        // Stream handlers block on their peer, so each gets its own long-running worker.
        Action run = handler.Kind switch
        {
            CLinkRpcStreamMethodKind.ServerStreaming =>
                new ServerStreamingWorkItem(this, outbound!, payload.ToArray(), handler).Run,
            CLinkRpcStreamMethodKind.ClientStreaming =>
                new ClientStreamingWorkItem(this, correlationId, operationId, inbound!, handler).Run,
            _ => new DuplexStreamingWorkItem(this, inbound!, outbound!, handler).Run,
        };
        Task.Factory.StartNew(run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void HandleStreamCreditFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        if (TryGetOutboundStream(header.CorrelationId, out var outbound))
        {
            // ApplyCredit validates the frame against this stream and adds the grant to its
            // window.
            outbound!.ApplyCredit(header, payload);
        }
        else if (!TryIgnoreStreamTombstone(header, StreamLateFrameKind.Credit))
        {
            throw CreateStreamProtocolException(header, "CLinkRPC StreamCredit does not match an active outbound stream.");
        }
    }

    private void HandlePayloadStartFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        var start = CLinkRpcPayloadStart.Read(payload);
        // The total is checked against the buffered message limit before any memory is reserved
        // for it.
        if (start.TotalPayloadBytes > options.MaxBufferedMessageBytes)
        {
            throw CreateStreamProtocolException(
                header,
                $"CLinkRPC payload of {start.TotalPayloadBytes} bytes exceeds the buffered message limit {options.MaxBufferedMessageBytes}.");
        }

        InboundStreamState? streamState = null;
        // A stream item first reserves room through TryReserveStreamItemPayload. When that returns
        // false, the start is dropped here without creating an assembly.
        if (start.TargetKind == CLinkRpcFrameKind.StreamItem && !TryReserveStreamItemPayload(header, start, out streamState))
        {
            return;
        }

        var assembly = PayloadAssembly.Create(start, streamState);
        // There is one assembly per pair of correlation and operation ids, and a second start for
        // the same pair ends the session.
        if (!payloadAssemblies.TryAdd(new PayloadAssemblyKey(header.CorrelationId, header.OperationId), assembly))
        {
            assembly.Dispose();
            throw CreateStreamProtocolException(header, "CLinkRPC payload started twice.");
        }
    }

    private void HandlePayloadChunkFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        if (payload.Length < sizeof(int))
        {
            throw CreateStreamProtocolException(header, "CLinkRPC payload chunk is malformed.");
        }

        if (payloadAssemblies.TryGetValue(new PayloadAssemblyKey(header.CorrelationId, header.OperationId), out var assembly))
        {
            // Each chunk starts with its 4-byte offset into the whole payload. The assembly places
            // the rest at that offset.
            assembly.Append(BinaryPrimitives.ReadInt32LittleEndian(payload), payload[sizeof(int)..]);
        }
        else if (!TryIgnoreStreamTombstone(header, StreamLateFrameKind.Payload))
        {
            throw CreateStreamProtocolException(header, "CLinkRPC payload chunk has no payload start.");
        }
    }

    private void HandlePayloadEndFrame(CLinkRpcFrameHeader header)
    {
        if (!payloadAssemblies.Remove(new PayloadAssemblyKey(header.CorrelationId, header.OperationId), out var assembly))
        {
            if (TryIgnoreStreamTombstone(header, StreamLateFrameKind.Payload))
            {
                return;
            }

            throw CreateStreamProtocolException(header, "CLinkRPC payload end has no payload start.");
        }

        // The assembly is disposed whatever happens, including after the reassembled frame has
        // been handled.
        using (assembly)
        {
            assembly.Complete(header);
            // The reassembled frame keeps the original ids, takes the target kind and the total
            // length, and then goes through the same dispatch as a single frame.
            var target = header with { Kind = assembly.TargetKind, PayloadLength = assembly.TotalPayloadBytes };
            switch (assembly.TargetKind)
            {
                case CLinkRpcFrameKind.StreamItem:
                    // A chunked stream item goes to the stream state reserved at its start instead
                    // of through HandleFrame.
                    assembly.TransferStreamItem();
                    break;
                case CLinkRpcFrameKind.Request:
                case CLinkRpcFrameKind.Response:
                case CLinkRpcFrameKind.Error:
                case CLinkRpcFrameKind.Goodbye:
                case CLinkRpcFrameKind.StreamOpen:
                case CLinkRpcFrameKind.StreamCancel:
                    HandleFrame(target, assembly.Payload);
                    break;
                default:
                    // Handshake, StreamComplete, StreamCredit and the three payload kinds are
                    // refused as targets of a chunked payload.
                    throw CreateStreamProtocolException(header, $"CLinkRPC frame kind {assembly.TargetKind} cannot be chunked.");
            }
        }
    }

    private void RemovePayloadAssembly(ulong correlationId, uint operationId)
    {
        if (payloadAssemblies.Remove(new PayloadAssemblyKey(correlationId, operationId), out var assembly))
        {
            assembly.Dispose();
        }
    }

    private void SendFrame(
        CLinkRpcFrameKind kind,
        ulong correlationId,
        uint operationId,
        ReadOnlySpan<byte> payload,
        TimeSpan? timeout,
        StreamCallLifetime? lifetime = null)
    {
        // Held across every frame of a chunked payload, so no other frame lands between them.
        lock (logicalSendGate)
        {
            // With a 1024-byte outbound limit, a 1007-byte payload fits one frame (17 + 1007 =
            // 1024), while 1008 bytes are sent in chunks.
            if (RpcFrameHeader.Size + payload.Length > GetMaxOutboundFrameBytes())
            {
                SendChunkedPayload(kind, correlationId, operationId, payload, 0, timeout, lifetime);
                return;
            }

            SendPhysicalFrame(kind, correlationId, operationId, payload, timeout, lifetime);
        }
    }

    private void SendPhysicalFrame(
        CLinkRpcFrameKind kind,
        ulong correlationId,
        uint operationId,
        ReadOnlySpan<byte> payload,
        TimeSpan? timeout,
        StreamCallLifetime? lifetime = null)
    {
        // A frame of a caller's stream call is sent in the slices of its lifetime, so a blocked
        // send notices the call's cancellation and deadline.
        while (lifetime is not null)
        {
            try
            {
                // Each attempt sends within the slice the lifetime allows. A timeout loops back,
                // so the lifetime is asked for a new slice.
                SendPhysicalFrame(kind, correlationId, operationId, payload, lifetime.GetControlledSendSlice(lifetime.IsPeerVisible));
                return;
            }
            catch (TimeoutException)
            {
                // The next slice checks the call again.
            }
        }

        var sendTimeout = timeout ?? options.CallTimeout;
        // A scoped transport is given the header fields directly, so no frame array is built here.
        if (transport is ICLinkRpcScopedSendTransport scoped)
        {
            scoped.Send(kind, correlationId, operationId, payload, sendTimeout);
            return;
        }

        var length = RpcFrameHeader.Size + payload.Length;
        // The rented array may be longer than needed, so only the first length bytes are sent.
        var frame = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            CLinkRpcProtocol.WriteFrameHeader(frame, kind, correlationId, operationId, payload.Length);
            payload.CopyTo(frame.AsSpan(RpcFrameHeader.Size));
            transport.Send(frame.AsSpan(0, length), sendTimeout);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(frame);
        }
    }

    /// <summary>
    /// A payload start naming the target kind, its length and stream sequence, then chunks that
    /// each carry their offset, then a payload end.
    /// </summary>
    private void SendChunkedPayload(
        CLinkRpcFrameKind kind,
        ulong correlationId,
        uint operationId,
        ReadOnlySpan<byte> payload,
        ulong sequence,
        TimeSpan? timeout,
        StreamCallLifetime? lifetime = null)
    {
        // Each chunk frame also carries the header and a 4-byte offset. With a 1024-byte limit a
        // chunk holds 1003 bytes, so 2500 bytes go out at offsets 0, 1003 and 2006.
        var chunkBytes = GetMaxOutboundFrameBytes() - RpcFrameHeader.Size - sizeof(int);
        if (chunkBytes <= 0)
        {
            throw new InvalidOperationException("CLinkRPC frame size is too small to carry payload chunks.");
        }

        // SendFrame passes sequence 0. The sequence field is the one a chunked stream item carries
        // apart from its bytes.
        Span<byte> start = stackalloc byte[CLinkRpcPayloadStart.Size];
        new CLinkRpcPayloadStart(kind, payload.Length, sequence).Write(start);
        SendPhysicalFrame(CLinkRpcFrameKind.PayloadStart, correlationId, operationId, start, timeout, lifetime);
        var chunk = ArrayPool<byte>.Shared.Rent(sizeof(int) + chunkBytes);
        try
        {
            for (var offset = 0; offset < payload.Length; offset += chunkBytes)
            {
                var part = payload.Slice(offset, Math.Min(chunkBytes, payload.Length - offset));
                BinaryPrimitives.WriteInt32LittleEndian(chunk, offset);
                part.CopyTo(chunk.AsSpan(sizeof(int)));
                SendPhysicalFrame(CLinkRpcFrameKind.PayloadChunk, correlationId, operationId, chunk.AsSpan(0, sizeof(int) + part.Length), timeout, lifetime);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }

        // PayloadEnd carries no bytes. It tells the receiver to complete and dispatch the
        // assembly.
        SendPhysicalFrame(CLinkRpcFrameKind.PayloadEnd, correlationId, operationId, ReadOnlySpan<byte>.Empty, timeout, lifetime);
    }

    internal void GrantStreamCredit(InboundStreamState state, uint items, ulong bytes)
    {
        try
        {
            SendFrame(
                CLinkRpcFrameKind.StreamCredit,
                state.CorrelationId,
                state.OperationId,
                CLinkRpcProtocol.CreateStreamCreditPayload(items, bytes),
                timeout: null);
        }
        catch (Exception) when (IsStopRequested())
        {
            // A stopped session has already failed the stream.
        }
    }

    private InboundStreamState AddClientInboundStream(ulong correlationId, uint operationId)
    {
        if (!TryCreateInboundStreamState(correlationId, operationId, true, out var inbound))
        {
            throw CreateStreamBudgetExhaustedException(correlationId, operationId);
        }

        if (!TryAddInboundStream(inbound!))
        {
            inbound!.Dispose(false);
            throw CreateStreamSlotExhaustedException(correlationId, operationId);
        }

        return inbound!;
    }

    private OutboundStreamState AddOutboundStream(ulong correlationId, uint operationId, long deadline)
    {
        var state = new OutboundStreamState(this, correlationId, operationId, deadline);
        // The slot is claimed only when it is empty. A slot held by any stream, even another one,
        // refuses this one.
        if (Interlocked.CompareExchange(ref outboundStreams[GetStreamSlotIndex(correlationId)], state, null) is not null)
        {
            throw CreateStreamSlotExhaustedException(correlationId, operationId);
        }

        return state;
    }

    /// <summary>
    /// A start that fails hands the caller no call, so it gives back the stream's slots and its
    /// receive window here.
    /// </summary>
    private OutboundStreamState? StartClientStream(
        ulong correlationId,
        uint operationId,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        ReadOnlySpan<byte> payload,
        InboundStreamState? inbound,
        bool requests)
    {
        try
        {
            // Only calls that send requests get an outbound state, and it carries the call's own
            // deadline.
            var outbound = requests ? AddOutboundStream(correlationId, operationId, CreateDeadline(timeout)) : null;
            PublishClientStream(correlationId, operationId, timeout, cancellationToken, payload, inbound);
            return outbound;
        }
        catch
        {
            inbound?.Dispose(false);
            RemoveOutboundStream(correlationId, out _);
            RemoveStreamUnaryResponse(correlationId, out _);
            throw;
        }
    }

    /// <summary>
    /// Opens the caller's stream at the peer under its lifetime, which then carries the call's
    /// cancellation token and deadline; the caller's response stream, if any, gets its first
    /// credit with the open.
    /// </summary>
    private void PublishClientStream(
        ulong correlationId,
        uint operationId,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        ReadOnlySpan<byte> payload,
        InboundStreamState? inbound)
    {
        var lifetime = new StreamCallLifetime(this, correlationId, operationId, CreateDeadline(timeout));
        // The lifetime is stored before it is activated, so removals and send slices can find it
        // by correlation id.
        Volatile.Write(ref clientStreamLifetimes[GetStreamSlotIndex(correlationId)], lifetime);
        lifetime.Activate(cancellationToken);
        // When publication cannot begin, ThrowIfCancelledBeforePublication is called to raise the
        // reason. The catch in StartClientStream then removes the stream's state.
        if (!lifetime.TryBeginPublication())
        {
            lifetime.ThrowIfCancelledBeforePublication();
        }

        try
        {
            // Holding the gate across the open and the first credit keeps every other frame of
            // this session from coming between them.
            lock (logicalSendGate)
            {
                SendFrame(CLinkRpcFrameKind.StreamOpen, correlationId, operationId, payload, timeout: null, lifetime);
                lifetime.MarkPeerVisible();
                // A peer that already ended the stream gets no credit for it.
                if (inbound is not null && !lifetime.HasDeferredPeerTerminal)
                {
                    GrantStreamCredit(inbound, (uint)options.StreamReceiveWindowItems, (ulong)streamReceiveWindowBytes);
                }
            }
        }
        catch (Exception ex)
        {
            var exception = ToStreamException(ex, correlationId, operationId, CLinkRpcErrorOrigin.Transport);
            lifetime.MarkPublicationFailed();
            // The peer is told to cancel only when the open already reached it.
            FailClientStreamLifetime(lifetime, exception, true, lifetime.IsPeerVisible);
            throw exception;
        }

        lifetime.MarkPublished();
    }

    /// <summary>
    /// Fails the caller's side of a stream; release also removes it, and notifyPeer cancels it at
    /// the peer that has seen it.
    /// </summary>
    internal void FailClientStreamLifetime(
        StreamCallLifetime lifetime,
        CLinkRpcException exception,
        bool release,
        bool notifyPeer)
    {
        var correlationId = lifetime.CorrelationId;
        if (release)
        {
            // Tombstones allow every late kind, since either side of the stream may still have
            // frames on their way.
            RecordStreamTombstone(correlationId, lifetime.OperationId, GetCancellationTombstoneKinds(correlationId, true, true));
        }

        if (TryGetInboundStream(correlationId, out var inbound))
        {
            inbound!.Fail(exception);
        }

        if (TryGetOutboundStream(correlationId, out var outbound))
        {
            outbound!.Fail(exception);
        }

        if (TryGetStreamUnaryResponse(correlationId, out var response))
        {
            response!.Fail(exception);
        }

        if (!release)
        {
            return;
        }

        // Removes all three kinds of state, then lets the lifetime go, before telling the peer.
        RemoveInboundStream(correlationId, out _);
        RemoveOutboundStream(correlationId, out _);
        RemoveStreamUnaryResponse(correlationId, out _);
        ReleaseClientStreamLifetime(lifetime);
        if (notifyPeer)
        {
            TrySendStreamCancel(correlationId, lifetime.OperationId, exception);
        }
    }

    internal void ReleaseClientStreamLifetime(StreamCallLifetime lifetime)
    {
        // The slot is cleared only if it still holds this lifetime, so a newer stream in the same
        // slot is kept.
        Interlocked.CompareExchange(ref clientStreamLifetimes[GetStreamSlotIndex(lifetime.CorrelationId)], null, lifetime);
        lifetime.Deactivate();
    }

    internal void CancelOutboundStream(OutboundStreamState state, CLinkRpcException exception)
    {
        // A stream that already completed is left as it is.
        if (!state.TryCancel())
        {
            return;
        }

        // Cancelling the request side of a duplex call ends its response side too.
        if (RemoveInboundStream(state.CorrelationId, out var inbound))
        {
            inbound!.Fail(exception);
        }

        // The inbound side is removed first, then the outbound side, then the cancel is sent to
        // the peer.
        RemoveOutboundStream(state.CorrelationId, out _);
        state.Fail(exception);
        TrySendStreamCancel(state.CorrelationId, state.OperationId, exception);
    }

    internal void CancelInboundStream(InboundStreamState state, CLinkRpcException exception)
    {
        RemoveInboundStream(state.CorrelationId, out _);
        state.Fail(exception);
        // A stream the peer cancelled, which fired its handler's token, is not cancelled back.
        if (!GetServerStreamCancellationToken(state.CorrelationId).IsCancellationRequested)
        {
            TrySendStreamCancel(state.CorrelationId, state.OperationId, exception);
        }
    }

    internal void FailOutboundAfterSend(OutboundStreamState state, Exception exception)
    {
        // The outbound state is removed from its slot before it is failed.
        RemoveOutboundStream(state.CorrelationId, out _);
        state.Fail(exception);
    }

    private void CompleteOutboundStream(OutboundStreamState state)
    {
        RemoveOutboundStream(state.CorrelationId, out _);
        state.Complete();
    }

    private void FailAllOutboundStreams(CLinkRpcException reason)
    {
        for (var index = 0; index < outboundStreams.Length; index++)
        {
            // Every slot is emptied by Exchange, and whatever stream it held is failed with the
            // reason.
            Interlocked.Exchange(ref outboundStreams[index], null)?.Fail(reason);
        }
    }

    private CancellationToken GetServerStreamCancellationToken(ulong correlationId)
    {
        try
        {
            // Falls back to the session-wide token when the slot has no source. A source disposed
            // in the meantime yields a token that is already cancelled.
            return Volatile.Read(ref serverStreamCancellations[GetStreamSlotIndex(correlationId)])?.Token ?? disposeCts.Token;
        }
        catch (ObjectDisposedException)
        {
            return new CancellationToken(true);
        }
    }

    private void CancelServerStreamHandler(ulong correlationId)
    {
        try
        {
            Volatile.Read(ref serverStreamCancellations[GetStreamSlotIndex(correlationId)])?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The handler already finished and released its source.
        }
    }

    private bool TryGetInboundStream(ulong correlationId, [NotNullWhen(true)] out InboundStreamState? state) =>
        TryGetStreamSlot(inboundStreams, correlationId, static value => value.CorrelationId, out state);

    private bool TryGetOutboundStream(ulong correlationId, [NotNullWhen(true)] out OutboundStreamState? state) =>
        TryGetStreamSlot(outboundStreams, correlationId, static value => value.CorrelationId, out state);

    private bool TryGetStreamUnaryResponse(ulong correlationId, [NotNullWhen(true)] out StreamUnaryResponseState? state) =>
        TryGetStreamSlot(streamUnaryResponses, correlationId, static value => value.CorrelationId, out state);

    internal bool RemoveInboundStream(ulong correlationId, out InboundStreamState? state) =>
        RemoveStreamSlot(inboundStreams, correlationId, static value => value.CorrelationId,
            StreamLateFrameKind.InboundData | StreamLateFrameKind.Payload | StreamLateFrameKind.StreamCancel, out state);

    private bool RemoveOutboundStream(ulong correlationId, out OutboundStreamState? state) =>
        RemoveStreamSlot(outboundStreams, correlationId, static value => value.CorrelationId,
            StreamLateFrameKind.Credit | StreamLateFrameKind.StreamCancel, out state);

    internal bool RemoveStreamUnaryResponse(ulong correlationId, out StreamUnaryResponseState? state) =>
        RemoveStreamSlot(streamUnaryResponses, correlationId, static value => value.CorrelationId,
            StreamLateFrameKind.Response | StreamLateFrameKind.Error | StreamLateFrameKind.StreamCancel, out state);

    private static bool TryGetStreamSlot<T>(T?[] slots, ulong correlationId, Func<T, ulong> getCorrelationId, out T? state)
        where T : class
    {
        // Several ids can map to one slot, so the stored correlation id must equal the requested
        // one.
        state = Volatile.Read(ref slots[GetStreamSlotIndex(correlationId)]);
        if (state is not null && getCorrelationId(state) == correlationId)
        {
            return true;
        }

        state = null;
        return false;
    }

    /// <summary>
    /// Removes the stream's state once, leaves a tombstone for the frames still on their way, and
    /// lets the caller's lifetime go when nothing of the stream is left.
    /// </summary>
    private bool RemoveStreamSlot<T>(
        T?[] slots,
        ulong correlationId,
        Func<T, ulong> getCorrelationId,
        StreamLateFrameKind lateFrames,
        out T? state)
        where T : class
    {
        if (!TryGetStreamSlot(slots, correlationId, getCorrelationId, out state))
        {
            return false;
        }

        // The tombstone stands before the slot empties, so a frame racing with the removal is
        // always either matched or ignored.
        RecordStreamTombstone(correlationId, 0, lateFrames);
        // Only the caller that empties the slot reports success, so a state is never removed
        // twice.
        if (Interlocked.CompareExchange(ref slots[GetStreamSlotIndex(correlationId)], null, state) != state)
        {
            state = null;
            return false;
        }

        // A peer terminal that meets a call still publishing is left to MarkPublished.
        if (!HasStreamCorrelation(correlationId) &&
            GetClientStreamLifetime(correlationId) is { } lifetime &&
            !lifetime.TryDeferPeerTerminal())
        {
            ReleaseClientStreamLifetime(lifetime);
        }

        return true;
    }

    private StreamCallLifetime? GetClientStreamLifetime(ulong correlationId) =>
        Volatile.Read(ref clientStreamLifetimes[GetStreamSlotIndex(correlationId)]) is { } lifetime &&
        lifetime.CorrelationId == correlationId
            ? lifetime
            : null;

    private void RecordStreamTombstone(ulong correlationId, uint operationId, StreamLateFrameKind permittedKinds)
    {
        // The expiry is now plus PendingAbandonQuarantine, in stopwatch ticks.
        var expires = Stopwatch.GetTimestamp() + ToStopwatchTicks(options.PendingAbandonQuarantine);
        streamTombstones.AddOrUpdate(
            correlationId,
            static (id, state) => new StreamTombstone(id, state.operationId, state.permittedKinds, state.expires),
            static (_, existing, state) => existing with
            {
                PermittedKinds = existing.PermittedKinds | state.permittedKinds,
                ExpiresAtTimestamp = state.expires,
            },
            (operationId, permittedKinds, expires));
        // Sweeping starts above 4096 entries and removes only expired ones, so the count can stay
        // above 4096 while every entry is fresh.
        if (streamTombstones.Count > 4096)
        {
            var now = Stopwatch.GetTimestamp();
            foreach (var tombstone in streamTombstones.Values)
            {
                if (tombstone.ExpiresAtTimestamp < now)
                {
                    streamTombstones.TryRemove(tombstone.CorrelationId, out _);
                }
            }
        }
    }

    /// <summary>
    /// A late frame is ignored only when a tombstone exists, has not expired and permits the
    /// frame's kind. Otherwise the caller throws a protocol error.
    /// </summary>
    internal bool TryIgnoreStreamTombstone(CLinkRpcFrameHeader header, StreamLateFrameKind kind) =>
        streamTombstones.TryGetValue(header.CorrelationId, out var tombstone) &&
        tombstone.ExpiresAtTimestamp >= Stopwatch.GetTimestamp() &&
        (tombstone.PermittedKinds & kind) != 0;

    private StreamLateFrameKind GetCancellationTombstoneKinds(ulong correlationId, bool hasOutbound, bool hasInbound)
    {
        // Any stream that is cancelled or refused tolerates late cancel, error and response
        // frames. Credit is tolerated only with an outbound side, and data and payload chunks only
        // with an inbound side.
        var kinds = StreamLateFrameKind.StreamCancel | StreamLateFrameKind.Error | StreamLateFrameKind.Response;
        if (hasOutbound)
        {
            kinds |= StreamLateFrameKind.Credit;
        }

        if (hasInbound)
        {
            kinds |= StreamLateFrameKind.InboundData | StreamLateFrameKind.Payload;
        }

        return kinds;
    }
}
