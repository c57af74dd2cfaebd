// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Net.Sockets;

namespace LorraLia.CLink;

/// <summary>
/// A session granted by a listener. On the client it opens the session's connections; the
/// listener's side (from AcceptSessionWait) only holds the admission until disposed.
/// </summary>
public sealed class CLinkSession : IDisposable
{
    private readonly string? socketPath;
    private readonly Socket? admission;
    private int disposed;

    internal CLinkSession(string? socketPath, Socket? admission)
    {
        this.socketPath = socketPath;
        this.admission = admission;
    }

    /// <summary>
    /// Opens a connection that the listener's AcceptWait hands out; NoChannel while no listener
    /// is there, Unsupported on the listener's side.
    /// </summary>
    public CLinkStatus TryOpenConnection(CLinkConnectionOptions options, out CLinkConnection? connection, out CLinkChannelInfo channel)
    {
        ArgumentNullException.ThrowIfNull(options);
        connection = null;
        channel = default;
        if (Volatile.Read(ref disposed) != 0 || socketPath is null)
        {
            return socketPath is null ? CLinkStatus.Unsupported : CLinkStatus.Cancelled;
        }

        var timeout = options.TimeoutMs == 0 ? CLinkWire.DefaultReplyTimeout : TimeSpan.FromMilliseconds(options.TimeoutMs);
        var status = CLinkWire.Open(
            socketPath,
            CLinkWire.HelloSessionConnection,
            timeout,
            CLinkStatus.NoChannel,
            out var socket,
            out var maxPacketSize,
            out _);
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
