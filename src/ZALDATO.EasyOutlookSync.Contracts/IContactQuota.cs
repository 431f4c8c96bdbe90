namespace ZALDATO.EasyOutlookSync.Contracts;

/// <summary>
/// The complete effective contact set of one optional one-way trial.
/// </summary>
public sealed record TrialContactSelection(
    IReadOnlySet<string> SourceIds,
    IReadOnlySet<string> TargetIds,
    int Candidates,
    int Limit,
    int SelectedContacts);

/// <summary>
/// Domus contact quota: checks, reserves, confirms, releases and discards
/// contacts.
/// </summary>
public interface IContactQuota
{
    Task CheckAsync(
        IEnumerable<SyncItem> sources,
        IEnumerable<SyncItem> targets,
        SyncState state,
        SyncProfile profile,
        bool preview,
        CancellationToken token);

    /// <summary>
    /// The result carries NewlyReserved, so callers can tell a reservation made by this call from
    /// one that already existed; ConfirmAsync and ReleaseAsync take that result back.
    /// </summary>
    Task<ContactReservation> ReserveAsync(
        string sourceId,
        string targetId,
        CancellationToken token);

    Task ConfirmAsync(ContactReservation reservation,
        string sourceId,
        CancellationToken token);

    Task ReleaseAsync(ContactReservation reservation,
        CancellationToken token);

    /// <summary>
    /// Works from the id pair rather than from a reservation.
    /// </summary>
    Task DiscardAsync(string sourceId,
        string targetId,
        CancellationToken token);

    /// <summary>Optional immutable trial selection evidence.</summary>
    TrialContactSelection? TrialSelection
        => null;
}
