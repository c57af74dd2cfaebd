using System.Text;
using LorraLia.CLink.Rpc;

namespace LorraLia.CLink.Rpc.Tests;

public sealed class UnaryCallTests
{
    private static string NewAddress(string scheme = "pipe") => $"{scheme}://clink-test-{Guid.NewGuid():N}";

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
        using var server = CLinkProtoRpcServer.Start(address, TestService.Descriptor, new TestService(), new CLinkProtoRpcServerOptions
        {
            HandlerRoute = onRing ? CLinkRpcHandlerRoutes.AlwaysOnRing : CLinkRpcHandlerRoutes.AlwaysReschedule,
        });
        using var client = CLinkProtoRpcClient.Connect(address, TestService.Descriptor);

        Assert.Equal("hello", CallText(client, 0, "hello"));
        Assert.Equal("HELLO", CallText(client, 1, "hello"));
    }
}
