/*
 * Supporting types for the RPC session: a lock-free claim on a ring of stream-cancellation slots,
 * reusable slots that carry one session command or notification at a time, conversion of enum
 * operation ids to uint32, small adapters that forward frames and handler work into the session,
 * an acknowledgement that a caller spin-waits on until an executor finishes a command, reassembly
 * of chunked inbound payloads, and pooled pending-call slots. Byte buffers move between small
 * local arrays and ArrayPool<byte>.Shared rentals, and each holder returns a rented array when it
 * clears or disposes unless ownership was handed on. PendingCall packs its state and a generation
 * into one 64-bit word. A caller claims it, waits for Completed, then reads the result; a stale
 * handle from an earlier generation fails every exact-match check.
 */
#nullable enable
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using LorraLia.CLink;

namespace LorraLia.CLink.Rpc;

public sealed partial class CLinkRpcSession : IDisposable
{
    private sealed partial class StreamCancellationQueue
    {
        /// <summary>
        /// Reserves the next sequence number for a producer, or returns false when the ring is
        /// full. It compares against a cached copy of the consumer gate and reads the real gate
        /// only when the cache cannot prove there is room. The claim is published by a
        /// compare-exchange on cursor, so competing producers retry with a fresh cursor.
        /// </summary>
        private bool TryClaim(out int index, out long sequence)
        {
            long currentCursor;
            long nextCursor;
            do
            {
                currentCursor = Volatile.Read(ref cursor);
                nextCursor = currentCursor + 1;
                // The sequence that nextCursor would overwrite. With 8 slots, cursor 10 and gate
                // 3, nextCursor is 11 and wrapPoint is 3, so the claim proceeds. At cursor 11,
                // wrapPoint is 4 > 3 and the ring is full unless the gate has moved.
                var wrapPoint = nextCursor - slots.Length;
                var cachedGateValue = Volatile.Read(ref cachedGate);
                // The cache is refreshed when it shows no room, and also when it is ahead of the
                // cursor and so cannot describe the current lap.
                if (wrapPoint > cachedGateValue || cachedGateValue > currentCursor)
                {
                    cachedGateValue = Volatile.Read(ref gate);
                    Volatile.Write(ref cachedGate, cachedGateValue);
                    // The fresh gate still shows that the slot is unconsumed, so nothing is
                    // reserved and the outputs are zeroed.
                    if (wrapPoint > cachedGateValue)
                    {
                        index = 0;
                        sequence = 0;
                        return false;
                    }
                }
            }
            while (Interlocked.CompareExchange(ref cursor, nextCursor, currentCursor) != currentCursor);

            sequence = nextCursor;
            // Masking keeps only the low bits, so the slot index depends on indexMask matching the
            // ring length.
            index = (int)nextCursor & indexMask;
            return true;
        }

        /// <summary>
        /// Floor of log2 for positive input by counting right shifts, e.g. 8 gives 3, 10 gives 3
        /// and 1 gives 0.
        /// </summary>
        private static int Log2(int value)
        {
            var result = 0;
            while ((value >>= 1) != 0)
            {
                result++;
            }

            return result;
        }
    }

    /// <summary>
    /// One queued cancellation: the call it targets and the status and message to report for it.
    /// </summary>
    private readonly record struct StreamCancellationSlot(
        ulong CorrelationId,
        uint OperationId,
        int StatusCode,
        string Message);

    /// <summary>
    /// A reusable command record whose Set methods each write only the fields their kind uses.
    /// Fields left over from an earlier command stay in place until Clear runs, so a slot must be
    /// cleared between uses. Payload bytes are copied in through the PayloadSlot base.
    /// </summary>
    private sealed class SessionCommandSlot : PayloadSlot
    {
        public SessionCommandSlot(int localPayloadBufferBytes)
            : base(localPayloadBufferBytes)
        {
        }

        public SessionCommandKind Kind { get; private set; }

        public PendingCall? Pending { get; private set; }

        public int Generation { get; private set; }

        public uint OperationId { get; private set; }

        public ulong CorrelationId { get; private set; }

        public UnaryHandler? UnaryHandler { get; private set; }

        public StreamHandler? StreamHandler { get; private set; }

        public CommandAck? Ack { get; private set; }

        public Exception? Exception { get; private set; }

