/*
 * These two classes keep per-call stream state for a CLinkRpcSession. Each guards its fields with
 * a private lock and waits on it with Monitor in 50 ms slices, so a cancellation token is checked
 * while waiting. InboundStreamState takes items from the session through Enqueue, or through
 * Reserve followed by EnqueueReserved or ReleaseReserved for chunked items. It checks each item's
 * sequence and the receive window, and hands items to a reader through MoveNext and Current.
 * Consumed items flow back through owner.GrantStreamCredit, and the owner's window is released
 * once, at the end of the stream or on Dispose. StreamUnaryResponseState keeps whichever of
 * Complete or Fail comes first, for GetResponse.
 */
using System.Buffers;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// The receiving side of one stream: items wait in arrival order until the reader takes them, and
/// the reader's consumption is granted back to the sender as credit.
/// </summary>
internal sealed class InboundStreamState
{
    private readonly object gate = new();
    /// <summary>
    /// Each entry records whether its buffer was rented, so only rented buffers go back to
    /// ArrayPool.
    /// </summary>
    private readonly Queue<(byte[] Buffer, int Length, bool Rented)> items = new();
    private readonly CLinkRpcSession owner;
    private readonly bool cancelOnDispose;
    private readonly int windowItems;
    private readonly int windowBytes;
    /// <summary>
    /// The item last returned by MoveNext; it stays readable until the next MoveNext or Dispose,
    /// which may return its buffer to the pool.
    /// </summary>
    private byte[]? current;
    private int currentLength;
    private bool currentRented;
    /// <summary>
    /// Counts bytes of queued items plus reserved chunked items, but not the item held in current.
    /// </summary>
    private long bufferedBytes;
    /// <summary>
    /// Chunked items reserved but not yet queued; together with items.Count they are checked
    /// against windowItems.
    /// </summary>
    private int reservedItems;
    /// <summary>
    /// Consumption accumulated since the last credit grant, reset to zero when MoveNext grants it.
    /// </summary>
    private uint consumedItems;
    private ulong consumedBytes;
    /// <summary>
    /// Sequence expected for the next counted item; CheckWindow and Complete compare against it.
    /// </summary>
    private ulong nextSequence;
    private bool completed;
    private bool disposed;
    private Exception? failure;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange, so ReleaseInboundStreamWindow runs at most once, whether
    /// from MoveNext or Dispose.
    /// </summary>
    private int windowReleased;

    public InboundStreamState(
        CLinkRpcSession owner,
        ulong correlationId,
        uint operationId,
        bool cancelOnDispose,
        int windowItems,
        int windowBytes)
    {
        this.owner = owner;
        CorrelationId = correlationId;
        OperationId = operationId;
        this.cancelOnDispose = cancelOnDispose;
        this.windowItems = windowItems;
        this.windowBytes = windowBytes;
    }

    public ulong CorrelationId { get; }
    public uint OperationId { get; }

    public ReadOnlySpan<byte> Current => current is null ? ReadOnlySpan<byte>.Empty : current.AsSpan(0, currentLength);

    public void Enqueue(ulong sequence, ReadOnlySpan<byte> payload)
    {
        lock (gate)
        {
            // Items racing with a local cancel or disposal are dropped.
            if (completed || disposed || failure is not null)
            {
                return;
            }

            // CheckWindow throws before a buffer is rented, so a rejected item leaves nothing to
            // return; Rent may hand back a larger array, hence the separate length.
            CheckWindow(sequence, payload.Length);
            var buffer = ArrayPool<byte>.Shared.Rent(payload.Length);
            payload.CopyTo(buffer);
            bufferedBytes += payload.Length;
            AddItem(buffer, payload.Length, true, true);
        }
    }

    /// <summary>
    /// Counts a chunked item's bytes and its place against the window before its chunks arrive;
    /// EnqueueReserved or ReleaseReserved ends the reservation.
    /// </summary>
    public void Reserve(ulong sequence, int length)
    {
        lock (gate)
        {
            if (!completed && !disposed && failure is null)
            {
                CheckWindow(sequence, length);
            }

            // Bytes and the item slot are added even on a finished stream, so the matching
            // ReleaseReserved subtraction stays balanced.
            bufferedBytes += length;
            reservedItems++;
        }
    }

