/*
 * Keeps a per-Windows-user count of managed contacts in a protected file, shared by all instances
 * using the same directory and held under an exclusive lock file for the object's lifetime.
 * Contacts are counted as hashed keys in three sets: confirmed source keys, unconfirmed
 * reservations, and a fixed trial selection. CheckAsync runs first: it folds known mappings into
 * confirmed source keys, then either picks the trial selection or rejects a free run that would
 * exceed 50 contacts. Per-item writes then call ReserveAsync, followed by ConfirmAsync on success
 * or ReleaseAsync or DiscardAsync otherwise, and ledger changes are written right away.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.State;

namespace ZALDATO.EasyOutlookSync.Hosting;

/// <summary>Windows-user-wide contact quota ledger. Only hashed record keys are stored.</summary>
public sealed class LocalContactQuota : IContactQuota, IDisposable
{
    private readonly string path;
    private readonly string sourceIdentity;
    private readonly string scope;
    private readonly bool paid;
    /// <summary>
    /// Held from construction until Dispose, so only one instance at a time reads and writes the
    /// ledger file.
    /// </summary>
    private readonly ProfileLock gate;
    private readonly Ledger ledger;
    /// <summary>
    /// Set by CheckAsync from the profile and false before it runs, so ReserveAsync and
    /// ConfirmAsync enforce the trial selection only after CheckAsync.
    /// </summary>
    private bool trialActive;

    public LocalContactQuota(string sourceIdentity, string scope, UserLicenseStatus status, string? directory = null)
    {
        this.sourceIdentity = sourceIdentity;
        this.scope = scope;
        paid = status.Paid;
        // The ledger sits in the license directory unless another is given, and its lock file uses
        // the same path plus .lock.
        path = Path.Combine(Path.GetFullPath(directory ?? UserLicenseStore.DefaultDirectory), "contacts.quota");
        gate = AcquireQuotaLock(path + ".lock");
        // The lock is taken before reading so no other instance writes between load and save; a
        // load failure releases it before rethrowing, because Dispose will never be reached.
        try { ledger = Load(path); }
        catch { gate.Dispose(); throw; }
    }

    /// <summary>
    /// Reset to null at the start of every CheckAsync and set only by a trial run.
    /// </summary>
    public TrialContactSelection? TrialSelection { get; private set; }

    /// <summary>
    /// Distinct keys across the three sets; a key held in several sets counts once.
    /// </summary>
    private IEnumerable<string> AllKeys => ledger.Confirmed.Union(ledger.Unconfirmed).Union(ledger.TrialSelected);

    public int UsedContacts => AllKeys.Count();

    private static Ledger Load(string source)
    {
        var value = ProtectedUserFile.Read<Ledger>(source) ?? new();
        // Rejects any version but 1, a missing set, a trial selection over 50, or any key that is
        // not 64 hex digits. An invalid file stops the run instead of being replaced by an empty
        // ledger, which would reset the count; a null read result yields a fresh empty ledger.
        if (value.Version != 1 || value.Confirmed is null || value.Unconfirmed is null || value.TrialSelected is null || value.TrialSelected.Count > 50 || value.Confirmed.Concat(value.Unconfirmed).Concat(value.TrialSelected).Any(x => x is null || x.Length != 64 || !x.All(Uri.IsHexDigit)))
            throw new ProfileException("Die Kontaktzählung ist ungültig. Sie wird nicht automatisch zurückgesetzt.");
        return value;
    }

    /// <summary>
    /// Source and target keys hash different prefixes, so the same id on both sides gives two keys;
    /// source keys depend on the source identity, target keys on the scope.
    /// </summary>
    private string SourceKey(string id) => ItemHash.Text(sourceIdentity + "|source|" + id);

    private string TargetKey(string id) => ItemHash.Text(scope + "|outlook|" + id);

    private void CheckLimit(int total)
    {
        // Paid licenses skip the check; on a free license a total of 50 passes and 51 throws.
        if (!paid && total > 50)
            throw new ProfileException($"Die kostenlose Lizenz erlaubt insgesamt 50 verwaltete Kontakte über alle Profile und beide Programme. Dieser Abgleich würde {total} Kontakte umfassen. Bitte den Kontaktfilter einschränken oder unter „Lizenzschlüssel“ einen gültigen Lizenzschlüssel hinterlegen. Es wurden keine Kontaktdaten geändert.");
    }

    private void Save(CancellationToken token)
    {
        // A cancelled token skips the write, so changes already made to the in-memory sets are not
        // persisted by this call.
        token.ThrowIfCancellationRequested();
        ProtectedUserFile.Write(path, ledger);
    }

    public Task CheckAsync(IEnumerable<SyncItem> sources, IEnumerable<SyncItem> targets, SyncState state, SyncProfile profile, bool preview, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        trialActive = profile.UseTrialEdition;
        TrialSelection = null;
        var sourceItems = sources.ToArray();
        var targetItems = targets.ToArray();
        // Every pair known from state or from a target linked in this scope becomes a confirmed
        // source key before counting, so an already managed contact is not counted twice.
        foreach (var entry in state.Entries.Where(x => x.Kind is EntityKind.Contact))
            Observe(entry.SourceId, entry.TargetId);
        foreach (var target in targetItems.Where(x => x.Link?.Scope == scope))
            Observe(target.Link!.SourceId, target.Id);
        if (trialActive)
        {
            SelectTrial(sourceItems, targetItems, state, profile);
            if (!preview) Save(token);
            return Task.CompletedTask;
        }
        // Free-run count: ledger keys plus each supported, filter-matching source, and in
        // bidirectional mode each unlinked, unmapped target. Example: 40 ledger keys and 12
        // matching sources, 5 of them already counted, give 47, which passes.
        var usage = AllKeys.ToHashSet(StringComparer.Ordinal);
        usage.UnionWith(sourceItems.Where(x => x.UnsupportedReason is null && profile.ContactFilter.Matches(x)).Select(x => SourceKey(x.Id)));
        if (profile.Contacts.Direction is SyncDirection.Bidirectional)
            usage.UnionWith(targetItems.Where(x => x.Link is null && x.LegacySourceId is null && x.UnsupportedReason is null && !state.Entries.Any(y => y.Kind is EntityKind.Contact && y.TargetId == x.Id) && profile.ContactFilter.Matches(x)).Select(x => TargetKey(x.Id)));
        CheckLimit(usage.Count);
        // A preview checks the limit but leaves the file untouched, though the observed mappings
        // stay in memory.
        if (!preview) Save(token);
        return Task.CompletedTask;
    }

    private void Observe(string sourceId, string targetId)
    {
        var sourceKey = SourceKey(sourceId); var targetKey = TargetKey(targetId);
        // Once a pair is known, reservations under either key are dropped and only the source key
        // counts; a trial slot held by the target key moves to the source key, keeping the
        // selection's size.
        ledger.Unconfirmed.Remove(targetKey); ledger.Unconfirmed.Remove(sourceKey);
        if (ledger.TrialSelected.Remove(targetKey)) ledger.TrialSelected.Add(sourceKey);
        ledger.Confirmed.Add(sourceKey);
    }

    private void SelectTrial(SyncItem[] sources, SyncItem[] targets, SyncState state, SyncProfile profile)
    {
        const int limit = 50;
        var usage = AllKeys.ToHashSet(StringComparer.Ordinal);
        var selected = ledger.TrialSelected.ToHashSet(StringComparer.Ordinal);
        // When all counted keys fit within 50, every one of them stays selected.
        if (usage.Count <= limit) selected.UnionWith(usage);
        var mappedSources = state.Entries.Where(x => x.Kind is EntityKind.Contact).Select(x => x.SourceId)
            .Concat(targets.Where(x => x.Link?.Scope == scope).Select(x => x.Link!.SourceId)).ToHashSet(StringComparer.Ordinal);
        var mappedTargets = state.Entries.Where(x => x.Kind is EntityKind.Contact).Select(x => x.TargetId).ToHashSet(StringComparer.Ordinal);
        var pendingSources = state.Pending.Where(x => x.Kind is EntityKind.Contact && x.SourceId is not null).Select(x => x.SourceId!).ToHashSet(StringComparer.Ordinal);
        var pendingTargets = state.Pending.Where(x => x.Kind is EntityKind.Contact && x.TargetId is not null).Select(x => x.TargetId!).ToHashSet(StringComparer.Ordinal);
        var pendingCreates = state.Pending.Any(x => x.Kind is EntityKind.Contact && x.Side is WriteSide.Target && x.SourceId is null);
        // Priority 0 keeps the earlier selection, 1 prefers mapped contacts or those with pending
        // writes, 2 other counted keys, 3 new contacts; ties put sources before targets, then
        // order ids ordinally, so the choice is stable between runs.
        var candidates = sources.Where(x => x.UnsupportedReason is null).Select(x => { var key = SourceKey(x.Id); var managed = mappedSources.Contains(x.Id) || pendingSources.Contains(x.Id); return new Candidate(x.Id, key, true, selected.Contains(key) ? 0 : managed ? 1 : usage.Contains(key) ? 2 : 3); }).ToList();
        if (profile.Contacts.Direction is SyncDirection.Bidirectional)
            candidates.AddRange(targets.Where(x => x.Link is null && x.LegacySourceId is null && x.UnsupportedReason is null && !mappedTargets.Contains(x.Id)).Select(x => { var key = TargetKey(x.Id); var managed = pendingTargets.Contains(x.Id); return new Candidate(x.Id, key, false, selected.Contains(key) ? 0 : managed ? 1 : usage.Contains(key) ? 2 : 3); }));
        foreach (var candidate in candidates.OrderBy(x => x.Priority).ThenByDescending(x => x.Source).ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            if (selected.Contains(candidate.Key)) continue;
            if (selected.Count >= limit) break;
            // A key not yet counted is taken only while usage is below 50 and no contact create
            // without a source id is pending, so this loop never lifts usage past the limit.
            if (!usage.Contains(candidate.Key) && (pendingCreates || usage.Count >= limit)) continue;
            selected.Add(candidate.Key);
            usage.Add(candidate.Key);
        }
        // With more than 50 keys already counted, free slots are filled from counted keys in
        // ordinal order, which may pick keys with no candidate in this run.
        if (usage.Count > limit)
            foreach (var key in usage.Order(StringComparer.Ordinal))
            {
                if (selected.Count >= limit) break;
                selected.Add(key);
            }
        ledger.TrialSelected.Clear();
        ledger.TrialSelected.UnionWith(selected);
        // Selected keys that are not confirmed are kept as reservations so they stay counted.
        foreach (var key in selected.Where(x => !ledger.Confirmed.Contains(x))) ledger.Unconfirmed.Add(key);
        var sourceIds = candidates.Where(x => x.Source && selected.Contains(x.Key)).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var targetIds = candidates.Where(x => !x.Source && selected.Contains(x.Key)).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        // Starts with the selected Outlook-only contacts and gains the target ids mapped, linked
        // or legacy-linked to each selected source.
        var legacySourceIds = targetIds.ToHashSet(StringComparer.Ordinal);
        foreach (var entry in state.Entries.Where(x => x.Kind is EntityKind.Contact && sourceIds.Contains(x.SourceId))) legacySourceIds.Add(entry.TargetId);
        foreach (var target in targets.Where(x => x.Link?.Scope == scope && sourceIds.Contains(x.Link.SourceId) || x.Link is null && x.LegacySourceId is not null && sourceIds.Contains(x.LegacySourceId))) legacySourceIds.Add(target.Id);
        TrialSelection = new(sourceIds, legacySourceIds, candidates.Count, limit, sourceIds.Count + targetIds.Count);
    }

    public Task<ContactReservation> ReserveAsync(string? sourceId, string? targetId, CancellationToken token)
    {
        // The source id wins when both ids are given; the target key then becomes the old key to
        // migrate.
        var key = sourceId is null ? targetId is null ? throw new ProfileException("Die Kontaktzählung benötigt eine eindeutige Datensatzkennung.") : TargetKey(targetId) : SourceKey(sourceId);
        var otherKey = sourceId is not null && targetId is not null ? TargetKey(targetId) : null;
        // In trial mode the contact must be selected under either key.
        if (trialActive && !ledger.TrialSelected.Contains(key) && (otherKey is null || !ledger.TrialSelected.Contains(otherKey)))
            throw new ProfileException("Dieser Kontakt gehört nicht zur festen Testauswahl mit maximal 50 Kontakten.");
        if (otherKey is not null)
        {
            // Moves a reservation or trial slot from the target key to the source key, so a
            // contact reserved under its Outlook id and now known by its source id keeps the same
            // count.
            var retire = ledger.Unconfirmed.Remove(otherKey); var move = ledger.TrialSelected.Remove(otherKey);
            if (retire && !ledger.Confirmed.Contains(key)) ledger.Unconfirmed.Add(key);
            if (move) ledger.TrialSelected.Add(key);
            if (retire || move) Save(token);
        }
        var newlyReserved = !ledger.Confirmed.Contains(key) && !ledger.Unconfirmed.Contains(key);
        // Checked after migration; a key already anywhere in the ledger adds nothing, so
        // re-reserving a counted contact at 50 still passes.
        if (!paid && !trialActive) CheckLimit(UsedContacts + (!AllKeys.Contains(key, StringComparer.Ordinal) ? 1 : 0));
        // Only a key new to the confirmed and unconfirmed sets is flagged, so ReleaseAsync later
        // removes only what this call added.
        if (newlyReserved) { ledger.Unconfirmed.Add(key); Save(token); }
        return Task.FromResult(new ContactReservation(key, newlyReserved));
    }

    public Task ConfirmAsync(ContactReservation reservation, string sourceId, CancellationToken token)
    {
        var sourceKey = SourceKey(sourceId);
        if (trialActive && !ledger.TrialSelected.Contains(reservation.Key) && !ledger.TrialSelected.Contains(sourceKey))
            throw new ProfileException("Dieser Kontakt gehört nicht zur festen Testauswahl.");
        // Already confirmed under its source key with no open reservation: nothing changes and
        // nothing is written.
        if (reservation.Key == sourceKey && ledger.Confirmed.Contains(sourceKey) && !ledger.Unconfirmed.Contains(sourceKey))
            return Task.CompletedTask;
        // The reservation key is replaced by the source key, so confirming a target-keyed
        // reservation keeps the count, while a new source key adds one.
        var next = AllKeys.Where(x => x != reservation.Key).ToHashSet(StringComparer.Ordinal);
        next.Add(sourceKey);
        if (!trialActive) CheckLimit(next.Count);
        if (ledger.TrialSelected.Remove(reservation.Key)) ledger.TrialSelected.Add(sourceKey);
        ledger.Unconfirmed.Remove(reservation.Key); ledger.Confirmed.Add(sourceKey);
        Save(token);
        return Task.CompletedTask;
    }

    public Task ReleaseAsync(ContactReservation reservation, CancellationToken token)
    {
        // A reservation that existed before ReserveAsync stays, so a failed write does not remove
        // an earlier claim.
        if (reservation.NewlyReserved && ledger.Unconfirmed.Remove(reservation.Key)) Save(token);
        return Task.CompletedTask;
    }

    public Task DiscardAsync(string? sourceId, string? targetId, CancellationToken token)
    {
        foreach (var key in new[] { sourceId is null ? null : SourceKey(sourceId), targetId is null ? null : TargetKey(targetId) })
            if (key is not null && ledger.Unconfirmed.Remove(key) && !ledger.Confirmed.Contains(key)) ledger.TrialSelected.Remove(key);
        // Written even when no key was removed.
        Save(token);
        return Task.CompletedTask;
    }

    public void Dispose() => gate.Dispose();

    private static ProfileLock AcquireQuotaLock(string lockPath)
    {
        try { return ProfileLock.Acquire(lockPath); }
        catch (AlreadyRunningException) { throw new AlreadyRunningException("Ein anderer Abgleich verwendet gerade die gemeinsame Lizenzzählung dieses Windows-Benutzers."); }
    }

    /// <summary>
    /// Source is true for source-side items; lower Priority values are chosen first.
    /// </summary>
    private sealed record Candidate(string Id, string Key, bool Source, int Priority);

    /// <summary>
    /// Persisted form of the count; all sets compare ordinally, and Load accepts only Version 1.
    /// </summary>
    private sealed class Ledger
    {
        public int Version { get; init; } = 1;
        public HashSet<string> Confirmed { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> Unconfirmed { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> TrialSelected { get; init; } = new(StringComparer.Ordinal);
    }
}