        public void SetCall(
            PendingCall pending,
            int generation,
            uint operationId,
            ReadOnlySpan<byte> payload)
        {
            SetKind(SessionCommandKind.Call);
            Pending = pending;
            Generation = generation;
            OperationId = operationId;
            SetPayload(payload);
        }

        public void SetTechnicalCall(
            uint operationId,
            ReadOnlySpan<byte> payload,
            CommandAck ack)
        {
            SetKind(SessionCommandKind.TechnicalCall);
            OperationId = operationId;
            Ack = ack;
            SetPayload(payload);
        }

        public void SetRegisterUnaryHandler(
            uint operationId,
            UnaryHandler handler,
            CommandAck ack)
        {
            SetKind(SessionCommandKind.RegisterUnaryHandler);
            OperationId = operationId;
            UnaryHandler = handler;
            Ack = ack;
        }

        public void SetRegisterStreamHandler(
            uint operationId,
            StreamHandler handler,
            CommandAck ack)
        {
            SetKind(SessionCommandKind.RegisterStreamHandler);
            OperationId = operationId;
            StreamHandler = handler;
            Ack = ack;
        }

        public void SetUnaryHandlerResponse(
            ulong correlationId,
            uint operationId,
            ReadOnlySpan<byte> payload)
        {
            SetKind(SessionCommandKind.UnaryHandlerResponse);
            CorrelationId = correlationId;
            OperationId = operationId;
            SetPayload(payload);
        }

        public void SetUnaryHandlerError(
            ulong correlationId,
            uint operationId,
            Exception exception)
        {
            SetKind(SessionCommandKind.UnaryHandlerError);
            CorrelationId = correlationId;
            OperationId = operationId;
            Exception = exception;
        }

        /// <summary>
        /// Resets every command field and, through the base, returns any rented payload array to
        /// the pool, putting the slot back on its local buffer.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            Kind = SessionCommandKind.None;
            Pending = null;
            Generation = 0;
            OperationId = 0;
            CorrelationId = 0;
            UnaryHandler = null;
            StreamHandler = null;
            Ack = null;
            Exception = null;
        }

        private void SetKind(SessionCommandKind kind)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Turns an enum value into a uint32 operation id without boxing by reinterpreting its bits as
    /// the enum's underlying integer type.
    /// </summary>
    private static class EnumOperationId<TEnum>
        where TEnum : struct, Enum
    {
        /// <summary>
        /// Computed once for each closed TEnum type, so the switch below costs one comparison per
        /// call.
        /// </summary>
        private static readonly TypeCode UnderlyingTypeCode = Type.GetTypeCode(Enum.GetUnderlyingType(typeof(TEnum)));

        public static uint ToUInt32(TEnum operation)
        {
            // Unsigned types of 32 bits or fewer widen directly. Signed and 64-bit types go
            // through a range check. An enum with any other underlying type is rejected.
            return UnderlyingTypeCode switch
            {
                TypeCode.Byte => Unsafe.As<TEnum, byte>(ref operation),
                TypeCode.SByte => ToUInt32Checked(Unsafe.As<TEnum, sbyte>(ref operation), operation),
                TypeCode.Int16 => ToUInt32Checked(Unsafe.As<TEnum, short>(ref operation), operation),
                TypeCode.UInt16 => Unsafe.As<TEnum, ushort>(ref operation),
                TypeCode.Int32 => ToUInt32Checked(Unsafe.As<TEnum, int>(ref operation), operation),
                TypeCode.UInt32 => Unsafe.As<TEnum, uint>(ref operation),
                TypeCode.Int64 => ToUInt32Checked(Unsafe.As<TEnum, long>(ref operation), operation),
                TypeCode.UInt64 => ToUInt32Checked(Unsafe.As<TEnum, ulong>(ref operation), operation),
                _ => throw new NotSupportedException($"Unsupported enum underlying type {UnderlyingTypeCode} for CLinkRPC operation ids.")
            };
        }

        /// <summary>
        /// Signed values are widened to long, and the cast to ulong turns a negative value into a
        /// huge number. So -1 fails the check just as 4294967296 does, while 5 passes and becomes
        /// 5u.
        /// </summary>
        private static uint ToUInt32Checked(long value, TEnum operation)
        {
            if ((ulong)value > uint.MaxValue)
            {
                throw CreateOutOfRangeException(operation);
            }

            return (uint)value;
        }

        /// <summary>
        /// Only ulong-backed enums land here; anything above uint.MaxValue throws.
        /// </summary>
        private static uint ToUInt32Checked(ulong value, TEnum operation)
        {
            if (value > uint.MaxValue)
            {
                throw CreateOutOfRangeException(operation);
            }

            return (uint)value;
        }

        private static ArgumentOutOfRangeException CreateOutOfRangeException(TEnum operation)
        {
            return new ArgumentOutOfRangeException(nameof(operation), operation, "CLinkRPC operation id must fit into uint32.");
        }
    }

