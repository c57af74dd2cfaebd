// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Buffers;

namespace LorraLia.CLink;

/// <summary>
/// A reference on a connection from DangerousAddRefLease; sends and receives go through it.
/// </summary>
public sealed class CLinkConnectionLease : IDisposable
{
    private readonly CLinkConnection connection;
    private int disposed;

    internal CLinkConnectionLease(CLinkConnection connection)
    {
        this.connection = connection;
    }

    private bool IsDisposed => Volatile.Read(ref disposed) != 0;

    /// <summary>
    /// Sends one message; thread-safe. FrameTooLarge above a non-zero MaxPacketSize,
    /// ChannelClosed when the peer or this end is gone.
    /// </summary>
    public CLinkStatus TrySend(ReadOnlySpan<byte> payload) =>
        IsDisposed ? CLinkStatus.ChannelClosed : connection.Send(payload);

    /// <summary>
    /// Lets the writer fill a pinned buffer of payloadCapacity bytes and, when it returns Ok,
    /// sends the buffer as one message; otherwise returns the writer's status.
    /// </summary>
    public unsafe CLinkStatus TrySendScoped(
        ulong payloadCapacity,
        delegate* unmanaged[Cdecl]<nint, ulong, nint, CLinkStatus> writer,
        nint user)
    {
        if (writer == null || payloadCapacity > int.MaxValue)
        {
            return CLinkStatus.InvalidArg;
        }

        if (IsDisposed)
        {
            return CLinkStatus.ChannelClosed;
        }

        var buffer = ArrayPool<byte>.Shared.Rent((int)payloadCapacity);
        try
        {
            CLinkStatus status;
            fixed (byte* payload = buffer)
            {
                status = writer((nint)payload, payloadCapacity, user);
            }

            return status == CLinkStatus.Ok ? connection.Send(buffer.AsSpan(0, (int)payloadCapacity)) : status;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Never blocks: hands one waiting message to the reader and returns the reader's status, with
    /// a per-connection message id counting from 1. Timeout when nothing is waiting; ChannelClosed
    /// once the peer closed and everything was read, or this end is closed.
    /// </summary>
    public CLinkStatus TryReceiveScoped(ICLinkScopedMessageReader reader, out ulong messageId)
    {
        ArgumentNullException.ThrowIfNull(reader);
        messageId = 0;
        return IsDisposed ? CLinkStatus.ChannelClosed : connection.Receive(reader, out messageId);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            connection.Release();
        }
    }
}
