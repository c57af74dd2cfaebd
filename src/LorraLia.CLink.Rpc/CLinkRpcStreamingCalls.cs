/*
 * Coordinates one streaming call's life on the session: a lock-free state machine decides whether
 * publishing the stream to the peer, local cancellation, the deadline or a terminal frame from the
 * peer settles the call, and reports the outcome through the session's FailClientStreamLifetime or
 * ReleaseClientStreamLifetime. The expected order is Activate to arm cancellation and timer,
 * TryBeginPublication, then MarkPublished or MarkPublicationFailed, and finally Deactivate to tear
 * everything down. A locked item and byte budget bounds buffered receive data. A packed counter
 * hands out item sequence numbers and seals them on completion. Thin public call, reader and
 * writer types forward to the session and per-stream state.
 */
using System.Diagnostics;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// Failures arriving from the cancellation callback, the deadline timer or the sending thread are
/// settled by compare-and-swap on publicationState, so only the thread whose swap succeeds calls
/// into the owner session for a given transition.
/// </summary>
internal sealed class StreamCallLifetime
{
    /// <summary>
    /// Waiting moves to Publishing on TryBeginPublication. A failure turns Waiting into Abandoned,
    /// Publishing into CancelPending and Published into Terminal. TryDeferPeerTerminal turns
    /// Publishing or CancelPending into PeerTerminalPending. MarkPublished settles CancelPending
    /// and PeerTerminalPending into Terminal.
    /// </summary>
    private const int Waiting = 0;
    private const int Publishing = 1;
    private const int Published = 2;
    private const int CancelPending = 3;
    private const int Abandoned = 4;
    private const int Terminal = 5;
    private const int PeerTerminalPending = 6;

    private readonly CLinkRpcSession owner;
    /// <summary>
    /// A Stopwatch timestamp, not a TimeSpan; long.MaxValue means the call has no deadline and
    /// neither a timer nor inline deadline checks are used.
    /// </summary>
    private readonly long deadline;
    private readonly object gate = new();
    private CancellationTokenRegistration? cancellationRegistration;
    private Timer? deadlineTimer;
    private int publicationState;
    /// <summary>
    /// Set once by MarkPeerVisible and never cleared; only read through IsPeerVisible.
    /// </summary>
    private int peerVisible;
    /// <summary>
    /// Set to 1 by the first Deactivate; Activate reads it under gate to decide whether it may keep
    /// its registration and timer.
    /// </summary>
    private int deactivated;

    public StreamCallLifetime(
        CLinkRpcSession owner,
        ulong correlationId,
        uint operationId,
        long deadline)
    {
        this.owner = owner;
        CorrelationId = correlationId;
        OperationId = operationId;
        this.deadline = deadline;
    }

    public ulong CorrelationId { get; }
    public uint OperationId { get; }
    /// <summary>
    /// Written by Fail before its state swap, so any thread that observes Abandoned, CancelPending
    /// or Terminal finds an exception to throw; stays null when the call ends without a failure.
    /// </summary>
    public CLinkRpcException? TerminalException { get; private set; }
    public bool IsPeerVisible => Volatile.Read(ref peerVisible) != 0;
    public bool HasDeferredPeerTerminal => Volatile.Read(ref publicationState) == PeerTerminalPending;

    /// <summary>
    /// Only one caller can win this, and only from Waiting; a failure or Deactivate that ran first
    /// makes it return false.
    /// </summary>
    public bool TryBeginPublication() =>
        Interlocked.CompareExchange(ref publicationState, Publishing, Waiting) == Waiting;

    /// <summary>
    /// Called by senders before the stream is published. Waiting, Publishing, Published and
    /// PeerTerminalPending pass through; a pending cancellation is settled here and reported to the
    /// owner before it is thrown.
    /// </summary>
    public void ThrowIfCancelledBeforePublication()
    {
        var state = Volatile.Read(ref publicationState);
        if (state == CancelPending &&
            Interlocked.CompareExchange(ref publicationState, Terminal, CancelPending) ==
            CancelPending)
        {
            var exception = TerminalException ?? CreateCanceledException();
            owner.FailClientStreamLifetime(this, exception, true, false);
            throw exception;
        }
        // A caller that lost the race above reads the state again, so it throws here too when the
        // winner made it Terminal.
        if (state == CancelPending)
        {
            state = Volatile.Read(ref publicationState);
        }
        if (state is Abandoned or Terminal)
        {
            throw TerminalException ?? CreateCanceledException();
        }
    }