    /// <summary>
    /// Adapts the session to the frame-sink interface by forwarding every frame span straight to
    /// HandleFrame, with no copying or buffering.
    /// </summary>
    private sealed class SessionFrameSink(CLinkRpcSession owner) : ICLinkRpcFrameSink
    {
        public void OnFrame(ReadOnlySpan<byte> frame)
        {
            owner.HandleFrame(frame);
        }
    }

    /// <summary>
    /// Captures everything one unary handler invocation needs, so Run can execute it later on the
    /// executor through the owning session.
    /// </summary>
    private sealed class UnaryHandlerWorkItem(
        CLinkRpcSession owner,
        ulong correlationId,
        uint operationId,
        byte[] payload,
        UnaryHandler handler)
    {
        public void Run()
        {
            owner.InvokeUnaryHandlerOnExecutor(correlationId, operationId, payload, handler);
        }
    }

    /// <summary>
    /// Hand-off between a thread that queues a command and the executor that runs it. The executor
    /// takes ownership with TryBeginExecution; the waiter can withdraw only while the command is
    /// still Pending. Once Running, the command can only reach Completed.
    /// </summary>
    private sealed class CommandAck
    {
        private const int Pending = 0;
        private const int Running = 1;
        private const int Completed = 2;
        private const int Canceled = 3;

        private Exception? exception;
        private int state;

        /// <summary>
        /// Pending to Running. It fails if the waiter already cancelled, which tells the executor
        /// to skip the command.
        /// </summary>
        public bool TryBeginExecution()
        {
            return Interlocked.CompareExchange(ref state, Running, Pending) == Pending;
        }

        /// <summary>
        /// Pending to Canceled. It fails once the executor has started, so a running command is
        /// never withdrawn.
        /// </summary>
        public bool TryCancel()
        {
            return Interlocked.CompareExchange(ref state, Canceled, Pending) == Pending;
        }

        /// <summary>
        /// The exception is stored before the volatile write of Completed, so a waiter that
        /// observes Completed also observes the exception.
        /// </summary>
        public void Complete(Exception? value = null)
        {
            exception = value;
            Volatile.Write(ref state, Completed);
        }

        /// <summary>
        /// Busy-waits until the command completes, then rethrows any exception the executor
        /// recorded. It checks, in order, completion, cancellation of the command, session
        /// disposal, the caller's token and the deadline, and spins between checks.
        /// </summary>
        public void Wait(
            TimeSpan timeout,
            CancellationToken cancellationToken,
            CLinkRpcOptions options,
            CLinkRpcSession owner)
        {
            var deadline = CreateDeadline(timeout);
            while (true)
            {
                var currentState = Volatile.Read(ref state);
                if (currentState == Completed)
                {
                    break;
                }

                // Reached only after TryCancel succeeded, so the executor never ran the command.
                if (currentState == Canceled)
                {
                    throw new CLinkRpcException(
                        CLinkRpcStatusCodes.StatusCanceled,
                        "CLinkRPC command was canceled.",
                        origin: CLinkRpcErrorOrigin.Local,
                        scope: CLinkRpcErrorScope.Call,
                        retryHint: CLinkRpcRetryHint.Never);
                }

                // Disposal is checked on every iteration, so a command the executor will never run
                // cannot hang its waiter until the timeout; one it completed just before the stop
                // still counts.
                if ((Volatile.Read(ref owner.disposed) != 0 || owner.disposeCts.IsCancellationRequested) &&
                    Volatile.Read(ref state) != Completed)
                {
                    throw owner.GetTerminalException();
                }

                // An OperationCanceledException from the caller's token leaves the state
                // unchanged.
                cancellationToken.ThrowIfCancellationRequested();
                if (IsExpired(deadline))
                {
                    throw new CLinkRpcException(
                        CLinkRpcStatusCodes.StatusTimeout,
                        $"CLinkRPC command timed out after {timeout}.",
                        origin: CLinkRpcErrorOrigin.Local,
                        scope: CLinkRpcErrorScope.Call,
                        retryHint: CLinkRpcRetryHint.Never);
                }

                // BusySpinWaitIterations is clamped to at least 1, so a zero or negative option
                // still spins.
                Thread.SpinWait(Math.Max(1, options.BusySpinWaitIterations));
            }

            // Set only by Complete, and read after Completed was observed.
            if (exception is not null)
            {
                throw exception;
            }
        }
    }

