using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf.Compiler;
using LorraLia.CLink.Rpc.Generators.CSharp;

namespace LorraLia.CLink.Rpc.Generators.Common;

/// <summary>
/// For each service of the request, the canonical profile the runtime computes for it
/// (CLinkProtoRpcProfile): the 44 profile bytes of its signature. Both ends compare these
/// bytes in the handshake, so this must stay byte for byte equal to the runtime's encoding.
/// </summary>
public sealed class CanonicalCodegenIr
{
    public const ushort CodecMajorVersion = 1;

    private const uint ProfileMagic = 0x4655_4250;
    private const ushort ProfileFormatVersion = 1;

    private CanonicalCodegenIr(Dictionary<string, CanonicalServiceIr> services)
    {
        Services = services;
    }

    /// <summary>Keyed by the service's full name without a leading dot ("pkg.Service").</summary>
    public IReadOnlyDictionary<string, CanonicalServiceIr> Services { get; }

    public static CanonicalCodegenIr Create(CodeGeneratorRequest request)
    {
        var services = new Dictionary<string, CanonicalServiceIr>(StringComparer.Ordinal);
        foreach (var file in request.ProtoFile)
        {
            foreach (var service in file.Service)
            {
                var methods = new List<CanonicalMethodIr>();
                for (var index = 0; index < service.Method.Count; index++)
                {
                    var method = service.Method[index];
                    methods.Add(new CanonicalMethodIr(
                        index,
                        method.Name,
                        GetKind(method.ClientStreaming, method.ServerStreaming),
                        method.InputType.TrimStart('.'),
                        method.OutputType.TrimStart('.')));
                }

                var fullName = CLinkCSharpGenerator.GetProtoFullName(file.Package, service.Name);
                services[fullName] = new CanonicalServiceIr(methods, EncodeProfile(methods.Count, BuildSignature(fullName, methods)));
            }
        }

        return new CanonicalCodegenIr(services);
    }

    /// <summary>The member names of the runtime's CLinkProtoRpcMethodKind.</summary>
    private static string GetKind(bool clientStreaming, bool serverStreaming)
    {
        if (clientStreaming && serverStreaming)
            return "DuplexStreaming";
        if (clientStreaming)
            return "ClientStreaming";
        return serverStreaming ? "ServerStreaming" : "Unary";
    }

    private static string BuildSignature(string fullName, List<CanonicalMethodIr> methods)
    {
        var builder = new StringBuilder(512);
        builder.Append("clink-rpc-protobuf-v1|codec-major=").Append(CodecMajorVersion);
        builder.Append("|service=").Append(fullName);
        foreach (var method in methods)
        {
            builder.Append('|').Append(method.Index)
                .Append(':').Append(method.Name)
                .Append(':').Append(method.Kind)
                .Append(':').Append(method.RequestTypeName)
                .Append("=>").Append(method.ResponseTypeName);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Little-endian: magic, format version, codec major version, method count, service count (1),
    /// then the SHA-256 of the UTF-8 signature.
    /// </summary>
    private static byte[] EncodeProfile(int methodCount, string signature)
    {
        var result = new byte[44];
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(0, 4), ProfileMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4, 2), ProfileFormatVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(6, 2), CodecMajorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(8, 2), (ushort)methodCount);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(10, 2), 1);
        SHA256.HashData(Encoding.UTF8.GetBytes(signature)).CopyTo(result.AsSpan(12, 32));
        return result;
    }
}

public sealed class CanonicalServiceIr
{
    public CanonicalServiceIr(IReadOnlyList<CanonicalMethodIr> methods, byte[] profileData)
    {
        Methods = methods;
        ProfileData = profileData;
    }

    public IReadOnlyList<CanonicalMethodIr> Methods { get; }
    public byte[] ProfileData { get; }
}

public sealed class CanonicalMethodIr
{
    public CanonicalMethodIr(int index, string name, string kind, string requestTypeName, string responseTypeName)
    {
        Index = index;
        Name = name;
        Kind = kind;
        RequestTypeName = requestTypeName;
        ResponseTypeName = responseTypeName;
    }

    public int Index { get; }
    public string Name { get; }
    public string Kind { get; }
    /// <summary>Proto full name without the leading dot, for example "pkg.Request".</summary>
    public string RequestTypeName { get; }
    public string ResponseTypeName { get; }
}
