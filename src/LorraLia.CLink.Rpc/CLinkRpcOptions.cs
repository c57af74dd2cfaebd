/*
 * Holds the init-only settings for a CLink RPC session. Each property starts with a default, so
 * callers set only what they want to change. Size limits are in bytes, and the stream window and
 * buffering limits come as pairs of an item count and a byte count.
 */
using System;

namespace LorraLia.CLink.Rpc
{
    public sealed class CLinkRpcOptions
    {
        public const int DefaultMaxBufferedMessageBytes = 64 * 1024 * 1024;
        public const int DefaultStreamReceiveWindowItems = 32;
        public const int DefaultStreamReceiveWindowBytes = 4 * 1024 * 1024;
        public const int DefaultMaxBufferedStreamItems = 1024;
        /// <summary>
        /// 64 * 1024 * 1024 is 67,108,864 bytes, the same ceiling as
        /// DefaultMaxBufferedMessageBytes.
        /// </summary>
        public const int DefaultMaxBufferedStreamBytes = 64 * 1024 * 1024;

        public CLinkRpcWireMode WireMode { get; init; }
        /// <summary>
        /// The default allows 1,048,576 bytes plus RpcFrameHeader.Size per physical frame, so the
        /// header does not eat into the one MiB.
        /// </summary>
        public int MaxPhysicalFrameBytes { get; init; } = 1024 * 1024 + RpcFrameHeader.Size;
        public int MaxBufferedMessageBytes { get; init; } = DefaultMaxBufferedMessageBytes;
        public int StreamReceiveWindowItems { get; init; } = DefaultStreamReceiveWindowItems;
        public int StreamReceiveWindowBytes { get; init; } = DefaultStreamReceiveWindowBytes;
        public int MaxBufferedStreamItems { get; init; } = DefaultMaxBufferedStreamItems;
        public int MaxBufferedStreamBytes { get; init; } = DefaultMaxBufferedStreamBytes;
        public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);
        public ulong ProfileId { get; init; } = 0x434C_4E4B_4652_4441UL;
        public uint ProfileVersion { get; init; } = 1;
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        public byte[] ProfileData { get; init; } = Array.Empty<byte>();
        public CLinkRpcFeature Features { get; init; } = CLinkRpcFeature.SharedBuffers | CLinkRpcFeature.PipelinedCalls | CLinkRpcFeature.ServerStreams;
        public string PeerName { get; init; } = Environment.MachineName;
        public int ReceiveBatchSize { get; init; } = 64;
        public int BusySpinWaitIterations { get; init; } = 1;
        public int? ReaderThreadProcessorIndex { get; init; }
        internal TimeSpan PendingAbandonQuarantine { get; init; } = TimeSpan.FromSeconds(10);
    }
}
