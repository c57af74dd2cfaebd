// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
namespace LorraLia.CLink;

public sealed class CLinkListenerOptions
{
    public string Address { get; init; } = string.Empty;
}

public sealed class CLinkSessionOptions
{
    public string Address { get; init; } = string.Empty;

    // How long TryOpenSession waits for the listener's answer; 0 uses a default of 10 seconds.
    public uint LeaseTimeoutMs { get; init; }
}

public sealed class CLinkConnectionOptions
{
    // How long TryOpenConnection waits for the listener's answer; 0 uses a default of 10 seconds.
    public uint TimeoutMs { get; init; }
}

public readonly struct CLinkChannelInfo
{
    // The largest message the channel carries, from the listener address's maxPacketSize query;
    // 0 when the listener set none.
    public ulong MaxPacketSize { get; init; }
}

public readonly struct CLinkAcceptResult
{
    public CLinkChannelInfo Channel { get; init; }
}

// Result of every CLink call. Default is the zero value and means "no result yet".
public enum CLinkStatus
{
    Default = 0,
    Ok = 1,
    Timeout = 2,
    Cancelled = 3,
    Unsupported = 4,
    InvalidArg = 5,
    Internal = 6,
    FrameTooLarge = 7,
    BufferTooSmall = 8,
    LeaseMissing = 9,
    Busy = 10,
    NoChannel = 11,
    ChannelClosed = 12,
}

// Receives one whole message; the span is only valid during the call.
public interface ICLinkScopedMessageReader
{
    CLinkStatus Read(ReadOnlySpan<byte> payload);
}
