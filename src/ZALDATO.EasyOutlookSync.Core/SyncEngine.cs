/*
 * Reconciles records of each enabled kind between a source endpoint and a target endpoint, using a
 * saved per-scope state of source-to-target mappings with content hashes. RunAsync loads the state
 * and lets RecoverAsync settle or block unfinished writes. It then pairs each source record with
 * its mapped, linked or legacy-tagged target and passes the pair to SynchronizePairAsync, which
 * picks a write direction from hash changes and the profile policies. WriteAsync saves a pending
 * intent before every endpoint write, and EnsureTargetLinkAsync then stamps the scope and source
 * id onto the target. Contact writes reserve and confirm capacity through the optional quota, and
 * ResolvePendingAsync and DiscardPendingAsync settle intents by operation id.
 */
using ZALDATO.EasyOutlookSync.Contracts;
namespace ZALDATO.EasyOutlookSync.Core;
public sealed class SyncEngine
{
    /// <summary>
    /// Only target records carry SourceLink markers; every write to the source side passes a null
    /// link.
    /// </summary>
    private readonly ISyncEndpoint source, target;
    private readonly IStateStore store;
    private readonly SyncProfile profile;
    private readonly Action<SyncEvent>? report;
    private readonly IContactQuota? contactQuota;
    /// <summary>
    /// The binding string is the key for loading and saving state and the first half of every
    /// SourceLink, so targets linked under another binding count as foreign.
    /// </summary>
    private readonly string scope;
    /// <summary>
    /// RunAsync assigns state and summary at its start, and the resolve and discard entry points
    /// load state again; the private helpers assume both are set, and concurrent calls on one
    /// instance would overwrite them.
    /// </summary>
    private SyncState state = null!;
    private SyncSummary summary = null!;
    private bool dryRun;
    private CancellationToken token;
    /// <summary>
    /// Taken from the quota after each contact check; when non-null, contacts outside its id sets
    /// are skipped and the contact filter is ignored.
    /// </summary>
    private TrialContactSelection? trialSelection;
    public SyncEngine(ISyncEndpoint source, ISyncEndpoint target, IStateStore store, SyncProfile profile, string binding, Action<SyncEvent>? report = null, IContactQuota? contactQuota = null) { this.source = source; this.target = target; this.store = store; this.profile = profile; this.report = report; this.contactQuota = contactQuota; scope = binding; }
    /// <summary>
    /// In preview no endpoint write and no store save happens, but in-memory state still changes
    /// and each would-be write is counted and reported.
    /// </summary>
    public async Task<SyncSummary> RunAsync(bool preview, CancellationToken cancellationToken = default)
    {
        token = cancellationToken;
        dryRun = preview;
        summary = new SyncSummary { DryRun = preview };
        state = await store.LoadAsync(scope, token);
        if (profile.UseTrialEdition && profile.Contacts.Enabled && contactQuota == null)
            throw new ProfileException("Die Testversion benötigt die gemeinsame Kontaktzählung. Es wurden keine Kontakte geändert.");
        // A migration still recorded in the state stops the run before any endpoint is read.
        if (state.Migration != null)
            throw new ProfileException("Die Übernahme der Microsoft-365-Zuordnungen muss zuerst abgeschlossen werden. Es wurden keine Kontakte angelegt.");
        foreach (var kind in profile.EnabledKinds())
        {
            token.ThrowIfCancellationRequested();
            // Unique throws on a blank or repeated id, which aborts the whole run; state saved for
            // earlier kinds stays saved.
            var sources=Unique(await source.ReadAsync(kind,token),"source");
            var targets=Unique(await target.ReadAsync(kind,token),"target");
            if(kind==EntityKind.Contact&&contactQuota!=null)
            {
                await contactQuota.CheckAsync(sources.Values,targets.Values,state,profile,preview,token);
                trialSelection=contactQuota.TrialSelection;
                if(profile.UseTrialEdition&&trialSelection==null)
                    throw new ProfileException("Die begrenzte Testauswahl konnte nicht bestätigt werden.");
                if(trialSelection!=null)
                    report?.Invoke(new SyncEvent("trial-selection",$"Testversion: {trialSelection.SelectedContacts} von {trialSelection.Candidates} verfügbaren Kontakten ausgewählt. Maximal {trialSelection.Limit} Kontakte insgesamt; Kontaktfilter werden ignoriert. Die übrigen Kontakte bleiben unverändert.",EntityKind.Contact));
            }
            summary.SourceRead+=sources.Count; summary.TargetRead+=targets.Count;
            // Snapshot taken so the scan timestamp at the end is recorded only if this kind added
            // no failure or conflict.
            var failuresBefore=summary.Failed+summary.Conflicts;
            // Recovery runs first; the ids it blocks are left alone by both loops. handled
            // collects targets already weighed against a source, so the second loop does not treat
            // them as orphans.
            var blocked=await RecoverAsync(kind,sources,targets);var handled=new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in sources.Values)
            {
                token.ThrowIfCancellationRequested();
                if(!InTrialSelection(kind,item.Id,null) || !InScope(item)) { summary.Skipped++; continue; }
                // Blocked ids are not counted as skipped because RecoverAsync already counted a
                // failure or conflict for them.
                if(blocked.Sources.Contains(item.Id)) { continue; }
                // SingleOrDefault relies on Upsert keeping at most one entry per kind and source
                // id; a second entry would throw here.
                var entry=state.Entries.SingleOrDefault(x=>x.Kind==kind&&x.SourceId==item.Id);
                SyncItem? other;
                if(entry!=null)
                {
                    if(targets.TryGetValue(entry.TargetId,out other)){ } else { Fail("target-missing","Der zugeordnete Outlook-Eintrag fehlt. Er wird nicht automatisch neu angelegt.",item); continue; }
                }
                else
                {
                    // Legacy candidates are unlinked targets whose legacy source id equals this
                    // source id.
                    var legacy=targets.Values.Where(x=>x.Link==null&&x.LegacySourceId==item.Id).ToArray();
                    if(!profile.AdoptLegacyIds&&legacy.Length>0)
                    {
                        // Marking them handled keeps the second loop from also reporting them as
                        // legacy-unadopted.
                        foreach(var m in legacy) handled.Add(m.Id); Conflict("legacy-adoption-required","Vorhandene Altkennungen gefunden. Für geprüfte Zuordnungen die Übernahme von Altkennungen aktivieren.",item);continue;
                    }
                    // With adoption on, a target linked to (scope, 42) and an unlinked target with
                    // legacy id 42 both match source 42, giving two matches and a duplicate-link
                    // conflict.
                    var matches=targets.Values.Where(x=>x.Link==new SourceLink(scope,item.Id)||(profile.AdoptLegacyIds&&x.Link==null&&x.LegacySourceId==item.Id)).ToArray();
                    if(matches.Length>1) { foreach(var match in matches) handled.Add(match.Id); Conflict("duplicate-link","Mehrere Outlook-Einträge verweisen auf denselben DOMUS-Datensatz.",item);continue; }
                    // No match leaves other null, so SynchronizePairAsync creates the record in
                    // the target.
                    other=matches.SingleOrDefault();
                }
                // Checks run in order: mapped to a different source, blocked by recovery, then
                // linked elsewhere. For source 42, a link (otherScope, 42) or (scope, 7) is
                // foreign.
                if(other!=null){handled.Add(other.Id); if(state.Entries.Any(x=>x.Kind==kind&&x.TargetId==other.Id&&x.SourceId!=item.Id)) { Conflict("association-collision","Der Outlook-Eintrag ist bereits einem anderen DOMUS-Datensatz zugeordnet.",item,other);continue; } if(blocked.Targets.Contains(other.Id))continue; if(other.Link!=null&&other.Link!=new SourceLink(scope,item.Id)) { Conflict("foreign-link","Der Outlook-Eintrag gehört zu einem anderen Synchronisationsbereich.",item,other);continue; }}
                await SynchronizePairAsync(item,other,entry);
            }
            // Second pass over targets no source claimed: orphans, records of skipped sources, and
            // records only the target holds.
            foreach (var other in targets.Values.Where(x=>!handled.Contains(x.Id)))
            {
                token.ThrowIfCancellationRequested();
                if(!InTrialSelection(kind,null,other.Id)) { summary.Skipped++; continue; }
                if(blocked.Targets.Contains(other.Id))continue;
                var entry=state.Entries.SingleOrDefault(x=>x.Kind==kind&&x.TargetId==other.Id);
                // A mapped target whose source still exists was skipped in the first loop and is
                // left alone here.
                if(entry!=null) { if(!sources.ContainsKey(entry.SourceId)) Fail("source-missing","Der zugeordnete DOMUS-Datensatz fehlt. Er wird nicht neu angelegt.",null,other); continue; }
                // A link into another scope is skipped; a link into this scope whose source is
                // gone fails.
                if(other.Link!=null) { if(other.Link.Scope==scope && !sources.ContainsKey(other.Link.SourceId)) Fail("source-missing","Der verknüpfte DOMUS-Datensatz fehlt. Er wird nicht neu angelegt.",null,other); else summary.Skipped++; continue; }
                if(other.LegacySourceId!=null){summary.Skipped++;Emit("legacy-unadopted","Die Altkennung benötigt einen eindeutigen Quelldatensatz und die aktivierte Altbestandsübernahme.",null,other);continue;}
                // Unlinked targets create new source records only when the direction is
                // Bidirectional.
                if(profile.Options(kind).Direction!=SyncDirection.Bidirectional||!InScope(other)){summary.Skipped++;continue;}
                // Unsupported items fail only after the direction and scope checks, so one-way
                // profiles never report them here.
                if(other.UnsupportedReason!=null){Fail("unsupported-item",other.UnsupportedReason,null,other);continue;}
                // Creates a source record from this target; WriteAsync then writes the new source
                // id into the target's link.
                await WriteAsync(WriteSide.Source,null,other);
            }
            if(!preview && summary.Failed+summary.Conflicts==failuresBefore) { state.LastSuccessfulScan[kind]=DateTimeOffset.UtcNow; await store.SaveAsync(state,token); }
        }
        return summary;
    }
    private async Task SynchronizePairAsync(SyncItem item,SyncItem? other,SyncEntry? entry)
    {
        if(item.UnsupportedReason!=null||other?.UnsupportedReason!=null){Fail("unsupported-item",item.UnsupportedReason??other!.UnsupportedReason,item,other);return;}
        if(other==null) { await WriteAsync(WriteSide.Target,item,null); return; }
        // Three-way comparison of each side's current hash with the hash stored at the last sync.
        // Example: stored source a, target b; now source a2, target b, so only the source changed
        // and the target is overwritten.
        var sourceHash=ItemHash.Content(item); var targetHash=ItemHash.Content(other);
        if(profile.Options(item.Kind).Direction==SyncDirection.FromHvToOutlook)
        {
            // One-way mode overwrites the target whenever either side changed or no mapping
            // exists, so edits made only in the target are replaced.
            if(entry==null||sourceHash!=entry.SourceHash||targetHash!=entry.TargetHash)await WriteAsync(WriteSide.Target,item,other);else await RememberAsync(item,other,true);return;
        }
        // Identical content is recorded as unchanged whether or not a mapping exists.
        if(sourceHash==targetHash) { await RememberAsync(item,other,true);return; }
        // A first pairing with differing content has no stored hashes to compare, so
        // InitialConflictPolicy decides.
        if(entry==null) { await ApplyPolicyAsync(profile.InitialConflictPolicy,item,other,"initial-conflict");return; }
        bool sourceChanged=sourceHash!=entry.SourceHash,targetChanged=targetHash!=entry.TargetHash;
        if(!sourceChanged&&!targetChanged) await RememberAsync(item,other,true);
        else if(sourceChanged&&!targetChanged) await WriteAsync(WriteSide.Target,item,other);
        else if(!sourceChanged&&targetChanged) await WriteAsync(WriteSide.Source,item,other);
        else await ApplyPolicyAsync(profile.ConflictPolicy,item,other,"simultaneous-change");
    }
    /// <summary>
    /// SourceWins writes the target, TargetWins writes the source, and any other policy records a
    /// conflict without writing.
    /// </summary>
    private async Task ApplyPolicyAsync(ConflictPolicy policy,SyncItem item,SyncItem other,string code)
    {
        if(policy==ConflictPolicy.SourceWins)await WriteAsync(WriteSide.Target,item,other);
        else if(policy==ConflictPolicy.TargetWins)await WriteAsync(WriteSide.Source,item,other);
        else Conflict(code,"Beide Datensätze unterscheiden sich. Ohne festgelegten Vorrang wurde nichts überschrieben.",item,other);
    }
    private async Task WriteAsync(WriteSide side,SyncItem? item,SyncItem? other)
    {
        // The written side takes its content from the other side; creating is true when the
        // written side has no record yet, such as writing Target with other null.
        var desired=side==WriteSide.Target?item!:other!; bool creating=side==WriteSide.Target?other==null:item==null;
        if(dryRun)
        {
            // A preview counts and reports the write but takes no reservation, saves no intent and
            // touches no endpoint.
            if(creating)summary.Created++;else summary.Updated++;
            Emit(creating?"would-create":"would-update",side.ToString(),item,other);return;
        }
        // The reservation is taken before the intent is saved; every path below that ends with a
        // known result either releases or confirms it.
        ContactReservation? reservation=desired.Kind==EntityKind.Contact&&contactQuota!=null?await contactQuota.ReserveAsync(item?.Id,other?.Id,token):null;
        // The intent keeps both ids, the hashes before the write (empty for the missing side) and
        // the desired content, which RecoverAsync compares with what it finds later.
        var intent=new PendingWrite(Guid.NewGuid().ToString("N"),desired.Kind,side,item?.Id,other?.Id,item==null?"":ItemHash.Content(item),other==null?"":ItemHash.Content(other),desired,DateTimeOffset.UtcNow);
        state.Pending.Add(intent);
        try
        {
            // The intent is saved before the endpoint write, so if the process stops after the
            // write but before the mapping is saved, the next run can find and map the record
            // rather than create it again.
            await store.SaveAsync(state,token);
        }
        catch
        {
            // CancellationToken.None keeps the release from being skipped when the run is being
            // cancelled.
            if(reservation!=null)await contactQuota!.ReleaseAsync(reservation,CancellationToken.None);
            throw;
        }
        SyncItem written;
        try
        {
            if(side==WriteSide.Target)
            {
                var link=new SourceLink(scope,item!.Id);
                // A create passes an empty id for the endpoint to fill; an update uses the
                // target's id and current revision. The link is written in the same call.
                written=other==null?await target.CreateAsync(item with{Id=""},link,token):await target.UpdateAsync(item with{Id=other.Id},other.Revision,link,token);
            }
            else
            {
                // The target record is re-keyed to the source id (empty for a create), and its
                // link and legacy id are cleared before it goes to the source.
                var change=other! with{Id=item?.Id??"",Link=null,LegacySourceId=null};
                written=item==null?await source.CreateAsync(change,null,token):await source.UpdateAsync(change,item.Revision,null,token);
            }
        }
        catch(OperationCanceledException){throw;}
        catch(WriteRejectedException exception)
        {
            // A rejection means the write did not happen, so the reservation is released and the
            // intent removed; cancellation above propagates with the intent still saved.
            if(reservation!=null)await contactQuota!.ReleaseAsync(reservation,CancellationToken.None);
            state.Pending.Remove(intent);await store.SaveAsync(state,token);Fail("write-rejected",exception.Message,item,other);return;
        }
        catch(Exception exception)
        {
            // Any other failure leaves the result unknown: intent and reservation stay, and the
            // reported intent id is what ResolvePendingAsync or DiscardPendingAsync expect.
            Fail("write-incomplete",$"Das Schreibergebnis muss geprüft werden. Offener Vorgang: {intent.Id}. Fehlertyp: {exception.GetType().Name}.",item,other);return;
        }
        // The returned record replaces the written side, so the mapping uses ids assigned by the
        // endpoint and hashes after the write.
        if(side==WriteSide.Target)other=written;else item=written;
        if(reservation!=null)await contactQuota!.ConfirmAsync(reservation,item!.Id,token);
        // Removing the intent and adding the mapping go to the store in one save.
        state.Pending.Remove(intent);Upsert(item!,other!);await store.SaveAsync(state,token);
        if(creating)summary.Created++;else summary.Updated++;
        Emit(creating?"created":"updated",side.ToString(),item,other);
        // For a newly created source record the target's link still lacks the new id, so this
        // writes it; a target already carrying the link is not written again.
        await EnsureTargetLinkAsync(item!,other!);
    }
    /// <summary>
    /// Records a pair without writing content; for contacts outside preview, a reservation is still
    /// taken and confirmed so the pair is counted.
    /// </summary>
    private async Task RememberAsync(SyncItem item,SyncItem other,bool unchanged)
    {
        if(!dryRun&&item.Kind==EntityKind.Contact&&contactQuota!=null)
        {
            var reservation=await contactQuota.ReserveAsync(item.Id,other.Id,token);
            await contactQuota.ConfirmAsync(reservation,item.Id,token);
        }
        // In preview the mapping changes only in memory.
        if(unchanged) summary.Unchanged++; Upsert(item,other);
        if(!dryRun)await store.SaveAsync(state,token);
        await EnsureTargetLinkAsync(item,other);
    }
    /// <summary>
    /// Writes the target back with its own content and revision plus the link; no intent is saved
    /// first, since the mapping is already stored.
    /// </summary>
    private async Task EnsureTargetLinkAsync(SyncItem item,SyncItem other)
    {
        var link=new SourceLink(scope,item.Id); if(other.Link==link) return;
        if(dryRun) { Emit("would-link","Datenquellenkennung am Outlook-Eintrag hinterlegen.",item,other); return; }
        if(item.Kind==EntityKind.Contact&&contactQuota!=null)
        {
            var reservation=await contactQuota.ReserveAsync(item.Id,other.Id,token);await contactQuota.ConfirmAsync(reservation,item.Id,token);
        }
        SyncItem written;
        try{written=await target.UpdateAsync(other,other.Revision,link,token);}
        catch(OperationCanceledException){throw;}
        catch(Exception exception)
        {
            // RememberAsync saved the relation before this second write. The intact sync marker prevents
            // a duplicate, and the next run retries the link instead of discarding the isolated mapping.
            Fail("link-incomplete","Die Zuordnung ist gespeichert. Die Outlook-Kennung wird erneut versucht. Fehlertyp: "+exception.GetType().Name+".",item,other);return;
        }
        // The mapping is refreshed with the linked target, so the next run compares against the
        // record as written here.
        Upsert(item,written);await store.SaveAsync(state,token);
    }
    /// <summary>
    /// Keeps mappings one-to-one per kind. With (Contact, 5 to T1) stored, upserting (6, T1) throws
    /// and upserting (5, T2) replaces the entry. RecoverAsync passes the hashes to store; otherwise
    /// both are computed.
    /// </summary>
    private void Upsert(SyncItem item,SyncItem other,string? sourceHash=null,string? targetHash=null)
    {
        if(state.Entries.Any(x=>x.Kind==item.Kind&&x.TargetId==other.Id&&x.SourceId!=item.Id)) throw new ProfileException("Ein Outlook-Eintrag kann nicht zwei DOMUS-Datensätzen zugeordnet werden.");
        state.Entries.RemoveAll(x=>x.Kind==item.Kind&&x.SourceId==item.Id);
        state.Entries.Add(new SyncEntry(item.Kind,item.Id,other.Id,sourceHash??ItemHash.Content(item),targetHash??ItemHash.Content(other)));
    }
    /// <summary>
    /// Checks each saved intent of this kind against the records just read and returns the source
    /// and target ids the main loops must not touch.
    /// </summary>
    private async Task<(HashSet<string> Sources,HashSet<string> Targets)> RecoverAsync(EntityKind kind,Dictionary<string,SyncItem> sources,Dictionary<string,SyncItem> targets)
    {
        var blockedSource=new HashSet<string>(StringComparer.Ordinal);var blockedTarget=new HashSet<string>(StringComparer.Ordinal);
        var intents=state.Pending.Where(x=>x.Kind==kind).ToArray();
        for(int index=0;index<intents.Length;index++)
        {
            var intent=intents[index];
            if(!InTrialSelection(kind,intent.SourceId,intent.TargetId)){continue;}
            if(intent.Side==WriteSide.Target&&intent.SourceId!=null)
            {
                // A safe match requires the persisted deterministic origin marker. A value-only match could mistake
                // two independent identical customers for one destination and is therefore deliberately unsupported.
                var markedCandidates=intent.TargetId==null?targets.Values.Where(x=>x.Link==new SourceLink(scope,intent.SourceId)).ToArray():targets.Values.Where(x=>x.Id==intent.TargetId).ToArray();
                if(markedCandidates.Length==1&&sources.TryGetValue(intent.SourceId,out var sourceItem))
                {
                    var marked=markedCandidates[0];
                    // A created target whose content differs from the desired record cannot be
                    // confirmed, so both ids are blocked.
                    if(intent.TargetId==null&&ItemHash.Content(marked)!=ItemHash.Content(intent.Desired))
                    {
                        blockedSource.Add(sourceItem.Id);blockedTarget.Add(marked.Id);Conflict("recovered-content-differs","Der markierte Outlook-Eintrag weicht vom offenen Vorgang "+intent.Id+" ab. Den Vorgang vor der Fortsetzung prüfen und zuordnen.",sourceItem,marked);continue;
                    }
                    if(intent.TargetId==null||ItemHash.Content(marked)==ItemHash.Content(intent.Desired))
                    {
                        // The stored source hash is the one from before the write, so if the
                        // source has changed since, the main loop sees a source change.
                        Upsert(sourceItem,marked,intent.SourceHash,ItemHash.Content(intent.Desired));state.Pending.Remove(intent);if(!dryRun)await store.SaveAsync(state,token);Emit("recovered","Outlook-Schreibvorgang anhand der Datenquellenkennung wiederaufgenommen.",sourceItem,marked);continue;
                    }
                    // An update whose target does not hold the desired content is dropped
                    // unblocked, and the pair goes through the normal loop.
                    state.Pending.Remove(intent);
                    if(dryRun)continue;
                    await store.SaveAsync(state,token);continue;
                }
            }
            else if(intent.SourceId!=null&&sources.TryGetValue(intent.SourceId,out var sourceItem)&&intent.TargetId!=null&&targets.TryGetValue(intent.TargetId,out var targetItem))
            {
                // For a source update the mapping is recorded only if the source holds the desired
                // content; the intent is removed either way.
                if(ItemHash.Content(sourceItem)==ItemHash.Content(intent.Desired))Upsert(sourceItem,targetItem,ItemHash.Content(sourceItem),intent.TargetHash);state.Pending.Remove(intent);if(dryRun)continue;
                await store.SaveAsync(state,token);continue;
            }
            // Everything else, such as source creates, missing records or zero or several marked
            // targets, blocks its ids, counts a failure and stays pending.
            if(intent.SourceId!=null)blockedSource.Add(intent.SourceId);if(intent.TargetId!=null)blockedTarget.Add(intent.TargetId);summary.Failed++; report?.Invoke(new SyncEvent("pending-reconciliation","Ambiguous operation "+intent.Id+"; automatic replay is disabled. Use --resolve-pending with a verified record ID, or --discard-pending after verifying that nothing was created.",intent.Kind,intent.SourceId,intent.TargetId));
        }
        return(blockedSource,blockedTarget);
    }
    /// <summary>
    /// recordId is the id on the side the intent wrote; the other id comes from the intent.
    /// Example: a Target intent with source 42 and no target id, plus recordId T9, maps 42 to T9.
    /// </summary>
    public async Task ResolvePendingAsync(string operationId,string recordId,CancellationToken cancellationToken)
    {
        // dryRun is reset so a preview run on the same instance cannot turn this into a preview.
        dryRun=false;token=cancellationToken;state=await store.LoadAsync(scope,token);
        var intent=state.Pending.SingleOrDefault(x=>x.Id==operationId)??throw new ProfileException("Der offene Vorgang wurde nicht gefunden.");
        var sources=Unique(await source.ReadAsync(intent.Kind,token),"source");var targets=Unique(await target.ReadAsync(intent.Kind,token),"target");
        // In the trial, the selection is rebuilt from the current reads before the intent may be
        // resolved.
        if(intent.Kind==EntityKind.Contact&&profile.UseTrialEdition)
        {
            if(contactQuota==null)throw new ProfileException("Die Testversion benötigt die gemeinsame Kontaktzählung.");
            await contactQuota.CheckAsync(sources.Values,targets.Values,state,profile,false,token);
            trialSelection=contactQuota.TrialSelection??throw new ProfileException("Die Testauswahl konnte nicht bestätigt werden.");
            if(!InTrialSelection(intent.Kind,intent.SourceId,intent.TargetId)) throw new ProfileException("Der offene Kontakt liegt außerhalb der festen Testauswahl.");
        }
        var selectedSource=intent.Side==WriteSide.Source?recordId:intent.SourceId;var selectedTarget=intent.Side==WriteSide.Target?recordId:intent.TargetId;
        if(!sources.TryGetValue(selectedSource!,out var item)||!targets.TryGetValue(selectedTarget!,out var other)) throw new ProfileException("Vor der Zuordnung müssen beide Datensätze vorhanden sein.");
        if(other.Link!=null&&other.Link!=new SourceLink(scope,selectedSource!)) throw new ProfileException("Der ausgewählte Outlook-Eintrag gehört zu einer anderen Datenquelle.");
        if(item.Kind==EntityKind.Contact&&contactQuota!=null)
        {
            var reservation=await contactQuota.ReserveAsync(item.Id,other.Id,token);await contactQuota.ConfirmAsync(reservation,item.Id,token);
        }
        Upsert(item,other);state.Pending.Remove(intent);await store.SaveAsync(state,token);
        // A fresh summary means only failures from the link write below are counted, and summary
        // is set even if RunAsync never ran.
        summary=new SyncSummary();
        await EnsureTargetLinkAsync(item,other);
        if(!summary.Succeeded)throw new ProfileException("Die Zuordnung wurde gespeichert. Die Outlook-Kennung wird beim nächsten Lauf erneut geschrieben.");
    }
    public async Task DiscardPendingAsync(string operationId,CancellationToken cancellationToken)
    {
        state=await store.LoadAsync(scope,cancellationToken);
        // The intent is fetched before removal so its kind and ids remain for the reservation
        // discard; SingleOrDefault throws if the id appears twice.
        var operation=state.Pending.SingleOrDefault(x=>x.Id==operationId)??throw new ProfileException("Der offene Vorgang wurde nicht gefunden.");
        if(state.Pending.RemoveAll(x=>x.Id==operationId)!=1)throw new ProfileException("Der offene Vorgang wurde nicht gefunden.");
        await store.SaveAsync(state,cancellationToken);
        // The write intent has an uncertain result. Only this caller-supplied operation identifier may release
        // its reservation; a normal unused/rejected operation always owns and releases its own reservation.
        if(operation.Kind==EntityKind.Contact&&contactQuota!=null)
            await contactQuota.DiscardAsync(operation.SourceId,operation.TargetId,cancellationToken);
    }
    /// <summary>
    /// Contacts pass when a trial selection exists, otherwise the contact filter decides; other
    /// kinds pass when no user is set or the User value matches ignoring case.
    /// </summary>
    private bool InScope(SyncItem item)=>item.Kind==EntityKind.Contact?trialSelection!=null||profile.ContactFilter.Matches(item):profile.AppointmentUser==null||string.Equals(item.Value("User"),profile.AppointmentUser,StringComparison.OrdinalIgnoreCase);
    private bool InTrialSelection(EntityKind kind,string? sourceId,string? targetId)
    {
        // Example: in a trial with source ids {42}, a contact with source 42 passes whatever its
        // target id; without a selection every id passes.
        return kind!=EntityKind.Contact||trialSelection==null||(sourceId!=null&&trialSelection.SourceIds.Contains(sourceId))||(targetId!=null&&trialSelection.TargetIds.Contains(targetId));
    }
    /// <summary>
    /// Ids are compared ordinally, so "A1" and "a1" are distinct keys.
    /// </summary>
    private static Dictionary<string,SyncItem> Unique(IReadOnlyList<SyncItem> items,string side){if(items.Any(x=>string.IsNullOrWhiteSpace(x.Id))||items.GroupBy(x=>x.Id,StringComparer.Ordinal).Any(x=>x.Count()>1))throw new ProfileException("Doppelte oder leere Kennungen auf der Seite "+side+" erhalten.");return items.ToDictionary(x=>x.Id,StringComparer.Ordinal);}
    /// <summary>
    /// The event kind comes from the source item, or from the target item when there is no source
    /// item.
    /// </summary>
    private void Emit(string code,string message,SyncItem? item,SyncItem? other)=>report?.Invoke(new SyncEvent(code,message,item?.Kind??other?.Kind,item?.Id,other?.Id));
    private void Fail(string code,string message,SyncItem? item,SyncItem? other=null){summary.Failed++;Emit(code,message,item,other);}
    private void Conflict(string code,string message,SyncItem? item,SyncItem? other=null){summary.Conflicts++;Emit(code,message,item,other);}
}
