// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Net.Sockets;

namespace LorraLia.CLink;

/// <summary>
/// Opens listeners, direct connections and sessions. While no listener is there, opens return the
/// retryable NoChannel (connections) or LeaseMissing (sessions).
/// </summary>
public sealed class CLinkRuntime : IDisposable
{
    private int disposed;

    private CLinkRuntime()
    {
    }

    public static CLinkRuntime Create() => new();

    /// <summary>
    /// Throws IOException when the address is empty or invalid or already has a listener.
    /// </summary>
    public CLinkListener OpenListener(CLinkListenerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return new CLinkListener(options.Address);
    }

    public CLinkStatus TryOpenConnection(string address, out CLinkConnection? connection)
    {
        var status = Open(address, CLinkWire.HelloDirect, CLinkWire.DefaultReplyTimeout, out var socket, out var maxPacketSize, out _);
        connection = status == CLinkStatus.Ok ? new CLinkConnection(socket!, maxPacketSize) : null;
        return status;
    }

    /// <summary>
    /// Opens a session the listener grants at once, with no AcceptSessionWait on its side.
    /// </summary>
    public CLinkStatus TryOpenSession(CLinkSessionOptions options, out CLinkSession? session, out ulong sessionId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var timeout = options.LeaseTimeoutMs == 0
            ? CLinkWire.DefaultReplyTimeout
            : TimeSpan.FromMilliseconds(options.LeaseTimeoutMs);
        var status = Open(options.Address, CLinkWire.HelloOpenSession, timeout, out var socket, out _, out sessionId);
        // The granted session needs no socket of its own: its connections each open one.
        socket?.Dispose();
        session = status == CLinkStatus.Ok ? new CLinkSession(SocketPath(options.Address), null) : null;
        return status;
    }

    /// <summary>
    /// Asks for admission and waits until the listener's AcceptSessionWait grants it; Busy when
    /// that did not happen within the timeout.
    /// </summary>
    public CLinkStatus TryOpenSessionWait(CLinkSessionOptions options, TimeSpan timeout, out CLinkSession? session, out ulong sessionId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var status = Open(options.Address, CLinkWire.HelloAdmitSession, timeout, out var socket, out _, out sessionId);
        session = status == CLinkStatus.Ok ? new CLinkSession(SocketPath(options.Address), socket) : null;
        return status == CLinkStatus.Timeout ? CLinkStatus.Busy : status;
    }

    public void Dispose() => Volatile.Write(ref disposed, 1);

    private static string SocketPath(string address) =>
        CLinkWire.TryGetSocketPath(address, out var path) ? path : string.Empty;

    private CLinkStatus Open(string address, byte kind, TimeSpan timeout, out Socket? socket, out ulong maxPacketSize, out ulong sessionId)
    {
        socket = null;
        maxPacketSize = 0;
        sessionId = 0;
        if (Volatile.Read(ref disposed) != 0)
        {
            return CLinkStatus.Cancelled;
        }

        if (!CLinkWire.TryGetSocketPath(address, out var path))
        {
            return CLinkStatus.InvalidArg;
        }

        var missing = kind == CLinkWire.HelloDirect ? CLinkStatus.NoChannel : CLinkStatus.LeaseMissing;
        return CLinkWire.Open(path, kind, timeout, missing, out socket, out maxPacketSize, out sessionId);
    }
}
