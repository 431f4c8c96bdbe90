/*
 * Declares the sync contracts: endpoints that read, create and update SyncItems per EntityKind, an
 * Outlook variant that can also list its folders, and a state store keyed by binding.
 */
namespace ZALDATO.EasyOutlookSync.Contracts;

public interface ISyncEndpoint : IAsyncDisposable
{
    string Identity { get; }
    Task<IReadOnlyList<SyncItem>> ReadAsync(EntityKind kind, CancellationToken cancellationToken);
    Task<SyncItem> CreateAsync(SyncItem item, SourceLink link, CancellationToken cancellationToken);
    /// <summary>
    /// expectedRevision carries the revision the caller last read for this item.
    /// </summary>
    Task<SyncItem> UpdateAsync(SyncItem item, string expectedRevision, SourceLink link, CancellationToken cancellationToken);
}

public interface IOutlookEndpoint : ISyncEndpoint
{
    Task<IReadOnlyList<OutlookFolderInfo>> ListFoldersAsync(CancellationToken cancellationToken);
}

public interface IStateStore
{
    Task<SyncState> LoadAsync(string binding, CancellationToken cancellationToken);
    Task SaveAsync(SyncState state, CancellationToken cancellationToken);
}
