/*
 * Covers unary calls and addressing: span and owned handlers under both handler routes, failure
 * statuses, profile refusal, per-connection service factories across address schemes, and payloads
 * larger than the packet size. CallText sends ASCII text to a method by index and decodes the
 * reply. UnaryFailureTests keeps one server and client per test instance and disposes them
 * afterward. The other test classes start their own servers inside each test.
 */
using System.Text;
using LorraLia.CLink.Rpc;

namespace LorraLia.CLink.Rpc.Tests;

public sealed class UnaryCallTests
{
    /// <summary>
    /// A fresh GUID per call keeps tests from sharing an endpoint name.
    /// </summary>
    private static string NewAddress(string scheme = "pipe") => $"{scheme}://clink-test-{Guid.NewGuid():N}";

    /// <summary>
    /// Forwards timeout and token to Call and decodes the reply before the using releases it.
    /// </summary>
    private static string CallText(CLinkProtoRpcClient client, int operation, string text, TimeSpan? timeout = null, CancellationToken token = default)
    {
        using var response = client.Call(client.Service.Methods[operation], Encoding.ASCII.GetBytes(text), timeout, token);
        return Encoding.ASCII.GetString(response.Span);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SpanAndOwnedHandlersAnswerUnderBothRoutes(bool onRing)
    {
        var address = NewAddress();
        // The same two calls run with handlers always on the ring and always rescheduled.
        using var server = CLinkProtoRpcServer.Start(address, TestService.Descriptor, new TestService(), new CLinkProtoRpcServerOptions
        {
            HandlerRoute = onRing ? CLinkRpcHandlerRoutes.AlwaysOnRing : CLinkRpcHandlerRoutes.AlwaysReschedule,
        });
        using var client = CLinkProtoRpcClient.Connect(address, TestService.Descriptor);

        Assert.Equal("hello", CallText(client, 0, "hello"));
        Assert.Equal("HELLO", CallText(client, 1, "hello"));
    }
}

public sealed class UnaryFailureTests : IDisposable
{
    private readonly string address = $"pipe://clink-test-{Guid.NewGuid():N}";
    private readonly CLinkProtoRpcServer server;
    private readonly CLinkProtoRpcClient client;

    public UnaryFailureTests()
    {
        server = CLinkProtoRpcServer.Start(address, TestService.Descriptor, new TestService());
        client = CLinkProtoRpcClient.Connect(address, TestService.Descriptor);
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
    }

    [Fact]
    public void FailuresComeBackWithTheirStatusCodesAndTheSessionStaysUsable()
    {
        // Dispose sits inside the lambda so the response is released if the call unexpectedly
        // succeeds.
        var thrown = Assert.Throws<CLinkRpcException>(() => client.Call(client.Service.Methods[2], "x"u8).Dispose());
        Assert.Equal(CLinkRpcStatusCodes.StatusInternalError, thrown.StatusCode);
        Assert.Contains("handler failed", thrown.Message);

        // Session.Call takes a raw method id; 99 matches none, giving NotFound.
        var unknown = Assert.Throws<CLinkRpcException>(() => client.Session.Call(99, "x"u8, TimeSpan.FromSeconds(5)).Dispose());
        Assert.Equal(CLinkRpcStatusCodes.StatusNotFound, unknown.StatusCode);

        // The 200 ms timeout ends the call while the Slow handler still sleeps.
        var timedOut = Assert.Throws<CLinkRpcException>(() => client.Call(client.Service.Methods[3], "x"u8, TimeSpan.FromMilliseconds(200)).Dispose());
        Assert.Equal(CLinkRpcStatusCodes.StatusTimeout, timedOut.StatusCode);

        // The token fires after 200 ms during the same sleep, so the status is Canceled rather
        // than Timeout.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var canceled = Assert.Throws<CLinkRpcException>(() => client.Call(client.Service.Methods[3], "x"u8, cancellationToken: cancellation.Token).Dispose());
        Assert.Equal(CLinkRpcStatusCodes.StatusCanceled, canceled.StatusCode);

        // An Echo call after four failures shows the session still answers.
        using var response = client.Call(client.Service.Methods[0], "still here"u8);
        Assert.Equal("still here", Encoding.ASCII.GetString(response.Span));
    }

    [Fact]
    public void ClientWithAnotherProfileIsRefused()
    {
        // The descriptor built for "Other" does not match the server's, so Connect throws with a
        // message mentioning the profile.
        var refused = Assert.Throws<CLinkRpcException>(() =>
            CLinkProtoRpcClient.Connect(address, TestService.Create("Other")).Dispose());
        Assert.Contains("profile", refused.Message);
    }
}

public sealed class AddressTests
{
    [Theory]
    [InlineData("file:///tmp/clink-test-{0}")]
    [InlineData("shared-mem://clink-test-{0}")]
    [InlineData("clink://clink-test-{0}")]
    public void FactoryGivesEachConnectionItsOwnImplementationOnEveryKindOfAddress(string pattern)
    {
        // Each scheme gets a GUID-unique address.
        var address = string.Format(pattern, Guid.NewGuid().ToString("N"));
        var implementations = new List<TestService>();
        // This overload takes a factory that is called for each connection; the lock guards the
        // list in case connections are set up concurrently.
        using var server = CLinkProtoRpcServer.Start(address, TestService.Descriptor, context =>
        {
            var implementation = new TestService();
            lock (implementations)
            {
                implementations.Add(implementation);
            }

            return implementation;
        });
        using (var first = CLinkProtoRpcClient.Connect(address, TestService.Descriptor))
        using (var second = CLinkProtoRpcClient.Connect(address, TestService.Descriptor))
        {
            using var one = first.Call(first.Service.Methods[0], "one"u8);
            using var two = second.Call(second.Service.Methods[0], "two"u8);
            Assert.Equal("one", Encoding.ASCII.GetString(one.Span));
            Assert.Equal("two", Encoding.ASCII.GetString(two.Span));
        }

        // Two connections produced two implementations.
        Assert.Equal(2, implementations.Count);
        // Each implementation saw exactly one Echo call, and its context reported this address.
        Assert.All(implementations, implementation => Assert.Equal([address], implementation.Contexts));
    }

    [Fact]
    public void PayloadsLargerThanTheAddressPacketSizeArriveWhole()
    {
        // Packets are capped at 4096 bytes while payloads may reach one million.
        var address = $"pipe://clink-test-{Guid.NewGuid():N}?maxPacketSize=4096&maxPayloadSize=1000000";
        using var server = CLinkProtoRpcServer.Start(address, TestService.Descriptor, new TestService());
        using var client = CLinkProtoRpcClient.Connect(address, TestService.Descriptor);
        // The connection reports the 4096-byte packet size taken from the address.
        Assert.Equal(4096UL, client.ConnectionInfo.MaxPacketSize);

        var request = TestService.Fill(100_000);
        // A 100000-byte echo must cross the pipe in many packets and come back intact.
        using (var echoed = client.Call(client.Service.Methods[0], request))
        {
            Assert.Equal(request, echoed.Span.ToArray());
        }

        // Big reads 300000 from the four request bytes and answers with that many pattern bytes.
        using var big = client.Call(client.Service.Methods[7], BitConverter.GetBytes(300_000));
        Assert.Equal(TestService.Fill(300_000), big.Span.ToArray());
    }
}
