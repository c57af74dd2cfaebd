// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
namespace LorraLia.CLink;

/// <summary>
/// Result of every CLink call. Default is the zero value and means "no result yet".
/// </summary>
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

/// <summary>
/// Receives one whole message; the span is only valid during the call.
/// </summary>
public interface ICLinkScopedMessageReader
{
    CLinkStatus Read(ReadOnlySpan<byte> payload);
}
