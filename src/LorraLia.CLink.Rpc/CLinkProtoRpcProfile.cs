/*
 * Derives, serializes and parses the compact profile that identifies a proto service's shape.
 * Create hashes a canonical text signature of the service and its methods with SHA-256 and keeps
 * the digest as a hex fingerprint. Encode and Decode convert that data to and from a fixed 44-byte
 * little-endian block holding a magic value, the format version, the codec major version, the
 * method count, the service count and the 32-byte digest. Services with the same full name, codec
 * version and method list get the same fingerprint. A change to any method's index, name, kind or
 * type names changes it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorraLia.CLink.Rpc;

public static class CLinkProtoRpcProfile
{
    public const ulong ProfileId = 0x434C_4E4B_5042_5546UL;

    private const uint Magic = 0x4655_4250;
    private const ushort FormatVersion = 1;
    private const int HashBytes = 32;
    /// <summary>
    /// Twelve header bytes (4 magic, 2 format, 2 codec, 2 method count, 2 service count) plus the
    /// 32-byte digest, 44 bytes in total.
    /// </summary>
    private const int ProfileDataBytes = 12 + HashBytes;

    /// <summary>
    /// Creates the canonical profile data for a proto service descriptor.
    /// </summary>
    public static CLinkProtoRpcProfileData Create(CLinkProtoRpcServiceDescriptor service)
    {
        ArgumentNullException.ThrowIfNull(service);

        var signature = BuildCanonicalSignature(service);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(signature));
        // The service count is fixed at 1 here, and the checked cast throws OverflowException
        // above 65535 methods. Convert.ToHexString turns the 32-byte digest into 64 uppercase hex
        // characters.
        return new CLinkProtoRpcProfileData(
            service.CodecMajorVersion,
            1,
            checked((ushort)service.Methods.Count),
            Convert.ToHexString(digest));
    }

    public static CLinkProtoRpcProfileData Decode(ReadOnlySpan<byte> profileData)
    {
        // Length, magic and format version are all checked before any field is read.
        if (profileData.Length != ProfileDataBytes)
        {
            throw new InvalidDataException($"CLink proto RPC profile data must be {ProfileDataBytes} bytes.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(profileData[..4]) != Magic)
        {
            throw new InvalidDataException("CLink proto RPC profile data has an invalid magic value.");
        }

        var formatVersion = BinaryPrimitives.ReadUInt16LittleEndian(profileData.Slice(4, 2));
        if (formatVersion != FormatVersion)
        {
            throw new InvalidDataException(
                $"Unsupported CLink proto RPC profile format version {formatVersion}.");
        }

        var codecMajorVersion = BinaryPrimitives.ReadUInt16LittleEndian(profileData.Slice(6, 2));
        // The method count comes before the service count in the block, the reverse of the
        // constructor's parameter order, so the arguments below are passed in a different order
        // than they are read.
        var methodCount = BinaryPrimitives.ReadUInt16LittleEndian(profileData.Slice(8, 2));
        var serviceCount = BinaryPrimitives.ReadUInt16LittleEndian(profileData.Slice(10, 2));
        var fingerprint = Convert.ToHexString(profileData.Slice(12, HashBytes));
        return new CLinkProtoRpcProfileData(
            codecMajorVersion,
            serviceCount,
            methodCount,
            fingerprint);
    }

    internal static byte[] Encode(CLinkProtoRpcProfileData profileData)
    {
        var result = new byte[ProfileDataBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(0, 4), Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4, 2), FormatVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(6, 2), profileData.CodecMajorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(8, 2), profileData.MethodCount);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(10, 2), profileData.ServiceCount);
        // FromHexString throws on an odd length or non-hex characters, and CopyTo throws if the
        // fingerprint decodes to more than 32 bytes.
        Convert.FromHexString(profileData.Fingerprint).CopyTo(result.AsSpan(12, HashBytes));
        return result;
    }

    /// <summary>
    /// Example: codec 1, service pkg.Svc and one unary method 0 named Get taking pkg.Req and
    /// returning pkg.Res give
    /// clink-rpc-protobuf-v1|codec-major=1|service=pkg.Svc|0:Get:Unary:pkg.Req=&gt;pkg.Res. Kind is
    /// appended by its enum member name, so renaming an enum member changes every fingerprint.
    /// </summary>
    private static string BuildCanonicalSignature(CLinkProtoRpcServiceDescriptor service)
    {
        var builder = new StringBuilder(512);
        builder.Append("clink-rpc-protobuf-v1|codec-major=");
        builder.Append(service.CodecMajorVersion);
        builder.Append("|service=");
        builder.Append(service.FullName);

        // Methods are appended in list order, which the service descriptor requires to match index
        // order.
        foreach (var method in service.Methods)
        {
            builder.Append('|');
            builder.Append(method.Index);
            builder.Append(':');
            builder.Append(method.Name);
            builder.Append(':');
            builder.Append(method.Kind);
            builder.Append(':');
            builder.Append(method.RequestTypeName);
            builder.Append("=>");
            builder.Append(method.ResponseTypeName);
        }

        return builder.ToString();
    }
}

/// <summary>
/// Value type holding computed or decoded profile fields. Equality compares all four fields and
/// matches the fingerprint case-insensitively, so uppercase and lowercase hex of the same digest
/// are equal.
/// </summary>
public readonly struct CLinkProtoRpcProfileData : IEquatable<CLinkProtoRpcProfileData>
{
    public CLinkProtoRpcProfileData(
        ushort codecMajorVersion,
        ushort serviceCount,
        ushort methodCount,
        string fingerprint)
    {
        // Only null or blank fingerprints are rejected here; hex format and length are checked
        // later, when encoding.
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            throw new ArgumentException("Profile fingerprint must not be empty.", nameof(fingerprint));
        }

        CodecMajorVersion = codecMajorVersion;
        ServiceCount = serviceCount;
        MethodCount = methodCount;
        Fingerprint = fingerprint;
    }

    public ushort CodecMajorVersion { get; }
    public ushort ServiceCount { get; }
    public ushort MethodCount { get; }
    public string Fingerprint { get; }

    public byte[] ToBytes()
    {
        return CLinkProtoRpcProfile.Encode(this);
    }

    public bool Equals(CLinkProtoRpcProfileData other)
    {
        return CodecMajorVersion == other.CodecMajorVersion
            && ServiceCount == other.ServiceCount
            && MethodCount == other.MethodCount
            && string.Equals(Fingerprint, other.Fingerprint, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj)
    {
        return obj is CLinkProtoRpcProfileData other && Equals(other);
    }

    /// <summary>
    /// Uses the same case-insensitive comparer as Equals so that equal values also hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(
            CodecMajorVersion,
            ServiceCount,
            MethodCount,
            StringComparer.OrdinalIgnoreCase.GetHashCode(Fingerprint));
    }

    public static bool operator ==(CLinkProtoRpcProfileData left, CLinkProtoRpcProfileData right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(CLinkProtoRpcProfileData left, CLinkProtoRpcProfileData right)
    {
        return !left.Equals(right);
    }
}
