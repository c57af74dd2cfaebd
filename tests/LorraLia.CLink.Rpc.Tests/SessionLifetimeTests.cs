/*
 * Checks two shutdown paths. First, over a raw CLink connection pair, a client's goodbye must
 * surface on the server session as a terminal exception, and the client must refuse further calls
 * afterwards. Second, disposing a hosted proto RPC server while a client is still connected must
 * return within five seconds.
 */
using System.Diagnostics;
using LorraLia.CLink;
using LorraLia.CLink.Rpc;

namespace LorraLia.CLink.Rpc.Tests;

public sealed class SessionLifetimeTests
{
    [Fact]
    public void ClientGoodbyeEndsThePeerSessionAndServerDisposeReturnsPromptly()
    {
        // A fresh Guid per address keeps each run's listener socket apart from any other test's.
        var address = $"pipe://clink-test-{Guid.NewGuid():N}";
        using var runtime = CLinkRuntime.Create();
        using var listener = runtime.OpenListener(new CLinkListenerOptions { Address = address });
        Assert.Equal(CLinkStatus.Ok, runtime.TryOpenConnection(address, out var clientConnection));
        Assert.Equal(CLinkStatus.Ok, listener.AcceptWait(TimeSpan.FromSeconds(5), out var serverConnection, out _));
        var options = new CLinkRpcOptions { ProfileData = TestService.Descriptor.ProfileData.ToArray() };
        // The server session is constructed on another thread while the client session is
        // constructed on this one. Result then waits for the server's constructor to finish.
        var serverSession = Task.Run(() => new CLinkRpcSession(new CLinkConnectionRpcTransport(serverConnection!, 65536), options, [], []));
        using var client = new CLinkRpcSession(new CLinkConnectionRpcTransport(clientConnection!, 65536), options, ownsTransport: true);
        using var server = serverSession.Result;

        client.SendGoodbye("done", TimeSpan.FromSeconds(1));

        var watch = Stopwatch.StartNew();
        // The polling loop checks every 10 ms for up to five seconds for the goodbye to reach the
        // server. After that the assertion reports the actual message.
        while (!server.GetTerminalException().RpcMessage.Contains("goodbye") && watch.Elapsed < TimeSpan.FromSeconds(5))
        {
            Thread.Sleep(10);
        }

        Assert.Contains("peer said goodbye: done", server.GetTerminalException().RpcMessage);
        Assert.Throws<CLinkRpcException>(() => client.Call(0, "x"u8, TimeSpan.FromSeconds(1)).Dispose());

        var hostAddress = $"pipe://clink-test-{Guid.NewGuid():N}";
        var host = CLinkProtoRpcServer.Start(hostAddress, TestService.Descriptor, new TestService());
        using var connected = CLinkProtoRpcClient.Connect(hostAddress, TestService.Descriptor);
        // The stopwatch is restarted just before disposal, so it times only host.Dispose. The
        // connected client stays open until the end of the test.
        watch.Restart();
        host.Dispose();
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"server Dispose took {watch.Elapsed}");
    }
}
