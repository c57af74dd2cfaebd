/*
 * Defines the wire format that both ends of a CLinkRPC session share: frame kinds, feature flags,
 * the 17-byte frame header, and the payload layouts of errors, stream credit, chunked-payload
 * starts and the handshake. Writers either fill a span the caller supplies or return a new array.
 * Readers check lengths before decoding. They throw InvalidDataException, or a session-scoped
 * protocol exception from CreateProtocolException, on malformed input. The handshake payload
 * carries the local profile and limits, and ValidateHandshake refuses a peer whose profile differs
 * and returns that peer's limits.
 */
using System.Buffers.Binary;
using System.Text;

namespace LorraLia.CLink.Rpc;

/// <summary>
/// These byte values travel in the first byte of every frame, so both ends must agree on them.
/// Renumbering a member breaks interoperability.
/// </summary>
internal enum CLinkRpcFrameKind : byte
{
    Handshake = 1,
    Request = 2,
    Response = 3,
    Error = 4,
    Goodbye = 5,
    StreamOpen = 6,
    StreamItem = 7,
    StreamComplete = 8,
    StreamCancel = 9,
    StreamCredit = 10,
    /// <summary>
    /// PayloadStart, PayloadChunk and PayloadEnd carry one logical frame whose payload is too large
    /// for a single physical frame.
    /// </summary>
    PayloadStart = 11,
    PayloadChunk = 12,
    PayloadEnd = 13,
}

/// <summary>
/// Each flag is one bit of the 64-bit features field that CreateHandshakePayload writes at offset
/// 12.
/// </summary>
[Flags]
public enum CLinkRpcFeature : ulong
{
    None = 0,
    SharedBuffers = 1 << 0,
    PipelinedCalls = 1 << 1,
    ServerStreams = 1 << 2,
    Correlation = 1 << 3,
    Control = 1 << 4,
    Stream = 1 << 5,
    Cancellation = 1 << 6,
    Goodbye = 1 << 7,
}

public enum CLinkRpcWireMode
{
    Default = 0,
}

public enum CLinkRpcOperationKind
{
    Unary = 0,
    ServerStreaming = 1,
    ClientStreaming = 2,
    DuplexStreaming = 3,
}

public sealed record CLinkRpcLogEvent(
    string Message,
    ReadOnlyMemory<byte> Payload,
    ulong? CorrelationId,
    uint OperationId);

internal static class RpcFrameHeader
{
    /// <summary>
    /// 1-byte kind, 8-byte correlation id, 4-byte operation id and 4-byte payload length.
    /// </summary>
    public const int Size = 17;
}

/// <summary>
/// PayloadLength is the length the header declares. ReadFrameHeader accepts the header only when
/// that length equals the bytes that follow the header.
/// </summary>
internal readonly record struct CLinkRpcFrameHeader(
    CLinkRpcFrameKind Kind,
    ulong CorrelationId,
    uint OperationId,
    int PayloadLength);

internal readonly record struct CLinkRpcErrorStatus(int StatusCode, string Message);

internal readonly record struct CLinkRpcStreamCreditUpdate(
    uint ItemCredits,
    ulong ByteCredits,
    uint TotalItemCredits,
    ulong TotalByteCredits);

/// <summary>
/// Opens a chunked payload: 1-byte target kind, 4-byte total length and the 8-byte stream
/// sequence that a chunked stream item carries apart from its bytes.
/// </summary>
internal readonly record struct CLinkRpcPayloadStart(
    CLinkRpcFrameKind TargetKind,
    int TotalPayloadBytes,
    ulong StreamSequence)
{
    /// <summary>
    /// Made of 1 + 4 + 8 bytes: the target kind at offset 0, the total length at 1 and the stream
    /// sequence at 5.
    /// </summary>
    public const int Size = 13;

    public void Write(Span<byte> destination)
    {
        destination[0] = (byte)TargetKind;
        BinaryPrimitives.WriteInt32LittleEndian(destination[1..], TotalPayloadBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[5..], StreamSequence);
    }

    public static CLinkRpcPayloadStart Read(ReadOnlySpan<byte> payload)
    {
        // Only the exact size and a non-negative total are checked here. The target kind is taken
        // as sent and is checked when the payload ends.
        if (payload.Length != Size || BinaryPrimitives.ReadInt32LittleEndian(payload[1..]) < 0)
        {
            throw new InvalidDataException("CLinkRPC payload start is malformed.");
        }

        return new CLinkRpcPayloadStart(
            (CLinkRpcFrameKind)payload[0],
            BinaryPrimitives.ReadInt32LittleEndian(payload[1..]),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[5..]));
    }
}

