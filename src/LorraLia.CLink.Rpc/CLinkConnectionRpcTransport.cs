/*
 * Adapts a CLink connection into an RPC frame transport. Sends go through a lease on the
 * connection, either handing over a finished frame or letting a native callback write the header
 * and payload straight into the send buffer. Receives pass each incoming message to a nested
 * reader, which either copies it into a pinned caller span or forwards it to a frame sink.
 * Blocking sends and receives retry on Timeout or Unsupported with a SpinWait until HasTimedOut
 * reports the deadline. Receive state lives in instance fields that are set before each
 * TryReceiveScoped call and cleared afterwards, so the callback always sees the current call's
 * target.
 */
namespace LorraLia.CLink.Rpc;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public sealed class CLinkConnectionRpcTransport :
    ICLinkRpcDuplexTransport,
    ICLinkRpcBufferedTransport,
    ICLinkRpcPollingTransport,
    ICLinkRpcScopedSendTransport
{
    private readonly CLinkConnection connection;
    /// <summary>
    /// Taken in the constructor; every send and receive goes through this lease rather than through
    /// the connection itself.
    /// </summary>
    private readonly CLinkConnectionLease connectionLease;
    /// <summary>
    /// One reusable reader handed to every TryReceiveScoped call; it routes each message back into
    /// ReadScopedFrame on this instance.
    /// </summary>
    private readonly ScopedFrameReader scopedFrameReader;
    /// <summary>
    /// Scratch space of MaxFrameBytes used only by the array-returning Receive, which then copies
    /// the received bytes out.
    /// </summary>
    private readonly byte[] receiveBuffer;
    /// <summary>
    /// Per-call receive state: either a sink to forward to, or a pinned address and length to copy
    /// into. ReadScopedFrame reads these during the callback, and the copied length and error
    /// fields carry its result back.
    /// </summary>
    private ICLinkRpcFrameSink? receiveFrameSink;
    private nint receiveTarget;
    private int receiveTargetLength;
    private int receiveCopiedLength;
    private Exception? receiveCallbackError;
    /// <summary>
    /// 1 while a send is using the lease, 0 otherwise; flipped only by TryEnterSend and LeaveSend.
    /// </summary>
    private int sendActive;

    public CLinkConnectionRpcTransport(CLinkConnection connection, int maxFrameBytes)
    {
        this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
        // Rejected because MaxFrameBytes sizes receiveBuffer and bounds every incoming frame.
        if (maxFrameBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxFrameBytes));
        }
        // The lease is taken only after the argument checks, so a rejected argument leaves no
        // reference held.
        connectionLease = connection.DangerousAddRefLease();
        scopedFrameReader = new ScopedFrameReader(this);

        MaxFrameBytes = maxFrameBytes;
        receiveBuffer = new byte[MaxFrameBytes];
    }

    public int MaxFrameBytes { get; }

    /// <summary>
    /// A null scoped state makes the shared loop send the frame as-is through TrySend.
    /// </summary>
    public unsafe void Send(ReadOnlySpan<byte> frame, TimeSpan timeout) => Send(frame, null, timeout);

    unsafe void ICLinkRpcScopedSendTransport.Send(
        CLinkRpcFrameKind kind,
        ulong correlationId,
        uint operationId,
        ReadOnlySpan<byte> payload,
        TimeSpan timeout)
    {
        // WriteScopedFrame builds the header and copies the payload straight into the send buffer.
        fixed (byte* payloadPointer = payload)
        {
            // This state lives on the stack, and its address goes to the native call as the user
            // pointer, so it and the fixed payload pointer are valid only until Send returns.
            var state = new ScopedSendState
            {
                Kind = kind,
                CorrelationId = correlationId,
                OperationId = operationId,
                Payload = payloadPointer,
                PayloadLength = payload.Length,
            };
            // The empty frame is ignored because a non-null scoped state selects the scoped path.
            Send(ReadOnlySpan<byte>.Empty, &state, timeout);
        }
    }

    /// <summary>
    /// Loops until the lease accepts the frame. Ok returns, Timeout or Unsupported spins and
    /// retries, and any other status throws IOException. Example: with a 50 ms timeout and the flag
    /// held by another sender, it spins until 50 ms have passed and then throws TimeoutException.
    /// </summary>
    private unsafe void Send(ReadOnlySpan<byte> frame, ScopedSendState* scopedState, TimeSpan timeout)
    {
        var started = Stopwatch.GetTimestamp();
        var spinner = new SpinWait();
        while (true)
        {
            // Send_SCOPED borrows this endpoint-lifetime object for the whole
            // scoped callback. Keep its scratch state single-owner across the
            // connection lease and every manual/direct-doorbell response.
            var status = TryEnterSend() ? CLinkStatus.Ok : CLinkStatus.Unsupported;
            if (status == CLinkStatus.Ok)
            {
                try
                {
                    // Scoped sends ask for exactly the header plus the payload; WriteScopedFrame
                    // rejects any other capacity.
                    status = scopedState is null
                        ? connectionLease.TrySend(frame)
                        : connectionLease.TrySendScoped(
                            (ulong)(RpcFrameHeader.Size + scopedState->PayloadLength),
                            &WriteScopedFrame,
                            (nint)scopedState);
                    if (status == CLinkStatus.Ok)
                    {
                        return;
                    }
                }
                finally
                {
                    // The flag is released before the retry decision, so another sender can take
                    // it while this one spins.
                    LeaveSend();
                }
            }

            switch (status)
            {
                case CLinkStatus.Timeout:
                case CLinkStatus.Unsupported:
                    if (HasTimedOut(started, timeout))
                    {
                        throw new TimeoutException("CLink send timed out.");
                    }

                    spinner.SpinOnce();
                    continue;
                default:
                    throw new IOException($"CLink send failed: {status}");
            }
        }
    }

    /// <summary>
    /// Takes the flag only if it was 0; false means another send is in progress.
    /// </summary>
    private bool TryEnterSend() =>
        Interlocked.CompareExchange(ref sendActive, 1, 0) == 0;

    private void LeaveSend() =>
        Volatile.Write(ref sendActive, 0);

    /// <summary>
    /// Fills the shared receiveBuffer, then returns a new array holding just the received bytes, so
    /// the next receive cannot overwrite the caller's result.
    /// </summary>
    public byte[] Receive(TimeSpan timeout)
    {
        var received = ReceiveIntoBuffer(receiveBuffer, timeout);
        return CopyFrame(receiveBuffer, received);
    }

    /// <summary>
    /// Copies straight into the caller's span using the same retry loop and returns the byte count.
    /// </summary>
    int ICLinkRpcBufferedTransport.Receive(Span<byte> frame, TimeSpan timeout) =>
        ReceiveIntoBuffer(frame, timeout);

    /// <summary>
    /// Makes a single attempt: Timeout means no message is waiting and returns false; any other
    /// non-Ok status throws.
    /// </summary>
    unsafe bool ICLinkRpcPollingTransport.TryReceive(Span<byte> frame, out int receivedLength)
    {
        // Pinning keeps the address stored in receiveTarget valid for the callback; an empty span
        // gives a null pointer with length 0.
        fixed (byte* target = &frame.GetPinnableReference())
        {
            receiveFrameSink = null;
            receiveTarget = (nint)target;
            receiveTargetLength = frame.Length;
            receiveCopiedLength = 0;
            receiveCallbackError = null;
            try
            {
                var status = connectionLease.TryReceiveScoped(
                    scopedFrameReader,
                    out _);
                if (status == CLinkStatus.Timeout)
                {
                    receivedLength = 0;
                    return false;
                }

                ThrowReceiveErrorIfNeeded(status);
                receivedLength = receiveCopiedLength;
                return true;
            }
            finally
            {
                receiveFrameSink = null;
                receiveTarget = 0;
                receiveTargetLength = 0;
                receiveCopiedLength = 0;
                receiveCallbackError = null;
            }
        }
    }

    /// <summary>
    /// In the sink variant, the frame is handed to frameSink inside the callback, and
    /// receivedLength reports the message id, converted with checked so an id above int.MaxValue
    /// throws OverflowException.
    /// </summary>
    bool ICLinkRpcPollingTransport.TryReceive(ICLinkRpcFrameSink frameSink, out int receivedLength)
    {
        ArgumentNullException.ThrowIfNull(frameSink);
        receiveFrameSink = frameSink;
        receiveTarget = 0;
        receiveTargetLength = 0;
        receiveCopiedLength = 0;
        receiveCallbackError = null;
        CLinkStatus status;
        ulong messageId;
        try
        {
            status = connectionLease.TryReceiveScoped(
                scopedFrameReader,
                out messageId);
        }
        finally
        {
            // Only the sink is cleared here; receiveCallbackError stays set so
            // ThrowReceiveErrorIfNeeded below can rethrow it.
            receiveFrameSink = null;
        }

        if (status == CLinkStatus.Timeout)
        {
            receivedLength = 0;
            return false;
        }

        ThrowReceiveErrorIfNeeded(status);
        receivedLength = checked((int)messageId);
        return true;
    }

    /// <summary>
    /// Native callback that receives a buffer of payloadCapacity bytes and the ScopedSendState
    /// pointer as user; being static and unmanaged-callable, it reaches the send data only through
    /// that pointer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe CLinkStatus WriteScopedFrame(
        nint payload,
        ulong payloadCapacity,
        nint user)
    {
        // Rejects a missing state and any capacity too large to become a span length.
        if (user == 0 ||
            payloadCapacity > int.MaxValue)
        {
            return CLinkStatus.InvalidArg;
        }

        var state = (ScopedSendState*)user;
        // Capacity must equal the header size plus the payload, e.g. a 100-byte payload needs
        // RpcFrameHeader.Size + 100.
        if ((long)payloadCapacity != RpcFrameHeader.Size + state->PayloadLength)
        {
            return CLinkStatus.InvalidArg;
        }

        // Exceptions must not cross back into native code, so every failure becomes Internal.
        try
        {
            var destination = payloadCapacity == 0
                ? Span<byte>.Empty
                : new Span<byte>((void*)payload, checked((int)payloadCapacity));
            CLinkRpcProtocol.WriteFrameHeader(
                destination,
                state->Kind,
                state->CorrelationId,
                state->OperationId,
                state->PayloadLength);
            if (state->PayloadLength > 0)
            {
                new ReadOnlySpan<byte>((void*)state->Payload, state->PayloadLength)
                    .CopyTo(destination[RpcFrameHeader.Size..]);
            }

            return CLinkStatus.Ok;
        }
        catch
        {
            return CLinkStatus.Internal;
        }
    }

    /// <summary>
    /// Runs inside TryReceiveScoped. Only a status returns to native code, so outcomes reach the
    /// caller through receiveCallbackError and receiveCopiedLength.
    /// </summary>
    private unsafe CLinkStatus ReadScopedFrame(
        ReadOnlySpan<byte> frame)
    {
        // MaxFrameBytes is checked before either the sink path or the copy path runs.
        if (frame.Length > MaxFrameBytes)
        {
            receiveCallbackError = new InvalidDataException(
                $"CLink frame exceeds configured max frame size: {frame.Length} > {MaxFrameBytes}.");
            return CLinkStatus.FrameTooLarge;
        }

        if (receiveFrameSink is { } frameSink)
        {
            try
            {
                frameSink.OnFrame(frame);
            }
            catch (Exception ex)
            {
                // The sink's exception is kept so that it is rethrown instead of a generic
                // IOException.
                receiveCallbackError = ex;
                return CLinkStatus.Internal;
            }

            // The physical GetMessage is already consumed. This count is the
            // message id for the caller-owned frame sink, not a copied length.
            return CLinkStatus.Ok;
        }

        // On the copy path the frame must fit the pinned target, e.g. a 300-byte frame into a
        // 256-byte span returns BufferTooSmall.
        if (frame.Length > receiveTargetLength)
        {
            receiveCallbackError = new InvalidDataException(
                $"CLink frame exceeds configured receive buffer size: {frame.Length} > {receiveTargetLength}.");
            return CLinkStatus.BufferTooSmall;
        }

        if (frame.Length > 0)
        {
            frame.CopyTo(new Span<byte>((void*)receiveTarget, receiveTargetLength));
        }

        receiveCopiedLength = frame.Length;
        return CLinkStatus.Ok;
    }

    /// <summary>
    /// Blocking receive: it retries Timeout and Unsupported, throws on any other failure, and
    /// returns the copied length once a message arrives.
    /// </summary>
    private unsafe int ReceiveIntoBuffer(Span<byte> frame, TimeSpan timeout)
    {
        var started = Stopwatch.GetTimestamp();
        var spinner = new SpinWait();
        fixed (byte* target = &frame.GetPinnableReference())
        {
            receiveFrameSink = null;
            receiveTarget = (nint)target;
            receiveTargetLength = frame.Length;
            receiveCopiedLength = 0;
            receiveCallbackError = null;
            try
            {
                while (true)
                {
                    var status = connectionLease.TryReceiveScoped(
                        scopedFrameReader,
                        out _);
                    if (status == CLinkStatus.Ok)
                    {
                        return receiveCopiedLength;
                    }

                    switch (status)
                    {
                        case CLinkStatus.Timeout:
                        case CLinkStatus.Unsupported:
                            break;
                        default:
                            // This always throws, because status is not Ok here.
                            ThrowReceiveErrorIfNeeded(status);
                            break;
                    }

                    if (HasTimedOut(started, timeout))
                    {
                        throw new TimeoutException("CLink receive timed out.");
                    }

                    spinner.SpinOnce();
                }
            }
            finally
            {
                // Reset so that no pinned address outlives the fixed block that made it valid.
                receiveFrameSink = null;
                receiveTarget = 0;
                receiveTargetLength = 0;
                receiveCopiedLength = 0;
                receiveCallbackError = null;
            }
        }
    }

    /// <summary>
    /// Prefers the exception recorded by ReadScopedFrame (a size error or a sink failure) over a
    /// generic IOException naming the status.
    /// </summary>
    private void ThrowReceiveErrorIfNeeded(CLinkStatus status)
    {
        if (status == CLinkStatus.Ok)
        {
            return;
        }

        if (receiveCallbackError is not null)
        {
            throw receiveCallbackError;
        }

        throw new IOException($"CLink receive failed: {status}");
    }

    /// <summary>
    /// Zero length returns an empty array; otherwise an uninitialized array is enough because the
    /// copy fills every byte.
    /// </summary>
    private static byte[] CopyFrame(byte[] buffer, int length)
    {
        if (length == 0)
        {
            return [];
        }

        var frame = GC.AllocateUninitializedArray<byte>(length);
        buffer.AsSpan(0, length).CopyTo(frame);
        return frame;
    }

    /// <summary>
    /// InfiniteTimeSpan never expires, and zero or negative expires at the first check, so a loop
    /// makes one attempt and then throws. Any other timeout is compared against the elapsed time.
    /// </summary>
    private static bool HasTimedOut(long started, TimeSpan timeout)
    {
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            return false;
        }

        if (timeout <= TimeSpan.Zero)
        {
            return true;
        }

        return Stopwatch.GetElapsedTime(started) >= timeout;
    }

    public void Dispose()
    {
        // Runtime close wakes absent doorbell waits after the host closes its
        // endpoint. Keep the native connection alive until all accepted-session
        // readers and bridge callbacks have released their borrows.
        connection.Dispose();
        connectionLease.Dispose();
    }

    /// <summary>
    /// Holds its owner so every read lands in that transport's ReadScopedFrame and sees its current
    /// per-call fields.
    /// </summary>
    private sealed class ScopedFrameReader : ICLinkScopedMessageReader
    {
        private readonly CLinkConnectionRpcTransport owner;

        public ScopedFrameReader(CLinkConnectionRpcTransport owner)
        {
            this.owner = owner;
        }

        public CLinkStatus Read(ReadOnlySpan<byte> payload) =>
            owner.ReadScopedFrame(payload);
    }

    /// <summary>
    /// Carries the scoped send arguments across the native call; Payload points into memory pinned
    /// by the caller's fixed block.
    /// </summary>
    private struct ScopedSendState
    {
        public CLinkRpcFrameKind Kind;
        public ulong CorrelationId;
        public uint OperationId;
        public unsafe byte* Payload;
        public int PayloadLength;
    }
}