    /// <summary>
    /// One pending notification. Each setter clears first, so at most one of Exception and Log is
    /// non-null and Kind names it.
    /// </summary>
    private sealed class NotificationSlot
    {
        public NotificationKind Kind { get; private set; }

        public Exception? Exception { get; private set; }

        public CLinkRpcLogEvent? Log { get; private set; }

        public void SetError(Exception exception)
        {
            Clear();
            Kind = NotificationKind.Error;
            Exception = exception;
        }

        public void SetLog(CLinkRpcLogEvent value)
        {
            Clear();
            Kind = NotificationKind.Log;
            Log = value;
        }

        public void Clear()
        {
            Kind = NotificationKind.None;
            Exception = null;
            Log = null;
        }
    }

    /// <summary>
    /// Identifies one in-progress payload by its correlation and operation id; as a record struct
    /// it compares by value.
    /// </summary>
    private readonly record struct PayloadAssemblyKey(ulong CorrelationId, uint OperationId);

    /// <summary>
    /// Collects the chunks of one inbound payload into a single buffer, in order. For stream items
    /// it either hands the buffer on to the stream state or gives back the buffer and the reserved
    /// byte count when disposed.
    /// </summary>
    private sealed class PayloadAssembly : IDisposable
    {
        private byte[]? buffer;
        private readonly bool rented;
        private readonly InboundStreamState? streamState;
        private int receivedBytes;
        private bool transferred;

        private PayloadAssembly(
            CLinkRpcFrameKind targetKind,
            int totalPayloadBytes,
            ulong streamSequence,
            InboundStreamState? streamState)
        {
            TargetKind = targetKind;
            TotalPayloadBytes = totalPayloadBytes;
            StreamSequence = streamSequence;
            this.streamState = streamState;
            // A zero-length payload uses the shared empty array, which is never rented and so
            // never returned.
            if (totalPayloadBytes == 0)
            {
                buffer = Array.Empty<byte>();
                return;
            }

            // The pool may hand back a larger array; Payload and Append only ever use the first
            // TotalPayloadBytes.
            buffer = ArrayPool<byte>.Shared.Rent(totalPayloadBytes);
            rented = true;
        }

        public CLinkRpcFrameKind TargetKind { get; }

        public int TotalPayloadBytes { get; }

        public ulong StreamSequence { get; }

        /// <summary>
        /// Empty after TransferStreamItem has handed the buffer away.
        /// </summary>
        public ReadOnlySpan<byte> Payload => buffer is null
            ? ReadOnlySpan<byte>.Empty
            : buffer.AsSpan(0, TotalPayloadBytes);

        public static PayloadAssembly Create(
            CLinkRpcPayloadStart start,
            InboundStreamState? streamState)
        {
            return new PayloadAssembly(
                start.TargetKind,
                start.TotalPayloadBytes,
                start.StreamSequence,
                streamState);
        }

        /// <summary>
        /// Chunks must arrive strictly in order with no gaps or overlaps. With a total of 10 and 6
        /// bytes received, a chunk at offset 6 may hold at most 4 bytes, so a 5-byte chunk throws.
        /// A chunk at offset 4 throws on the offset check.
        /// </summary>
        public void Append(int offset, ReadOnlySpan<byte> chunk)
        {
            if (offset != receivedBytes)
            {
                throw new InvalidDataException(
                    $"CLinkRPC payload chunk offset mismatch: expected {receivedBytes}, received {offset}.");
            }

            if (chunk.Length > TotalPayloadBytes - receivedBytes)
            {
                throw new InvalidDataException("CLinkRPC payload chunk exceeds declared payload length.");
            }

            if (chunk.Length != 0)
            {
                chunk.CopyTo(buffer!.AsSpan(receivedBytes, chunk.Length));
            }

            receivedBytes += chunk.Length;
        }

