/*
 * Defines the service all the tests call, as a descriptor whose methods are delegates over a
 * TestService instance. Create builds that descriptor for a given service name, and Descriptor is
 * the "Echo" one used by default. Streaming and unary handlers pick their behaviour from the
 * request text or bytes, while Contexts and HandlerCanceled let tests see what happened on the
 * server side. Fill produces the repeatable byte pattern that large-payload tests compare against.
 */
using System.Text;
using LorraLia.CLink.Rpc;

namespace LorraLia.CLink.Rpc.Tests;

/// <summary>
/// A hand-written service: 0 echoes (span handler), 1 echoes in upper case (owned handler),
/// 2 throws, 3 sleeps past a caller's timeout, 4 streams the request's items back, 5 sums what
/// the client streams, 6 echoes each duplex item (and returns after "once"), 7 returns a response as large as the request
/// asks.
/// </summary>
internal sealed class TestService : CLinkProtoRpcServiceBase
{
    public static readonly CLinkProtoRpcServiceDescriptor Descriptor = Create("Echo");

    /// <summary>
    /// Echo appends each call's ListenerAddress here; AddressTests checks it per connection.
    /// </summary>
    public readonly List<string> Contexts = new();

    /// <summary>
    /// Set by the Count handler's "wait" branch only after its token fires.
    /// </summary>
    public readonly ManualResetEventSlim HandlerCanceled = new();

    /// <summary>
    /// The service name is the only argument; a different name ("Other") gives a descriptor that
    /// the server refuses on connect.
    /// </summary>
    public static CLinkProtoRpcServiceDescriptor Create(string serviceName) => new(
        "tests",
        serviceName,
        1,
        [
            new(0, "Echo", "tests.Bytes", "tests.Bytes", static (service, context, method, request, response, token) =>
            {
                ((TestService)service).Contexts.Add(context.ListenerAddress);
                // Copies the request into the response buffer and returns its length as the
                // response size.
                request.CopyTo(response);
                return request.Length;
            }),
            new(1, "Upper", "tests.Bytes", "tests.Bytes", null, ownedHandler: static (service, context, method, request, max, token) =>
            {
                // Rent may return a larger array, so request.Length is passed to bound the
                // payload.
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(request.Length);
                // Upper-casing ASCII keeps the length, so exactly request.Length bytes are
                // written.
                Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(request).ToUpperInvariant(), buffer);
                return CLinkRpcOwnedPayload.FromRented(buffer, request.Length);
            }),
            new(2, "Fail", "tests.Bytes", "tests.Bytes", static (service, context, method, request, response, token) =>
                throw new InvalidOperationException("handler failed")),
            new(3, "Slow", "tests.Bytes", "tests.Bytes", static (service, context, method, request, response, token) =>
            {
                // 1500 ms outlasts the 200 ms timeout and cancellation used by the failure tests.
                Thread.Sleep(1500);
                return 0;
            }),
            new(4, "Count", "tests.Count", "tests.Bytes", null, kind: CLinkProtoRpcMethodKind.ServerStreaming,
                serverStreamingHandler: static (service, context, method, request, stream, token) =>
                {
                    // Dispatches on the request text: "fail", "wait", "big:N", and otherwise a
                    // count.
                    var text = Encoding.ASCII.GetString(request);
                    if (text == "fail")
                    {
                        throw new InvalidOperationException("stream handler failed");
                    }

                    if (text == "wait")
                    {
                        stream.Write("first"u8, token);
                        // Blocks until the token fires or ten seconds pass, then returns either
                        // way.
                        token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
                        if (token.IsCancellationRequested)
                        {
                            ((TestService)service).HandlerCanceled.Set();
                        }

                        return;
                    }

                    if (text.StartsWith("big:"))
                    {
                        // Writes a single item of N pattern bytes; "big:50000" gives one
                        // 50000-byte item.
                        stream.Write(Fill(int.Parse(text[4..])), token);
                        return;
                    }

                    // Other text must parse as an int; for "3" it writes "0", "1" and "2", for "0"
                    // nothing, and non-numeric text throws a FormatException.
                    for (var index = 0; index < int.Parse(text); index++)
                    {
                        stream.Write(Encoding.ASCII.GetBytes(index.ToString()), token);
                    }
                }),
            new(5, "Sum", "tests.Bytes", "tests.Bytes", null, kind: CLinkProtoRpcMethodKind.ClientStreaming,
                clientStreamingHandler: static (service, context, method, requests, response, token) =>
                {
                    var items = new List<string>();
                    // Reads until the client completes, throwing BadRequest as soon as a "fail"
                    // item arrives.
                    while (requests.MoveNext(token))
                    {
                        items.Add(Encoding.ASCII.GetString(requests.Current));
                        if (items[^1] == "fail")
                        {
                            throw new CLinkRpcException(CLinkRpcStatusCodes.StatusBadRequest, "sum refused");
                        }
                    }

                    // Writes the joined text into the response span and returns the byte count;
                    // items "0","1","2" give "0,1,2", five bytes.
                    return Encoding.ASCII.GetBytes(string.Join(",", items), response);
                }),
            new(6, "Chat", "tests.Bytes", "tests.Bytes", null, kind: CLinkProtoRpcMethodKind.DuplexStreaming,
                duplexStreamingHandler: static (service, context, method, requests, responses, token) =>
                {
                    while (requests.MoveNext(token))
                    {
                        responses.Write(requests.Current, token);
                        // Echoes first, then returns on "once", which ends the call even though
                        // the client may still want to write.
                        if (requests.Current.SequenceEqual("once"u8))
                        {
                            return;
                        }
                    }
                }),
            new(7, "Big", "tests.Bytes", "tests.Bytes", static (service, context, method, request, response, token) =>
            {
                // Reads the requested length from the first four bytes in machine byte order,
                // matching BitConverter.GetBytes on the caller side.
                var length = BitConverter.ToInt32(request[..4]);
                Fill(length).CopyTo(response);
                return length;
            }),
        ]);

    /// <summary>
    /// Each byte is index times seven cut to eight bits, so index 37 gives 259, stored as 3; equal
    /// lengths always give equal arrays.
    /// </summary>
    public static byte[] Fill(int length)
    {
        var bytes = new byte[length];
        for (var index = 0; index < length; index++)
        {
            bytes[index] = (byte)(index * 7);
        }

        return bytes;
    }
}
