// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace LorraLia.CLink;

// One end of a connected socket. A background thread reads whole messages into a queue, so
// receiving never blocks. The connection and each lease hold one reference; the socket closes
// when the last of them is disposed.
public sealed class CLinkConnection : IDisposable
{
    private readonly Socket socket;
    private readonly object sendLock = new();
    private readonly Queue<byte[]> received = new();
    private int references = 1;
    private int disposed;
    private bool closed;
    private bool peerClosed;
    private ulong lastMessageId;

    internal CLinkConnection(Socket socket, ulong maxPacketSize)
    {
        this.socket = socket;
        ChannelInfo = new CLinkChannelInfo { MaxPacketSize = maxPacketSize };
        new Thread(ReadLoop, 256 * 1024) { IsBackground = true, Name = "CLink connection reader" }.Start();
    }

    public CLinkChannelInfo ChannelInfo { get; }

    // Adds a reference that keeps the connection usable until the lease is disposed, even after
    // the connection itself is. Throws once the connection is disposed.
    public CLinkConnectionLease DangerousAddRefLease()
    {
        while (true)
        {
            var current = Volatile.Read(ref references);
            ObjectDisposedException.ThrowIf(current == 0 || Volatile.Read(ref disposed) != 0, this);
            if (Interlocked.CompareExchange(ref references, current + 1, current) == current)
            {
                return new CLinkConnectionLease(this);
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            Release();
        }
    }

    internal void Release()
    {
        if (Interlocked.Decrement(ref references) != 0)
        {
            return;
        }

        lock (received)
        {
            closed = true;
            received.Clear();
        }

        try
        {
            // Wakes the reader thread's blocking receive; the peer reads the end of the stream.
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException)
        {
        }

        socket.Dispose();
    }

    internal CLinkStatus Send(ReadOnlySpan<byte> payload)
    {
        if (ChannelInfo.MaxPacketSize != 0 && (ulong)payload.Length > ChannelInfo.MaxPacketSize)
        {
            return CLinkStatus.FrameTooLarge;
        }

        lock (sendLock)
        {
            try
            {
                CLinkWire.WriteMessage(socket, payload);
                return CLinkStatus.Ok;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return CLinkStatus.ChannelClosed;
            }
        }
    }

    internal CLinkStatus Receive(ICLinkScopedMessageReader reader, out ulong messageId)
    {
        byte[]? message;
        lock (received)
        {
            messageId = 0;
            if (closed || !received.TryDequeue(out message))
            {
                return closed || peerClosed ? CLinkStatus.ChannelClosed : CLinkStatus.Timeout;
            }

            messageId = ++lastMessageId;
        }

        return reader.Read(message);
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (CLinkWire.ReadExact(socket, header))
            {
                var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
                var message = length <= Array.MaxLength ? GC.AllocateUninitializedArray<byte>((int)length) : null;
                if (message is null || !CLinkWire.ReadExact(socket, message))
                {
                    break;
                }

                lock (received)
                {
                    received.Enqueue(message);
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (received)
            {
                peerClosed = true;
            }
        }
    }
}

// A reference on a connection from DangerousAddRefLease; sends and receives go through it.
public sealed class CLinkConnectionLease : IDisposable
{
    private readonly CLinkConnection connection;
    private int disposed;

    internal CLinkConnectionLease(CLinkConnection connection)
    {
        this.connection = connection;
    }

    private bool IsDisposed => Volatile.Read(ref disposed) != 0;

    // Sends one message; thread-safe. FrameTooLarge above a non-zero MaxPacketSize,
    // ChannelClosed when the peer or this end is gone.
    public CLinkStatus TrySend(ReadOnlySpan<byte> payload) =>
        IsDisposed ? CLinkStatus.ChannelClosed : connection.Send(payload);

    // Lets the writer fill a pinned buffer of payloadCapacity bytes and, when it returns Ok,
    // sends the buffer as one message; otherwise returns the writer's status.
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

    // Never blocks: hands one waiting message to the reader and returns the reader's status, with
    // a per-connection message id counting from 1. Timeout when nothing is waiting; ChannelClosed
    // once the peer closed and everything was read, or this end is closed.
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
