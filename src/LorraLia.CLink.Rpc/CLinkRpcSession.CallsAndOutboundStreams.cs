/*
 * Pending call slots keep generation and state packed into one long that is changed by
 * compare-exchange, so a late or repeated release or completion for an older generation changes
 * nothing. Result buffers switch between a local buffer and one rented from the owning session.
 * Work items bind a session, stream state and handler, and their Run forwards to the matching
 * session invoke method. OutboundStreamState blocks senders until peer credit covers each item,
 * checks incoming credit against the first window the peer granted, and wakes waiters on credit,
 * completion or failure.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LorraLia.CLink.Rpc;

public sealed partial class CLinkRpcSession : IDisposable
{
    private sealed partial class PendingCall
    {
        /// <summary>
        /// Only the thread whose compare-exchange moves this exact generation from Completed to
        /// Releasing resets the slot; any other state or generation returns untouched, so two
        /// releasers cannot both return the rented buffer. The generation is kept, and Free is
        /// written last with a volatile write, so whoever claims the slot sees the cleared fields.
        /// </summary>
        public void ReleaseCompleted(int expectedGeneration, CLinkRpcSession owner)
        {
            var completedState = PackState(
                expectedGeneration,
                PendingCallState.Completed);
            var releasingState = PackState(
                expectedGeneration,
                PendingCallState.Releasing);
            if (Interlocked.CompareExchange(
                    ref stateAndGeneration,
                    releasingState,
                    completedState) != completedState)
            {
                return;
            }

            CorrelationId = 0;
            OperationId = 0;
            ResultLength = 0;
            exception = null;
            ReleaseRentedResultBuffer(owner);
            Volatile.Write(ref abandonedUntilTicks, 0);
            Volatile.Write(ref stateAndGeneration, PackState(
                expectedGeneration,
                PendingCallState.Free));
        }

        public void ReleaseCompletedOrCompleting(
            int expectedGeneration,
            CLinkRpcOptions options,
            CLinkRpcSession owner)
        {
            // A completer that is still copying a result gets at most one second to reach
            // Completed before this caller gives up and leaves the slot as it is.
            var deadline = Stopwatch.GetTimestamp() + ToStopwatchTicks(TimeSpan.FromSeconds(1));
            while (true)
            {
                var value = Volatile.Read(ref stateAndGeneration);
                // A different generation means the slot was already released and reused, so this
                // caller no longer owns it.
                if (GetGeneration(value) != expectedGeneration)
                {
                    return;
                }

                var state = GetState(value);
                if (state == PendingCallState.Completed)
                {
                    ReleaseCompleted(expectedGeneration, owner);
                    return;
                }
                // Only Completing is worth waiting for; Waiting, Abandoned and other states are
                // left to their own owners.
                if (state != PendingCallState.Completing || IsExpired(deadline))
                {
                    return;
                }

                // Math.Max keeps a zero or negative option from turning the loop into a spin with
                // no pause.
                Thread.SpinWait(Math.Max(1, options.BusySpinWaitIterations));
            }
        }

        /// <summary>
        /// Succeeds only for the Waiting state of the given generation, so a response matched to a
        /// slot that has moved on or been reused cannot complete it.
        /// </summary>
        private bool TryBeginComplete(int expectedGeneration)
        {
            return Interlocked.CompareExchange(
                       ref stateAndGeneration,
                       PackState(
                           expectedGeneration,
                           PendingCallState.Completing),
                       PackState(
                           expectedGeneration,
                           PendingCallState.Waiting)) == PackState(
                       expectedGeneration,
                       PendingCallState.Waiting);
        }

        /// <summary>
        /// Generations wrap through negative numbers in the default unchecked context, and when the
        /// increment reaches 0 (from -1) it becomes 1, so this method never yields generation 0.
        /// </summary>
        private static int GetNextGeneration(int currentGeneration)
        {
            var nextGeneration = currentGeneration + 1;
            if (nextGeneration == 0)
            {
                nextGeneration++;
            }

            return nextGeneration;
        }

        /// <summary>
        /// The generation sits above PendingCorrelationGenerationShift and the state in the low
        /// bits; the uint cast stops the state from sign-extending into the generation bits.
        /// </summary>
        private static long PackState(int generation, PendingCallState state)
        {
            return ((long)generation << PendingCorrelationGenerationShift)
                   | (uint)state;
        }

        private static long WithState(long value, PendingCallState state)
        {
            return PackState(GetGeneration(value), state);
        }

        private static int GetGeneration(long value)
        {
            // The shift is arithmetic, so negative generations come back with their sign intact.
            return unchecked((int)(value >> PendingCorrelationGenerationShift));
        }

        private static PendingCallState GetState(long value)
        {
            // Truncating to int keeps only the low 32 bits, which hold the state as long as the
            // shift is at least 32.
            return (PendingCallState)unchecked((int)value);
        }

        /// <summary>
        /// Small results use the local buffer and give back any rented one. Larger results reuse a
        /// rented buffer that is already big enough, or swap it for a new one: with a rented
        /// 512-byte buffer and length 1000, the 512-byte buffer is returned and one of at least
        /// 1000 bytes is rented.
        /// </summary>
        private void EnsureResultBuffer(int length, CLinkRpcSession owner)
        {
            if (length <= localResultBuffer.Length)
            {
                ReleaseRentedResultBuffer(owner);
                return;
            }

            if (!resultBufferRented
                || resultBuffer.Length < length)
            {
                ReleaseRentedResultBuffer(owner);
                resultBuffer = owner.RentResponseBuffer(length);
                resultBufferRented = true;
            }
        }

        private void ReleaseRentedResultBuffer(CLinkRpcSession owner)
        {
            if (!resultBufferRented)
            {
                resultBuffer = localResultBuffer;
                return;
            }

            // The field is pointed back at the local buffer and the flag cleared before the
            // handoff, so the slot keeps no reference to an array the session may hand out again.
            var buffer = resultBuffer;
            resultBuffer = localResultBuffer;
            resultBufferRented = false;
            owner.ReturnResponseBuffer(buffer);
        }
    }

    private sealed record UnaryHandler(
        CLinkRpcHandler Handler,
        CLinkRpcOwnedHandler OwnedHandler,
        CLinkRpcHandlerRoute Route,
        int MaxResponseBytes);

    internal sealed record StreamHandler(
        CLinkRpcStreamMethodKind Kind,
        CLinkRpcServerStreamingHandler ServerStreaming,
        CLinkRpcClientStreamingHandler ClientStreaming,
        CLinkRpcDuplexStreamingHandler DuplexStreaming,
        int MaxResponseBytes);

    /// <summary>
    /// Holds everything a server-streaming handler needs, so that Run can start it later with no
    /// arguments.
    /// </summary>
    private sealed class ServerStreamingWorkItem(
        CLinkRpcSession owner,
        OutboundStreamState state,
        byte[] payload,
        StreamHandler handler)
    {
        public void Run()
        {
            owner.InvokeServerStreamingHandler(state, payload, handler);
        }
    }

    private sealed class ClientStreamingWorkItem(
        CLinkRpcSession owner,
        ulong correlationId,
        uint operationId,
        InboundStreamState state,
        StreamHandler handler)
    {
        public void Run()
        {
            owner.InvokeClientStreamingHandler(
                correlationId,
                operationId,
                state,
                handler);
        }
    }

    private sealed class DuplexStreamingWorkItem(
        CLinkRpcSession owner,
        InboundStreamState state,
        OutboundStreamState outbound,
        StreamHandler handler)
    {
        public void Run()
        {
            owner.InvokeDuplexStreamingHandler(
                state,
                outbound,
                handler);
        }
    }

    private enum SessionCommandKind
    {
        None = 0,
        Call = 1,
        TechnicalCall = 2,
        RegisterUnaryHandler = 3,
        RegisterStreamHandler = 4,
        UnaryHandlerResponse = 5,
        UnaryHandlerError = 6
    }

    private enum NotificationKind
    {
        None = 0,
        Error = 1,
        Log = 2
    }

    /// <summary>
    /// These values are packed into the low bits of stateAndGeneration; Free is 0, so a packed
    /// value with only a generation reads as Free.
    /// </summary>
    private enum PendingCallState
    {
        Free = 0,
        Claiming = 1,
        Waiting = 2,
        Completing = 3,
        Completed = 4,
        Abandoned = 5,
        Releasing = 6,
        Canceling = 7
    }
}

internal sealed record StreamTombstone(
    ulong CorrelationId,
    uint OperationId,
    StreamLateFrameKind PermittedKinds,
    long ExpiresAtTimestamp);

/// <summary>
/// Senders are serialized by writeGate, so consuming credit, reserving a sequence number and
/// sending stay in step. The credit fields, failure and terminal are guarded by gate, which
/// ApplyCredit and Complete also take.
/// </summary>
internal sealed class OutboundStreamState
{
    private readonly object gate = new();
    private readonly object writeGate = new();
    private readonly ManualResetEventSlim changed = new(false);
    private readonly CLinkRpcSession owner;
    private readonly long deadline;
    private uint itemCredits;
    private ulong byteCredits;
    private ulong initialByteCreditCeiling;
    private uint initialItemCreditCeiling;
    private Exception failure;
    private bool initialCreditReceived;
    private bool terminal;
    /// <summary>
    /// Changed only through CLinkRpcStreamSequence; SendComplete, TryCancel, Complete and Fail all
    /// close it, after which no item can be reserved.
    /// </summary>
    private long sequenceState;

    public OutboundStreamState(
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

    public void SendItem(ReadOnlySpan<byte> payload, CancellationToken cancellationToken)
    {
        lock (writeGate)
        {
            // Credit is consumed before the sequence number is reserved, and both happen under
            // writeGate, so items leave in sequence order.
            WaitAndConsume(payload.Length, cancellationToken);
            if (!CLinkRpcStreamSequence.TryReserveItem(ref sequenceState, out var sequence))
            {
                throw CreateLocalException(CLinkRpcStatusCodes.StatusBadRequest,
                    "CLinkRPC outbound stream is already complete.");
            }

            try
            {
                owner.SendStreamItemCore(this, sequence, payload, cancellationToken);
            }
            catch (Exception exception)
            {
                // A failed send fails the whole stream through the session before the caller sees
                // the exception.
                owner.FailOutboundAfterSend(this, exception);
                throw;
            }
        }
    }

    public void SendComplete(CancellationToken cancellationToken)
    {
        lock (writeGate)
        {
            // Completing a stream that is already complete is a silent no-op, and completion needs
            // no credit.
            if (!CLinkRpcStreamSequence.TryComplete(ref sequenceState, out var sequence))
            {
                return;
            }

            try
            {
                owner.SendStreamCompleteCore(this, sequence, cancellationToken);
            }
            catch (Exception exception)
            {
                owner.FailOutboundAfterSend(this, exception);
                throw;
            }
        }
    }

    public bool TryCancel()
    {
        return CLinkRpcStreamSequence.TryComplete(
            ref sequenceState,
            out _);
    }

    public void ApplyCredit(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        lock (gate)
        {
            if (terminal)
            {
                // After the stream ends, the frame is still checked for shape (with zero current
                // credit) and then dropped only if a tombstone allows late Credit frames;
                // otherwise it is a protocol error.
                CLinkRpcProtocol.ValidateStreamCreditFrame(
                    header, payload, CorrelationId, OperationId, 0, 0);
                if (owner.TryIgnoreStreamTombstone(header, StreamLateFrameKind.Credit))
                {
                    return;
                }
                throw owner.CreateStreamProtocolException(
                    header,
                    "CLinkRPC StreamCredit arrived after the outbound stream terminated.");
            }

            // The update is checked against the current credit and carries the new totals, which
            // replace the stored values instead of adding to them.
            var update = CLinkRpcProtocol.ValidateStreamCreditFrame(
                header,
                payload,
                CorrelationId,
                OperationId,
                itemCredits,
                byteCredits);
            // The first grant fixes both ceilings. With an initial grant of 8 items and 65536
            // bytes, a later total of 9 items or 70000 bytes is rejected.
            if (!initialCreditReceived)
            {
                if (update.ItemCredits == 0 || update.ByteCredits == 0)
                {
                    throw owner.CreateStreamProtocolException(
                        header,
                        "CLinkRPC initial StreamCredit must grant positive item and byte windows.");
                }
                initialCreditReceived = true;
                initialItemCreditCeiling = update.ItemCredits;
                initialByteCreditCeiling = update.ByteCredits;
            }
            else if (update.TotalItemCredits > initialItemCreditCeiling ||
                     update.TotalByteCredits > initialByteCreditCeiling)
            {
                throw owner.CreateStreamProtocolException(
                    header,
                    "CLinkRPC StreamCredit exceeded the peer's initial receive window.");
            }
            itemCredits = update.TotalItemCredits;
            byteCredits = update.TotalByteCredits;
            changed.Set();
        }
    }

    public void WaitAndConsume(int logicalBytes, CancellationToken cancellationToken)
    {
        while (true)
        {
            lock (gate)
            {
                // Failure is checked before terminal, so a stream ended by Fail raises its own
                // exception instead of the generic cancellation.
                if (failure is not null) throw failure;
                if (terminal)
                {
                    throw CreateLocalException(
                        CLinkRpcStatusCodes.StatusCanceled,
                        "CLinkRPC outbound stream is already complete.");
                }
                // An item larger than the whole initial byte window could never fit, so it fails
                // at once: a 70000-byte item against a 65536-byte window raises ResourceExhausted
                // instead of waiting.
                if (initialCreditReceived &&
                    (ulong)logicalBytes > initialByteCreditCeiling)
                {
                    throw CreateLocalException(
                        CLinkRpcStatusCodes.StatusResourceExhausted,
                        $"CLinkRPC stream item is {logicalBytes} bytes, exceeding the peer receive window of {initialByteCreditCeiling} bytes.");
                }
                if (initialCreditReceived &&
                    itemCredits > 0 &&
                    byteCredits >= (ulong)logicalBytes)
                {
                    itemCredits--;
                    byteCredits -= (ulong)logicalBytes;
                    return;
                }
                // The reset happens under gate, so a later Set from ApplyCredit, Complete or Fail
                // (all of which take gate) cannot be lost before the wait below.
                changed.Reset();
            }

            cancellationToken.ThrowIfCancellationRequested();
            var remaining = GetRemaining(deadline);
            // A canceled token makes Wait throw OperationCanceledException; a false return or an
            // elapsed deadline becomes a Timeout error.
            if (remaining == TimeSpan.Zero || !changed.Wait(remaining, cancellationToken))
            {
                throw CreateLocalException(CLinkRpcStatusCodes.StatusTimeout,
                    "CLinkRPC stream deadline elapsed while waiting for credit.");
            }
        }
    }

    public void Complete()
    {
        // The sequence is closed first, so a send that has not yet reserved its sequence number
        // can no longer do so.
        CLinkRpcStreamSequence.TryComplete(ref sequenceState, out _);
        lock (gate)
        {
            terminal = true;
            changed.Set();
        }
    }

    public void Fail(Exception exception)
    {
        CLinkRpcStreamSequence.TryComplete(ref sequenceState, out _);
        lock (gate)
        {
            // Only the first failure is kept; later calls still mark the stream terminal and wake
            // waiters.
            failure ??= exception;
            terminal = true;
            changed.Set();
        }
    }

    private CLinkRpcException CreateLocalException(
        int statusCode,
        string message)
    {
        return new CLinkRpcException(
            statusCode,
            message,
            CorrelationId,
            OperationId,
            null,
            CLinkRpcErrorOrigin.Local,
            CLinkRpcErrorScope.Stream,
            CLinkRpcRetryHint.SameSession);
    }

    /// <summary>
    /// long.MaxValue marks a stream with no deadline. Otherwise Stopwatch ticks are turned into
    /// time: half of Stopwatch.Frequency ticks left gives 0.5 seconds, and any past deadline gives
    /// zero.
    /// </summary>
    private static TimeSpan GetRemaining(long deadline)
    {
        if (deadline == long.MaxValue)
        {
            return Timeout.InfiniteTimeSpan;
        }

        var remaining = deadline - Stopwatch.GetTimestamp();
        if (remaining <= 0)
        {
            return TimeSpan.Zero;
        }
        return TimeSpan.FromSeconds(
            remaining / (double)Stopwatch.Frequency);
    }
}
