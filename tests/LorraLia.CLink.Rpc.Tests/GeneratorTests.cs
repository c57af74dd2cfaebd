/*
 * Tests the protoc plugin from end to end and checks the generated descriptor. Two tests use
 * RunProtoc to start the protoc executable in a fresh temp folder, passing the plugin path read
 * from assembly metadata. They then check the exit code, the error text and what lands under out.
 * The third test rebuilds the generated NoteService descriptor without its profile bytes and
 * expects the runtime to compute the same bytes the generator embedded.
 */
using System.Diagnostics;
using System.Reflection;
using ClinkTests.Generator;

namespace LorraLia.CLink.Rpc.Tests;

/// <summary>
/// Runs the real protoc with protoc-gen-clink-csharp, whose built path the test project bakes into
/// this assembly; Protos/generator_test.proto is also generated and compiled at build time.
/// </summary>
public sealed class GeneratorTests
{
    /// <summary>
    /// Single throws unless exactly one ClinkProtocPlugin metadata entry exists. Because this is a
    /// static initializer, a project built without the plugin path fails every test here with a
    /// type initialization error.
    /// </summary>
    private static readonly string Plugin = typeof(GeneratorTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "ClinkProtocPlugin").Value!;

    [Fact]
    public void Protoc_WithPlugin_WritesGeneratedFileNextToTheSchemaFolder()
    {
        // CreateTempSubdirectory gives each run its own uniquely named folder, so tests running in
        // parallel never share schemas or output.
        var root = Directory.CreateTempSubdirectory("clink-generator-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "schemas"));
        File.Copy(
            Path.Combine(AppContext.BaseDirectory, "Protos", "generator_test.proto"),
            Path.Combine(root, "schemas", "generator_test.proto"));

        // With -I. and a path relative to root, protoc names the file
        // schemas/generator_test.proto. That is why the expected output path below repeats schemas
        // and adds a generated folder: out/schemas/generated/generator_test.clink.cs.
        var (exitCode, error) = RunProtoc(root, "schemas/generator_test.proto");

        // The error text is the assertion message, so a nonzero exit shows what protoc or the
        // plugin wrote to stderr.
        Assert.True(exitCode == 0, error);
        var generated = File.ReadAllText(Path.Combine(root, "out", "schemas", "generated", "generator_test.clink.cs"));
        Assert.Contains("namespace ClinkTests.Generator;", generated);
        Assert.Contains("public sealed class Note", generated);
        Assert.Contains("public abstract class NoteServiceBase : CLinkProtoRpcServiceBase", generated);
        Assert.Contains("public sealed class NoteServiceClient : IDisposable", generated);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each case pairs one schema feature the plugin is expected to refuse with a fragment of its
    /// error text: proto2 syntax, oneof, map fields, and proto3 optional presence.
    /// </summary>
    [Theory]
    [InlineData("syntax = \"proto2\"; message A { optional int32 x = 1; }", "only proto3 files are supported")]
    [InlineData("syntax = \"proto3\"; message A { oneof k { int32 x = 1; } }", "message A uses oneof")]
    [InlineData("syntax = \"proto3\"; message A { map<string, int32> m = 1; }", "field A.m has unsupported type")]
    [InlineData("syntax = \"proto3\"; message A { optional int32 x = 1; }", "field A.x uses proto3 optional presence")]
    public void Protoc_WithPlugin_RefusesUnsupportedSchemaAndWritesNoFile(string schema, string expectedError)
    {
        var root = Directory.CreateTempSubdirectory("clink-generator-").FullName;
        File.WriteAllText(Path.Combine(root, "refused.proto"), schema);

        var (exitCode, error) = RunProtoc(root, "refused.proto");

        Assert.NotEqual(0, exitCode);
        Assert.Contains(expectedError, error);
        // Nothing at all may appear under out. A refused schema is expected to produce no partial
        // output.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "out"), "*", SearchOption.AllDirectories));
        Directory.Delete(root, true);
    }

    [Fact]
    public void GeneratedDescriptor_ProfileBytes_EqualTheRuntimeProfile()
    {
        var generated = NoteService.Descriptor;
        // The four-argument constructor is given no profile bytes, so the profile compared below
        // is the one the runtime derives from the same package, service, codec version and
        // methods.
        var computed = new CLinkProtoRpcServiceDescriptor(
            generated.PackageName,
            generated.ServiceName,
            generated.CodecMajorVersion,
            generated.Methods);

        Assert.Equal(CLinkProtoRpcProfile.Create(computed).ToBytes(), generated.ProfileData.ToArray());
    }

    private static (int ExitCode, string Error) RunProtoc(string root, string schema)
    {
        // RunProtoc creates out before starting protoc. The refusal test also lists this folder,
        // and that listing would throw if the folder were missing.
        Directory.CreateDirectory(Path.Combine(root, "out"));
        var startInfo = new ProcessStartInfo("protoc")
        {
            WorkingDirectory = root,
            RedirectStandardError = true,
        };
        // The plugin is registered as protoc-gen-clink-csharp, so protoc routes the
        // --clink-csharp_out option to it.
        startInfo.ArgumentList.Add("--plugin=protoc-gen-clink-csharp=" + Plugin);
        startInfo.ArgumentList.Add("--clink-csharp_out=out");
        startInfo.ArgumentList.Add("-I.");
        startInfo.ArgumentList.Add(schema);

        using var protoc = Process.Start(startInfo)!;
        // Stderr is read to the end before WaitForExit. Otherwise protoc could block on a full
        // stderr pipe while the test waits for it to exit.
        var error = protoc.StandardError.ReadToEnd();
        protoc.WaitForExit();
        return (protoc.ExitCode, error);
    }
}
