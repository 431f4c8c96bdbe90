using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZALDATO.EasyOutlookSync.Contracts;

/// <summary>Authoritative link from the external endpoint to the source store.</summary>
public sealed record SourceLink(string Scope, string SourceId);

/// <summary>
/// Immutable simplified sync item consumed by the portable runtime.
/// </summary>
public sealed record SyncItem
{
    public required EntityKind Kind { get; init; }
    public required string Id { get; init; }
    /// <summary>Portable field map; keys are semantic, not endpoint internals.</summary>
    public SortedDictionary<string, string> Data { get; init; } = new(StringComparer.Ordinal);
    /// <summary>Optional optimistic-concurrency token retained from the store.</summary>
    public string Revision { get; init; } = "";
    /// <summary>Source-store modified timestamp when a source supports change detection.</summary>
    public DateTimeOffset? ModifiedAt { get; init; }
    public SourceLink? Link { get; init; }
    /// <summary>Historical source identifier recovery only; not an identity fallback.</summary>
    public string? LegacySourceId { get; init; }
    public string? UnsupportedReason { get; init; }

    /// <summary>Returns a normalized data value or an empty string.</summary>
    public string Value(string name) => Data.GetValueOrDefault(name, "");
    /// <summary>Interprets a data value as a boolean flag.</summary>
    public bool Flag(string name) => bool.TryParse(Value(name), out var value) && value;
    /// <summary>
    /// ToDictionary throws on a duplicate key; the copy keeps the ordinal comparer, so Value
    /// lookups and hash order match the default Data.
    /// </summary>
    public SyncItem WithData(IEnumerable<KeyValuePair<string, string>> data) =>
        this with { Data = new(data.ToDictionary(x => x.Key, x => x.Value), StringComparer.Ordinal) };
}

/// <summary>
/// Deterministic identity of meaningful item content. Excludes immutable ids,
/// revisions, timestamps and empty values.
/// Array encoding keeps each tuple unambiguous.
/// </summary>
public static class ItemHash
{
    /// <summary>
    /// Only Data feeds the hash, so Id, Revision, ModifiedAt, Link and the other properties never
    /// change it.
    /// </summary>
    public static string Content(SyncItem item) => Content(item.Data);

    /// <summary>
    /// Empty values are dropped and keys are ordered ordinally, so input order, and a key set to ""
    /// versus one left out, give the same digest; "a\r\nb" and "a\nb" match, but a lone "\r" is
    /// kept.
    /// </summary>
    public static string Content(IEnumerable<KeyValuePair<string, string>> data)
        => Text(JsonSerializer.Serialize(data.Where(x => !string.IsNullOrEmpty(x.Value))
            .OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => new[] { x.Key, x.Value.Replace("\r\n", "\n", StringComparison.Ordinal) })
            .ToArray()));

    /// <summary>Uppercase SHA-256 hex digest of UTF-8 text.</summary>
    public static string Text(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
