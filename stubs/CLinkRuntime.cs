// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Net.Sockets;

namespace LorraLia.CLink;

// Opens listeners, direct connections and sessions. While no listener is there, opens return the
// retryable NoChannel (connections) or LeaseMissing (sessions).
public sealed class CLinkRuntime : IDisposable
{
    private int disposed;

    private CLinkRuntime()
    {
    }

    public static CLinkRuntime Create() => new();

    // Throws IOException when the address is empty or invalid or already has a listener.
    public CLinkListener OpenListener(CLinkListenerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return new CLinkListener(options.Address);
    }

    public CLinkStatus TryOpenConnection(string address, out CLinkConnection? connection)
    {
        var status = Open(address, CLinkWire.HelloConnection, CLinkWire.DefaultReplyTimeout, out var socket, out var maxPacketSize, out _);
        connection = status == CLinkStatus.Ok ? new CLinkConnection(socket!, maxPacketSize) : null;
        return status;
    }

    // Opens a session the listener grants at once, with no AcceptSessionWait on its side. The
    // session needs no socket of its own: each of its connections opens one.
    public CLinkStatus TryOpenSession(CLinkSessionOptions options, out CLinkSession? session, out ulong sessionId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var timeout = options.LeaseTimeoutMs == 0 ? CLinkWire.DefaultReplyTimeout : TimeSpan.FromMilliseconds(options.LeaseTimeoutMs);
        var status = Open(options.Address, CLinkWire.HelloOpenSession, timeout, out var socket, out _, out sessionId);
        socket?.Dispose();
        session = status == CLinkStatus.Ok ? new CLinkSession(options.Address, null) : null;
        return status;
    }

    // Asks for admission and waits until the listener's AcceptSessionWait grants it; Busy when that
    // did not happen within the timeout.
    public CLinkStatus TryOpenSessionWait(CLinkSessionOptions options, TimeSpan timeout, out CLinkSession? session, out ulong sessionId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var status = Open(options.Address, CLinkWire.HelloAdmitSession, timeout, out var socket, out _, out sessionId);
        session = status == CLinkStatus.Ok ? new CLinkSession(options.Address, socket) : null;
        return status == CLinkStatus.Timeout ? CLinkStatus.Busy : status;
    }

    // The runtime holds no resources of its own, so Dispose only stops further opens.
    public void Dispose() => Volatile.Write(ref disposed, 1);

    private CLinkStatus Open(string address, byte kind, TimeSpan timeout, out Socket? socket, out ulong maxPacketSize, out ulong sessionId)
    {
        if (Volatile.Read(ref disposed) == 0)
        {
            return CLinkWire.Open(address, kind, timeout, out socket, out maxPacketSize, out sessionId);
        }

        (socket, maxPacketSize, sessionId) = (null, 0, 0);
        return CLinkStatus.Cancelled;
    }
}
