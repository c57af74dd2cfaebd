/*
 * Validates and holds one proto service's method table and profile, and connects generated
 * handlers to the RPC runtime. The constructor copies the method list and requires it to be
 * non-empty and in contiguous index order. It then either computes the profile from the finished
 * descriptor or decodes supplied profile bytes and checks their counts and codec version against
 * it. Servers obtain unary and streaming handler registrations whose delegates capture the service
 * instance, context and method. Every handler invocation, through those delegates or the public
 * InvokeUnary methods, runs between Enter and Exit, so the service context is set during the
 * handler and restored afterwards, even when the handler throws.
 */
namespace LorraLia.CLink.Rpc;

public sealed class CLinkProtoRpcServiceDescriptor
{
    /// <summary>
    /// Private copy of the caller's list, so later changes to that list cannot alter the validated
    /// table; Methods exposes this copy read-only.
    /// </summary>
    private readonly CLinkProtoRpcMethodDescriptor[] methods;

    public CLinkProtoRpcServiceDescriptor(
        string packageName,
        string serviceName,
        ushort codecMajorVersion,
        IReadOnlyList<CLinkProtoRpcMethodDescriptor> methods,
        byte[]? profileData = null)
    {
        if (methods == null)
        {
            throw new ArgumentNullException(nameof(methods));
        }
        if (methods.Count == 0)
        {
            throw new ArgumentException("A proto RPC service must declare at least one method.", nameof(methods));
        }

        // A null package becomes empty, and a blank package yields a FullName with no dot. For
        // example, package pkg and service Svc give pkg.Svc, while an empty package gives Svc.
        PackageName = packageName ?? string.Empty;
        ServiceName = RequireNonEmpty(serviceName, nameof(serviceName));
        FullName = string.IsNullOrWhiteSpace(PackageName) ? ServiceName : PackageName + "." + ServiceName;
        CodecMajorVersion = codecMajorVersion;

        // The list is copied before validation, so the array that passed the checks is the one
        // that is kept.
        this.methods = methods.ToArray();
        ValidateContiguousMethods(this.methods);
        Methods = Array.AsReadOnly(this.methods);

        // Create reads FullName, CodecMajorVersion and Methods, so it must run after they are
        // assigned.
        if (profileData == null)
        {
            Profile = CLinkProtoRpcProfile.Create(this);
            ProfileData = Profile.ToBytes();
        }
        else
        {
            // Decode checks the length, magic and format version. The comparison below then
            // requires one service, the same codec major version and the same method count. The
            // decoded fingerprint is kept as given and is not compared with one computed from
            // these methods.
            var decoded = CLinkProtoRpcProfile.Decode(profileData);
            if (decoded.CodecMajorVersion != CodecMajorVersion
                || decoded.ServiceCount != 1
                || decoded.MethodCount != methods.Count)
            {
                throw new InvalidDataException(
                    "Canonical CLink proto RPC profile metadata does not match the service descriptor.");
            }

            Profile = decoded;
            // The bytes are copied, so later changes to the caller's array do not reach
            // ProfileData.
            ProfileData = profileData.ToArray();
        }
    }

    public string PackageName { get; }
    public string ServiceName { get; }
    public string FullName { get; }
    public ushort CodecMajorVersion { get; }
    public IReadOnlyList<CLinkProtoRpcMethodDescriptor> Methods { get; }
    public CLinkProtoRpcProfileData Profile { get; }
    public ReadOnlyMemory<byte> ProfileData { get; }

    /// <summary>
    /// Runs a unary method's span handler. The handler encodes into response, and its int result is
    /// returned unchanged. Streaming methods and unary methods that have only an owned handler are
    /// rejected before the call.
    /// </summary>
    public int InvokeUnary(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> request,
        Span<byte> response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(method);

        if (method.Kind != CLinkProtoRpcMethodKind.Unary)
        {
            throw new ArgumentException(
                "Only unary proto RPC methods can be invoked with encoded request and response spans.",
                nameof(method));
        }

        if (method.Handler == null)
        {
            throw new InvalidOperationException(
                $"Generated proto RPC method {method.Name} does not have a span response handler.");
        }

        return Invoke(service, context, method, request, response, cancellationToken);
    }

