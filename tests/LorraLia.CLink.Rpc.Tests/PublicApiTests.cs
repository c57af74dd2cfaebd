/*
 * Exercises pieces of the public RPC API that need no transport. It covers the validation rules
 * for metadata entries, encoding and decoding of the service profile, and the descriptor's check
 * of supplied profile bytes. It also calls unary handlers directly through TestService.Descriptor
 * and checks that CLinkRpcObservable runs its loop and reports how it ended.
 */
using System.Text;
using LorraLia.CLink;
using LorraLia.CLink.Rpc;

namespace LorraLia.CLink.Rpc.Tests;

public sealed class PublicApiTests
{
    [Fact]
    public void MetadataEntriesFollowTheKeyAndValueRules()
    {
        // Text values are read back as ASCII. The key x-trace.id_1 shows that lowercase letters,
        // digits, '-', '.' and '_' are accepted.
        Assert.Equal("abc", Encoding.ASCII.GetString(CLinkRpcMetadataEntry.Text("x-trace.id_1", "abc").Value.Span));
        Assert.Equal(new byte[] { 0, 255 }, CLinkRpcMetadataEntry.Binary("blob-bin", new byte[] { 0, 255 }).Value.ToArray());

        // The cases below each expect ArgumentException: an empty key, a key starting with ':',
        // the key grpc-status, an uppercase key, and a tab inside a text value. The last case
        // shows that binary bytes are refused under plain blob although blob-bin accepted them
        // above.
        Assert.Throws<ArgumentException>(() => CLinkRpcMetadataEntry.Text("", "v"));
        Assert.Throws<ArgumentException>(() => CLinkRpcMetadataEntry.Text(":path", "v"));
        Assert.Throws<ArgumentException>(() => CLinkRpcMetadataEntry.Text("grpc-status", "v"));
        Assert.Throws<ArgumentException>(() => CLinkRpcMetadataEntry.Text("Upper", "v"));
        Assert.Throws<ArgumentException>(() => CLinkRpcMetadataEntry.Text("tab", "a\tb"));
        Assert.Throws<ArgumentException>(() => CLinkRpcMetadataEntry.Binary("blob", new byte[] { 1 }));
    }

    [Fact]
    public void ProfileEncodesAndDecodesAndTheDescriptorChecksSuppliedBytes()
    {
        var descriptor = TestService.Descriptor;
        var profile = CLinkProtoRpcProfile.Create(descriptor);
        // For TestService the encoded profile is 44 bytes. It must decode back to the same value,
        // and its method count must match the descriptor's Methods.
        Assert.Equal(44, descriptor.ProfileData.Length);
        Assert.Equal(profile, CLinkProtoRpcProfile.Decode(descriptor.ProfileData.Span));
        Assert.Equal((ushort)descriptor.Methods.Count, profile.MethodCount);
        // Creating the service under the name Other yields a different profile, so the service
        // name is part of it.
        Assert.NotEqual(profile, CLinkProtoRpcProfile.Create(TestService.Create("Other")));

        // A buffer one byte short is rejected. So is a correctly sized buffer of zeros, which
        // means Decode checks content and not only length.
        Assert.Throws<InvalidDataException>(() => CLinkProtoRpcProfile.Decode(new byte[43]));
        Assert.Throws<InvalidDataException>(() => CLinkProtoRpcProfile.Decode(new byte[44]));
        // These are valid profile bytes, but they were computed for a one-method service.
        // Supplying them to a descriptor with the full Echo method list is expected to fail the
        // check against the computed profile.
        var otherCount = new CLinkProtoRpcServiceDescriptor("tests", "One", 1, [descriptor.Methods[0]]).ProfileData.ToArray();
        Assert.Throws<InvalidDataException>(() =>
            new CLinkProtoRpcServiceDescriptor("tests", "Echo", 1, descriptor.Methods, otherCount));
    }

    [Fact]
    public void DescriptorInvokesUnaryHandlersDirectly()
    {
        var descriptor = TestService.Descriptor;
        var service = new TestService();
        var context = new CLinkProtoRpcServiceContext("pipe://direct", default, descriptor);
        var response = new byte[16];

        // InvokeUnary writes into the caller's buffer and returns the byte count: 2 for "hi"
        // echoed. The service records the context address, which proves the context was passed
        // through.
        Assert.Equal(2, descriptor.InvokeUnary(service, context, descriptor.Methods[0], "hi"u8, response));
        Assert.Equal("hi", Encoding.ASCII.GetString(response, 0, 2));
        Assert.Equal(["pipe://direct"], service.Contexts);
        // InvokeUnaryOwned returns a disposable buffer (capacity 16 here) holding method 1's
        // uppercased result.
        using (var owned = descriptor.InvokeUnaryOwned(service, context, descriptor.Methods[1], "hi"u8, 16))
        {
            Assert.Equal("HI", Encoding.ASCII.GetString(owned.Span));
        }

        // InvokeUnary refuses Methods[4]. InvokeUnaryOwned refuses method 0, the same method
        // InvokeUnary accepted above.
        Assert.Throws<ArgumentException>(() => descriptor.InvokeUnary(service, context, descriptor.Methods[4], "1"u8, response));
        Assert.Throws<InvalidOperationException>(() => descriptor.InvokeUnaryOwned(service, context, descriptor.Methods[0], "hi"u8, 16));
    }

    [Fact]
    public void ObservableRunsTheLoopOnSubscribeAndReportsItsEnd()
    {
        var items = new List<int>();
        Exception? error = null;
        var completed = false;
        // The assertions right after Subscribe already see both items, so the loop is expected to
        // run synchronously inside Subscribe. A normal return ends in OnCompleted.
        CLinkRpcObservable.Create<int>((observer, token) =>
        {
            observer.OnNext(1);
            observer.OnNext(2);
        }).Subscribe(new Observer(items.Add, exception => error = exception, () => completed = true));
        Assert.Equal([1, 2], items);
        Assert.True(completed);
        Assert.Null(error);

        // Only completed is reset. Error is still null from the first case, so the message check
        // proves OnError came from this second loop, and the check on completed proves OnCompleted
        // was not also called.
        completed = false;
        CLinkRpcObservable.Create<int>((observer, token) => throw new InvalidOperationException("loop failed"))
            .Subscribe(new Observer(items.Add, exception => error = exception, () => completed = true));
        Assert.False(completed);
        Assert.Equal("loop failed", error?.Message);
    }

    /// <summary>
    /// Adapts three delegates to IObserver&lt;int&gt;, so each case can capture results in locals.
    /// </summary>
    private sealed class Observer(Action<int> next, Action<Exception> failed, Action done) : IObserver<int>
    {
        public void OnNext(int value) => next(value);

        public void OnError(Exception error) => failed(error);

        public void OnCompleted() => done();
    }
}
