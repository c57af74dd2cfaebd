/*
 * Runs the plugin over standard streams: it reads one binary CodeGeneratorRequest from stdin,
 * generates, and writes the binary response to stdout.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Compiler;

namespace LorraLia.CLink.Rpc.Generators.CSharp;

internal static class Program
{
    public static void Main()
    {
        using var stdin = Console.OpenStandardInput();
        using var stdout = Console.OpenStandardOutput();

        var request = CodeGeneratorRequest.Parser.ParseFrom(stdin);
        var response = new CLinkCSharpGenerator().Generate(request);

        using var output = new CodedOutputStream(stdout);
        response.WriteTo(output);
        // Flushing pushes buffered bytes out before the streams are disposed.
        output.Flush();
    }
}
