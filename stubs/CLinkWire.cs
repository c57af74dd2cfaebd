// Stand-in for the CLink transport library, which can't be had here: see README.md in this folder.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LorraLia.CLink;

// Unix domain stream sockets carrying messages as a 4-byte little-endian length and the bytes. A
// client's first message is a one-byte hello saying what it wants; the listener answers with a
// reply of status, its maxPacketSize and a session id.
internal static class CLinkWire
{
    public const byte HelloConnection = 1;
    public const byte HelloOpenSession = 2;
    public const byte HelloAdmitSession = 3;
    public static readonly TimeSpan DefaultReplyTimeout = TimeSpan.FromSeconds(10);
    private const int ReplySize = 20;

    // The address without query and fragment names a socket file in the temp folder, so
    // "pipe://t1?maxPacketSize=4096" and "pipe://t1" meet; the name fits sun_path's 108 bytes.
    public static bool TryGetSocketPath(string? address, out string path)
    {
        var name = address?.Split('?', '#')[0].Trim();
        path = string.Empty;
        if (string.IsNullOrEmpty(name) || name.Contains('\0'))
        {
            return false;
        }

        var readable = new string(name.Take(20).Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..16];
        path = Path.Combine(Path.GetTempPath(), $"clink-{readable}-{hash}.sock");
        path = Encoding.UTF8.GetByteCount(path) > 100 ? Path.Combine("/tmp", Path.GetFileName(path)) : path;
        return true;
    }

    // The first maxPacketSize query value (name case-insensitive); 0 when there is none.
    public static ulong GetMaxPacketSize(string address)
    {
        var query = address.Contains('?') ? address[(address.IndexOf('?') + 1)..].Split('#')[0] : string.Empty;
        var pair = query.Split('&')
            .Select(item => item.Split('=', 2))
            .FirstOrDefault(parts => parts[0].Equals("maxPacketSize", StringComparison.OrdinalIgnoreCase));
        if (pair is null)
        {
            return 0;
        }

        if (pair.Length < 2 || !ulong.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value == 0)
        {
            throw new IOException($"CLink address '{address}' has an invalid maxPacketSize.");
        }

        return value;
    }

    public static Socket CreateSocket() => new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

    public static Socket? TryConnect(string path)
    {
        var socket = CreateSocket();
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(path));
            return socket;
        }
        catch (SocketException)
        {
            socket.Dispose();
            return null;
        }
    }

    // Client side: connects to the address's socket, sends the hello and waits for the reply.
    // No listener, or one that closes before answering, gives the retryable NoChannel (connection)
    // or LeaseMissing (session); no reply in time gives Timeout. On Ok the caller owns the socket.
    public static CLinkStatus Open(
        string address,
        byte kind,
        TimeSpan timeout,
        out Socket? socket,
        out ulong maxPacketSize,
        out ulong sessionId)
    {
        (socket, maxPacketSize, sessionId) = (null, 0, 0);
        if (!TryGetSocketPath(address, out var path))
        {
            return CLinkStatus.InvalidArg;
        }

        var status = kind == HelloConnection ? CLinkStatus.NoChannel : CLinkStatus.LeaseMissing;
        socket = TryConnect(path);
        try
        {
            Span<byte> reply = stackalloc byte[4 + ReplySize];
            if (socket is null)
            {
                return status;
            }

            WriteMessage(socket, [kind]);
            if (!WaitReadable(socket, timeout))
            {
                status = CLinkStatus.Timeout;
            }
            else if (ReadExact(socket, reply) && BinaryPrimitives.ReadInt32LittleEndian(reply) == ReplySize)
            {
                status = (CLinkStatus)BinaryPrimitives.ReadInt32LittleEndian(reply[4..]);
                maxPacketSize = BinaryPrimitives.ReadUInt64LittleEndian(reply[8..]);
                sessionId = BinaryPrimitives.ReadUInt64LittleEndian(reply[16..]);
            }
        }
        catch (SocketException)
        {
        }

        if (status != CLinkStatus.Ok)
        {
            socket?.Dispose();
            socket = null;
        }

        return status;
    }

    // Listener side: the hello's kind, or 0 when no well-formed hello arrived in time.
    public static byte ReadHello(Socket socket, TimeSpan timeout)
    {
        Span<byte> hello = stackalloc byte[5];
        var ok = WaitReadable(socket, timeout) && ReadExact(socket, hello) && BinaryPrimitives.ReadInt32LittleEndian(hello) == 1;
        return ok ? hello[4] : (byte)0;
    }

    public static void WriteReply(Socket socket, CLinkStatus status, ulong maxPacketSize, ulong sessionId)
    {
        Span<byte> reply = stackalloc byte[ReplySize];
        BinaryPrimitives.WriteInt32LittleEndian(reply, (int)status);
        BinaryPrimitives.WriteUInt64LittleEndian(reply[4..], maxPacketSize);
        BinaryPrimitives.WriteUInt64LittleEndian(reply[12..], sessionId);
        WriteMessage(socket, reply);
    }

    public static void WriteMessage(Socket socket, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        SendAll(socket, header);
        SendAll(socket, payload);
    }

    // Fills the whole span; false when the peer closed first.
    public static bool ReadExact(Socket socket, Span<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            var read = socket.Receive(buffer);
            if (read <= 0)
            {
                return false;
            }

            buffer = buffer[read..];
        }

        return true;
    }

    private static void SendAll(Socket socket, ReadOnlySpan<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            buffer = buffer[socket.Send(buffer)..];
        }
    }

    private static bool WaitReadable(Socket socket, TimeSpan timeout)
    {
        var microseconds = timeout == Timeout.InfiniteTimeSpan ? -1 : Math.Clamp(timeout.Ticks / 10, 0, int.MaxValue);
        return socket.Poll((int)microseconds, SelectMode.SelectRead);
    }
}
