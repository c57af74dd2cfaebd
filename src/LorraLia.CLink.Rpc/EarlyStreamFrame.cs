/*
 * Copies a frame's kind, operation id and payload so the bytes outlive the caller's span.
 * Non-empty payloads go into arrays rented from the shared pool, and Release hands them back, so
 * read Payload before calling Release.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace LorraLia.CLink.Rpc;

internal readonly struct EarlyStreamFrame
{
    private readonly byte[] buffer;
    private readonly bool rented;

    private EarlyStreamFrame(
        CLinkRpcFrameKind kind,
        uint operationId,
        byte[] buffer,
        int payloadLength,
        bool rented)
    {
        Kind = kind;
        OperationId = operationId;
        this.buffer = buffer;
        PayloadLength = payloadLength;
        this.rented = rented;
    }

    public CLinkRpcFrameKind Kind { get; }
    public uint OperationId { get; }
    public int PayloadLength { get; }

    /// <summary>
    /// The rented array can be longer than requested, so the span is cut to PayloadLength; a
    /// default frame has a null buffer and yields an empty span.
    /// </summary>
    public ReadOnlySpan<byte> Payload => buffer is null
        ? ReadOnlySpan<byte>.Empty
        : buffer.AsSpan(0, PayloadLength);

    public static EarlyStreamFrame Copy(
        CLinkRpcFrameKind kind,
        uint operationId,
        ReadOnlySpan<byte> payload)
    {
        // An empty payload is marked not rented, so Release leaves it alone.
        if (payload.Length == 0)
            return new EarlyStreamFrame(kind, operationId, Array.Empty<byte>(), 0, false);

        var buffer = ArrayPool<byte>.Shared.Rent(payload.Length);

        payload.CopyTo(buffer);

        return new EarlyStreamFrame(kind, operationId, buffer, payload.Length, true);
    }

    public static EarlyStreamFrame CopyStreamItem(
        uint operationId,
        ulong sequence,
        ReadOnlySpan<byte> payload)
    {
        // The 8-byte sequence precedes the item bytes, e.g. 5 bytes give 13; checked throws
        // OverflowException instead of wrapping.
        var payloadLength = checked(sizeof(ulong) + payload.Length);

        var buffer = ArrayPool<byte>.Shared.Rent(payloadLength);

        BinaryPrimitives.WriteUInt64LittleEndian(
            buffer.AsSpan(0, sizeof(ulong)),
            sequence);

        payload.CopyTo(buffer.AsSpan(sizeof(ulong), payload.Length));

        return new EarlyStreamFrame(
            CLinkRpcFrameKind.StreamItem,
            operationId,
            buffer,
            payloadLength,
            true);
    }

    public void Release()
    {
        if (rented && buffer is not null)
            ArrayPool<byte>.Shared.Return(buffer);
    }
}