    /// <summary>
    /// Retries whenever another thread changes the state between the read and the swap. A
    /// cancellation that arrived during publication is reported with the last argument true here,
    /// unlike the pre-publication path, and then thrown to the publisher.
    /// </summary>
    public void MarkPublished()
    {
        while (true)
        {
            var state = Volatile.Read(ref publicationState);
            if (state == Publishing)
            {
                if (Interlocked.CompareExchange(ref publicationState, Published, Publishing) !=
                    Publishing)
                {
                    continue;
                }
                return;
            }
            if (state == CancelPending)
            {
                if (Interlocked.CompareExchange(ref publicationState, Terminal, CancelPending) !=
                    CancelPending)
                {
                    continue;
                }
                var exception = TerminalException ?? CreateCanceledException();
                owner.FailClientStreamLifetime(this, exception, true, true);
                throw exception;
            }
            if (state == PeerTerminalPending)
            {
                if (Interlocked.CompareExchange(
                        ref publicationState,
                        Terminal,
                        PeerTerminalPending) != PeerTerminalPending)
                {
                    continue;
                }
                // The peer already ended the stream while it was being published, so the lifetime
                // is released rather than failed, even if a cancellation had been recorded before
                // the deferral.
                owner.ReleaseClientStreamLifetime(this);
                return;
            }
            if (state is Abandoned or Terminal)
            {
                throw TerminalException ?? CreateCanceledException();
            }
            // Waiting and Published reach here and leave the state unchanged.
            return;
        }
    }

    /// <summary>
    /// Forces Terminal whatever the previous state was; a second call returns at once. The owner is
    /// told only when a failure exception had already been recorded.
    /// </summary>
    public void MarkPublicationFailed()
    {
        if (Interlocked.Exchange(ref publicationState, Terminal) == Terminal)
        {
            return;
        }
        if (TerminalException is { } exception)
        {
            owner.FailClientStreamLifetime(this, exception, true, false);
        }
    }

    public void MarkPeerVisible()
    {
        Volatile.Write(ref peerVisible, 1);
    }

    /// <summary>
    /// Lets a terminal frame from the peer that arrives while publication is in flight wait for
    /// MarkPublished to finish it. Returns true when the deferral is now or was already in place,
    /// false for Waiting, Published, Abandoned or Terminal, where the caller must handle the
    /// terminal itself.
    /// </summary>
    public bool TryDeferPeerTerminal()
    {
        while (true)
        {
            var state = Volatile.Read(ref publicationState);
            if (state == Publishing)
            {
                if (Interlocked.CompareExchange(
                        ref publicationState,
                        PeerTerminalPending,
                        Publishing) != Publishing)
                {
                    continue;
                }
                return true;
            }
            if (state == CancelPending)
            {
                if (Interlocked.CompareExchange(
                        ref publicationState,
                        PeerTerminalPending,
                        CancelPending) != CancelPending)
                {
                    continue;
                }
                return true;
            }
            return state == PeerTerminalPending;
        }
    }

    /// <summary>
    /// Gives a sender how long it may block in one wait before it must check again, and throws
    /// first if the call has failed or is cancelled. Before peer visibility the full
    /// pre-publication check runs; afterwards only a stored exception is thrown.
    /// </summary>
    public TimeSpan GetControlledSendSlice(bool afterPeerVisibility)
    {
        // Checks the deadline here as well, so an elapsed deadline fails the call even if the
        // timer callback has not run yet.
        if (deadline != long.MaxValue &&
            Stopwatch.GetTimestamp() >= deadline)
        {
            Deadline();
        }
        if (afterPeerVisibility)
        {
            if (TerminalException is { } exception)
            {
                throw exception;
            }
        }
        else
        {
            ThrowIfCancelledBeforePublication();
        }

        if (deadline == long.MaxValue)
        {
            // With no deadline the sender still wakes every 10 ms to see cancellation.
            return TimeSpan.FromMilliseconds(10);
        }

        var remaining = Math.Max(
            1,
            deadline - Stopwatch.GetTimestamp());
        // Stopwatch.Frequency / 100 ticks is 10 ms. With a frequency of 10,000,000 and 30,000
        // ticks left, the slice is min(30,000, 100,000) = 30,000 ticks, or 3 ms. Past the
        // deadline, remaining is clamped to 1 tick so the TimeSpan never goes negative.
        var slice = Math.Min(remaining, Stopwatch.Frequency / 100);
        return TimeSpan.FromSeconds(slice / (double)Stopwatch.Frequency);
    }