        /// <summary>
        /// Rejects a payload that ended short of its declared length. A zero correlation or
        /// operation id from the header is reported as absent.
        /// </summary>
        public void Complete(CLinkRpcFrameHeader header)
        {
            if (receivedBytes != TotalPayloadBytes)
            {
                throw new CLinkRpcException(
                    CLinkRpcStatusCodes.StatusBadRequest,
                    $"CLinkRPC payload completed with {receivedBytes} bytes; expected {TotalPayloadBytes}.",
                    header.CorrelationId == 0 ? null : header.CorrelationId,
                    header.OperationId == 0 ? null : header.OperationId,
                    origin: CLinkRpcErrorOrigin.Protocol,
                    scope: CLinkRpcErrorScope.Session,
                    retryHint: CLinkRpcRetryHint.Reconnect);
            }
        }

        /// <summary>
        /// Moves the buffer into the stream's queue. On success this assembly no longer owns the
        /// buffer or the reservation.
        /// </summary>
        public void TransferStreamItem()
        {
            if (streamState is null || buffer is null)
            {
                throw new InvalidOperationException("CLinkRPC payload assembly is not a stream item.");
            }

            // When the stream state declines the item, ownership stays here, so Dispose still
            // returns the buffer and releases the reservation.
            if (!streamState.EnqueueReserved(buffer, TotalPayloadBytes, rented, true))
            {
                return;
            }

            transferred = true;
            buffer = null;
        }

        /// <summary>
        /// Cleans up whatever was not transferred: a rented array goes back to the pool, and the
        /// TotalPayloadBytes reservation is released even for an empty payload.
        /// </summary>
        public void Dispose()
        {
            if (!transferred && rented && buffer is not null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            if (!transferred)
            {
                streamState?.ReleaseReserved(TotalPayloadBytes, true);
            }

            buffer = null;
        }
    }

    /// <summary>
    /// Holds one payload copy. Payloads that fit the fixed local array use it, larger ones use a
    /// pool rental. The slot switches back to the local array as soon as a payload fits again or
    /// the slot is cleared.
    /// </summary>
    private abstract class PayloadSlot
    {
        private readonly byte[] localBuffer;
        private byte[] buffer;
        private bool rented;

        protected PayloadSlot(int localPayloadBufferBytes)
        {
            // At least one byte, so the local array always exists even when the configured size is
            // zero or negative.
            localBuffer = GC.AllocateUninitializedArray<byte>(Math.Max(1, localPayloadBufferBytes));
            buffer = localBuffer;
        }

        public ReadOnlySpan<byte> Payload => buffer.AsSpan(0, PayloadLength);

        public int PayloadLength { get; private set; }

        /// <summary>
        /// Copies the caller's bytes, so the source span can be reused once this returns.
        /// </summary>
        public void SetPayload(ReadOnlySpan<byte> payload)
        {
            EnsureCapacity(payload.Length);
            payload.CopyTo(buffer);
            PayloadLength = payload.Length;
        }

        public virtual void Clear()
        {
            if (rented)
            {
                ArrayPool<byte>.Shared.Return(buffer);
                buffer = localBuffer;
                rented = false;
            }

            PayloadLength = 0;
        }

        /// <summary>
        /// With a 256-byte local array, a 100-byte payload stays local. 1000 bytes rents an array
        /// of at least 1000, and a later 900 reuses that rental. 2000 returns it and rents again,
        /// and 50 returns the rental and goes back to local.
        /// </summary>
        private void EnsureCapacity(int length)
        {
            if (length <= localBuffer.Length)
            {
                if (rented)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = localBuffer;
                    rented = false;
                }

                return;
            }

            // A rented array is kept while it is big enough and is replaced only when too small.
            if (!rented || buffer.Length < length)
            {
                if (rented)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }

