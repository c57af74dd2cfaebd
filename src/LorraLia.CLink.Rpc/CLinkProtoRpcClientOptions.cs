/*
 * Holds client-side tuning for a proto RPC connection and converts it into the options for the
 * client's session. Properties are init-only, so WithAddressOverrides builds a new instance
 * instead of mutating, and it returns the same instance when the address changes nothing.
 * ToSessionOptions adds the profile id, profile version 1 and a copy of the service's profile
 * bytes to the session settings.
 */
using LorraLia.CLink;

namespace LorraLia.CLink.Rpc;

public sealed class CLinkProtoRpcClientOptions
{
    /// <summary>
    /// The default is 1 MiB of payload plus one frame header, that is 1048576 +
    /// RpcFrameHeader.Size. The client may lower it further to the channel's max packet size.
    /// </summary>
    public int MaxPhysicalFrameBytes { get; init; } = 1024 * 1024 + RpcFrameHeader.Size;
    public int MaxBufferedMessageBytes { get; init; } = CLinkRpcOptions.DefaultMaxBufferedMessageBytes;
    public int StreamReceiveWindowItems { get; init; } = CLinkRpcOptions.DefaultStreamReceiveWindowItems;
    public int StreamReceiveWindowBytes { get; init; } = CLinkRpcOptions.DefaultStreamReceiveWindowBytes;
    public int MaxBufferedStreamItems { get; init; } = CLinkRpcOptions.DefaultMaxBufferedStreamItems;
    public int MaxBufferedStreamBytes { get; init; } = CLinkRpcOptions.DefaultMaxBufferedStreamBytes;
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public uint LeaseTimeoutMs { get; init; } = 30000;
    public uint ChannelTimeoutMs { get; init; } = 30000;
    public int BusySpinWaitIterations { get; init; } = 1;
    public int ReceiveBatchSize { get; init; } = 64;
    public int? ReaderThreadProcessorIndex { get; init; }
    public CLinkRpcWireMode WireMode { get; init; }
    public CLinkRpcFeature Features { get; init; } = CLinkRpcFeature.Cancellation | CLinkRpcFeature.Goodbye;

    /// <summary>
    /// Reads maxPacketSize and maxPayloadSize from the address query; when a lookup yields no
    /// value, the current property is kept. Example: an address carrying maxPacketSize=65536
    /// produces a copy with MaxPhysicalFrameBytes 65536 and every other value unchanged.
    /// </summary>
    internal CLinkProtoRpcClientOptions WithAddressOverrides(string address)
    {
        var maxPhysicalFrameBytes = CLinkRpcEndpointConnector.GetPositiveIntQuery(address, "maxPacketSize")
            ?? MaxPhysicalFrameBytes;
        var maxBufferedMessageBytes = CLinkRpcEndpointConnector.GetPositiveIntQuery(address, "maxPayloadSize")
            ?? MaxBufferedMessageBytes;
        if (maxPhysicalFrameBytes == MaxPhysicalFrameBytes && maxBufferedMessageBytes == MaxBufferedMessageBytes)
        {
            return this;
        }

        // Every property must be listed here. One added to the class but not copied would reset to
        // its default whenever an address override applies.
        return new CLinkProtoRpcClientOptions
        {
            MaxPhysicalFrameBytes = maxPhysicalFrameBytes,
            MaxBufferedMessageBytes = maxBufferedMessageBytes,
            StreamReceiveWindowItems = StreamReceiveWindowItems,
            StreamReceiveWindowBytes = StreamReceiveWindowBytes,
            MaxBufferedStreamItems = MaxBufferedStreamItems,
            MaxBufferedStreamBytes = MaxBufferedStreamBytes,
            CallTimeout = CallTimeout,
            ConnectTimeout = ConnectTimeout,
            LeaseTimeoutMs = LeaseTimeoutMs,
            ChannelTimeoutMs = ChannelTimeoutMs,
            BusySpinWaitIterations = BusySpinWaitIterations,
            ReceiveBatchSize = ReceiveBatchSize,
            ReaderThreadProcessorIndex = ReaderThreadProcessorIndex,
            WireMode = WireMode,
            Features = Features,
        };
    }

    /// <summary>
    /// ConnectTimeout, LeaseTimeoutMs and ChannelTimeoutMs are not mapped here. The session
    /// receives only the frame, buffer, window, call timeout, threading, wire mode and feature
    /// settings.
    /// </summary>
    internal CLinkRpcOptions ToSessionOptions(CLinkProtoRpcServiceDescriptor service)
    {
        // ProfileData is copied into a fresh array, so the session options do not share the
        // descriptor's memory.
        return new CLinkRpcOptions
        {
            MaxPhysicalFrameBytes = MaxPhysicalFrameBytes,
            MaxBufferedMessageBytes = MaxBufferedMessageBytes,
            StreamReceiveWindowItems = StreamReceiveWindowItems,
            StreamReceiveWindowBytes = StreamReceiveWindowBytes,
            MaxBufferedStreamItems = MaxBufferedStreamItems,
            MaxBufferedStreamBytes = MaxBufferedStreamBytes,
            CallTimeout = CallTimeout,
            ProfileId = CLinkProtoRpcProfile.ProfileId,
            ProfileVersion = 1,
            ProfileData = service.ProfileData.ToArray(),
            BusySpinWaitIterations = BusySpinWaitIterations,
            ReceiveBatchSize = ReceiveBatchSize,
            ReaderThreadProcessorIndex = ReaderThreadProcessorIndex,
            WireMode = WireMode,
            Features = Features,
        };
    }
}
