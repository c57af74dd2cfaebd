// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Net.Sockets;

namespace LorraLia.CLink;

// A session granted by a listener. The client's side opens the session's connections; the
// listener's side (from AcceptSessionWait) only holds the admission until disposed.
public sealed class CLinkSession : IDisposable
{
    private readonly string? address;
    private readonly Socket? admission;
    private int disposed;

    internal CLinkSession(string? address, Socket? admission)
    {
        this.address = address;
        this.admission = admission;
    }

    // Opens a connection that the listener's AcceptWait hands out; NoChannel while no listener is
    // there, Unsupported on the listener's side.
    public CLinkStatus TryOpenConnection(CLinkConnectionOptions options, out CLinkConnection? connection, out CLinkChannelInfo channel)
    {
        ArgumentNullException.ThrowIfNull(options);
        connection = null;
        channel = default;
        if (address is null || Volatile.Read(ref disposed) != 0)
        {
            return address is null ? CLinkStatus.Unsupported : CLinkStatus.Cancelled;
        }

        var timeout = options.TimeoutMs == 0 ? CLinkWire.DefaultReplyTimeout : TimeSpan.FromMilliseconds(options.TimeoutMs);
        var status = CLinkWire.Open(address, CLinkWire.HelloConnection, timeout, out var socket, out var maxPacketSize, out _);
        if (status == CLinkStatus.Ok)
        {
            connection = new CLinkConnection(socket!, maxPacketSize);
            channel = connection.ChannelInfo;
        }

        return status;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            admission?.Dispose();
        }
    }
}