                buffer = ArrayPool<byte>.Shared.Rent(length);
                rented = true;
            }
        }
    }

    private sealed partial class PendingCall
    {
        private readonly byte[] localResultBuffer;
        private byte[] resultBuffer;
        private bool resultBufferRented;
        private Exception? exception;
        /// <summary>
        /// Holds the call state and a generation in one long, so both change together in a single
        /// compare-exchange.
        /// </summary>
        private long stateAndGeneration;
        /// <summary>
        /// Stopwatch timestamp before which an abandoned slot cannot be reclaimed; 0 once the slot
        /// is claimed again.
        /// </summary>
        private long abandonedUntilTicks;
        private readonly long abandonQuarantineTicks;

        /// <summary>
        /// Index is fixed for the slot's lifetime and is combined with each new generation to form
        /// the correlation id.
        /// </summary>
        public PendingCall(int index, int localPayloadBufferBytes, long abandonQuarantineTicks)
        {
            Index = index;
            this.abandonQuarantineTicks = abandonQuarantineTicks;
            localResultBuffer = GC.AllocateUninitializedArray<byte>(Math.Max(1, localPayloadBufferBytes));
            resultBuffer = localResultBuffer;
        }

        public int Index { get; }

        public ulong CorrelationId { get; private set; }

        public uint OperationId { get; private set; }

        public int Generation => GetGeneration(Volatile.Read(ref stateAndGeneration));

        public int ResultLength { get; private set; }

        /// <summary>
        /// True while a response for the current generation may still arrive or is being written.
        /// </summary>
        public bool IsWaitingOrCompleting
        {
            get
            {
                var state = GetState(Volatile.Read(ref stateAndGeneration));
                return state == PendingCallState.Waiting || state == PendingCallState.Completing;
            }
        }

        /// <summary>
        /// Takes the slot for a new call. A Free slot is claimed at once; an Abandoned slot only
        /// after its quarantine has passed; every other state fails. While in Claiming it moves to
        /// the next generation, sets the correlation id and clears the old result. It then
        /// publishes Waiting, and returns false if that final compare-exchange loses.
        /// </summary>
        public bool TryClaim(uint operationId)
        {
            long abandonTimestamp = 0;
            long claiming;
            while (true)
            {
                var current = Volatile.Read(ref stateAndGeneration);
                var state = GetState(current);
                if (state == PendingCallState.Free)
                {
                    claiming = WithState(current, PendingCallState.Claiming);
                    if (Interlocked.CompareExchange(ref stateAndGeneration, claiming, current) != current)
                    {
                        continue;
                    }

                    break;
                }

                if (state != PendingCallState.Abandoned)
                {
                    return false;
                }

                // The clock is read once per claim attempt, not on every retry of the loop.
                if (abandonTimestamp == 0)
                {
                    abandonTimestamp = Stopwatch.GetTimestamp();
                }

                // Still quarantined after cancellation, so the slot stays unavailable for now.
                if (abandonTimestamp < Volatile.Read(ref abandonedUntilTicks))
                {
                    return false;
                }

                claiming = WithState(current, PendingCallState.Claiming);
                if (Interlocked.CompareExchange(ref stateAndGeneration, claiming, current) == current)
                {
                    break;
                }
            }

            // The generation advances on every claim, so the new correlation id differs from the
            // one of the abandoned or completed call.
            var claimedGeneration = GetNextGeneration(GetGeneration(claiming));
            CorrelationId = BuildCorrelationId(Index, claimedGeneration);
            OperationId = operationId;
            ResultLength = 0;
            exception = null;
            Volatile.Write(ref abandonedUntilTicks, 0);
            // The result fields are written before this publish, so a reader that sees Waiting
            // with the new generation sees the new correlation id.
            return Interlocked.CompareExchange(
                ref stateAndGeneration,
                PackState(claimedGeneration, PendingCallState.Waiting),
                claiming) == claiming;
        }

        /// <summary>
        /// Matches a response to this slot only while it is Waiting or Completing. The generation
        /// is taken from the same snapshot as the state check.
        /// </summary>
        public bool TryMatchCorrelation(ulong correlationId, out int matchedGeneration, out uint matchedOperationId)
        {
            var packed = Volatile.Read(ref stateAndGeneration);
            var state = GetState(packed);
            if (state != PendingCallState.Waiting && state != PendingCallState.Completing)
            {
                matchedGeneration = 0;
                matchedOperationId = 0;
                return false;
            }

            if (CorrelationId != correlationId)
            {
                matchedGeneration = 0;
                matchedOperationId = 0;
                return false;
            }

            matchedGeneration = GetGeneration(packed);
            matchedOperationId = OperationId;
            return true;
        }

        /// <summary>
        /// Exact comparison with the packed word, so a handle holding an older generation gets
        /// false after the slot is reused.
        /// </summary>
        public bool IsWaiting(int expectedGeneration)
        {
            return Volatile.Read(ref stateAndGeneration) == PackState(expectedGeneration, PendingCallState.Waiting);
        }

        public bool IsCompleted(int expectedGeneration)
        {
            return Volatile.Read(ref stateAndGeneration) == PackState(expectedGeneration, PendingCallState.Completed);
        }

        /// <summary>
        /// Returns true on completion and false on timeout, leaving the state as it was. The
        /// caller's token throws instead.
        /// </summary>
        public bool Wait(int expectedGeneration, TimeSpan timeout, CancellationToken cancellationToken, CLinkRpcOptions options)
        {
            var completed = PackState(expectedGeneration, PendingCallState.Completed);
            if (Volatile.Read(ref stateAndGeneration) == completed)
            {
                return true;
            }

            var deadline = CreateDeadline(timeout);
            var spin = 0;
            while (Volatile.Read(ref stateAndGeneration) != completed)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsExpired(deadline))
                {
                    return false;
                }

                SpinOrYield(ref spin, options);
            }

            return true;
        }

        /// <summary>
        /// Withdraws a waiting call of the expected generation. Through the Canceling state it
        /// moves to Abandoned with a quarantine deadline of now plus abandonQuarantineTicks.
        /// </summary>
        public bool TryCancel(int expectedGeneration)
        {
            var waiting = PackState(expectedGeneration, PendingCallState.Waiting);
            var canceling = PackState(expectedGeneration, PendingCallState.Canceling);
            var previous = Interlocked.CompareExchange(ref stateAndGeneration, canceling, waiting);
            if (previous != waiting)
            {
                return false;
            }

            // The deadline is written before Abandoned is published, so a claimer that sees
            // Abandoned also reads this deadline, not a stale or zero one.
            var until = Stopwatch.GetTimestamp() + abandonQuarantineTicks;
            Volatile.Write(ref abandonedUntilTicks, until);
            Volatile.Write(ref stateAndGeneration, PackState(expectedGeneration, PendingCallState.Abandoned));
            return true;
        }

        /// <summary>
        /// Stores a response for the expected generation if this caller wins the right to complete
        /// it. The payload is copied into the slot's own buffer, so the source span is not kept.
        /// </summary>
        public bool TryCompleteResult(int expectedGeneration, ReadOnlySpan<byte> payload, CLinkRpcSession owner)
        {
            if (!TryBeginComplete(expectedGeneration))
            {
                return false;
            }

            EnsureResultBuffer(payload.Length, owner);

            if (payload.Length > 0)
            {
                payload.CopyTo(resultBuffer);
            }

            ResultLength = payload.Length;
            // Published last, so a waiter that sees Completed also sees the copied bytes and
            // ResultLength.
            Volatile.Write(ref stateAndGeneration, PackState(expectedGeneration, PendingCallState.Completed));
            return true;
        }

        public bool TryCompleteException(int expectedGeneration, Exception value)
        {
            if (!TryBeginComplete(expectedGeneration))
            {
                return false;
            }

            exception = value;
            ResultLength = 0;
            Volatile.Write(ref stateAndGeneration, PackState(expectedGeneration, PendingCallState.Completed));
            return true;
        }

        /// <summary>
        /// Fails whichever generation is currently waiting with the given exception, retrying if
        /// the word changes under it. A slot in any other state, including one another thread is
        /// completing, is left alone.
        /// </summary>
        public void TryCompleteTerminal(Exception value)
        {
            while (true)
            {
                var current = Volatile.Read(ref stateAndGeneration);
                if (GetState(current) != PendingCallState.Waiting)
                {
                    return;
                }

                var generation = GetGeneration(current);
                if (Interlocked.CompareExchange(
                        ref stateAndGeneration,
                        PackState(generation, PendingCallState.Completing),
                        current) != current)
                {
                    continue;
                }

                exception = value;
                ResultLength = 0;
                Volatile.Write(ref stateAndGeneration, PackState(generation, PendingCallState.Completed));
                return;
            }
        }

        /// <summary>
        /// Valid only while the slot is still Completed with the caller's generation; otherwise the
        /// slot has moved on and this throws. A stored exception is rethrown instead of building a
        /// response.
        /// </summary>
        public CLinkRpcResponse GetPooledResult(CLinkRpcSession owner, int expectedGeneration)
        {
            if (Volatile.Read(ref stateAndGeneration) != PackState(expectedGeneration, PendingCallState.Completed))
            {
                throw new ObjectDisposedException(nameof(PendingCall), "CLinkRPC pending call was already returned to the pool.");
            }

            if (exception is not null)
            {
                throw exception;
            }

            // Passes the slot's own result array and length with the generation, rather than
            // copying the bytes here.
            return new CLinkRpcResponse(owner, this, resultBuffer, ResultLength, expectedGeneration);
        }
    }
}
