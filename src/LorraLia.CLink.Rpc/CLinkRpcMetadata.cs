/*
 * Defines CLinkRPC metadata entries and the rules they must meet. Each entry is checked for key
 * and value rules when it is built. Merge combines provider-supplied entries with explicit ones,
 * letting explicit keys win. ValidateList then bounds the resulting list by entry count and
 * approximate header size, re-checking every entry along the way.
 */
using System.Text;

namespace LorraLia.CLink.Rpc;

public readonly struct CLinkRpcMetadataEntry
{
    /// <summary>
    /// Every constructed entry has passed Validate, so an invalid key or value throws
    /// ArgumentException here rather than later.
    /// </summary>
    public CLinkRpcMetadataEntry(string key, ReadOnlyMemory<byte> value)
    {
        ArgumentNullException.ThrowIfNull(key);
        CLinkRpcMetadataValidation.Validate(key, value.Span);

        Key = key;
        Value = value;
    }

    public string Key { get; }

    public ReadOnlyMemory<byte> Value { get; }

    public static CLinkRpcMetadataEntry Text(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Encoding.ASCII turns non-ASCII characters into '?', which is printable and therefore
        // passes the text check.
        return new CLinkRpcMetadataEntry(key, Encoding.ASCII.GetBytes(value));
    }

    public static CLinkRpcMetadataEntry Binary(string key, ReadOnlyMemory<byte> value)
    {
        // Requiring the "-bin" suffix makes Validate skip the byte check, so any value bytes are
        // accepted.
        if (!key.EndsWith("-bin", StringComparison.Ordinal))
        {
            throw new ArgumentException("Binary CLinkRPC metadata keys must end in '-bin'.", nameof(key));
        }

        return new CLinkRpcMetadataEntry(key, value);
    }
}

public readonly record struct CLinkRpcMetadataProviderContext(
    uint OperationId,
    CLinkRpcOperationKind OperationKind);

internal static class CLinkRpcMetadataValidation
{
    public const int MaxEntries = 64;
    public const int MaxHeaderListBytes = 8192;

    public static void Validate(string key, ReadOnlySpan<byte> value)
    {
        // This check runs before the character scan, so a key like ":path" is rejected with this
        // message.
        if (key.Length == 0 || key[0] == ':' || key.StartsWith("grpc-", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "CLinkRPC metadata keys cannot be empty, pseudo-headers, or reserved grpc-* keys.",
                nameof(key));
        }

        foreach (var character in key)
        {
            // Only lowercase letters, digits and "-_." pass, so "Auth" or "x id" is rejected.
            var valid = character is >= 'a' and <= 'z' or >= '0' and <= '9'
                or '-' or '_' or '.';
            if (!valid)
            {
                throw new ArgumentException(
                    "CLinkRPC metadata keys must use lowercase ASCII token characters.",
                    nameof(key));
            }
        }

        if (key.EndsWith("-bin", StringComparison.Ordinal))
        {
            return;
        }

        foreach (var byteValue in value)
        {
            // Bytes 32 (space) through 126 ('~') pass, while tab (9) or DEL (127) throws.
            if (byteValue is < 32 or > 126)
            {
                throw new ArgumentException(
                    "Text CLinkRPC metadata values must contain printable ASCII bytes.",
                    nameof(value));
            }
        }
    }

    /// <summary>
    /// Explicit entries replace every provided entry with the same key, and duplicates within the
    /// explicit list are kept. For example, provided [a=1, b=2] with explicit [a=9] gives [b=2,
    /// a=9]. When one side is empty, the other list is returned as given.
    /// </summary>
    public static IReadOnlyList<CLinkRpcMetadataEntry> Merge(
        IReadOnlyList<CLinkRpcMetadataEntry>? provided,
        IReadOnlyList<CLinkRpcMetadataEntry>? explicitEntries)
    {
        if (provided is null || provided.Count == 0)
        {
            return explicitEntries ?? [];
        }

        if (explicitEntries is null || explicitEntries.Count == 0)
        {
            return provided;
        }

        var explicitKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < explicitEntries.Count; index++)
        {
            _ = explicitKeys.Add(explicitEntries[index].Key);
        }

        var merged = new List<CLinkRpcMetadataEntry>(
            provided.Count + explicitEntries.Count);
        for (var index = 0; index < provided.Count; index++)
        {
            var entry = provided[index];
            if (!explicitKeys.Contains(entry.Key))
            {
                merged.Add(entry);
            }
        }

        for (var index = 0; index < explicitEntries.Count; index++)
        {
            merged.Add(explicitEntries[index]);
        }

        return merged.AsReadOnly();
    }

    public static void ValidateList(IReadOnlyList<CLinkRpcMetadataEntry> entries)
    {
        // The count limit is checked before any entry is examined.
        if (entries.Count > MaxEntries)
        {
            throw new ArgumentOutOfRangeException(
                nameof(entries),
                entries.Count,
                $"CLinkRPC metadata is limited to {MaxEntries} entries per phase.");
        }

        var approximateBytes = 0L;
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            Validate(entry.Key, entry.Value.Span);
            // Each entry costs 32 plus key length plus value length, so key "x-id" with a 10-byte
            // value adds 46. The check stops at the first running total above 8192.
            approximateBytes += 32L + entry.Key.Length + entry.Value.Length;
            if (approximateBytes > MaxHeaderListBytes)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(entries),
                    approximateBytes,
                    $"CLinkRPC metadata exceeds the {MaxHeaderListBytes}-byte header-list limit.");
            }
        }
    }
}
