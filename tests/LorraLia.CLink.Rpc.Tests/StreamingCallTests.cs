/*
 * Exercises server-streaming, client-streaming and duplex calls against one TestService over a
 * pipe address whose packet size is capped at 4096 bytes. Each test instance starts a server,
 * connects a client to it, and disposes client then server when the instance is disposed. ReadAll
 * drains a response stream into ASCII strings. Beyond the normal item flows, the tests check that
 * failed, canceled, timed-out, refused and abandoned streams end only their own call and leave the
 * session usable for later calls.
 */
using System.Text;
using LorraLia.CLink.Rpc;

namespace LorraLia.CLink.Rpc.Tests;

public sealed class StreamingCallTests : IDisposable
{
    /// <summary>
    /// The GUID keeps each instance on its own pipe, and the 4096-byte packet cap makes the
    /// 50000-byte item below span many frames.
    /// </summary>
    private readonly string address = $"pipe://clink-test-{Guid.NewGuid():N}?maxPacketSize=4096";
    private readonly TestService service = new();
    private readonly CLinkProtoRpcServer server;
    private readonly CLinkProtoRpcClient client;

    public StreamingCallTests()
    {
        server = CLinkProtoRpcServer.Start(address, TestService.Descriptor, service);
        client = CLinkProtoRpcClient.Connect(address, TestService.Descriptor);
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
    }

    /// <summary>
    /// Loops MoveNext until it returns false and decodes each Current as ASCII; any error from the
    /// stream propagates out of this helper.
    /// </summary>
    private static List<string> ReadAll(CLinkRpcResponseStream stream)
    {
        var items = new List<string>();
        while (stream.MoveNext())
        {
            items.Add(Encoding.ASCII.GetString(stream.Current));
        }

        return items;
    }

    [Fact]
    public void ServerStreamYieldsItemsBeyondTheWindowInOrderAndAnItemLargerThanAFrame()
    {
        // With the text "100" the Count handler writes the items "0" to "99" in turn.
        using (var call = client.StartServerStreamingCall(client.Service.Methods[4], "100"u8))
        {
            Assert.Equal(Enumerable.Range(0, 100).Select(index => index.ToString()), ReadAll(call.ResponseStream));
        }

        // "big:50000" makes the handler write one item of Fill(50000) bytes, far larger than the
        // 4096-byte packet.
        using var big = client.StartServerStreamingCall(client.Service.Methods[4], "big:50000"u8);
        Assert.True(big.ResponseStream.MoveNext());
        Assert.Equal(TestService.Fill(50_000), big.ResponseStream.Current.ToArray());
        // The handler returned after that single item, so the stream ends.
        Assert.False(big.ResponseStream.MoveNext());
    }

    [Fact]
    public void ClientStreamHandlerReadsEveryItemAndAnswers()
    {
        // The Sum handler reads until the request stream completes and answers with the items
        // joined by commas, so this expects "0,1,...,99".
        using var call = client.StartClientStreamingCall(client.Service.Methods[5]);
        for (var index = 0; index < 100; index++)
        {
            call.RequestStream.Write(Encoding.ASCII.GetBytes(index.ToString()));
        }

        call.RequestStream.Complete();
        Assert.Equal(string.Join(",", Enumerable.Range(0, 100)), Encoding.ASCII.GetString(call.Response));
    }

    [Fact]
    public void DuplexHandlerEchoesWhileTheClientWritesAndReads()
    {
        using var call = client.StartDuplexStreamingCall(client.Service.Methods[6]);
        // Writes run on a separate task while this thread reads, so echoes are drained while
        // requests are still being sent.
        var writer = Task.Run(() =>
        {
            for (var index = 0; index < 100; index++)
            {
                call.RequestStream.Write(Encoding.ASCII.GetBytes(index.ToString()));
            }

            call.RequestStream.Complete();
        });
        Assert.Equal(Enumerable.Range(0, 100).Select(index => index.ToString()), ReadAll(call.ResponseStream));
        // Waiting surfaces any exception thrown by the writer task.
        writer.Wait();
    }

