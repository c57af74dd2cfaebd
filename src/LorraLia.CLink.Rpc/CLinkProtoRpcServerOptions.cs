/*
 * Holds the server's tuning settings and their defaults, applies the listener address's query
 * overrides for the physical frame limit and the buffered message limit, and converts the result
 * into per-session CLinkRpcOptions. WithAddressOverrides returns the same instance when neither
 * query value changes anything, and otherwise returns a copy that carries every other setting over
 * unchanged. Start calls it first, and each accepted connection later calls ToSessionOptions on
 * the result.
 */
namespace LorraLia.CLink.Rpc;

public sealed class CLinkProtoRpcServerOptions
{
    /// <summary>
    /// The default allows a 1 MiB payload plus one frame header.
    /// </summary>
    public int MaxPhysicalFrameBytes { get; init; } = 1024 * 1024 + RpcFrameHeader.Size;

    public int MaxBufferedMessageBytes { get; init; } = CLinkRpcOptions.DefaultMaxBufferedMessageBytes;

    public int StreamReceiveWindowItems { get; init; } = CLinkRpcOptions.DefaultStreamReceiveWindowItems;

    public int StreamReceiveWindowBytes { get; init; } = CLinkRpcOptions.DefaultStreamReceiveWindowBytes;

    public int MaxBufferedStreamItems { get; init; } = CLinkRpcOptions.DefaultMaxBufferedStreamItems;

    public int MaxBufferedStreamBytes { get; init; } = CLinkRpcOptions.DefaultMaxBufferedStreamBytes;

    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long each accept call waits before the loops recheck the stop token.
    /// </summary>
    public TimeSpan AcceptPollTimeout { get; init; } = TimeSpan.FromMilliseconds(100);

    public CLinkRpcHandlerRoute HandlerRoute { get; init; } = CLinkRpcHandlerRoutes.AlwaysReschedule;

    public int BusySpinWaitIterations { get; init; } = 1;

    public int ReceiveBatchSize { get; init; } = 64;

    public int? ReaderThreadProcessorIndex { get; init; }

    public CLinkRpcWireMode WireMode { get; init; }

    public CLinkRpcFeature Features { get; init; } =
        CLinkRpcFeature.Correlation |
        CLinkRpcFeature.Control |
        CLinkRpcFeature.Stream;

    internal CLinkProtoRpcServerOptions WithAddressOverrides(string address)
    {
        // When GetPositiveIntQuery returns null the current value is kept; e.g.
        // maxPacketSize=65536 in the query sets the physical frame limit to 65536.
        var maxPhysicalFrameBytes =
            CLinkRpcEndpointConnector.GetPositiveIntQuery(address, "maxPacketSize") ??
            MaxPhysicalFrameBytes;
        var maxBufferedMessageBytes =
            CLinkRpcEndpointConnector.GetPositiveIntQuery(address, "maxPayloadSize") ??
            MaxBufferedMessageBytes;
        // With no change, the existing instance is reused instead of allocating a copy.
        if (maxPhysicalFrameBytes == MaxPhysicalFrameBytes &&
            maxBufferedMessageBytes == MaxBufferedMessageBytes)
        {
            return this;
        }

        // Any new property must also be copied here, or it reverts to its default whenever an
        // address override applies.
        return new CLinkProtoRpcServerOptions
        {
            MaxPhysicalFrameBytes = maxPhysicalFrameBytes,
            MaxBufferedMessageBytes = maxBufferedMessageBytes,
            StreamReceiveWindowItems = StreamReceiveWindowItems,
            StreamReceiveWindowBytes = StreamReceiveWindowBytes,
            MaxBufferedStreamItems = MaxBufferedStreamItems,
            MaxBufferedStreamBytes = MaxBufferedStreamBytes,
            CallTimeout = CallTimeout,
            AcceptPollTimeout = AcceptPollTimeout,
            HandlerRoute = HandlerRoute,
            BusySpinWaitIterations = BusySpinWaitIterations,
            ReceiveBatchSize = ReceiveBatchSize,
            ReaderThreadProcessorIndex = ReaderThreadProcessorIndex,
            WireMode = WireMode,
            Features = Features,
        };
    }

    /// <summary>
    /// Profile identity is fixed to CLinkProtoRpcProfile.ProfileId version 1 with the descriptor's
    /// ProfileData, and the other values mirror this object, so new properties must be added here
    /// as well.
    /// </summary>
    internal CLinkRpcOptions ToSessionOptions(CLinkProtoRpcServiceDescriptor service)
    {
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
