/*
 * Moves a sync state written for classic Outlook onto a Microsoft 365 contact folder reached
 * through Graph. It first checks that the stored state belongs to this source and to either the
 * earlier classic binding or the new Graph binding. It then matches each recorded contact to a
 * Graph contact, either by its stored link or by translating its classic ID. The whole plan is
 * validated before anything changes: the mapping must be one-to-one, both sides must exist, there
 * must be no foreign links, and the quota and trial selection must allow it. Outside preview it
 * backs up the state file and saves a state that carries a Migration marker. It then rebinds each
 * contact, clears the marker and saves again, so an interrupted run can resume under the new
 * binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Outlook.Graph;
using ZALDATO.EasyOutlookSync.State;

namespace ZALDATO.EasyOutlookSync.Hosting;

public static class Microsoft365Migration
{
    public static async Task<Microsoft365MigrationResult> RunAsync(SyncProfile profile, IDomusEndpoint source, GraphOutlookEndpoint target, JsonStateStore store, string statePath, IContactQuota quota, bool preview, CancellationToken token)
    {
        // binding is the scope key for the new Graph target, and previousBinding is the key the
        // classic profile with the same source used, so a state from that profile can be
        // recognised.
        var binding = OutlookIdentity.Binding(profile, source.Identity, target.Identity);
        var previousBinding = OutlookIdentity.Binding(profile, source.Identity, OutlookIdentity.Classic(profile.Outlook));
        // A missing state file (null) is an error here, because the mappings to carry over exist
        // only in that file.
        var state = await store.LoadExistingAsync(token).ConfigureAwait(false) ?? throw new ProfileException("Für die Übernahme wird die bestehende Statusdatei des ursprünglichen klassischen Profils benötigt. Profilkennung, Datenquelle und Statusverzeichnis beibehalten.");
        if (state.Pending.Count != 0) throw new ProfileException("Offene Schreibvorgänge müssen vor der Übernahme im ursprünglichen Profil geklärt werden.");
        // The migration is already finished, so only the contact count is reported with the
        // completed flag set, and neither side is read.
        if (state.Binding == binding && state.Migration is null) return new(state.Entries.Count(x => x.Kind == EntityKind.Contact), preview, true);
        if (state.Binding != previousBinding && state.Binding != binding) throw new ProfileException("Die Statusdatei gehört zu einer anderen Quelle oder einem anderen früheren Outlook-Ziel. Es wurden keine Zuordnungen verändert.");
        if (state.Migration is not null && (state.Migration.SourceIdentity != source.Identity || state.Migration.TargetIdentity != target.Identity || state.Migration.PreviousBinding != previousBinding))
            throw new ProfileException("Die begonnene Übernahme gehört zu einer anderen Quelle oder einem anderen Microsoft-Ziel.");
        var sourceItems = (await source.ReadAsync(EntityKind.Contact, token).ConfigureAwait(false)).ToDictionary(x => x.Id, StringComparer.Ordinal);
        var targetList = await target.ReadAsync(EntityKind.Contact, token).ConfigureAwait(false);
        var targetItems = targetList.ToDictionary(x => x.Id, StringComparer.Ordinal);
        var planned = new List<SyncEntry>();
        // The state is already bound to the new target but Migration is still set, so an earlier
        // run saved the new state without finishing the rebinding, and its entries already hold
        // Graph IDs.
        if (state.Binding == binding)
        {
            if (state.Migration is null) throw new ProfileException("Die Übernahme ist nicht eindeutig dokumentiert.");
            planned.AddRange(state.Entries.Where(x => x.Kind == EntityKind.Contact));
        }
        else
        {
            var legacyEntries = state.Entries.Where(x => x.Kind == EntityKind.Contact).ToArray();
            List<SyncEntry> unresolved = [];
            foreach (var entry in legacyEntries)
            {
                // A Graph contact whose link names this source ID under either binding is taken
                // directly, for example one rebound by an interrupted run or copied along with its
                // mapping fields.
                var matches = targetList.Where(x => x.Link == new SourceLink(previousBinding, entry.SourceId) || x.Link == new SourceLink(binding, entry.SourceId)).ToArray();
                if (matches.Length > 1) throw new ProfileException("Mehrere Microsoft-Kontakte tragen dieselbe bisherige Zuordnung. Die Übernahme wurde vor Änderungen angehalten.");
                if (matches.Length == 1) planned.Add(entry with { TargetId = matches[0].Id });
                else unresolved.Add(entry);
            }
            if (unresolved.Count > 0)
            {
                // Entries still holding classic IDs are translated in one batch, and each
                // translated ID must exist in the chosen folder, otherwise the run stops without
                // creating a replacement.
                var translations = await target.TranslateClassicIdsAsync(unresolved.Select(x => x.TargetId), token).ConfigureAwait(false);
                foreach (var entry in unresolved)
                {
                    if (!translations.TryGetValue(entry.TargetId, out var migratedId) || !targetItems.ContainsKey(migratedId)) throw new ProfileException("Ein bisheriger Kontakt fehlt im gewählten Microsoft-Postfachordner. Lokale PST-Kontakte gegebenenfalls zuerst mit ihren Zuordnungsfeldern in diesen Ordner übertragen. Es wurde kein Ersatzkontakt angelegt.");
                    planned.Add(entry with { TargetId = migratedId });
                }
            }
        }
        // If two source entries would resolve to the same Graph contact ID, the mapping would not
        // be one-to-one, so the run stops.
        if (planned.GroupBy(x => x.TargetId, StringComparer.Ordinal).Any(x => x.Count() != 1)) throw new ProfileException("Mehrere DOMUS-Kontakte würden denselben Microsoft-Kontakt verwenden. Die Übernahme wurde angehalten.");
        foreach (var entry in planned)
        {
            if (!sourceItems.ContainsKey(entry.SourceId) || !targetItems.TryGetValue(entry.TargetId, out var destination)) throw new ProfileException("Für die Übernahme müssen sämtliche bisher zugeordneten Kontakte auf beiden Seiten vorhanden sein.");
            if (destination.UnsupportedReason is not null) throw new ProfileException(destination.UnsupportedReason);
            // A destination is rejected if it has a link that points to a different source ID or
            // binding, or if it has no link but a legacy source ID for another source.
            if (destination.Link is not null && destination.Link != new SourceLink(previousBinding, entry.SourceId) && destination.Link != new SourceLink(binding, entry.SourceId) || destination.Link is null && destination.LegacySourceId is not null && destination.LegacySourceId != entry.SourceId)
                throw new ProfileException("Ein Microsoft-Kontakt trägt eine andere bestehende DOMUS-Zuordnung. Die Übernahme wurde angehalten.");
        }
        // Any linked contact outside the new binding that is not part of the plan, including ones
        // under the previous binding, blocks the run.
        if (targetList.Any(x => x.Link is not null && x.Link.Scope != binding && !planned.Any(y => y.TargetId == x.Id))) throw new ProfileException("Der Kontaktordner enthält weitere verwaltete Zuordnungen außerhalb dieses Profils. Bitte zuerst die ursprünglichen Profile und Statusdateien klären.");
        // On resume the stored state is reused, and otherwise a fresh state holds only the planned
        // contact entries plus a Migration record.
        var newState = state.Binding == binding
            ? state
            : new SyncState { Binding = binding, Entries = planned, Migration = new TargetMigration(previousBinding, source.Identity, target.Identity) };
        // The quota is checked against the state the migration would produce, so preview and real
        // runs apply the same limits.
        await quota.CheckAsync(sourceItems.Values, targetList, newState, profile, preview, token).ConfigureAwait(false);
        var selection = quota.TrialSelection;
        if (selection is not null && planned.Any(x => !selection.SourceIds.Contains(x.SourceId))) throw new ProfileException("Die vorhandenen Zuordnungen überschreiten die feste Testauswahl. Für ihre vollständige Übernahme wird eine passende Lizenz benötigt; es wurden keine Microsoft-Kontakte geändert.");
        // Preview stops here with the planned count and the completed flag false, so nothing has
        // been written.
        if (preview) return new(planned.Count, true, false);
        string? backup = null;
        if (state.Binding != binding)
        {
            // A random GUID gives a unique backup name, and overwrite is false, so an existing
            // file is never replaced.
            backup = statePath + ".before-microsoft365-" + Guid.NewGuid().ToString("N") + ".json";
            File.Copy(statePath, backup, false);
            // Saving before any contact is touched means a crash leaves a state bound to the new
            // target with Migration set, and the next run resumes on the path above.
            await store.SaveAsync(newState, token).ConfigureAwait(false);
        }
        // Each contact's current link is passed next to the new one, so the rebinding starts from
        // the link read at the start of this run.
        foreach (var entry in planned) await target.RebindAsync(entry.TargetId, targetItems[entry.TargetId].Link, new(binding, entry.SourceId), token).ConfigureAwait(false);
        // Clearing the marker and saving marks the migration as done, so the next call returns
        // early.
        newState.Migration = null;
        await store.SaveAsync(newState, token).ConfigureAwait(false);
        return new(planned.Count, false, true, backup);
    }
}