    [Fact]
    public void FailedDisposedAndTimedOutStreamsEndAndTheSessionStaysUsable()
    {
        using (var failing = client.StartServerStreamingCall(client.Service.Methods[4], "fail"u8))
        {
            // The handler throws an InvalidOperationException, which reaches the client as an
            // internal error carrying its message.
            var thrown = Assert.Throws<CLinkRpcException>(() => failing.ResponseStream.MoveNext());
            Assert.Equal(CLinkRpcStatusCodes.StatusInternalError, thrown.StatusCode);
            Assert.Contains("stream handler failed", thrown.Message);
        }

        // "wait" writes "first" and then blocks on its token for up to ten seconds; disposing
        // after one item ends the call.
        using (var waiting = client.StartServerStreamingCall(client.Service.Methods[4], "wait"u8))
        {
            Assert.True(waiting.ResponseStream.MoveNext());
        }

        // HandlerCanceled is set only if the handler's token fired, so this proves disposal
        // reached the server side.
        Assert.True(service.HandlerCanceled.Wait(TimeSpan.FromSeconds(5)), "the handler's token did not fire");

        // The 300 ms timeout expires while the handler waits, so the first item arrives but the
        // second read fails with a timeout.
        using (var slow = client.StartServerStreamingCall(client.Service.Methods[4], "wait"u8, TimeSpan.FromMilliseconds(300)))
        {
            Assert.True(slow.ResponseStream.MoveNext());
            var timedOut = Assert.Throws<CLinkRpcException>(() => slow.ResponseStream.MoveNext());
            Assert.Equal(CLinkRpcStatusCodes.StatusTimeout, timedOut.StatusCode);
        }

        // Sum throws a BadRequest CLinkRpcException on reading "fail", and that status reaches the
        // client through Response without Complete being called.
        using (var refused = client.StartClientStreamingCall(client.Service.Methods[5]))
        {
            refused.RequestStream.Write("fail"u8);
            var thrown = Assert.Throws<CLinkRpcException>(() => refused.Response.Length);
            Assert.Equal(CLinkRpcStatusCodes.StatusBadRequest, thrown.StatusCode);
        }

        // Disposing the request stream without Complete makes the next read fail as canceled
        // rather than end normally.
        using (var abandoned = client.StartDuplexStreamingCall(client.Service.Methods[6]))
        {
            abandoned.RequestStream.Write("one"u8);
            Assert.True(abandoned.ResponseStream.MoveNext());
            abandoned.RequestStream.Dispose();
            var canceled = Assert.Throws<CLinkRpcException>(() => abandoned.ResponseStream.MoveNext());
            Assert.Equal(CLinkRpcStatusCodes.StatusCanceled, canceled.StatusCode);
        }

        // A plain three-item stream after all of the above shows the session still serves calls.
        using var next = client.StartServerStreamingCall(client.Service.Methods[4], "3"u8);
        Assert.Equal(["0", "1", "2"], ReadAll(next.ResponseStream));
    }

    [Fact]
    public void RefusedCanceledEndedAndLongWordedStreamsEndOnlyTheirOwnCall()
    {
        // Runs a unary Echo call; it is repeated after each failing case to show the session
        // survived it.
        void UnaryCallStillWorks()
        {
            using var response = client.Call(client.Service.Methods[0], "ok"u8);
            Assert.Equal("ok", Encoding.ASCII.GetString(response.Span));
        }

        // Returns the status code of the CLinkRpcException the action throws, failing the test if
        // none is thrown.
        int StatusOf(Action action) => Assert.Throws<CLinkRpcException>(action).StatusCode;

        // Id 77 matches no method; the start succeeds and NotFound only shows up at the first
        // read.
        using (var unknown = client.Session.StartServerStreamingCall(77, "x"u8, TimeSpan.FromSeconds(5)))
        {
            Assert.Equal(CLinkRpcStatusCodes.StatusNotFound, StatusOf(() => unknown.ResponseStream.MoveNext()));
        }

        UnaryCallStillWorks();

        // Each start with a canceled token gives its receive window back.
        using var canceled = new CancellationTokenSource();
        canceled.Cancel();
        for (var index = 0; index < 17; index++)
        {
            // Here the start call itself throws, because the token is already canceled.
            Assert.Equal(CLinkRpcStatusCodes.StatusCanceled, StatusOf(() =>
                client.StartServerStreamingCall(client.Service.Methods[4], "1"u8, cancellationToken: canceled.Token)));
        }

        // Seventeen canceled starts run first; this real call only succeeds if they held nothing
        // back.
        using (var next = client.StartServerStreamingCall(client.Service.Methods[4], "1"u8))
        {
            Assert.Equal(["0"], ReadAll(next.ResponseStream));
        }

        // The handler returned, so the request side is over too and sends nothing late.
        using (var ended = client.StartDuplexStreamingCall(client.Service.Methods[6]))
        {
            // "once" makes the Chat handler echo it and return, so the response stream ends after
            // one item and a later write fails.
            ended.RequestStream.Write("once"u8);
            Assert.Equal(["once"], ReadAll(ended.ResponseStream));
            Assert.Throws<CLinkRpcException>(() => ended.RequestStream.Write("late"u8));
        }

        UnaryCallStillWorks();

        // The error names the 5000-character input, so its cancel travels in chunks.
        using (var wordy = client.StartServerStreamingCall(client.Service.Methods[4], Encoding.ASCII.GetBytes(new string('x', 5000))))
        {
            // int.Parse in the Count handler fails on the x's; finding 3000 of them in the message
            // shows the long error was not cut short.
            var thrown = Assert.Throws<CLinkRpcException>(() => wordy.ResponseStream.MoveNext());
            Assert.Equal(CLinkRpcStatusCodes.StatusInternalError, thrown.StatusCode);
            Assert.Contains(new string('x', 3000), thrown.Message);
        }

        UnaryCallStillWorks();

        // Sixteen open client streams hold the server's whole stream receive budget.
        var open = Enumerable.Range(0, 16).Select(_ => client.StartClientStreamingCall(client.Service.Methods[5])).ToList();
        // With the sixteen client streams above still open, a further stream is refused as
        // resource exhausted at its first read.
        using (var refused = client.StartDuplexStreamingCall(client.Service.Methods[6]))
        {
            Assert.Equal(CLinkRpcStatusCodes.StatusResourceExhausted, StatusOf(() => refused.ResponseStream.MoveNext()));
        }

        UnaryCallStillWorks();
        // These calls were not under using, so they are disposed here once the session has been
        // shown to work.
        open.ForEach(call => call.Dispose());
    }
}
