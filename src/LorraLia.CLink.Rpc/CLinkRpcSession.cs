/*
 * Runs the stream side of an RPC session: it invokes server, client and duplex streaming handlers,
 * checks inbound StreamItem, StreamComplete and StreamCancel frames and routes them to
 * per-correlation state, and frames outbound items and completions. Active streams live in fixed
 * slot arrays indexed by the low 16 bits of the correlation id. They are added, removed and failed
 * with interlocked swaps, so the caller that takes a state out of its slot is the one that fails
 * or disposes it. Ended streams leave tombstones that let late frames be dropped instead of raised
 * as protocol errors. Two compare-and-swap ring queues carry session commands and stream
 * cancellations from many producers to one consumer, which calls TryDequeue, processes the slot,
 * then calls Release.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using LorraLia.CLink;

namespace LorraLia.CLink.Rpc;

public sealed partial class CLinkRpcSession : IDisposable
{
    private void ReleaseServerStreamCancellation(ulong correlationId)
    {
        // Exchanging with null hands the source to exactly one caller, so a second release, or
        // FailAllStreams racing with it, finds null and disposes nothing.
        var index = GetStreamSlotIndex(correlationId);
        Interlocked.Exchange(ref serverStreamCancellations[index], null)?.Dispose();
    }

    private void InvokeServerStreamingHandler(
        OutboundStreamState state,
        byte[] payload,
        StreamHandler handler)
    {
        // The writer is created before the try so the catch can report a handler failure through
        // the same outbound stream.
        var writer = new CLinkRpcServerStreamWriter(this, state);
        try
        {
            var cancellationToken = GetServerStreamCancellationToken(state.CorrelationId);
            // The handler writes items through the writer; a normal return means it is done, so
            // Complete then sends the completion with the same token.
            handler.ServerStreaming!(payload, writer, cancellationToken);
            writer.Complete(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by Complete, becomes a Local-origin stream
            // exception (a CLinkRpcException passes through unchanged) and is sent to the peer
            // through Fault.
            writer.Fault(ToStreamException(
                ex,
                state.CorrelationId,
                state.OperationId,
                CLinkRpcErrorOrigin.Local));
        }
        finally
        {
            // Runs on success and failure alike, so the per-stream cancellation source never
            // outlives the handler.
            ReleaseServerStreamCancellation(state.CorrelationId);
        }
    }

    private void InvokeClientStreamingHandler(
        ulong correlationId,
        uint operationId,
        InboundStreamState state,
        StreamHandler handler)
    {
        try
        {
            var cancellationToken = GetServerStreamCancellationToken(correlationId);
            var maxResponseBytes = handler.MaxResponseBytes;
            // Response buffers up to 1024 bytes live on the stack, larger limits are rented from
            // the shared pool; for example MaxResponseBytes 512 stays on the stack and 4096 rents.
            if (maxResponseBytes <= 1024)
            {
                Span<byte> response = stackalloc byte[maxResponseBytes];
                // The handler reads request items from the inbound state through a fresh reader,
                // fills response, and returns how many bytes it used.
                var responseLength = handler.ClientStreaming!(
                    new CLinkRpcStreamReader(state),
                    response,
                    cancellationToken);
                // The returned length is checked against the buffer length before the slice below
                // relies on it.
                ValidateHandlerResponseLength(responseLength, response.Length);
                SendFrame(
                    CLinkRpcFrameKind.Response,
                    correlationId,
                    operationId,
                    response[..responseLength],
                    timeout: null);
            }
            else
            {
                // Rent can return a longer array, so the span is cut to exactly maxResponseBytes,
                // giving the handler the same limit as on the stack path.
                var rented = ArrayPool<byte>.Shared.Rent(maxResponseBytes);
                try
                {
                    Span<byte> response = rented.AsSpan(0, maxResponseBytes);
                    var responseLength = handler.ClientStreaming!(
                        new CLinkRpcStreamReader(state),
                        response,
                        cancellationToken);
                    ValidateHandlerResponseLength(responseLength, response.Length);
                    SendFrame(
                        CLinkRpcFrameKind.Response,
                        correlationId,
                        operationId,
                        response[..responseLength],
                        timeout: null);
                }
                finally
                {
                    // Returned only after SendFrame, which reads from this buffer.
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        }
        catch (Exception ex)
        {
            // A handler or send failure cancels the inbound stream with the converted error, and
            // no Response frame is sent.
            CancelInboundStream(state, ToStreamException(
                ex,
                correlationId,
                operationId,
                CLinkRpcErrorOrigin.Local));
        }
        finally
        {
            // Cleanup order is the cancellation source, then the registry slot, then the state
            // itself; the removed entry is discarded because the state is already in hand.
            ReleaseServerStreamCancellation(correlationId);
            RemoveInboundStream(correlationId, out _);
            state.Dispose(false);
        }
    }

    private void InvokeDuplexStreamingHandler(
        InboundStreamState state,
        OutboundStreamState outbound,
        StreamHandler handler)
    {
        var writer = new CLinkRpcServerStreamWriter(this, outbound);
        try
        {
            var cancellationToken = GetServerStreamCancellationToken(state.CorrelationId);
            // One call both reads the peer's items from the inbound state and writes the handler's
            // own items through the outbound writer.
            handler.DuplexStreaming!(new CLinkRpcStreamReader(state), writer, cancellationToken);
            writer.Complete(cancellationToken);
        }
        catch (Exception ex)
        {
            writer.Fault(ToStreamException(
                ex,
                outbound.CorrelationId,
                outbound.OperationId,
                CLinkRpcErrorOrigin.Local));
        }
        finally
        {
            // Only the cancellation source and the inbound side are cleaned up here; the outbound
            // side is ended by Complete or Fault above.
            ReleaseServerStreamCancellation(state.CorrelationId);
            RemoveInboundStream(state.CorrelationId, out _);
            state.Dispose(false);
        }
    }

    private void SendStreamResourceExhausted(
        ulong correlationId,
        uint operationId,
        string message)
    {
        // The tombstone, covering both inbound and outbound kinds, is recorded before the Error
        // frame goes out, so frames the peer already sent for this correlation can be dropped by
        // TryIgnoreStreamTombstone.
        RecordStreamTombstone(correlationId, operationId, GetCancellationTombstoneKinds(correlationId, true, true));
        SendFrame(
            CLinkRpcFrameKind.Error,
            correlationId,
            operationId,
            CLinkRpcProtocol.CreateErrorPayload(CLinkRpcStatusCodes.StatusResourceExhausted, message),
            timeout: null);
    }

    private void HandleStreamItemFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        // A StreamItem payload is an 8-byte little-endian sequence followed by the item bytes, so
        // fewer than 8 bytes cannot be a valid item.
        if (payload.Length < sizeof(ulong))
        {
            throw CreateStreamProtocolException(header, "CLinkRPC stream item payload is too small.");
        }

        // Only the item bytes count against the window; with a 65536-byte window, a 65545-byte
        // payload carries 65537 item bytes and is rejected.
        if (payload.Length - sizeof(ulong) > streamReceiveWindowBytes)
        {
            throw CreateStreamProtocolException(
                header,
                $"CLinkRPC stream item payload exceeds the receive window: {payload.Length - sizeof(ulong)} > {streamReceiveWindowBytes}.");
        }

        // With no active stream, a tombstone for this correlation decides between a tolerated late
        // arrival and a protocol violation.
        if (!TryGetInboundStream(header.CorrelationId, out var state))
        {
            if (TryIgnoreStreamTombstone(header, StreamLateFrameKind.InboundData))
            {
                return;
            }

            throw CreateStreamProtocolException(
                header,
                "CLinkRPC StreamItem does not match an active inbound stream.");
        }

        ProcessStreamItemFrame(state, header, payload);
    }

    private void HandleStreamCompleteFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        // Same lookup and tombstone rule as for items; the payload is examined only once a stream
        // is found.
        if (!TryGetInboundStream(header.CorrelationId, out var state))
        {
            if (TryIgnoreStreamTombstone(header, StreamLateFrameKind.InboundData))
            {
                return;
            }

            throw CreateStreamProtocolException(
                header,
                "CLinkRPC StreamComplete does not match an active inbound stream.");
        }

        ProcessStreamCompleteFrame(state, header, payload);
    }

    private void ProcessStreamItemFrame(
        InboundStreamState state,
        CLinkRpcFrameHeader header,
        ReadOnlySpan<byte> payload)
    {
        // A frame whose operation id differs from the one the stream was opened with is a protocol
        // error, not a new stream.
        if (header.OperationId != state.OperationId)
        {
            throw CreateStreamProtocolException(
                header,
                $"CLinkRPC stream item operation mismatch: expected {state.OperationId}, received {header.OperationId}.");
        }

        // The caller has already ensured at least 8 bytes, so this read stays inside the payload.
        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        ProcessStreamItemPayload(state, header, sequence, payload[sizeof(ulong)..]);
    }

    /// <summary>
    /// A chunked item counts against its stream's receive window from its PayloadStart on; false
    /// drops the item of a stream that already ended.
    /// </summary>
    private bool TryReserveStreamItemPayload(
        CLinkRpcFrameHeader header,
        CLinkRpcPayloadStart start,
        out InboundStreamState? state)
    {
        if (!TryGetInboundStream(header.CorrelationId, out state))
        {
            // False tells the caller to discard the item's chunks; a missing stream without a
            // tombstone is a protocol error.
            if (TryIgnoreStreamTombstone(header, StreamLateFrameKind.InboundData))
            {
                return false;
            }

            throw CreateStreamProtocolException(
                header,
                "CLinkRPC chunked StreamItem does not match an active inbound stream.");
        }

        state.Reserve(start.StreamSequence, start.TotalPayloadBytes);
        return true;
    }

    private void ProcessStreamItemPayload(
        InboundStreamState state,
        CLinkRpcFrameHeader header,
        ulong sequence,
        ReadOnlySpan<byte> payload)
    {
        // The same window bound as in HandleStreamItemFrame, applied to the item bytes alone now
        // that the sequence has been removed.
        if (payload.Length > streamReceiveWindowBytes)
        {
            throw CreateStreamProtocolException(
                header,
                $"CLinkRPC stream item payload exceeds the receive window: {payload.Length} > {streamReceiveWindowBytes}.");
        }

        state.Enqueue(sequence, payload);
    }

    private void ProcessStreamCompleteFrame(
        InboundStreamState state,
        CLinkRpcFrameHeader header,
        ReadOnlySpan<byte> payload)
    {
        if (header.OperationId != state.OperationId)
        {
            throw CreateStreamProtocolException(
                header,
                $"CLinkRPC stream completion operation mismatch: expected {state.OperationId}, received {header.OperationId}.");
        }

        // The completion payload must be exactly the 8-byte final sequence written by
        // SendStreamCompleteCore.
        if (payload.Length != sizeof(ulong))
        {
            throw CreateStreamProtocolException(
                header,
                "CLinkRPC stream completion payload is malformed.");
        }

        var finalSequence = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        // The caller's request side of a duplex call ends with its response side, before its
        // reader learns of it: the peer's handler has returned and reads nothing more, so nothing
        // more is sent to it.
        if (GetClientStreamLifetime(header.CorrelationId) is not null &&
            TryGetOutboundStream(header.CorrelationId, out var outbound))
        {
            CompleteOutboundStream(outbound);
        }

        // The state learns the final sequence first, then a tombstone with no late-frame kinds is
        // recorded, and the registry slot is cleared last.
        state.Complete(finalSequence);
        RecordStreamTombstone(header.CorrelationId, header.OperationId, StreamLateFrameKind.None);
        RemoveInboundStream(header.CorrelationId, out _);
    }

    private void HandleStreamCancelFrame(CLinkRpcFrameHeader header, ReadOnlySpan<byte> payload)
    {
        // The cancel payload uses the error-payload format; the exception built from it is marked
        // remote, stream-scoped and retryable on the same session.
        var status = CLinkRpcProtocol.ReadErrorPayload(payload);
        var cancellation = new CLinkRpcException(
            status.StatusCode,
            status.Message,
            header.CorrelationId,
            header.OperationId,
            origin: CLinkRpcErrorOrigin.Remote,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession);
        // The correlation is looked up in all three registries, since one call can have entries in
        // more than one.
        var hasInbound = TryGetInboundStream(header.CorrelationId, out var inbound);
        var hasOutbound = TryGetOutboundStream(header.CorrelationId, out var outbound);
        var hasUnary = TryGetStreamUnaryResponse(header.CorrelationId, out var pendingResponse);
        // Every found entry's operation id is validated before anything changes, so a mismatch
        // throws and leaves all registries untouched.
        if (hasInbound)
        {
            ValidateStreamOperation(header, inbound!.OperationId);
        }

        if (hasOutbound)
        {
            ValidateStreamOperation(header, outbound!.OperationId);
        }

        if (hasUnary)
        {
            ValidateStreamOperation(header, pendingResponse!.OperationId);
        }

        if (!hasInbound && !hasOutbound && !hasUnary)
        {
            if (TryIgnoreStreamTombstone(header, StreamLateFrameKind.StreamCancel))
            {
                return;
            }

            throw CreateStreamProtocolException(
                header,
                "CLinkRPC StreamCancel does not match an active stream.");
        }

        // The tombstone kinds recorded depend on which directions were active.
        RecordStreamTombstone(
            header.CorrelationId,
            header.OperationId,
            GetCancellationTombstoneKinds(header.CorrelationId, hasOutbound, hasInbound));
        // The local handler's token is canceled before any state is failed.
        CancelServerStreamHandler(header.CorrelationId);
        RemovePayloadAssembly(header.CorrelationId, header.OperationId);
        // Fail runs only when this call removed the entry, so a state removed concurrently
        // elsewhere is not failed twice; the same holds for the outbound and unary entries below.
        if (hasInbound && RemoveInboundStream(header.CorrelationId, out _))
        {
            inbound!.Fail(cancellation);
        }

        if (hasOutbound && RemoveOutboundStream(header.CorrelationId, out _))
        {
            outbound!.Fail(cancellation);
        }

        if (hasUnary && RemoveStreamUnaryResponse(header.CorrelationId, out _))
        {
            pendingResponse!.Fail(cancellation);
        }
    }

    private bool TryCompleteStreamUnaryResponse(
        CLinkRpcFrameHeader header,
        ReadOnlySpan<byte> payload)
    {
        // False only when no stream unary response waits on this correlation, leaving the frame to
        // other handling; true means the frame was consumed, even on failure.
        if (!TryGetStreamUnaryResponse(header.CorrelationId, out var pending))
        {
            return false;
        }

        // An operation mismatch is handled as a session-level protocol failure: the pending
        // response fails with a Reconnect hint and the whole session stops.
        if (header.OperationId != pending!.OperationId)
        {
            var protocolFailure = new CLinkRpcException(
                CLinkRpcStatusCodes.StatusBadRequest,
                $"CLinkRPC stream response operation mismatch for correlation {header.CorrelationId}: expected {pending.OperationId}, received {header.OperationId}.",
                header.CorrelationId,
                header.OperationId,
                origin: CLinkRpcErrorOrigin.Protocol,
                scope: CLinkRpcErrorScope.Session,
                retryHint: CLinkRpcRetryHint.Reconnect);
            pending.Fail(protocolFailure);
            RemoveStreamUnaryResponse(header.CorrelationId, out _);
            StopSession(protocolFailure, failPending: true);
            return true;
        }

        // The entry is removed first, then any outbound request side still registered is
        // completed, and only then is the response delivered to the caller.
        RemoveStreamUnaryResponse(header.CorrelationId, out _);
        if (TryGetOutboundStream(header.CorrelationId, out var outboundState))
        {
            CompleteOutboundStream(outboundState!);
        }

        pending.Complete(payload);
        return true;
    }

    private bool TryFailStreamByError(
        CLinkRpcFrameHeader header,
        CLinkRpcException exception)
    {
        // Mirrors HandleStreamCancelFrame for an error frame but cancels no local handler token;
        // false means nothing matched, so the caller can treat the error some other way.
        var hasUnaryResponse = TryGetStreamUnaryResponse(
            header.CorrelationId,
            out var pending);
        var hasInboundStream = TryGetInboundStream(
            header.CorrelationId,
            out var inbound);
        var hasOutboundStream = TryGetOutboundStream(
            header.CorrelationId,
            out var outbound);
        if (!hasUnaryResponse && !hasInboundStream && !hasOutboundStream)
        {
            return false;
        }

        // As with cancellation, all operation ids are checked before any registry is changed.
        if (hasUnaryResponse)
        {
            ValidateStreamOperation(header, pending!.OperationId);
        }

        if (hasInboundStream)
        {
            ValidateStreamOperation(header, inbound!.OperationId);
        }

        if (hasOutboundStream)
        {
            ValidateStreamOperation(header, outbound!.OperationId);
        }

        RecordStreamTombstone(
            header.CorrelationId,
            header.OperationId,
            GetCancellationTombstoneKinds(header.CorrelationId, hasOutboundStream, hasInboundStream));
        RemovePayloadAssembly(header.CorrelationId, header.OperationId);
        if (hasUnaryResponse && RemoveStreamUnaryResponse(header.CorrelationId, out _))
        {
            pending!.Fail(exception);
        }

        if (hasInboundStream && RemoveInboundStream(header.CorrelationId, out _))
        {
            inbound!.Fail(exception);
        }

        if (hasOutboundStream && RemoveOutboundStream(header.CorrelationId, out _))
        {
            outbound!.Fail(exception);
        }

        return true;
    }

    private void ValidateStreamOperation(
        CLinkRpcFrameHeader header,
        uint expectedOperationId)
    {
        if (header.OperationId != expectedOperationId)
        {
            throw CreateStreamProtocolException(
                header,
                $"CLinkRPC stream operation mismatch: expected {expectedOperationId}, received {header.OperationId}.");
        }
    }

    private bool HasStreamCorrelation(ulong correlationId)
    {
        // True if the correlation id is present in any of the three stream registries.
        return TryGetInboundStream(correlationId, out _) ||
            TryGetOutboundStream(correlationId, out _) ||
            TryGetStreamUnaryResponse(correlationId, out _);
    }

    internal void SendStreamItem(
        OutboundStreamState state,
        ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken)
    {
        // Payloads above the negotiated maximum are rejected before they reach the stream state.
        ValidateOutboundPayload(payload);
        try
        {
            // The filter below converts only cancellations caused by this token; an
            // OperationCanceledException from another source propagates unchanged.
            state.SendItem(payload, cancellationToken);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            throw new CLinkRpcException(
                CLinkRpcStatusCodes.StatusCanceled,
                "CLinkRPC stream write was canceled.",
                state.CorrelationId,
                state.OperationId,
                ex,
                CLinkRpcErrorOrigin.Local,
                CLinkRpcErrorScope.Stream,
                CLinkRpcRetryHint.SameSession);
        }
    }

    internal void SendStreamItemCore(
        OutboundStreamState state,
        ulong sequence,
        ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken)
    {
        try
        {
            // Checked first so an already canceled write sends nothing.
            cancellationToken.ThrowIfCancellationRequested();
            // Errors are normalized below: token cancellation becomes StatusCanceled, a
            // CLinkRpcException is rethrown as is, and any other failure becomes a
            // Transport-origin stream exception with a Reconnect hint.
            SendStreamItemFrame(state.CorrelationId, state.OperationId, sequence, payload, cancellationToken);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            throw new CLinkRpcException(
                CLinkRpcStatusCodes.StatusCanceled,
                "CLinkRPC stream write was canceled.",
                state.CorrelationId,
                state.OperationId,
                ex,
                CLinkRpcErrorOrigin.Local,
                CLinkRpcErrorScope.Stream,
                CLinkRpcRetryHint.SameSession);
        }
        catch (CLinkRpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw ToStreamException(
                ex,
                state.CorrelationId,
                state.OperationId,
                CLinkRpcErrorOrigin.Transport);
        }
    }

    internal void SendStreamComplete(
        OutboundStreamState state,
        CancellationToken cancellationToken)
    {
        state.SendComplete(cancellationToken);
    }

    internal void SendStreamCompleteCore(
        OutboundStreamState state,
        ulong finalSequence,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The final sequence is written as 8 little-endian bytes, the layout
            // ProcessStreamCompleteFrame reads back on the receiving side.
            Span<byte> payload = stackalloc byte[sizeof(ulong)];
            BinaryPrimitives.WriteUInt64LittleEndian(payload, finalSequence);
            SendFrame(
                CLinkRpcFrameKind.StreamComplete,
                state.CorrelationId,
                state.OperationId,
                payload,
                timeout: null,
                GetClientStreamLifetime(state.CorrelationId));
            // The outbound stream is completed locally only after the frame was sent; a throwing
            // send leaves it registered.
            CompleteOutboundStream(state);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            throw new CLinkRpcException(
                CLinkRpcStatusCodes.StatusCanceled,
                "CLinkRPC stream completion was canceled.",
                state.CorrelationId,
                state.OperationId,
                ex,
                CLinkRpcErrorOrigin.Local,
                CLinkRpcErrorScope.Stream,
                CLinkRpcRetryHint.SameSession);
        }
        catch (CLinkRpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw ToStreamException(
                ex,
                state.CorrelationId,
                state.OperationId,
                CLinkRpcErrorOrigin.Transport);
        }
    }

    internal void TrySendStreamCancel(
        ulong correlationId,
        uint operationId,
        CLinkRpcException exception)
    {
        // Nothing is queued once the session is stopping.
        if (IsStopRequested())
        {
            return;
        }

        var message = BoundStreamCancellationMessage(exception.RpcMessage);
        // The cancellation is queued rather than sent here; if the fixed queue is full it is
        // dropped and only the first overflow is kept, since CompareExchange against null leaves
        // an earlier stored exception in place.
        if (!streamCancellationQueue.TryEnqueue(
                correlationId,
                operationId,
                exception.StatusCode,
                message))
        {
            Interlocked.CompareExchange(
                ref streamCancellationOverflow,
                new CLinkRpcException(
                    CLinkRpcStatusCodes.StatusResourceExhausted,
                    "CLinkRPC fixed stream cancellation publication queue is exhausted.",
                    correlationId,
                    operationId,
                    origin: CLinkRpcErrorOrigin.Session,
                    scope: CLinkRpcErrorScope.Session,
                    retryHint: CLinkRpcRetryHint.Reconnect),
                null);
        }
    }

    // The rune loop finds the longest UTF-16 prefix whose UTF-8 encoding fits
    // in 4088 bytes without splitting a surrogate pair.
    internal static string BoundStreamCancellationMessage(string message)
    {
        // Messages that already fit are returned unchanged.
        if (Encoding.UTF8.GetByteCount(message) <= 4088)
        {
            return message;
        }

        var boundaryCharacters = 0;
        var boundaryUtf8Bytes = 0;
        // Example: 3000 characters of three UTF-8 bytes each make 9000 bytes; 1362 of them take
        // 4086 bytes and the next would make 4089, so 1362 characters are kept. An emoji adds 4
        // bytes and 2 UTF-16 characters at once.
        foreach (var rune in message.EnumerateRunes())
        {
            if (boundaryUtf8Bytes + rune.Utf8SequenceLength > 4088)
            {
                break;
            }

            boundaryUtf8Bytes += rune.Utf8SequenceLength;
            boundaryCharacters += rune.Utf16SequenceLength;
        }

        return message[..boundaryCharacters];
    }

    private void ValidateOutboundPayload(ReadOnlySpan<byte> payload)
    {
        var maxPayloadBytes = GetMaxOutboundPayloadBytes();
        // The limit comes from the session's negotiated size, not a constant.
        if (payload.Length > maxPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payload),
                payload.Length,
                $"Payload exceeds negotiated CLinkRPC payload size {maxPayloadBytes}.");
        }
    }

    private void SendStreamItemFrame(
        ulong correlationId,
        uint operationId,
        ulong sequence,
        ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken)
    {
        // Holding logicalSendGate keeps this item's frame, or every chunk of an oversized item,
        // from interleaving with other code that takes the same lock.
        lock (logicalSendGate)
        {
            SendStreamItemFrameCore(correlationId, operationId, sequence, payload, cancellationToken);
        }
    }

    private void SendStreamItemFrameCore(
        ulong correlationId,
        uint operationId,
        ulong sequence,
        ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken)
    {
        var lifetime = GetClientStreamLifetime(correlationId);
        // Checked arithmetic throws OverflowException instead of wrapping for a payload near
        // int.MaxValue.
        var frameLength = checked(sizeof(ulong) + payload.Length);
        var maxFrameBytes = GetMaxOutboundFrameBytes();
        // An item whose header, sequence and bytes exceed the outbound frame limit is split by
        // SendChunkedPayload, which takes the sequence separately instead of inside the payload.
        if (RpcFrameHeader.Size + frameLength > maxFrameBytes)
        {
            SendChunkedPayload(
                CLinkRpcFrameKind.StreamItem,
                correlationId,
                operationId,
                payload,
                sequence,
                timeout: null,
                lifetime);
            return;
        }

        // Example: a 500-byte item gives a 508-byte frame body built on the stack; a 2000-byte
        // item gives 2008 bytes in a rented buffer.
        if (frameLength <= 1024)
        {
            Span<byte> frame = stackalloc byte[frameLength];
            BinaryPrimitives.WriteUInt64LittleEndian(frame, sequence);
            payload.CopyTo(frame[sizeof(ulong)..]);
            SendPhysicalFrame(
                CLinkRpcFrameKind.StreamItem,
                correlationId,
                operationId,
                frame,
                timeout: null,
                lifetime);
            return;
        }

        var rented = ArrayPool<byte>.Shared.Rent(frameLength);
        try
        {
            // The rented array may be longer than requested, so only frameLength bytes are sent.
            Span<byte> frame = rented.AsSpan(0, frameLength);
            BinaryPrimitives.WriteUInt64LittleEndian(frame, sequence);
            payload.CopyTo(frame[sizeof(ulong)..]);
            SendPhysicalFrame(
                CLinkRpcFrameKind.StreamItem,
                correlationId,
                operationId,
                frame,
                timeout: null,
                lifetime);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private bool TryCreateInboundStreamState(
        ulong correlationId,
        uint operationId,
        bool cancelOnDispose,
        out InboundStreamState? state)
    {
        // A full receive window, both item count and bytes, is leased from the session-wide budget
        // before the state exists; false means the budget cannot hold another window and no state
        // is created.
        if (!streamBufferBudget.TryLease(
            options.StreamReceiveWindowItems,
            streamReceiveWindowBytes))
        {
            state = null;
            return false;
        }

        state = new InboundStreamState(
            this,
            correlationId,
            operationId,
            cancelOnDispose,
            options.StreamReceiveWindowItems,
            streamReceiveWindowBytes);
        return true;
    }

    internal void ReleaseInboundStreamWindow()
    {
        // Returns the same item and byte amounts a successful TryCreateInboundStreamState leased,
        // so each call pairs with one such lease.
        streamBufferBudget.Release(
            options.StreamReceiveWindowItems,
            streamReceiveWindowBytes);
    }

    private CLinkRpcException CreateStreamBudgetExhaustedException(
        ulong correlationId,
        uint operationId)
    {
        return new CLinkRpcException(
            CLinkRpcStatusCodes.StatusResourceExhausted,
            "CLinkRPC session stream receive budget cannot admit another full receive window.",
            correlationId,
            operationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession);
    }

    private CLinkRpcException CreateStreamSlotExhaustedException(
        ulong correlationId,
        uint operationId)
    {
        return new CLinkRpcException(
            CLinkRpcStatusCodes.StatusResourceExhausted,
            "CLinkRPC active stream slot is already in use.",
            correlationId,
            operationId,
            origin: CLinkRpcErrorOrigin.Local,
            scope: CLinkRpcErrorScope.Stream,
            retryHint: CLinkRpcRetryHint.SameSession);
    }

    private bool TryAddInboundStream(
        InboundStreamState state)
    {
        var index = GetStreamSlotIndex(state.CorrelationId);
        // Succeeds only if the slot is empty; a stream whose id shares the low 16 bits keeps the
        // slot and this add returns false.
        return Interlocked.CompareExchange(
            ref inboundStreams[index],
            state,
            null) is null;
    }

    private bool TryAddStreamUnaryResponse(
        StreamUnaryResponseState state)
    {
        var index = GetStreamSlotIndex(state.CorrelationId);
        return Interlocked.CompareExchange(
            ref streamUnaryResponses[index],
            state,
            null) is null;
    }

    private static int GetStreamSlotIndex(ulong correlationId)
    {
        // Only the low 16 bits choose the slot, so correlations 0x10003 and 0x3 both map to slot
        // 3.
        return (int)(correlationId & 0xFFFFUL);
    }

    private ulong ClaimStreamCorrelationId()
    {
        // The interlocked increment gives each caller a distinct sequence, with
        // StreamCorrelationFlag ORed on top.
        var sequence = (ulong)Interlocked.Increment(ref nextStreamCorrelationId);
        return StreamCorrelationFlag | sequence;
    }

    private void FailAllStreams(CLinkRpcException reason)
    {
        // Each slot is swapped to null before its state is failed, so a racing remover sees an
        // empty slot and nothing is failed twice.
        for (var index = 0; index < inboundStreams.Length; index++)
        {
            Interlocked.Exchange(ref inboundStreams[index], null)?.Fail(reason);
        }

        for (var index = 0; index < streamUnaryResponses.Length; index++)
        {
            Interlocked.Exchange(ref streamUnaryResponses[index], null)?.Fail(reason);
        }

        for (var index = 0; index < clientStreamLifetimes.Length; index++)
        {
            // Client stream lifetimes are deactivated rather than failed.
            Interlocked.Exchange(ref clientStreamLifetimes[index], null)?.Deactivate();
        }

        for (var index = 0; index < serverStreamCancellations.Length; index++)
        {
            var source = Interlocked.Exchange(
                ref serverStreamCancellations[index],
                null);
            if (source is null)
            {
                continue;
            }

            try
            {
                // CancelAsync is not awaited; the source is disposed right after, whether or not
                // the cancel threw.
                source.CancelAsync();
            }
            catch
            {
                // ODE is expected when forced close wins a concurrent Dispose.
            }

            source.Dispose();
        }

        // Outbound streams are failed last, after every inbound, unary and cancellation slot is
        // cleared.
        FailAllOutboundStreams(reason);
    }

    private CLinkRpcException ToStreamException(
        Exception ex,
        ulong correlationId,
        uint operationId,
        CLinkRpcErrorOrigin origin)
    {
        // A CLinkRpcException keeps its own origin and hint; any other exception becomes
        // InternalError with its message, and only Transport origin suggests reconnecting.
        return ex switch
        {
            CLinkRpcException rpcException => rpcException,
            _ => new CLinkRpcException(
                CLinkRpcStatusCodes.StatusInternalError,
                ex.Message,
                correlationId,
                operationId,
                ex,
                origin,
                CLinkRpcErrorScope.Stream,
                origin == CLinkRpcErrorOrigin.Transport
                    ? CLinkRpcRetryHint.Reconnect
                    : CLinkRpcRetryHint.SameSession),
        };
    }

    private static readonly TimeSpan ReaderStopTimeout = TimeSpan.FromMilliseconds(250);

    private sealed class SessionCommandQueue
    {
        /// <summary>
        /// Bounded multi-producer, single-consumer ring of preallocated command slots: cursor is
        /// the last claimed sequence, gate the last released one, and availableBuffer holds each
        /// slot's lap number from its last publication.
        /// </summary>
        private readonly SessionCommandSlot[] slots;
        private readonly int[] availableBuffer;
        private readonly int indexMask;
        private readonly int indexShift;
        private long nextConsumerSequence;
        private long cursor = -1;
        private long gate = -1;
        private long cachedGate = -1;

        public SessionCommandQueue(int capacity, int localPayloadBufferBytes)
        {
            // A power-of-two capacity makes index = sequence & indexMask and lap = sequence >>
            // indexShift; capacity 8 gives mask 7 and shift 3, so sequence 13 uses slot 5 on lap
            // 1.
            if (capacity <= 0 || (capacity & (capacity - 1)) != 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capacity),
                    capacity,
                    "Queue capacity must be a positive power of two.");
            }

            slots = new SessionCommandSlot[capacity];
            // Preallocate idle command storage on the controlled startup path
            // and retain capacity * localPayloadBufferBytes after startup.
            for (var index = 0; index < slots.Length; index++)
            {
                slots[index] = new SessionCommandSlot(localPayloadBufferBytes);
            }

            availableBuffer = new int[capacity];
            // -1 matches no lap, so no slot counts as published before its first Publish.
            Array.Fill(availableBuffer, -1);
            indexMask = capacity - 1;
            indexShift = Log2(capacity);
        }

        public bool TryEnqueue(Action<SessionCommandSlot> configure)
        {
            ArgumentNullException.ThrowIfNull(configure);
            if (!TryClaim(out var slot, out var sequence))
            {
                return false;
            }

            try
            {
                // configure fills the claimed slot before Publish, so the consumer never sees it
                // half-written.
                configure(slot);
            }
            catch
            {
                // Keep the just-claimed cell contiguous if the command
                // configuration faults.
                slot.Clear();
                Publish(sequence);
                throw;
            }

            Publish(sequence);
            return true;
        }

        public bool TryEnqueueCall(
            PendingCall pending,
            int generation,
            uint operationId,
            ReadOnlySpan<byte> payload)
        {
            // Each specialized enqueue keeps the same claim, fill and publish order, and a failing
            // setter still publishes a cleared slot because the consumer takes sequences strictly
            // in order and would otherwise stall here.
            if (!TryClaim(out var slot, out var sequence))
            {
                return false;
            }

            try
            {
                slot.SetCall(pending, generation, operationId, payload);
            }
            catch
            {
                slot.Clear();
                Publish(sequence);
                throw;
            }

            Publish(sequence);
            return true;
        }

        public bool TryEnqueueTechnicalCall(
            uint operationId,
            ReadOnlySpan<byte> payload,
            CommandAck ack)
        {
            if (!TryClaim(out var slot, out var sequence))
            {
                return false;
            }

            try
            {
                slot.SetTechnicalCall(operationId, payload, ack);
            }
            catch
            {
                slot.Clear();
                Publish(sequence);
                throw;
            }

            Publish(sequence);
            return true;
        }

        public bool TryEnqueueUnaryHandlerResponse(
            ulong correlationId,
            uint operationId,
            ReadOnlySpan<byte> payload)
        {
            if (!TryClaim(out var slot, out var sequence))
            {
                return false;
            }

            try
            {
                slot.SetUnaryHandlerResponse(correlationId, operationId, payload);
            }
            catch
            {
                slot.Clear();
                Publish(sequence);
                throw;
            }

            Publish(sequence);
            return true;
        }

        public bool TryEnqueueUnaryHandlerError(
            ulong correlationId,
            uint operationId,
            Exception exception)
        {
            if (!TryClaim(out var slot, out var sequence))
            {
                return false;
            }

            try
            {
                slot.SetUnaryHandlerError(correlationId, operationId, exception);
            }
            catch
            {
                slot.Clear();
                Publish(sequence);
                throw;
            }

            Publish(sequence);
            return true;
        }

        public bool TryDequeue(out SessionCommandSlot slot, out long sequence)
        {
            // Peeks without advancing; the consumer processes the slot and then calls Release with
            // the returned sequence before the next TryDequeue can move on.
            var consumer = Volatile.Read(ref nextConsumerSequence);
            // Empty when no producer has claimed this sequence yet, or one has claimed but not yet
            // published it.
            if (Volatile.Read(ref cursor) < consumer || !IsAvailable(consumer))
            {
                slot = null!;
                sequence = 0;
                return false;
            }

            slot = slots[(int)consumer & indexMask];
            sequence = consumer;
            return true;
        }

        public void Release(long sequence)
        {
            // Clearing, advancing the consumer and writing gate happen in this order, so a
            // producer that sees the new gate also sees the cleared slot.
            slots[(int)sequence & indexMask].Clear();
            Volatile.Write(ref nextConsumerSequence, sequence + 1);
            // ORDERING: gate publication is the single release point for the
            // slot Clear above and every MPSC producer's availability flag.
            // Do not add a second producer-visible publication site.
            Volatile.Write(ref gate, sequence);
        }

        private bool TryClaim(out SessionCommandSlot slot, out long sequence)
        {
            long current;
            long next;
            do
            {
                // A producer that loses the compare-and-swap rereads cursor and retries; it gives
                // up only when the next sequence would overwrite an unreleased slot.
                current = Volatile.Read(ref cursor);
                next = current + 1;
                if (!HasCapacity(next, current))
                {
                    slot = null!;
                    sequence = 0;
                    return false;
                }
            }
            while (Interlocked.CompareExchange(ref cursor, next, current) != current);

            slot = slots[(int)next & indexMask];
            sequence = next;
            return true;
        }

        private bool HasCapacity(long nextSequence, long currentCursor)
        {
            // Example: capacity 8 with gate -1 lets sequences 0 to 7 in (wrap points -8 to -1);
            // sequence 8 has wrap point 0, so the queue is full until sequence 0 is released.
            var wrapPoint = nextSequence - slots.Length;
            var knownGate = Volatile.Read(ref cachedGate);
            // The cached gate spares a read of the shared gate per claim; it is used only while it
            // covers the wrap point and is not ahead of the cursor, otherwise it is refreshed.
            if (wrapPoint <= knownGate && knownGate <= currentCursor)
            {
                return true;
            }

            var refreshedGate = Volatile.Read(ref gate);
            Volatile.Write(ref cachedGate, refreshedGate);
            return wrapPoint <= refreshedGate;
        }

        private void Publish(long sequence)
        {
            // Writing the lap number marks the slot readable for exactly this sequence; a value
            // left from an earlier lap does not match.
            Volatile.Write(ref availableBuffer[(int)sequence & indexMask], (int)(sequence >> indexShift));
        }

        private bool IsAvailable(long sequence)
        {
            return Volatile.Read(ref availableBuffer[(int)sequence & indexMask]) ==
                (int)(sequence >> indexShift);
        }

        private static int Log2(int value)
        {
            var result = 0;
            // Counts right shifts until the value reaches 1, which is exact for the power-of-two
            // capacities the constructor accepts.
            while ((value >>= 1) != 0)
            {
                result++;
            }

            return result;
        }
    }

    private sealed partial class StreamCancellationQueue
    {
        /// <summary>
        /// Cancellation ring with the same claim, publish and gate scheme as SessionCommandQueue,
        /// but with slots stored by value and assigned whole.
        /// </summary>
        private readonly StreamCancellationSlot[] slots;
        private readonly int[] availableBuffer;
        private readonly int indexMask;
        private readonly int indexShift;
        private long nextConsumerSequence;
        private long cursor = -1;
        private long gate = -1;
        private long cachedGate = -1;

        public StreamCancellationQueue(int capacity)
        {
            if (capacity <= 0 || (capacity & (capacity - 1)) != 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capacity),
                    capacity,
                    "Queue capacity must be a positive power of two.");
            }

            slots = new StreamCancellationSlot[capacity];
            availableBuffer = new int[capacity];
            Array.Fill(availableBuffer, -1);
            indexMask = capacity - 1;
            indexShift = Log2(capacity);
        }

        public bool TryEnqueue(
            ulong correlationId,
            uint operationId,
            int statusCode,
            string message)
        {
            if (!TryClaim(out var index, out var sequence))
            {
                return false;
            }

            slots[index] = new StreamCancellationSlot(
                correlationId,
                operationId,
                statusCode,
                message);
            // The slot is assigned before its lap number is written, so the consumer reads a
            // complete entry.
            Volatile.Write(ref availableBuffer[index], (int)(sequence >> indexShift));
            return true;
        }

        public bool TryDequeue(
            out StreamCancellationSlot slot,
            out long sequence)
        {
            var consumer = Volatile.Read(ref nextConsumerSequence);
            var index = (int)consumer & indexMask;
            // The same two emptiness checks as SessionCommandQueue.TryDequeue, with the
            // availability test inlined.
            if (Volatile.Read(ref cursor) < consumer ||
                Volatile.Read(ref availableBuffer[index]) !=
                    (int)(consumer >> indexShift))
            {
                slot = default;
                sequence = 0;
                return false;
            }

            slot = slots[index];
            sequence = consumer;
            return true;
        }

        public void Release(long sequence)
        {
            // Resetting to default drops the message string reference before the slot is reused.
            slots[(int)sequence & indexMask] = default;
            Volatile.Write(ref nextConsumerSequence, sequence + 1);
            Volatile.Write(ref gate, sequence);
        }
    }
}