    /// <summary>
    /// The registration and timer are created outside the lock because either may fire at once and
    /// call Fail. An already cancelled token runs Cancel synchronously inside UnsafeRegister, and
    /// an already elapsed deadline calls Deadline directly.
    /// </summary>
    public void Activate(CancellationToken cancellationToken)
    {
        CancellationTokenRegistration? registration = null;
        Timer? timer = null;
        if (cancellationToken.CanBeCanceled)
        {
            registration = cancellationToken.UnsafeRegister(
                static state => ((StreamCallLifetime)state!).Cancel(),
                this);
        }
        if (deadline != long.MaxValue)
        {
            var remaining = deadline - Stopwatch.GetTimestamp();
            if (remaining <= 0)
            {
                Deadline();
            }
            else
            {
                // A one-shot timer, since its period is infinite.
                timer = new Timer(
                    static state => ((StreamCallLifetime)state!).Deadline(),
                    this,
                    TimeSpan.FromSeconds(remaining / (double)Stopwatch.Frequency),
                    Timeout.InfiniteTimeSpan);
            }
        }

        // Deactivate sets its flag before taking this lock. Either Activate stores the handles
        // first and Deactivate collects them, or Activate sees the flag and disposes them below,
        // so neither handle is left alive.
        lock (gate)
        {
            if (Volatile.Read(ref deactivated) == 0)
            {
                cancellationRegistration = registration;
                deadlineTimer = timer;
                return;
            }
        }
        registration?.Unregister();
        timer?.Dispose();
    }

    /// <summary>
    /// Idempotent through the deactivated flag. Forcing Terminal first makes any callback that
    /// fires during teardown find nothing to do in Fail.
    /// </summary>
    public void Deactivate()
    {
        if (Interlocked.Exchange(ref deactivated, 1) != 0)
        {
            return;
        }
        Interlocked.Exchange(ref publicationState, Terminal);
        CancellationTokenRegistration? registration;
        Timer? timer;
        lock (gate)
        {
            registration = cancellationRegistration;
            cancellationRegistration = null;
            timer = deadlineTimer;
            deadlineTimer = null;
        }
        registration?.Unregister();
        timer?.Dispose();
    }

    private void Cancel()
    {
        Fail(new CLinkRpcException(
            CLinkRpcStatusCodes.StatusCanceled,
            "CLinkRPC stream lifetime was canceled.",
            CorrelationId,
            OperationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession));
    }

    private void Deadline()
    {
        Fail(new CLinkRpcException(
            CLinkRpcStatusCodes.StatusTimeout,
            "CLinkRPC stream deadline elapsed.",
            CorrelationId,
            OperationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession));
    }

    /// <summary>
    /// Records the failure and moves the state according to how far publication has got. The flags
    /// passed to the owner differ: Waiting reports (true, false), Publishing (false, false) and
    /// leaves throwing to MarkPublished or ThrowIfCancelledBeforePublication, and Published reports
    /// (true, true).
    /// </summary>
    private void Fail(CLinkRpcException exception)
    {
        while (true)
        {
            var state = Volatile.Read(ref publicationState);
            switch (state)
            {
                case Waiting:
                    // Stored before the state change, as below, so a sender that sees Abandoned
                    // throws this exception.
                    TerminalException = exception;
                    if (Interlocked.CompareExchange(
                            ref publicationState,
                            Abandoned,
                            Waiting) == Waiting)
                    {
                        owner.FailClientStreamLifetime(
                            this,
                            exception,
                            true,
                            false);
                        return;
                    }
                    break;
                case Publishing:
                    TerminalException = exception;
                    if (Interlocked.CompareExchange(
                            ref publicationState,
                            CancelPending,
                            Publishing) == Publishing)
                    {
                        owner.FailClientStreamLifetime(
                            this,
                            exception,
                            false,
                            false);
                        return;
                    }
                    break;
                case Published:
                    TerminalException = exception;
                    if (Interlocked.CompareExchange(
                            ref publicationState,
                            Terminal,
                            Published) == Published)
                    {
                        owner.FailClientStreamLifetime(
                            this,
                            exception,
                            true,
                            true);
                        return;
                    }
                    break;
                // Abandoned, CancelPending, PeerTerminalPending and Terminal are already settled,
                // so a later cancellation or deadline is ignored.
                default:
                    return;
            }
        }
    }

    private CLinkRpcException CreateCanceledException() =>
        new(CLinkRpcStatusCodes.StatusCanceled, "CLinkRPC stream was canceled before publication.",
            CorrelationId, OperationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession);
}

