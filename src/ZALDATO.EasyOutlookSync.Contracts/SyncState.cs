namespace ZALDATO.EasyOutlookSync.Contracts;

/// <summary>The persisted three-way baseline of one binding.</summary>
public sealed class SyncState
{
    public string Binding { get; init; } = "";
    public List<SyncEntry> Entries { get; init; } = [];
    public List<PendingWrite> Pending { get; init; } = [];
    public Dictionary<EntityKind, DateTimeOffset> LastSuccessfulScan { get; init; } = [];
    /// <summary>Set while a Microsoft 365 migration is started but not finished.</summary>
    public TargetMigration? Migration { get; set; }
}

public sealed record SyncEntry(EntityKind Kind, string SourceId, string TargetId, string SourceHash, string TargetHash);

/// <summary>A write intent saved before the endpoint is touched, so an unknown result can be recovered.</summary>
public sealed record PendingWrite(string Id, EntityKind Kind, WriteSide Side, string? SourceId, string? TargetId, string SourceHash, string TargetHash, SyncItem Desired, DateTimeOffset CreatedAt);

public sealed record TargetMigration(string PreviousBinding, string SourceIdentity, string TargetIdentity);

public sealed record OutlookFolderInfo(string Path, string EntryId, string StoreId, string Kind, string ParentId, string Name, string Warning);

/// <summary>
/// Identities of the Outlook targets and the binding scope stored in the state and on every
/// Outlook item; a changed target gives another binding.
/// </summary>
public static class OutlookIdentity
{
    public static string Classic(OutlookOptions options) => string.Join('|', "Classic", options.ProfileName, options.ContactsStoreId, options.ContactsFolderEntryId, options.CalendarStoreId, options.CalendarFolderEntryId);

    public static string Graph(GraphOptions options) => string.Join('|', "Microsoft365", options.TenantId, options.UserId, options.ContactsFolderId);

    public static string Binding(SyncProfile profile, string sourceIdentity, string targetIdentity) => ItemHash.Text(string.Join('\n', profile.Product, profile.SourceInstanceId, sourceIdentity, targetIdentity));
}