    /// <summary>
    /// Takes over a buffer whose bytes the caller already counted against the window.
    /// </summary>
    public bool EnqueueReserved(byte[] buffer, int length, bool rented, bool countsItem)
    {
        lock (gate)
        {
            if (completed || disposed || failure is not null)
            {
                return false;
            }

            // An entry with countsItem false joins the queue without using a reserved slot or
            // advancing nextSequence; its bytes were already added by Reserve and leave
            // bufferedBytes when MoveNext dequeues it.
            if (countsItem)
            {
                reservedItems--;
            }

            AddItem(buffer, length, rented, countsItem);
            return true;
        }
    }

    public void ReleaseReserved(int length, bool countsItem)
    {
        lock (gate)
        {
            bufferedBytes -= length;
            if (countsItem)
            {
                reservedItems--;
            }
        }
    }

    public void Complete(ulong finalSequence)
    {
        lock (gate)
        {
            // For example, after three counted items nextSequence is 3, so Complete(2) records a
            // failure that MoveNext then throws.
            if (finalSequence != nextSequence)
            {
                failure ??= CreateProtocolException(
                    $"CLinkRPC stream completed at sequence {finalSequence} after {nextSequence} items.");
            }

            completed = true;
            Monitor.PulseAll(gate);
        }
    }

    public void Fail(Exception exception)
    {
        lock (gate)
        {
            // A stream that already completed keeps its items; later failures do not replace the
            // first one.
            if (!completed)
            {
                failure ??= exception;
            }

            Monitor.PulseAll(gate);
        }
    }

    public bool MoveNext(CancellationToken cancellationToken)
    {
        uint grantItems = 0;
        ulong grantBytes = 0;
        lock (gate)
        {
            ReleaseCurrent();
            // Credit goes back before waiting, so a sender blocked on an exhausted window can
            // always send the next item.
            if (consumedItems > 0 && !completed && failure is null &&
                (items.Count == 0 || consumedItems * 2 >= windowItems || consumedBytes * 2 >= (ulong)windowBytes))
            {
                grantItems = consumedItems;
                grantBytes = consumedBytes;
                consumedItems = 0;
                consumedBytes = 0;
            }
        }

        if (grantItems > 0)
        {
            // Called outside the lock, so the owner's work does not run while holding gate.
            owner.GrantStreamCredit(this, grantItems, grantBytes);
        }

        lock (gate)
        {
            while (true)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A failure takes precedence over queued items, which are then never delivered.
                if (failure is not null)
                {
                    throw failure;
                }

                if (items.TryDequeue(out var item))
                {
                    (current, currentLength, currentRented) = item;
                    bufferedBytes -= item.Length;
                    return true;
                }

                if (completed)
                {
                    break;
                }

                // The timeout lets a cancellation request be noticed within about 50 ms; throwing
                // leaves the stream state unchanged.
                Monitor.Wait(gate, 50);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        // Reached only after completion with the queue drained.
        ReleaseWindow();
        return false;
    }

    /// <summary>
    /// sendCancel is true for the caller's response stream: disposing it before completion cancels
    /// the call at the peer.
    /// </summary>
    public void Dispose(bool sendCancel)
    {
        bool cancel;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // A cancel is sent only for an unfinished, unfailed stream created with
            // cancelOnDispose; every other disposal only unregisters the stream.
            cancel = sendCancel && cancelOnDispose && !completed && failure is null;
            ReleaseCurrent();
            while (items.TryDequeue(out var item))
            {
                if (item.Rented)
                {
                    ArrayPool<byte>.Shared.Return(item.Buffer);
                }
            }

            Monitor.PulseAll(gate);
        }

        if (cancel)
        {
            owner.CancelInboundStream(this, new CLinkRpcException(
                CLinkRpcStatusCodes.StatusCanceled,
                "CLinkRPC response stream was disposed before completion.",
                CorrelationId,
                OperationId,
                origin: CLinkRpcErrorOrigin.Local,
                scope: CLinkRpcErrorScope.Stream,
                retryHint: CLinkRpcRetryHint.SameSession));
        }
        else
        {
            owner.RemoveInboundStream(CorrelationId, out _);
        }

        ReleaseWindow();
    }

