// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
namespace LorraLia.CLink;

public sealed class CLinkListenerOptions
{
    public string Address { get; init; } = string.Empty;
}

public sealed class CLinkSessionOptions
{
    public string Address { get; init; } = string.Empty;

    /// <summary>
    /// How long TryOpenSession waits for the listener's answer; 0 uses a default of 10 seconds.
    /// </summary>
    public uint LeaseTimeoutMs { get; init; }
}

public sealed class CLinkConnectionOptions
{
    /// <summary>
    /// How long TryOpenConnection waits for the listener's answer; 0 uses a default of 10 seconds.
    /// </summary>
    public uint TimeoutMs { get; init; }
}

public readonly struct CLinkChannelInfo
{
    /// <summary>
    /// The largest message the channel carries, from the listener address's maxPacketSize query;
    /// 0 when the listener set none.
    /// </summary>
    public ulong MaxPacketSize { get; init; }
}

public readonly struct CLinkAcceptResult
{
    public CLinkChannelInfo Channel { get; init; }
}