/// <summary>
/// Counts items and bytes leased from a stream's receive window against fixed limits; every
/// successful TryLease must be matched by a Release of the same amounts.
/// </summary>
internal sealed class StreamBufferBudget
{
    private readonly int maxItems;
    private readonly long maxBytes;
    private readonly object gate = new();
    private int leasedItems;
    private long leasedBytes;

    public StreamBufferBudget(int maxItems, long maxBytes)
    {
        this.maxItems = maxItems;
        this.maxBytes = maxBytes;
    }

    public int LeasedItems
    {
        get
        {
            lock (gate)
            {
                return leasedItems;
            }
        }
    }

    public bool TryLease(int items, int bytes)
    {
        lock (gate)
        {
            // Compares against the remaining room instead of adding to the leased total, so the
            // check cannot overflow. With maxItems 8 and 6 leased, a lease of 3 fails because 3 >
            // 2.
            if (items > maxItems - leasedItems ||
                bytes > maxBytes - leasedBytes)
            {
                return false;
            }
            leasedItems += items;
            leasedBytes += bytes;
            return true;
        }
    }

    public void Release(int items, int bytes)
    {
        lock (gate)
        {
            // Releasing more than is leased, or a negative amount, throws and leaves the counters
            // untouched.
            if (items < 0 || bytes < 0 ||
                items > leasedItems || bytes > leasedBytes)
            {
                throw new InvalidOperationException(
                    "CLinkRPC stream receive-window lease underflowed.");
            }
            leasedItems -= items;
            leasedBytes -= bytes;
        }
    }
}

/// <summary>
/// Disposing the call disposes its response stream.
/// </summary>
public sealed class CLinkRpcServerStreamingCall : IDisposable
{
    internal CLinkRpcServerStreamingCall(CLinkRpcResponseStream responseStream)
    {
        ResponseStream = responseStream;
    }

    public CLinkRpcResponseStream ResponseStream { get; }

    public void Dispose()
    {
        ResponseStream.Dispose();
    }
}

/// <summary>
/// Pairs the stream the caller writes with the single response the server returns; the response is
/// obtained through the shared response state.
/// </summary>
public sealed class CLinkRpcClientStreamingCall : IDisposable
{
    private readonly StreamUnaryResponseState responseState;

    internal CLinkRpcClientStreamingCall(
        CLinkRpcRequestStream requestStream,
        StreamUnaryResponseState responseState)
    {
        RequestStream = requestStream;
        this.responseState = responseState;
    }

    public CLinkRpcRequestStream RequestStream { get; }

    /// <summary>
    /// Same as GetResponse with no cancellation token.
    /// </summary>
    public ReadOnlySpan<byte> Response =>
        GetResponse(CancellationToken.None);

    public ReadOnlySpan<byte> GetResponse(CancellationToken cancellationToken) =>
        responseState.GetResponse(cancellationToken);

    /// <summary>
    /// The request stream is disposed before the response state.
    /// </summary>
    public void Dispose()
    {
        RequestStream.Dispose();
        responseState.Dispose();
    }
}

/// <summary>
/// Disposing the call disposes the request stream and then the response stream.
/// </summary>
public sealed class CLinkRpcDuplexStreamingCall : IDisposable
{
    internal CLinkRpcDuplexStreamingCall(
        CLinkRpcRequestStream requestStream,
        CLinkRpcResponseStream responseStream)
    {
        RequestStream = requestStream;
        ResponseStream = responseStream;
    }

    public CLinkRpcRequestStream RequestStream { get; }
    public CLinkRpcResponseStream ResponseStream { get; }

    public void Dispose()
    {
        RequestStream.Dispose();
        ResponseStream.Dispose();
    }
}

/// <summary>
/// Packs a stream's counter into one long: the low 63 bits hold the next sequence number and the
/// top bit marks the stream completed, so a reservation and completion cannot both succeed against
/// the same value.
/// </summary>
internal static class CLinkRpcStreamSequence
{
    private const long CompletedFlag = unchecked((long)0x8000000000000000);
    private const long SequenceMask = long.MaxValue;

    public static bool TryReserveItem(ref long state, out ulong sequence)
    {
        long observed;
        do
        {
            observed = Volatile.Read(ref state);
            if ((observed & CompletedFlag) != 0)
            {
                sequence = 0;
                return false;
            }
            var current = observed & SequenceMask;
            // Throws at 2^63 - 1 instead of incrementing, because the increment would carry into
            // the completed bit.
            if (current == SequenceMask)
            {
                throw new InvalidOperationException(
                    "CLinkRPC stream sequence space was exhausted.");
            }
            if (Interlocked.CompareExchange(
                    ref state,
                    observed + 1,
                    observed) == observed)
            {
                // Returns the value seen before the increment: a state of 5 gives sequence 5 and
                // leaves 6.
                sequence = (ulong)current;
                return true;
            }
        } while (true);
    }