/// <summary>
/// The frame layout and payload formats shared by both ends of a session. All integers are
/// little-endian.
/// </summary>
internal static class CLinkRpcProtocol
{
    /// <summary>
    /// Profile id, profile version, features, max frame bytes, max payload bytes, then the
    /// profile data length and bytes.
    /// </summary>
    private const int HandshakeFixedBytes = 8 + 4 + 8 + 4 + 4 + 4;
    /// <summary>
    /// An item credit as a uint followed by a byte credit as a ulong.
    /// </summary>
    private const int StreamCreditBytes = 4 + 8;

    public static void WriteFrameHeader(
        Span<byte> destination,
        CLinkRpcFrameKind kind,
        ulong correlationId,
        uint operationId,
        int payloadLength)
    {
        // Offsets 0, 1, 9 and 13 follow the 1 + 8 + 4 + 4 layout that RpcFrameHeader.Size sums to
        // 17.
        destination[0] = (byte)kind;
        BinaryPrimitives.WriteUInt64LittleEndian(destination[1..], correlationId);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[9..], operationId);
        BinaryPrimitives.WriteInt32LittleEndian(destination[13..], payloadLength);
    }

    public static CLinkRpcFrameHeader ReadFrameHeader(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < RpcFrameHeader.Size)
        {
            throw new InvalidDataException($"CLinkRPC frame is shorter than its {RpcFrameHeader.Size}-byte header.");
        }

        var header = new CLinkRpcFrameHeader(
            (CLinkRpcFrameKind)frame[0],
            BinaryPrimitives.ReadUInt64LittleEndian(frame[1..]),
            BinaryPrimitives.ReadUInt32LittleEndian(frame[9..]),
            BinaryPrimitives.ReadInt32LittleEndian(frame[13..]));
        // A 25-byte frame must declare exactly 8 payload bytes. Any other value, including a
        // negative one, is refused, so a frame can never claim more bytes than it holds.
        if (header.PayloadLength != frame.Length - RpcFrameHeader.Size)
        {
            throw new InvalidDataException(
                $"CLinkRPC frame payload length {header.PayloadLength} does not match the frame size {frame.Length}.");
        }

        return header;
    }

    public static byte[] CreateErrorPayload(int statusCode, string message)
    {
        // Layout is a 4-byte status code followed by the UTF-8 message with no length prefix. The
        // message runs to the end of the payload.
        var payload = new byte[4 + Encoding.UTF8.GetByteCount(message)];
        BinaryPrimitives.WriteInt32LittleEndian(payload, statusCode);
        Encoding.UTF8.GetBytes(message, payload.AsSpan(4));
        return payload;
    }

    public static CLinkRpcErrorStatus ReadErrorPayload(ReadOnlySpan<byte> payload)
    {
        // A payload of exactly 4 bytes is valid and decodes as a status with an empty message.
        if (payload.Length < 4)
        {
            throw new InvalidDataException("CLinkRPC error payload is malformed.");
        }

        return new CLinkRpcErrorStatus(
            BinaryPrimitives.ReadInt32LittleEndian(payload),
            Encoding.UTF8.GetString(payload[4..]));
    }

    public static byte[] CreateStreamCreditPayload(uint itemCredits, ulong byteCredits)
    {
        var payload = new byte[StreamCreditBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, itemCredits);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(4), byteCredits);
        return payload;
    }

    /// <summary>
    /// A credit frame grants more items and bytes to the stream that it names; the totals are the
    /// credits the sender holds once the grant is added.
    /// </summary>
    public static CLinkRpcStreamCreditUpdate ValidateStreamCreditFrame(
        CLinkRpcFrameHeader header,
        ReadOnlySpan<byte> payload,
        ulong correlationId,
        uint operationId,
        uint itemCredits,
        ulong byteCredits)
    {
        // A credit frame must name the very stream it is applied to, matching both its correlation
        // id and its operation id.
        if (header.CorrelationId != correlationId || header.OperationId != operationId)
        {
            throw CreateProtocolException(header, "CLinkRPC StreamCredit does not match its stream.");
        }

        if (payload.Length != StreamCreditBytes)
        {
            throw CreateProtocolException(header, "CLinkRPC StreamCredit payload is malformed.");
        }

        var items = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        var bytes = BinaryPrimitives.ReadUInt64LittleEndian(payload[4..]);
        // The overflow test uses subtraction so that the test cannot wrap itself. With itemCredits
        // at uint.MaxValue - 5, a grant of 5 items is accepted and a grant of 6 is refused.
        if (items > uint.MaxValue - itemCredits || bytes > ulong.MaxValue - byteCredits)
        {
            throw CreateProtocolException(header, "CLinkRPC StreamCredit overflows the stream window.");
        }

        // Returns both the grant and the running totals after adding it.
        return new CLinkRpcStreamCreditUpdate(items, bytes, itemCredits + items, byteCredits + bytes);
    }

    public static byte[] CreateHandshakePayload(CLinkRpcOptions options, int maxFrameBytes)
    {
        // The fixed part is 32 bytes: profile id at 0, profile version at 8, features at 12, max
        // frame bytes at 20, max payload bytes at 24 and profile data length at 28. The profile
        // data starts at 32.
        var payload = new byte[HandshakeFixedBytes + options.ProfileData.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(payload, options.ProfileId);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8), options.ProfileVersion);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(12), (ulong)options.Features);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(20), maxFrameBytes);
        // The payload limit this end advertises is its own buffered message limit.
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(24), options.MaxBufferedMessageBytes);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(28), options.ProfileData.Length);
        options.ProfileData.CopyTo(payload.AsSpan(HandshakeFixedBytes));
        return payload;
    }

    /// <summary>
    /// Refuses a peer whose profile id, profile version or profile bytes differ from ours, and
    /// returns the peer's frame and payload limits.
    /// </summary>
    public static (int MaxFrameBytes, int MaxPayloadBytes) ValidateHandshake(
        CLinkRpcFrameHeader header,
        ReadOnlySpan<byte> payload,
        CLinkRpcOptions options)
    {
        // The data length declared at offset 28 must equal exactly the bytes after the fixed part,
        // so a truncated or padded handshake is refused.
        if (header.Kind != CLinkRpcFrameKind.Handshake ||
            payload.Length < HandshakeFixedBytes ||
            BinaryPrimitives.ReadInt32LittleEndian(payload[28..]) != payload.Length - HandshakeFixedBytes)
        {
            throw CreateProtocolException(header, "CLinkRPC peer did not start with a valid handshake.");
        }

        // Only the profile id, profile version and profile bytes have to match. The features field
        // and the limits are not compared.
        if (BinaryPrimitives.ReadUInt64LittleEndian(payload) != options.ProfileId ||
            BinaryPrimitives.ReadUInt32LittleEndian(payload[8..]) != options.ProfileVersion ||
            !payload[HandshakeFixedBytes..].SequenceEqual(options.ProfileData))
        {
            throw CreateProtocolException(header, "CLinkRPC peer profile does not match this session's profile.");
        }

        // Returns the peer's limits from offsets 20 and 24 as sent. The session raises a frame
        // limit that is too small when it records it.
        return (BinaryPrimitives.ReadInt32LittleEndian(payload[20..]), BinaryPrimitives.ReadInt32LittleEndian(payload[24..]));
    }

    public static CLinkRpcException CreateProtocolException(CLinkRpcFrameHeader header, string message)
    {
        // A correlation or operation id of zero is reported as null, as in the handshake frame,
        // which carries zero for both.
        return new CLinkRpcException(
            CLinkRpcStatusCodes.StatusBadRequest,
            message,
            header.CorrelationId == 0 ? null : header.CorrelationId,
            header.OperationId == 0 ? null : header.OperationId,
            origin: CLinkRpcErrorOrigin.Protocol,
            scope: CLinkRpcErrorScope.Session,
            retryHint: CLinkRpcRetryHint.Reconnect);
    }
}
