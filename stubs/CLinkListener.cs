// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Net.Sockets;

namespace LorraLia.CLink;

// Listens on the socket file of an address. Each accepted socket's hello asks for a connection
// (handed out by AcceptWait), an admission (granted by AcceptSessionWait) or a plain session
// (granted at once).
public sealed class CLinkListener : IDisposable
{
    private readonly Socket socket;
    private readonly string socketPath;
    private readonly ulong maxPacketSize;
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    private readonly Queue<CLinkConnection> connections = new();
    private readonly Queue<Socket> admissions = new();
    private long lastSessionId;
    private bool disposed;

    internal CLinkListener(string address)
    {
        if (!CLinkWire.TryGetSocketPath(address, out socketPath))
        {
            throw new IOException($"CLink listener address '{address}' is empty or invalid.");
        }

        maxPacketSize = CLinkWire.GetMaxPacketSize(address);
        if (CLinkWire.TryConnect(socketPath) is { } probe)
        {
            probe.Dispose();
            throw new IOException($"CLink address '{address}' already has a listener.");
        }

        // A socket file nobody answers on was left by a listener that did not shut down.
        File.Delete(socketPath);
        socket = CLinkWire.CreateSocket();
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(socketPath));
            socket.Listen(128);
        }
        catch (SocketException ex)
        {
            socket.Dispose();
            throw new IOException($"CLink listener on '{address}' could not open: {ex.Message}", ex);
        }

        _ = AcceptLoopAsync();
    }

    // Ok with the next connection; Timeout when none came in time; Cancelled once disposed.
    public CLinkStatus AcceptWait(TimeSpan timeout, out CLinkConnection? connection, out CLinkAcceptResult acceptResult)
    {
        connection = null;
        acceptResult = default;
        lock (gate)
        {
            var status = WaitForItem(connections, Environment.TickCount64, timeout);
            if (status != CLinkStatus.Ok)
            {
                return status;
            }

            connection = connections.Dequeue();
        }

        acceptResult = new CLinkAcceptResult { Channel = connection.ChannelInfo };
        return CLinkStatus.Ok;
    }

    // Admits the next client waiting in TryOpenSessionWait; statuses as for AcceptWait.
    public CLinkStatus AcceptSessionWait(TimeSpan timeout, out CLinkSession? session, out ulong sessionId)
    {
        var started = Environment.TickCount64;
        while (true)
        {
            session = null;
            sessionId = 0;
            Socket admission;
            lock (gate)
            {
                var status = WaitForItem(admissions, started, timeout);
                if (status != CLinkStatus.Ok)
                {
                    return status;
                }

                admission = admissions.Dequeue();
            }

            try
            {
                sessionId = (ulong)Interlocked.Increment(ref lastSessionId);
                CLinkWire.WriteReply(admission, CLinkStatus.Ok, maxPacketSize, sessionId);
                session = new CLinkSession(null, admission);
                return CLinkStatus.Ok;
            }
            catch (SocketException)
            {
                // That client stopped waiting; take the next one.
                admission.Dispose();
            }
        }
    }

    public void Dispose()
    {
        var pending = new List<IDisposable>();
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            Monitor.PulseAll(gate);
            pending.AddRange(connections);
            pending.AddRange(admissions);
        }

        stop.Cancel();
        socket.Dispose();
        try
        {
            File.Delete(socketPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        pending.ForEach(item => item.Dispose());
    }

    // Called with gate held; Monitor.Wait lets it go while waiting, and Dispose pulses it.
    private CLinkStatus WaitForItem<T>(Queue<T> queue, long started, TimeSpan timeout)
    {
        while (!disposed && queue.Count == 0)
        {
            var remaining = timeout == Timeout.InfiniteTimeSpan
                ? Timeout.Infinite
                : (int)Math.Clamp(timeout.TotalMilliseconds - (Environment.TickCount64 - started), 0, int.MaxValue);
            if (remaining == 0)
            {
                return CLinkStatus.Timeout;
            }

            Monitor.Wait(gate, remaining);
        }

        return disposed ? CLinkStatus.Cancelled : CLinkStatus.Ok;
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var accepted = await socket.AcceptAsync(stop.Token).ConfigureAwait(false);
                _ = Task.Run(() => Handshake(accepted));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    private void Handshake(Socket accepted)
    {
        try
        {
            switch (CLinkWire.ReadHello(accepted, TimeSpan.FromSeconds(5)))
            {
                case CLinkWire.HelloConnection:
                    CLinkWire.WriteReply(accepted, CLinkStatus.Ok, maxPacketSize, 0);
                    var connection = new CLinkConnection(accepted, maxPacketSize);
                    if (!Enqueue(connections, connection))
                    {
                        connection.Dispose();
                    }

                    return;
                case CLinkWire.HelloOpenSession:
                    var id = (ulong)Interlocked.Increment(ref lastSessionId);
                    CLinkWire.WriteReply(accepted, CLinkStatus.Ok, maxPacketSize, id);
                    break;
                case CLinkWire.HelloAdmitSession when Enqueue(admissions, accepted):
                    return;
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }

        accepted.Dispose();
    }

    private bool Enqueue<T>(Queue<T> queue, T item)
    {
        lock (gate)
        {
            if (!disposed)
            {
                queue.Enqueue(item);
                Monitor.PulseAll(gate);
            }

            return !disposed;
        }
    }
}
