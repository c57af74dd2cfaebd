/*
 * Opens a client link to a CLink endpoint and picks the path from the address scheme: pipe and
 * shared-mem get a direct connection, file gets a session opened with a bounded admission wait,
 * and anything else gets a plain session; both session paths then open a channel on that session.
 * Each open step retries on LeaseMissing, Busy or NoChannel with short sleeps until the connect
 * timeout runs out, and a failed step disposes whatever was already opened. The result bundles
 * runtime, optional session and connection so they are disposed together. The rest of the file
 * holds query-string helpers, an RPC error exception, a pooled payload holder and payload-size
 * routing for handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LorraLia.CLink.Rpc;

internal static class CLinkRpcEndpointConnector
{
    /// <summary>
    /// Pause between retry attempts; SleepBeforeRetry shortens it when less time than this remains
    /// before the deadline.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// Caps each TryOpenSessionWait call, so with a long or infinite connect timeout the loop still
    /// regains control at least once per second to check status and deadline.
    /// </summary>
    private static readonly TimeSpan MaxAdmissionAttemptTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace address, and IOException carrying
    /// the failing CLinkStatus when any open step ends without Ok.
    /// </summary>
    public static OpenedClientConnection OpenClient(string address, CLinkProtoRpcClientOptions options)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("CLink RPC address must not be empty.", nameof(address));
        }

        var connectionAddress = RemoveQuery(address, "maxPayloadSize");
        var runtime = CLinkRuntime.Create();
        // Session stays null on the direct path, which is why OpenedClientConnection accepts a
        // null session.
        CLinkSession? session = null;
        CLinkConnection? connection = null;
        try
        {
            if (IsDirectConnectionAddress(connectionAddress))
            {
                ThrowIfNotOk(
                    TryOpenDirectConnection(runtime, connectionAddress, options.ConnectTimeout, out connection),
                    "CLink direct connection open failed.");
            }
            else if (RequiresExplicitSessionAdmission(connectionAddress))
            {
                // The file scheme uses the waiting open, whose per-attempt wait comes from
                // GetAttemptTimeout.
                ThrowIfNotOk(
                    TryOpenAdmittedSession(runtime, new CLinkSessionOptions
                    {
                        Address = connectionAddress,
                        LeaseTimeoutMs = options.LeaseTimeoutMs
                    }, options.ConnectTimeout, out session),
                    "CLink session admission failed.");
                ThrowIfNotOk(
                    TryOpenSessionConnection(session, new CLinkConnectionOptions
                    {
                        TimeoutMs = options.ChannelTimeoutMs
                    }, options.ConnectTimeout, out connection),
                    "CLink session channel open failed.");
            }
            else
            {
                ThrowIfNotOk(
                    TryOpenSession(runtime, new CLinkSessionOptions
                    {
                        Address = connectionAddress,
                        LeaseTimeoutMs = options.LeaseTimeoutMs
                    }, options.ConnectTimeout, out session),
                    "CLink session open failed.");
                ThrowIfNotOk(
                    TryOpenSessionConnection(session, new CLinkConnectionOptions
                    {
                        TimeoutMs = options.ChannelTimeoutMs
                    }, options.ConnectTimeout, out connection),
                    "CLink session channel open failed.");
            }

            return new OpenedClientConnection(runtime, session, connection);
        }
        catch
        {
            // Disposal runs in reverse order of creation, and the bare throw keeps the original
            // exception and stack trace.
            connection?.Dispose();
            session?.Dispose();
            runtime.Dispose();
            throw;
        }
    }

    private static CLinkStatus TryOpenDirectConnection(
        CLinkRuntime runtime,
        string address,
        TimeSpan timeout,
        out CLinkConnection? connection)
    {
        // TickCount64 gives monotonic milliseconds, so elapsed time is unaffected by wall-clock
        // changes and does not wrap.
        var started = Environment.TickCount64;
        while (true)
        {
            var status = runtime.TryOpenConnection(address, out connection);
            // When the deadline passes during a retryable status such as Busy, that status is
            // returned as is and ThrowIfNotOk turns it into an IOException.
            if (status == CLinkStatus.Ok || !IsRetryableOpenStatus(status) || IsTimedOut(started, timeout))
            {
                return status;
            }

            SleepBeforeRetry(started, timeout);
        }
    }

    private static CLinkStatus TryOpenAdmittedSession(
        CLinkRuntime runtime,
        CLinkSessionOptions options,
        TimeSpan timeout,
        out CLinkSession? session)
    {
        var started = Environment.TickCount64;
        while (true)
        {
            // With a 2.5 s timeout and 2 s already spent, this attempt may wait 0.5 s; with an
            // infinite timeout each attempt waits at most 1 s.
            var attemptTimeout = GetAttemptTimeout(started, timeout);
            var status = runtime.TryOpenSessionWait(options, attemptTimeout, out session, out _);
            if (status == CLinkStatus.Ok || !IsRetryableOpenStatus(status) || IsTimedOut(started, timeout))
            {
                return status;
            }

            SleepBeforeRetry(started, timeout);
        }
    }

    private static CLinkStatus TryOpenSession(
        CLinkRuntime runtime,
        CLinkSessionOptions options,
        TimeSpan timeout,
        out CLinkSession? session)
    {
        var started = Environment.TickCount64;
        while (true)
        {
            var status = runtime.TryOpenSession(options, out session, out _);
            if (status == CLinkStatus.Ok || !IsRetryableOpenStatus(status) || IsTimedOut(started, timeout))
            {
                return status;
            }

            SleepBeforeRetry(started, timeout);
        }
    }

    private static CLinkStatus TryOpenSessionConnection(
        CLinkSession session,
        CLinkConnectionOptions options,
        TimeSpan timeout,
        out CLinkConnection? connection)
    {
        var started = Environment.TickCount64;
        while (true)
        {
            var status = session.TryOpenConnection(options, out connection, out _);
            if (status == CLinkStatus.Ok || !IsRetryableOpenStatus(status) || IsTimedOut(started, timeout))
            {
                return status;
            }

            SleepBeforeRetry(started, timeout);
        }
    }

    /// <summary>
    /// Only these three statuses are retried; every other non-Ok status ends the loop on the first
    /// attempt.
    /// </summary>
    private static bool IsRetryableOpenStatus(CLinkStatus status)
    {
        return status is CLinkStatus.LeaseMissing or CLinkStatus.Busy or CLinkStatus.NoChannel;
    }

    private static bool IsTimedOut(long started, TimeSpan timeout)
    {
        // An infinite timeout never expires; a zero timeout counts as expired on the first check,
        // so exactly one attempt is made.
        return timeout != Timeout.InfiniteTimeSpan && Environment.TickCount64 - started >= timeout.TotalMilliseconds;
    }

    private static TimeSpan GetRemaining(long started, TimeSpan timeout)
    {
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            return Timeout.InfiniteTimeSpan;
        }

        var elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - started);
        var remaining = timeout - elapsed;
        // Clamped at zero so callers never see a negative span once the deadline has passed.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private static TimeSpan GetAttemptTimeout(long started, TimeSpan timeout)
    {
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            return MaxAdmissionAttemptTimeout;
        }

        var remaining = GetRemaining(started, timeout);
        // GetRemaining never returns a negative value, so this branch fires only when the time is
        // used up exactly.
        if (remaining <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return remaining < MaxAdmissionAttemptTimeout ? remaining : MaxAdmissionAttemptTimeout;
    }

    /// <summary>
    /// Keeps the total wait within the deadline: with 10 ms left the sleep is 10 ms rather than 25
    /// ms, and with nothing left it returns at once.
    /// </summary>
    private static void SleepBeforeRetry(long started, TimeSpan timeout)
    {
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            Thread.Sleep(RetryDelay);
            return;
        }

        var remaining = GetRemaining(started, timeout);
        if (remaining <= TimeSpan.Zero)
        {
            return;
        }

        Thread.Sleep(remaining < RetryDelay ? remaining : RetryDelay);
    }

    /// <summary>
    /// Addresses that do not parse as absolute URIs fall through to false here and in
    /// IsDirectConnectionAddress, which sends them down the plain session path.
    /// </summary>
    public static bool RequiresExplicitSessionAdmission(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
               && uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDirectConnectionAddress(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
               && (uri.Scheme.Equals("pipe", StringComparison.OrdinalIgnoreCase)
                   || uri.Scheme.Equals("shared-mem", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when the address is not an absolute URI, has no query, or lacks the key; the
    /// first pair whose name matches case-insensitively decides the result.
    /// "?a=1&amp;MaxPayloadSize=64" gives 64, while "?maxPayloadSize=0", a bare "?maxPayloadSize"
    /// or a non-numeric value throws ArgumentException.
    /// </summary>
    public static int? GetPositiveIntQuery(string address, string key)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Query))
        {
            return null;
        }

        var query = uri.Query.AsSpan();
        if (!query.IsEmpty && query[0] == '?')
        {
            query = query[1..];
        }

        while (!query.IsEmpty)
        {
            var separator = query.IndexOf('&');
            var pair = separator < 0 ? query : query[..separator];
            // Empty segments from "&&" yield an empty name, which matches no non-empty key and is
            // skipped.
            query = separator < 0 ? ReadOnlySpan<char>.Empty : query[(separator + 1)..];

            var equals = pair.IndexOf('=');
            var name = equals < 0 ? pair : pair[..equals];
            if (!name.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var rawValue = equals < 0 ? ReadOnlySpan<char>.Empty : pair[(equals + 1)..];
            if (!int.TryParse(rawValue, out var value) || value <= 0)
            {
                throw new ArgumentException($"CLink RPC query parameter '{key}' must be a positive int32 value.", nameof(address));
            }

            return value;
        }

        return null;
    }

    /// <summary>
    /// Works on the raw string rather than a parsed URI, so it also accepts addresses Uri cannot
    /// parse; every pair with a matching name is dropped, and empty segments are dropped as well.
    /// </summary>
    public static string RemoveQuery(string address, string key)
    {
        var queryStart = address.IndexOf('?', StringComparison.Ordinal);
        if (queryStart < 0)
        {
            return address;
        }

        var prefix = address[..queryStart];
        var query = address[(queryStart + 1)..];
        var kept = new List<string>();
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=', StringComparison.Ordinal);
            var name = equals < 0 ? pair : pair[..equals];
            if (!name.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(pair);
            }
        }

        return kept.Count == 0 ? prefix : prefix + "?" + string.Join("&", kept);
    }

    private static void ThrowIfNotOk(CLinkStatus status, string message)
    {
        if (status != CLinkStatus.Ok)
        {
            throw new IOException($"{message} Status={status}.");
        }
    }
}

/// <summary>
/// Owns the three handles returned by OpenClient; the caller must dispose it to release them.
/// </summary>
internal sealed class OpenedClientConnection : IDisposable
{
    public OpenedClientConnection(CLinkRuntime runtime, CLinkSession? session, CLinkConnection connection)
    {
        Runtime = runtime;
        Session = session;
        Connection = connection;
    }

    public CLinkRuntime Runtime { get; }

    public CLinkSession? Session { get; }

    public CLinkConnection Connection { get; }

    /// <summary>
    /// Releases in reverse order of creation, connection before session before runtime.
    /// </summary>
    public void Dispose()
    {
        Connection.Dispose();
        Session?.Dispose();
        Runtime.Dispose();
    }
}

/// <summary>
/// Message carries a "CLinkRPC {statusCode}: " prefix while RpcMessage keeps the text passed in;
/// when not given, origin, scope and retry hint default to Local, Call and Never.
/// </summary>
public sealed class CLinkRpcException : Exception
{
    public CLinkRpcException(
        int statusCode,
        string message,
        ulong? correlationId = null,
        uint? operationId = null,
        Exception? innerException = null,
        CLinkRpcErrorOrigin origin = CLinkRpcErrorOrigin.Local,
        CLinkRpcErrorScope scope = CLinkRpcErrorScope.Call,
        CLinkRpcRetryHint retryHint = CLinkRpcRetryHint.Never)
        : base($"CLinkRPC {statusCode}: {message}", innerException)
    {
        StatusCode = statusCode;
        CorrelationId = correlationId;
        OperationId = operationId;
        RpcMessage = message;
        Origin = origin;
        Scope = scope;
        RetryHint = retryHint;
    }

    public int StatusCode { get; }

    public ulong? CorrelationId { get; }

    public uint? OperationId { get; }

    public string RpcMessage { get; }

    public CLinkRpcErrorOrigin Origin { get; }

    public CLinkRpcErrorScope Scope { get; }

    public CLinkRpcRetryHint RetryHint { get; }
}

public readonly struct CLinkRpcOwnedPayload : IDisposable
{
    public static CLinkRpcOwnedPayload Empty { get; } = new(Array.Empty<byte>(), 0, false);

    /// <summary>
    /// False for Empty and for default values, so disposing them does nothing.
    /// </summary>
    private readonly bool rented;

    private CLinkRpcOwnedPayload(byte[] buffer, int length, bool rented)
    {
        Buffer = buffer;
        Length = length;
        this.rented = rented;
    }

    public byte[] Buffer { get; }

    public int Length { get; }

    public ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Length);

    /// <summary>
    /// The buffer must come from ArrayPool&lt;byte&gt;.Shared, because Dispose returns it there;
    /// after disposal the buffer belongs to the pool again and must not be read.
    /// </summary>
    public static CLinkRpcOwnedPayload FromRented(byte[] buffer, int length)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The unsigned cast also rejects negative lengths: -1 becomes a value larger than any
        // array length.
        if ((uint)length > (uint)buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, "Payload length exceeds buffer length.");
        }

        return new CLinkRpcOwnedPayload(buffer, length, true);
    }

    public void Dispose()
    {
        if (rented)
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(Buffer);
        }
    }
}

/// <summary>
/// A ref struct so it can hold the incoming payload span without copying; it cannot be boxed or
/// stored on the heap.
/// </summary>
public readonly ref struct CLinkRpcHandlerRouteContext
{
    public CLinkRpcHandlerRouteContext(uint operationId, ReadOnlySpan<byte> payload, int maxResponseBytes)
    {
        OperationId = operationId;
        Payload = payload;
        MaxResponseBytes = maxResponseBytes;
    }

    public uint OperationId { get; }

    public ReadOnlySpan<byte> Payload { get; }

    public int PayloadLength => Payload.Length;

    public int MaxResponseBytes { get; }
}

public static class CLinkRpcHandlerRoutes
{
    /// <summary>
    /// Ignores the context and sends every call to the ring.
    /// </summary>
    public static CLinkRpcHandlerDispatch AlwaysOnRing(in CLinkRpcHandlerRouteContext context)
    {
        return CLinkRpcHandlerDispatch.OnRing;
    }

    /// <summary>
    /// Ignores the context and sends every call to Reschedule.
    /// </summary>
    public static CLinkRpcHandlerDispatch AlwaysReschedule(in CLinkRpcHandlerRouteContext context)
    {
        return CLinkRpcHandlerDispatch.Reschedule;
    }

    /// <summary>
    /// The threshold is inclusive: with 1024, a 1024-byte payload stays on the ring and a 1025-byte
    /// one is rescheduled; 0 keeps only empty payloads on the ring.
    /// </summary>
    public static CLinkRpcHandlerRoute OnRingWhenPayloadAtMost(int payloadBytes)
    {
        if (payloadBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadBytes), payloadBytes, "Payload threshold must be non-negative.");
        }

        // The returned delegate is bound to a new instance that captures the threshold.
        return new PayloadThresholdRoute(payloadBytes).Route;
    }

    private sealed class PayloadThresholdRoute
    {
        private readonly int payloadBytes;

        public PayloadThresholdRoute(int payloadBytes)
        {
            this.payloadBytes = payloadBytes;
        }

        public CLinkRpcHandlerDispatch Route(in CLinkRpcHandlerRouteContext context)
        {
            return context.PayloadLength <= payloadBytes
                ? CLinkRpcHandlerDispatch.OnRing
                : CLinkRpcHandlerDispatch.Reschedule;
        }
    }
}
