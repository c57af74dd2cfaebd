/*
 * Runs the Greeter example as a server or as a client, depending on the first argument. Serving
 * starts a CLinkProtoRpcServer with the Greeter descriptor and a GreeterService. It then blocks on
 * an event that the SIGINT and SIGTERM handlers set, and once the wait returns, the using
 * declarations dispose the server and the registrations in reverse order. Calling connects a
 * client and makes one call of each shape: one request in and one reply out, one request in and
 * many replies out, many requests in and one reply out, and many requests in and many replies out.
 */
using System.Runtime.InteropServices;
using Demo;
using LorraLia.CLink.Rpc;

// Greeter serve ADDRESS        hosts the Greeter service until Ctrl+C or SIGTERM.
// Greeter call ADDRESS NAME... calls each rpc of the Greeter service and prints the replies.
if (args.Length >= 2 && args[0] == "serve")
{
    Serve(args[1]);
    return 0;
}
// call needs at least one name because requests[0] is read below, so a call with only an address
// falls through to the usage message.
if (args.Length >= 3 && args[0] == "call")
{
    Call(args[1], args[2..]);
    return 0;
}

Console.Error.WriteLine("usage: Greeter serve ADDRESS | Greeter call ADDRESS NAME...");
// Exit code 2 marks a usage error, while both modes return 0.
return 2;

static void Serve(string address)
{
    using var stopped = new ManualResetEventSlim();
    using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
    using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
    using var server = CLinkProtoRpcServer.Start(address, Greeter.Descriptor, new GreeterService());
    Console.WriteLine($"Serving Greeter on {address}; Ctrl+C to stop.");
    stopped.Wait();
    Console.WriteLine("Stopped.");

    void Stop(PosixSignalContext context)
    {
        // Setting Cancel stops the runtime's default termination on the signal, so Serve returns
        // through the wait and disposes the server normally.
        context.Cancel = true;
        stopped.Set();
    }
}

static void Call(string address, string[] names)
{
    using var client = Greeter.GreeterClient.Connect(address);
    var requests = names.Select(name => new HelloRequest { Name = name }).ToArray();

    // Against this program's GreeterService, "call ADDRESS Ann Bob" prints "Hello, Ann!" here,
    // three greetings for Ann next, then "Hello, Ann and Bob!", then "Hi, Ann!" and "Hi, Bob!".
    Console.WriteLine($"SayHello: {client.SayHello(requests[0]).Message}");
    client.SayHellos(requests[0]).Subscribe(reply => Console.WriteLine($"SayHellos: {reply.Message}"));
    Console.WriteLine($"SayHelloToAll: {client.SayHelloToAll(requests).Message}");
    client.Chat(requests).Subscribe(reply => Console.WriteLine($"Chat: {reply.Message}"));
}

sealed class GreeterService : Greeter.GreeterBase
{
    public override HelloReply SayHello(HelloRequest request, CancellationToken cancellationToken)
        => new() { Message = $"Hello, {request.Name}!" };

    public override void SayHellos(HelloRequest request, Action<HelloReply> write, CancellationToken cancellationToken)
    {
        // Writes three replies for the one request, so "Ann" gives "Hello, Ann!", "Bonjour, Ann!"
        // and "Hallo, Ann!" in that order.
        foreach (var greeting in new[] { "Hello", "Bonjour", "Hallo" })
            write(new HelloReply { Message = $"{greeting}, {request.Name}!" });
    }

    public override HelloReply SayHelloToAll(IEnumerable<HelloRequest> requests, CancellationToken cancellationToken)
        => new() { Message = $"Hello, {string.Join(" and ", requests.Select(request => request.Name))}!" };

    public override void Chat(IEnumerable<HelloRequest> requests, Action<HelloReply> write, CancellationToken cancellationToken)
    {
        // Writes one reply per request as each request is enumerated, in request order.
        foreach (var request in requests)
            write(new HelloReply { Message = $"Hi, {request.Name}!" });
    }
}