    /// <summary>
    /// Succeeds once; any later call, and every TryReserveItem, then fails.
    /// </summary>
    public static bool TryComplete(ref long state, out ulong finalSequence)
    {
        long observed;
        do
        {
            observed = Volatile.Read(ref state);
            if ((observed & CompletedFlag) != 0)
            {
                finalSequence = 0;
                return false;
            }
            // The final sequence is the next unused number, which equals the count of reserved
            // items when counting starts at zero: after 0 to 4 were reserved it is 5, and the
            // state becomes the completed bit with 5.
            finalSequence = (ulong)(observed & SequenceMask);
        } while (Interlocked.CompareExchange(
                     ref state,
                     observed | CompletedFlag,
                     observed) != observed);
        return true;
    }
}

/// <summary>
/// Client-side writer; sending, completion and cancellation all go through the session with the
/// shared outbound state.
/// </summary>
public sealed class CLinkRpcRequestStream : IDisposable
{
    private readonly CLinkRpcSession session;
    private readonly OutboundStreamState state;

    internal CLinkRpcRequestStream(
        CLinkRpcSession session,
        OutboundStreamState state)
    {
        this.session = session;
        this.state = state;
    }

    public void Write(
        scoped ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken = default) =>
        session.SendStreamItem(state, payload, cancellationToken);

    public void Complete(
        CancellationToken cancellationToken = default) =>
        session.SendStreamComplete(state, cancellationToken);

    /// <summary>
    /// Always hands the session a Canceled exception; whether that has any effect after Complete is
    /// decided by CancelOutboundStream.
    /// </summary>
    public void Dispose() =>
        session.CancelOutboundStream(
            state,
            new CLinkRpcException(
                CLinkRpcStatusCodes.StatusCanceled,
                "CLinkRPC request stream was disposed before completion.",
                state.CorrelationId,
                state.OperationId,
                origin: CLinkRpcErrorOrigin.Local,
                scope: CLinkRpcErrorScope.Stream,
                retryHint: CLinkRpcRetryHint.SameSession));
}

/// <summary>
/// Client-side reader of response items, backed by the inbound state.
/// </summary>
public sealed class CLinkRpcResponseStream : IDisposable
{
    private readonly InboundStreamState state;

    internal CLinkRpcResponseStream(InboundStreamState state)
    {
        this.state = state;
    }

    public ReadOnlySpan<byte> Current =>
        state.Current;

    public bool MoveNext(CancellationToken cancellationToken = default) =>
        state.MoveNext(cancellationToken);

    /// <summary>
    /// Passes true to the inbound state, whereas CLinkRpcStreamReader passes false for the same
    /// state type.
    /// </summary>
    public void Dispose() => state.Dispose(true);
}

public sealed class CLinkRpcStreamReader : IDisposable
{
    private readonly InboundStreamState state;

    internal CLinkRpcStreamReader(InboundStreamState state)
    {
        this.state = state;
    }

    public ReadOnlySpan<byte> Current =>
        state.Current;

    public bool MoveNext(CancellationToken cancellationToken = default) =>
        state.MoveNext(cancellationToken);

    public void Dispose() => state.Dispose(false);
}

/// <summary>
/// Server-side writer; completion and fault are internal, so user code can only write items or
/// dispose.
/// </summary>
public sealed class CLinkRpcServerStreamWriter : IDisposable
{
    private readonly CLinkRpcSession session;
    private readonly OutboundStreamState state;

    internal CLinkRpcServerStreamWriter(
        CLinkRpcSession session,
        OutboundStreamState state)
    {
        this.session = session;
        this.state = state;
    }

    public void Write(
        scoped ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken = default) =>
        session.SendStreamItem(state, payload, cancellationToken);

    internal void Complete(CancellationToken cancellationToken = default) =>
        session.SendStreamComplete(state, cancellationToken);

    internal void Fault(CLinkRpcException exception) =>
        session.CancelOutboundStream(state, exception);

    /// <summary>
    /// Unlike CLinkRpcRequestStream, disposing this writer completes the stream rather than
    /// cancelling it.
    /// </summary>
    public void Dispose() => Complete();
}