    private void CheckWindow(ulong sequence, int length)
    {
        if (sequence != nextSequence)
        {
            throw CreateProtocolException($"CLinkRPC stream item sequence {sequence} arrived where {nextSequence} was expected.");
        }

        // With windowItems 4, three queued items plus one reservation give 4 >= 4 and are
        // rejected; with windowBytes 1000 and 900 buffered, a 200-byte item gives 1100 and is
        // rejected.
        if (items.Count + reservedItems >= windowItems || bufferedBytes + length > windowBytes)
        {
            throw CreateProtocolException("CLinkRPC stream item exceeds the granted receive window.");
        }
    }

    private void AddItem(byte[] buffer, int length, bool rented, bool countsItem)
    {
        items.Enqueue((buffer, length, rented));
        if (countsItem)
        {
            nextSequence++;
        }

        Monitor.PulseAll(gate);
    }

    private void ReleaseCurrent()
    {
        if (current is null)
        {
            return;
        }

        // Only items the reader moved past count as consumed and become credit.
        consumedItems++;
        consumedBytes += (ulong)currentLength;
        if (currentRented)
        {
            ArrayPool<byte>.Shared.Return(current);
        }

        current = null;
        currentLength = 0;
    }

    private void ReleaseWindow()
    {
        if (Interlocked.Exchange(ref windowReleased, 1) == 0)
        {
            owner.ReleaseInboundStreamWindow();
        }
    }

    /// <summary>
    /// Protocol violations are scoped to the session and hint at reconnecting, unlike the
    /// stream-scoped local cancel in Dispose.
    /// </summary>
    private CLinkRpcException CreateProtocolException(string message) =>
        new(CLinkRpcStatusCodes.StatusBadRequest, message, CorrelationId, OperationId,
            origin: CLinkRpcErrorOrigin.Protocol,
            scope: CLinkRpcErrorScope.Session,
            retryHint: CLinkRpcRetryHint.Reconnect);
}

/// <summary>
/// The single response of a client-streaming call, waited for by the caller.
/// </summary>
internal sealed class StreamUnaryResponseState : IDisposable
{
    private readonly object gate = new();
    private readonly CLinkRpcSession owner;
    private byte[]? response;
    private Exception? failure;
    private bool done;
    private int disposed;

    public StreamUnaryResponseState(CLinkRpcSession owner, ulong correlationId, uint operationId)
    {
        this.owner = owner;
        CorrelationId = correlationId;
        OperationId = operationId;
    }

    public ulong CorrelationId { get; }
    public uint OperationId { get; }

    public void Complete(ReadOnlySpan<byte> payload)
    {
        lock (gate)
        {
            if (!done)
            {
                // The span is copied because it need not outlive this call; a later Complete or
                // Fail is ignored once done is set.
                response = payload.ToArray();
                done = true;
                Monitor.PulseAll(gate);
            }
        }
    }

    public void Fail(Exception exception)
    {
        lock (gate)
        {
            if (!done)
            {
                failure = exception;
                done = true;
                Monitor.PulseAll(gate);
            }
        }
    }

    public ReadOnlySpan<byte> GetResponse(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            while (!done)
            {
                Monitor.Wait(gate, 50);
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (failure is not null)
            {
                throw failure;
            }

            // Returns the array stored by Complete, whose contents no other member changes.
            return response;
        }
    }

    public void Dispose()
    {
        // Only unregisters the call from the owner; it does not wake a waiting GetResponse.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            owner.RemoveStreamUnaryResponse(CorrelationId, out _);
        }
    }
}