    /// <summary>
    /// Owned counterpart of InvokeUnary: the handler receives maxResponseBytes instead of a caller
    /// span and returns a CLinkRpcOwnedPayload. Streaming methods and unary methods without an
    /// owned handler are rejected.
    /// </summary>
    public CLinkRpcOwnedPayload InvokeUnaryOwned(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> request,
        int maxResponseBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(method);
        if (method.Kind != CLinkProtoRpcMethodKind.Unary)
        {
            throw new ArgumentException(
                "Only unary proto RPC methods can be invoked with encoded request payloads.",
                nameof(method));
        }
        if (method.OwnedHandler == null)
        {
            throw new InvalidOperationException(
                $"Generated proto RPC method {method.Name} does not have an owned response handler.");
        }

        return InvokeOwned(service, context, method, request, maxResponseBytes, cancellationToken);
    }

    /// <summary>
    /// Builds one registration per unary method, in method order, using two passes: the first
    /// counts unary methods so the array is sized exactly, and the second fills it. Example: the
    /// kinds Unary, ServerStreaming, Unary give an array of two entries, for operation ids 0 and 2.
    /// </summary>
    internal CLinkRpcHandlerRegistration[] CreateHandlerRegistrations(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcServerOptions options)
    {
        var unaryMethodCount = 0;
        foreach (var method in methods)
        {
            if (method.Kind == CLinkProtoRpcMethodKind.Unary)
            {
                unaryMethodCount++;
            }
        }

        var registrations = new CLinkRpcHandlerRegistration[unaryMethodCount];
        var registrationIndex = 0;
        foreach (var method in methods)
        {
            if (method.Kind != CLinkProtoRpcMethodKind.Unary)
            {
                continue;
            }

            // Translates the descriptor's sentinel into the registration's own sentinel constant;
            // explicit byte limits pass through unchanged.
            var maxResponseBytes = method.MaxResponseBytes == CLinkProtoRpcMethodDescriptor.UseSessionResponseLimit
                ? CLinkRpcHandlerRegistration.UseSessionResponseLimit
                : method.MaxResponseBytes;
            // When a method has both handlers, the owned one is registered and the span handler is
            // not. Each lambda captures the method from its own loop iteration, so each
            // registration calls its own descriptor.
            registrations[registrationIndex++] = method.OwnedHandler != null
                ? new CLinkRpcHandlerRegistration(
                    method.OperationId,
                    (request, responseLimit, cancellationToken) => InvokeOwned(
                        service,
                        context,
                        method,
                        request,
                        responseLimit,
                        cancellationToken),
                    options.HandlerRoute,
                    maxResponseBytes)
                : new CLinkRpcHandlerRegistration(
                    method.OperationId,
                    (request, response, cancellationToken) => Invoke(
                        service,
                        context,
                        method,
                        request,
                        response,
                        cancellationToken),
                    options.HandlerRoute,
                    maxResponseBytes);
        }

        return registrations;
    }

    private static int Invoke(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> request,
        Span<byte> response,
        CancellationToken cancellationToken)
    {
        // Enter returns the context that was current before; Exit in the finally block restores
        // it, so a nested or failing handler leaves the earlier context in place.
        var previousContext = CLinkProtoRpcServiceBase.Enter(context);
        try
        {
            return method.Handler!(service, context, method, request, response, cancellationToken);
        }
        finally
        {
            CLinkProtoRpcServiceBase.Exit(previousContext);
        }
    }

    private static CLinkRpcOwnedPayload InvokeOwned(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> request,
        int maxResponseBytes,
        CancellationToken cancellationToken)
    {
        var previousContext = CLinkProtoRpcServiceBase.Enter(context);
        try
        {
            return method.OwnedHandler!(service, context, method, request, maxResponseBytes, cancellationToken);
        }
        finally
        {
            CLinkProtoRpcServiceBase.Exit(previousContext);
        }
    }

    /// <summary>
    /// Position i must hold a method whose index and operation id are both i. Example: indices 0, 2
    /// fail at position 1. A null entry fails with ArgumentException rather than
    /// NullReferenceException.
    /// </summary>
    private static void ValidateContiguousMethods(IReadOnlyList<CLinkProtoRpcMethodDescriptor> methods)
    {
        for (var expectedIndex = 0; expectedIndex < methods.Count; expectedIndex++)
        {
            var method = methods[expectedIndex] ?? throw new ArgumentException(
                "Method descriptors must not contain null entries.",
                nameof(methods));
            if (method.Index != expectedIndex || method.OperationId != (uint)expectedIndex)
            {
                throw new ArgumentException(
                    "Proto RPC method descriptors must be supplied in contiguous operation-id order.",
                    nameof(methods));
            }
        }
    }

