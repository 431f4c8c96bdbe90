/*
 * Synchronizes contacts with one Microsoft 365 contacts folder through Microsoft Graph, sending
 * every request through a GraphTransport built from the HttpClient and token function. Remote
 * operations first confirm that the signed-in mailbox id equals the configured user id, and
 * contact operations also resolve the chosen folder; both results are cached in fields for the
 * instance's lifetime. Reads fetch every contact in the folder, load extra backup-chunk properties
 * guarded by the change key, and keep the result in lastRead so CreateAsync can refuse duplicates.
 * Create, update and rebind re-read the contact after writing, and any failed confirmation
 * surfaces as an IOException so the caller checks before repeating.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Outlook.Graph;

public sealed class GraphOutlookEndpoint : IOutlookEndpoint, IAsyncDisposable
{
    /// <summary>
    /// Field list shared by ReadAsync and Get, so folder reads and single reads hand Complete and
    /// GraphContactMapping.Read rows of the same shape.
    /// </summary>
    private const string ContactSelect = "id,parentFolderId,changeKey,lastModifiedDateTime,displayName,givenName,surname,title,companyName,department,fileAs,businessHomePage,businessPhones,homePhones,mobilePhone,emailAddresses,primaryEmailAddress,secondaryEmailAddress,tertiaryEmailAddress,jobTitle,homeAddress,businessAddress,otherAddress,personalNotes";

    private readonly GraphOptions options;
    private readonly DomusProduct product;
    private readonly bool editTitle;
    private readonly HttpClient http;
    private readonly GraphTransport transport;
    /// <summary>
    /// Set only after a successful identity check and never reset, so the "me" request runs at most
    /// once per successful instance.
    /// </summary>
    private bool accountVerified;
    /// <summary>
    /// Null until VerifyFolder stores the id Graph returns; Complete compares each contact's
    /// parentFolderId against it.
    /// </summary>
    private string? folderId;
    public string Identity => OutlookIdentity.Graph(options);
    /// <summary>
    /// When set, ReadAsync rejects the whole folder if any linked contact carries a different link
    /// scope; unlinked contacts pass.
    /// </summary>
    public string? RequiredScope { get; set; }

    /// <summary>
    /// The public path turns off automatic redirects on the handler and takes tokens from
    /// MicrosoftAuthentication.
    /// </summary>
    public GraphOutlookEndpoint(GraphOptions options, DomusProduct product, bool editContactTitle = false)
        : this(options, product, editContactTitle, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }),
            new MicrosoftAuthentication(options, null).GetTokenAsync)
    {
    }

    /// <summary>
    /// Whatever HttpClient is passed here is disposed by DisposeAsync along with the endpoint.
    /// </summary>
    internal GraphOutlookEndpoint(GraphOptions options, DomusProduct product, bool editContactTitle, HttpClient http, Func<CancellationToken, Task<string>> getToken)
    {
        this.options = options;
        this.product = product;
        this.editTitle = editContactTitle;
        this.http = http;
        transport = new GraphTransport(http, getToken);
    }

    /// <summary>
    /// Validates the options before any request; on a mismatch the flag stays false, so the next
    /// call checks again.
    /// </summary>
    private async Task VerifyAccount(CancellationToken token)
    {
        if (accountVerified) return;
        options.Validate(requireAccount: true);
        var me = await transport.SendAsync(HttpMethod.Get, "me?$select=id", null, token);
        if (GraphContactMapping.Text(me, "id") != options.UserId)
            throw new ProfileException("Das angemeldete Microsoft-Postfach weicht vom bestätigten Profil ab. Bitte erneut mit Microsoft anmelden.");
        accountVerified = true;
    }

    /// <summary>
    /// Stores the id Graph returns rather than the configured string, and rejects an empty one.
    /// </summary>
    private async Task VerifyFolder(CancellationToken token)
    {
        await VerifyAccount(token);
        if (folderId is not null) return;
        if (String.IsNullOrWhiteSpace(options.ContactsFolderId))
            throw new ProfileException("Bitte einen Microsoft-365-Kontaktordner auswählen.");
        var response = await transport.SendAsync(HttpMethod.Get, "me/contactFolders/" + Uri.EscapeDataString(options.ContactsFolderId) + "?$select=id,displayName", null, token);
        var id = GraphContactMapping.Text(response, "id");
        if (id.Length == 0)
            throw new ProfileException("Microsoft Graph lieferte keinen eindeutigen Kontaktordner.");
        folderId = id;
    }

    /// <summary>
    /// Walks the folder tree depth first, listing a parent before its children, and names each
    /// folder by its path; a top folder "Kunden" with child "Nord" yields "Microsoft
    /// 365/Kunden/Nord".
    /// </summary>
    public async Task<IReadOnlyList<OutlookFolderInfo>> ListFoldersAsync(CancellationToken cancellationToken)
    {
        await VerifyAccount(cancellationToken);
        var folders = new List<OutlookFolderInfo>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Pages through all folders at path, records each with its parent's id (empty at the top),
        // then recurses into that folder's childFolders before the next sibling.
        async Task Visit(string path, string parent, string parentId)
        {
            foreach (var item in await transport.AllAsync(path, cancellationToken))
            {
                var id = GraphContactMapping.Text(item, "id");
                // An empty id, an id seen before (a cycle), or a 10,001st folder aborts the whole
                // listing, since the id is added before the count is checked.
                if (id.Length == 0 || !visited.Add(id) || visited.Count > 10_000)
                    throw new ProfileException("Die Microsoft-Kontaktordner enthalten ungültige oder zyklische Kennungen.");
                var name = GraphContactMapping.Text(item, "displayName");
                var fullPath = parent + "/" + name;
                folders.Add(new OutlookFolderInfo(fullPath, id, options.UserId, "Contact", parentId, name, ""));
                await Visit("me/contactFolders/" + Uri.EscapeDataString(id) + "/childFolders?$select=id,displayName", fullPath, id);
            }
        }
        await Visit("me/contactFolders?$select=id,displayName", "Microsoft 365", "");
        return folders;
    }

    /// <summary>
    /// Replaced only by a fully successful ReadAsync; before the first read it is empty, so
    /// CreateAsync then relies on its server-side filter alone.
    /// </summary>
    private IReadOnlyList<SyncItem> lastRead = [];

    /// <summary>
    /// Contacts are completed one after another, costing extra requests for each chunked contact;
    /// lastRead stays unchanged if any check below fails.
    /// </summary>
    public async Task<IReadOnlyList<SyncItem>> ReadAsync(EntityKind kind, CancellationToken cancellationToken)
    {
        ContactOnly(kind);
        await VerifyFolder(cancellationToken);
        var basic = await transport.AllAsync("me/contactFolders/" + Uri.EscapeDataString(folderId!) + "/contacts?$select=" + ContactSelect + "&$expand=" + GraphContactMapping.Expand(GraphContactMapping.InitialPropertyIds), cancellationToken);
        var result = new List<SyncItem>();
        foreach (var row in basic) result.Add((await Complete(row, cancellationToken)).Item);
        // Rejects the whole read if any mapped id is empty or appears more than once.
        if (result.Any(x => x.Id.Length == 0) || result.GroupBy(x => x.Id, StringComparer.Ordinal).Any(x => x.Count() != 1))
            throw new ProfileException("Microsoft Graph lieferte fehlende oder doppelte Kontaktkennungen.");
        if (RequiredScope is not null && result.Any(x => x.Link is not null && x.Link.Scope != RequiredScope))
            throw new ProfileException("Der Microsoft-Ordner enthält bisherige oder fremde DOMUS-Zuordnungen. Bitte zuerst „Zuordnungen übernehmen“ im ursprünglichen Profil verwenden. Es wurden keine neuen Kontakte angelegt.");
        lastRead = result;
        return result;
    }

    /// <summary>
    /// Fetches by contact id rather than through the folder path, so Complete's parentFolderId
    /// check is what confirms folder membership.
    /// </summary>
    private async Task<Loaded> Get(string id, CancellationToken token)
    {
        await VerifyFolder(token);
        var row = await transport.SendAsync(HttpMethod.Get, "me/contacts/" + Uri.EscapeDataString(id) + "?$select=" + ContactSelect + "&$expand=" + GraphContactMapping.Expand(GraphContactMapping.InitialPropertyIds), null, token);
        // Graph must echo the requested id exactly.
        if (GraphContactMapping.Text(row, "id") != id) throw new ProfileException("Die Microsoft-Kontaktkennung hat sich unerwartet geändert.");
        return await Complete(row, token);
    }

    /// <summary>
    /// ChunkCount yields null when the contact has no backup chunks; otherwise a count of 45
    /// expands EasyOutlookSyncData0000 to EasyOutlookSyncData0044 in three requests of 20, 20 and 5
    /// properties.
    /// </summary>
    private async Task<Loaded> Complete(JsonObject row, CancellationToken token)
    {
        if (GraphContactMapping.Text(row, "parentFolderId") != folderId)
            throw new ConcurrencyException("Der Microsoft-Kontakt befindet sich nicht im gewählten Kontaktordner.");
        var properties = GraphContactMapping.Properties(row);
        if (GraphContactMapping.ChunkCount(properties) is { } count)
            // Backup chunks are expanded in batches of 20 per request, read sequentially.
            foreach (var batch in Enumerable.Range(0, count).Select(i => GraphContactMapping.Named($"EasyOutlookSyncData{i:D4}", false)).Chunk(20))
            {
                // The change key proves that every backup chunk belonged to one contact revision.
                var part = await transport.SendAsync(HttpMethod.Get, "me/contacts/" + Uri.EscapeDataString(GraphContactMapping.Text(row, "id")) + "?$select=id,changeKey&$expand=" + GraphContactMapping.Expand(batch), null, token);
                if (GraphContactMapping.Text(part, "changeKey") != GraphContactMapping.Text(row, "changeKey"))
                    throw new ConcurrencyException("Der Microsoft-Kontakt wurde während des Einlesens geändert. Bitte den Abgleich erneut starten.");
                // Chunk values are merged into the first row's property dictionary, overwriting
                // any entry with the same key.
                foreach (var pair in GraphContactMapping.Properties(part))
                    properties[pair.Key] = pair.Value;
            }
        return new Loaded(row, GraphContactMapping.Read(row, properties, product, editTitle));
    }

    /// <summary>
    /// The body is mapped before any request, so a mapping failure throws without network traffic;
    /// two duplicate guards then run before the POST.
    /// </summary>
    public async Task<SyncItem> CreateAsync(SyncItem item, SourceLink? link, CancellationToken cancellationToken)
    {
        ContactOnly(item.Kind);
        if (link is null) throw new WriteRejectedException("Neue Microsoft-Kontakte benötigen eine eindeutige DOMUS-Zuordnung.");
        var body = GraphContactMapping.Write(item, null, link, product, editTitle);
        await VerifyFolder(cancellationToken);
        // Never create a duplicate for a source id that is already known from the last read.
        if (lastRead.Any(x => x.Link?.SourceId == link.SourceId || x.LegacySourceId == link.SourceId))
            throw new WriteRejectedException("Für diese DOMUS-Kennung existiert bereits ein Microsoft-Kontakt. Bitte die bestehenden Zuordnungen übernehmen; es wurde kein Kontakt angelegt.");
        // Single quotes in the source id are doubled for the OData literal, so O'Brien becomes
        // O''Brien; the whole filter is URL-escaped on the next line.
        var queryFilter = "singleValueExtendedProperties/Any(p:p/id eq '" + GraphContactMapping.Named("EasyOutlookSyncSourceId", false) + "' and p/value eq '" + link.SourceId.Replace("'", "''", StringComparison.Ordinal) + "')";
        // Catches contacts linked to this source id since the last read; any match aborts the
        // creation.
        if ((await transport.AllAsync("me/contactFolders/" + Uri.EscapeDataString(folderId!) + "/contacts?$select=id&$filter=" + Uri.EscapeDataString(queryFilter), cancellationToken)).Count > 0)
            throw new WriteRejectedException("Der DOMUS-Kontakt wurde bereits mit diesem Microsoft-Ordner verknüpft. Der Abgleich muss neu eingelesen werden.");
        var created = await transport.SendAsync(HttpMethod.Post, "me/contactFolders/" + Uri.EscapeDataString(folderId!) + "/contacts", body, cancellationToken);
        var id = GraphContactMapping.Text(created, "id");
        // The POST has already run, so a missing id means a contact may exist; IOException marks
        // the outcome as unconfirmed.
        if (id.Length == 0) throw new IOException("Microsoft hat die Anlage beantwortet, aber keine Kontaktkennung geliefert. Der Vorgang bleibt zur Prüfung offen.");
        return await AfterWrite(id, link, created, cancellationToken);
    }

    /// <summary>
    /// Re-reads the contact, then requires a supported item, the expected revision and either no
    /// link or the same link before patching with the raw row as the merge base.
    /// </summary>
    public async Task<SyncItem> UpdateAsync(SyncItem item, string? expectedRevision, SourceLink link, CancellationToken cancellationToken)
    {
        ContactOnly(item.Kind);
        var loaded = await Get(item.Id, cancellationToken);
        if (loaded.Item.UnsupportedReason is not null) throw new WriteRejectedException(loaded.Item.UnsupportedReason);
        if (loaded.Item.Revision != expectedRevision)
            throw new ConcurrencyException("Der Microsoft-Kontakt wurde seit dem Einlesen geändert.");
        if (loaded.Item.Link is not null && loaded.Item.Link != link)
            throw new WriteRejectedException("Der Microsoft-Kontakt gehört zu einem anderen Synchronisationsbereich.");
        var body = GraphContactMapping.Write(item, loaded.Raw, link, product, editTitle);
        // expectedRevision goes to the transport with the PATCH as well as being compared above.
        var response = await transport.SendAsync(HttpMethod.Patch, "me/contacts/" + Uri.EscapeDataString(item.Id), body, cancellationToken, expectedRevision);
        return await AfterWrite(item.Id, link, response, cancellationToken);
    }

    // The write is deliberately not retried; its result must be checked before any repetition.
    private async Task<SyncItem> AfterWrite(string id, SourceLink link, JsonObject acknowledged, CancellationToken token)
    {
        // Any failure below, including ProfileException or ConcurrencyException from Get, becomes
        // an IOException; only cancellation passes through unchanged.
        try
        {
            var result = (await Get(id, token)).Item;
            if (result.Link != link) throw new IOException("Die Microsoft-Kontaktzuordnung wurde nicht bestätigt.");
            var acknowledgedEtag = GraphContactMapping.Text(acknowledged, "@odata.etag");
            // An empty etag in the write response skips this comparison; otherwise it must equal
            // the revision just re-read.
            if (acknowledgedEtag.Length > 0 && acknowledgedEtag != result.Revision)
                throw new IOException("Der Microsoft-Kontakt wurde unmittelbar nach dem Speichern erneut geändert.");
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new IOException("Der Microsoft-Schreibvorgang wurde ausgeführt; sein Ergebnis muss vor einer Wiederholung geprüft werden.", ex);
        }
    }

    /// <summary>
    /// Removes duplicate ids, sends up to 1,000 per request and maps each translated id back to its
    /// original hex input.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> TranslateClassicIdsAsync(IEnumerable<string> ids, CancellationToken token)
    {
        await VerifyAccount(token);
        var translated = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var batch in ids.Distinct(StringComparer.Ordinal).Chunk(1_000))
        {
            var encoded = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var id in batch)
            {
                byte[] bytes;
                try { bytes = Convert.FromHexString(id); }
                catch (FormatException) { throw new ProfileException("Die bisherige MAPI-Kontaktkennung kann nicht verlustfrei übersetzt werden."); }
                // An empty string parses to zero bytes and is rejected here.
                if (bytes.Length == 0) throw new ProfileException("Eine bisherige Kontaktkennung fehlt.");
                var base64 = Convert.ToBase64String(bytes);
                var padding = base64.Length - base64.TrimEnd('=').Length;
                // Encodes URL-safe base64 with padding replaced by its count; hex 0A0B0C0D gives
                // "CgsMDQ==", then "CgsMDQ" plus "2", so "CgsMDQ2".
                encoded.Add(base64.TrimEnd('=').Replace('+', '-').Replace('/', '_') + padding.ToString(CultureInfo.InvariantCulture), id);
            }
            var request = new JsonObject { ["inputIds"] = new JsonArray(encoded.Keys.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()), ["sourceIdType"] = "entryId", ["targetIdType"] = "restImmutableEntryId" };
            // A missing response body or missing value array rejects the whole translation.
            if (await transport.SendAsync(HttpMethod.Post, "me/translateExchangeIds", request, token) is not { } response || response["value"] is not JsonArray values)
                throw new ProfileException("Microsoft konnte die bisherigen Kontaktkennungen nicht bestätigen.");
            foreach (var value in values.OfType<JsonObject>())
            {
                // Never rely on response order.
                var source = GraphContactMapping.Text(value, "sourceId");
                var target = GraphContactMapping.Text(value, "targetId");
                // Entries without a target or with an unknown source are left out, so the result
                // can hold fewer ids than were passed in.
                if (target.Length > 0 && encoded.TryGetValue(source, out var original))
                    translated.Add(original, target);
            }
        }
        return translated;
    }

    /// <summary>
    /// Returns without writing when the link is already the desired one; otherwise the current link
    /// must still equal previous.
    /// </summary>
    public async Task RebindAsync(string id, SourceLink previous, SourceLink desired, CancellationToken token)
    {
        var loaded = await Get(id, token);
        if (loaded.Item.Link == desired) return;
        // An unlinked contact that carries a legacy source id may only be rebound to that same
        // source id.
        if (loaded.Item.Link != previous || (loaded.Item.Link is null && loaded.Item.LegacySourceId is not null && loaded.Item.LegacySourceId != desired.SourceId))
            throw new ProfileException("Eine Kontaktzuordnung hat sich während der Übernahme geändert. Es wurde kein Kontakt neu angelegt.");
        if (loaded.Item.UnsupportedReason is not null) throw new WriteRejectedException(loaded.Item.UnsupportedReason);
        // Patches only the link properties, passing the loaded revision to the transport;
        // AfterWrite's item is discarded, but its exceptions still propagate.
        var patch = new JsonObject { ["singleValueExtendedProperties"] = GraphContactMapping.Extended(GraphContactMapping.LinkProperties(desired)) };
        var response = await transport.SendAsync(HttpMethod.Patch, "me/contacts/" + Uri.EscapeDataString(id), patch, token, loaded.Item.Revision);
        await AfterWrite(id, desired, response, token);
    }

    private static void ContactOnly(EntityKind kind)
    {
        // Every public operation that takes an entity kind calls this before any request.
        if (kind != EntityKind.Contact) throw new ProfileException("Die Microsoft-365-Anbindung unterstützt ausschließlich Kontakte.");
    }

    public ValueTask DisposeAsync()
    {
        // Releases the HttpClient even when it was supplied through the internal constructor.
        http.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Keeps the raw Graph row next to the mapped item because GraphContactMapping.Write needs the
    /// row when updating.
    /// </summary>
    private sealed record Loaded(JsonObject Raw, SyncItem Item);
}
