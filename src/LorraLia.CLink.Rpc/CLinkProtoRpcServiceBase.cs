/*
 * Tracks which service context belongs to the call running on the current thread. Enter installs a
 * context and returns the one it replaced, Exit restores that one, and CurrentContext exposes the
 * active context to derived services or throws when none is set.
 */
namespace LorraLia.CLink.Rpc;

public abstract class CLinkProtoRpcServiceBase
{
    /// <summary>
    /// Each thread keeps its own value, and passing Enter's result to Exit restores nested calls
    /// correctly.
    /// </summary>
    [ThreadStatic]
    private static CLinkProtoRpcServiceContext? currentContext;

    protected CLinkProtoRpcServiceContext CurrentContext =>
        currentContext ?? throw new InvalidOperationException("No CLink proto RPC service context is active on the current thread.");

    internal static CLinkProtoRpcServiceContext? Enter(CLinkProtoRpcServiceContext context)
    {
        var previous = currentContext;
        currentContext = context;
        return previous;
    }

    internal static void Exit(CLinkProtoRpcServiceContext? previous)
    {
        currentContext = previous;
    }
}

public sealed class CLinkProtoRpcServiceContext
{
    public CLinkProtoRpcServiceContext(
        string listenerAddress,
        CLinkChannelInfo channelInfo,
        CLinkProtoRpcServiceDescriptor service)
    {
        ListenerAddress = listenerAddress;
        ChannelInfo = channelInfo;
        Service = service;
    }

    public string ListenerAddress { get; }

    public CLinkChannelInfo ChannelInfo { get; }

    public CLinkProtoRpcServiceDescriptor Service { get; }

    public string ProfileFingerprint => Service.Profile.Fingerprint;
}