    private static string RequireNonEmpty(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value must not be empty.", parameterName);
        }
        return value;
    }

    /// <summary>
    /// Counterpart of CreateHandlerRegistrations for the three streaming kinds, sized by a counting
    /// pass. Each registration carries the runtime stream kind and exactly one non-null delegate,
    /// the one matching the method's kind; the other two delegate slots are null.
    /// </summary>
    internal CLinkRpcStreamHandlerRegistration[] CreateStreamHandlerRegistrations(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcServerOptions options)
    {
        var streamingMethodCount = 0;
        foreach (var method in methods)
        {
            if (method.Kind != CLinkProtoRpcMethodKind.Unary)
            {
                streamingMethodCount++;
            }
        }

        var registrations = new CLinkRpcStreamHandlerRegistration[streamingMethodCount];
        var registrationIndex = 0;
        foreach (var method in methods)
        {
            if (method.Kind == CLinkProtoRpcMethodKind.Unary)
            {
                continue;
            }

            var maxResponseBytes = method.MaxResponseBytes == CLinkProtoRpcMethodDescriptor.UseSessionResponseLimit
                ? CLinkRpcStreamHandlerRegistration.UseSessionResponseLimit
                : method.MaxResponseBytes;
            registrations[registrationIndex++] = new CLinkRpcStreamHandlerRegistration(
                method.OperationId,
                method.ToRuntimeStreamKind(),
                method.Kind == CLinkProtoRpcMethodKind.ServerStreaming
                    ? (request, responseStream, cancellationToken) =>
                        InvokeServerStreaming(service, context, method, request, responseStream, cancellationToken)
                    : null,
                method.Kind == CLinkProtoRpcMethodKind.ClientStreaming
                    ? (requestStream, response, cancellationToken) =>
                        InvokeClientStreaming(service, context, method, requestStream, response, cancellationToken)
                    : null,
                method.Kind == CLinkProtoRpcMethodKind.DuplexStreaming
                    ? (requestStream, responseStream, cancellationToken) =>
                        InvokeDuplexStreaming(
                            service,
                            context,
                            method,
                            requestStream,
                            responseStream,
                            cancellationToken)
                    : null,
                maxResponseBytes);
        }

        return registrations;
    }

    /// <summary>
    /// Same Enter and Exit pattern as Invoke; the handler writes its responses through
    /// responseStream and returns nothing.
    /// </summary>
    private static void InvokeServerStreaming(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        ReadOnlySpan<byte> request,
        CLinkRpcServerStreamWriter responseStream,
        CancellationToken cancellationToken)
    {
        var previousContext = CLinkProtoRpcServiceBase.Enter(context);
        try
        {
            method.ServerStreamingHandler!(service, context, method, request, responseStream, cancellationToken);
        }
        finally
        {
            CLinkProtoRpcServiceBase.Exit(previousContext);
        }
    }

    /// <summary>
    /// The handler reads the whole request stream and encodes a single response into the span,
    /// returning the int that it reports.
    /// </summary>
    private static int InvokeClientStreaming(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        CLinkRpcStreamReader requestStream,
        Span<byte> response,
        CancellationToken cancellationToken)
    {
        var previousContext = CLinkProtoRpcServiceBase.Enter(context);
        try
        {
            return method.ClientStreamingHandler!(service, context, method, requestStream, response, cancellationToken);
        }
        finally
        {
            CLinkProtoRpcServiceBase.Exit(previousContext);
        }
    }

    /// <summary>
    /// The handler reads requestStream and writes responseStream within one call, with the service
    /// context entered for the whole call.
    /// </summary>
    private static void InvokeDuplexStreaming(
        CLinkProtoRpcServiceBase service,
        CLinkProtoRpcServiceContext context,
        CLinkProtoRpcMethodDescriptor method,
        CLinkRpcStreamReader requestStream,
        CLinkRpcServerStreamWriter responseStream,
        CancellationToken cancellationToken)
    {
        var previousContext = CLinkProtoRpcServiceBase.Enter(context);
        try
        {
            method.DuplexStreamingHandler!(service, context, method, requestStream, responseStream, cancellationToken);
        }
        finally
        {
            CLinkProtoRpcServiceBase.Exit(previousContext);
        }
    }
}
