// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace LorraLia.CLink;

/// <summary>
/// One end of a connected socket. A background thread reads whole messages into a queue, so
/// receiving never blocks. The connection and each lease hold one reference; the socket closes
/// when the last of them is disposed.
/// </summary>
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

    /// <summary>
    /// Adds a reference that keeps the connection usable until the lease is disposed, even after
    /// the connection itself is. Throws once the connection is disposed.
    /// </summary>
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
