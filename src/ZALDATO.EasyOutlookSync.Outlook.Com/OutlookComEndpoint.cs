/*
 * Reads and writes Outlook contacts and appointments through late-bound COM, converting each
 * native item into a SyncItem and back. Every public operation runs its body through the
 * StaWorker. Connect lazily opens one shared Outlook application and MAPI session, and they are
 * reused until DisposeAsync releases them. Reads walk the configured folder, map native fields and
 * custom user properties into a sorted data dictionary, and stamp a revision hash. Writes validate
 * the item and check its folder, item class, revision and source link. They then apply fields and
 * user properties, save, and reread. COM objects held in locals are released in finally blocks.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ZALDATO.EasyOutlookSync.Contracts;
namespace ZALDATO.EasyOutlookSync.Outlook.Com;

/// <summary>
/// Bridges one configured Outlook profile, contacts folder and calendar folder. The constructor
/// flags decide whether appointments are allowed, whether the contact Title is synced, and which
/// contact field set applies.
/// </summary>
public sealed class OutlookComEndpoint : IOutlookEndpoint, ISyncEndpoint, IAsyncDisposable
{
    public OutlookComEndpoint(OutlookOptions options, string? appointmentUser = null, bool editContactTitle = false, bool supportsAppointments = true, DomusProduct product = DomusProduct.Domus1000) { this.options = options; this.appointmentUser = appointmentUser; this.editContactTitle = editContactTitle; this.supportsAppointments = supportsAppointments; this.product = product; worker = new(); }
    public string Identity => OutlookIdentity.Classic(options);
    /// <summary>
    /// Enumerates the configured folder and keeps only entries whose Class matches the kind. Other
    /// entry types in the folder are skipped silently instead of failing the read.
    /// </summary>
    public Task<IReadOnlyList<SyncItem>> ReadAsync(EntityKind kind, CancellationToken cancellationToken) => worker.InvokeAsync(() =>
    {
        EnsureSupported(kind);
        Connect();
        dynamic? folder = Folder(kind);
        dynamic? items = null;
        try
        {
            items = folder!.Items;
            // Set before Count is read, so recurring series are not expanded into occurrences and
            // the count matches stored items.
            if (kind == EntityKind.Appointment) items.IncludeRecurrences = false;
            int total = (int)items.Count;
            List<SyncItem> result = [];
            // The Outlook Items collection is 1-based, so the loop runs from 1 through Count
            // inclusive.
            for (int i = 1; i <= total; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                dynamic item = items.Item(i);
                // Each item is released even when ReadItem throws, so a bad entry does not leak
                // its COM reference before the exception propagates.
                try { if ((int)item.Class == (kind == EntityKind.Contact ? 40 : 26)) result.Add(ReadItem(item, kind)); }
                finally { Release(item); }
            }
            return (IReadOnlyList<SyncItem>)result;
        }
        finally { Release(items); Release(folder); }
    }, cancellationToken);

    /// <summary>
    /// Needs only a connected session; the folder tree is read by the enumerator on the worker.
    /// </summary>
    public Task<IReadOnlyList<OutlookFolderInfo>> ListFoldersAsync(CancellationToken cancellationToken) => worker.InvokeAsync<IReadOnlyList<OutlookFolderInfo>>(() =>
    {
        Connect();
        return new OutlookFolderEnumerator(cancellationToken).Read(session!);
    }, cancellationToken);

    public Task<SyncItem> CreateAsync(SyncItem item, SourceLink? link, CancellationToken cancellationToken) => worker.InvokeAsync<SyncItem>(() =>
    {
        EnsureSupported(item.Kind);
        Validate(item); Connect();
        // The native item is created in the configured folder, so its parent always matches
        // FolderId and later updates pass the move check.
        dynamic? folder = Folder(item.Kind), items = null, native = null;
        try
        {
            items = folder!.Items;
            native = items.Add(item.Kind == EntityKind.Contact ? "IPM.Contact" : "IPM.Appointment");
            Apply(native, item, link);
            // Saving comes before the reread, so the returned EntryID, modification time and
            // revision reflect the stored item.
            native.Save();
            return ReadAfterSave(native, item.Kind);
        }
        finally { Release(native); Release(items); Release(folder); }
    }, cancellationToken);

    /// <summary>
    /// Implements optimistic concurrency. The item is reread, and its freshly computed revision
    /// must equal expectedRevision or the write is refused.
    /// </summary>
    public Task<SyncItem> UpdateAsync(SyncItem item, string expectedRevision, SourceLink? link, CancellationToken cancellationToken) => worker.InvokeAsync<SyncItem>(() =>
    {
        EnsureSupported(item.Kind);
        Validate(item); Connect();
        dynamic native = ((dynamic)session!).GetItemFromID(item.Id, StoreArgument(item.Kind));
        dynamic? parent = null;
        try
        {
            parent = native.Parent;
            // Comparing the parent EntryID with the configured folder catches items the user moved
            // after the last read. It is reported as a concurrency conflict rather than a
            // rejection.
            if ((string)parent.EntryID != FolderId(item.Kind)) throw new ConcurrencyException("Der Outlook-Eintrag wurde in einen anderen Ordner verschoben.");
            if ((int)native.Class != (item.Kind == EntityKind.Contact ? 40 : 26)) throw new WriteRejectedException("Unerwarteter Outlook-Eintragstyp.");
            SyncItem current = ReadItem(native, item.Kind);
            if (current.UnsupportedReason is not null) throw new WriteRejectedException(current.UnsupportedReason);
            if (current.Revision != expectedRevision) throw new ConcurrencyException("Der Outlook-Eintrag wurde seit dem Einlesen geändert.");
            // An item without a stored link may be claimed by any source. One already linked may
            // only be rewritten by the same scope and source id, and SourceLink equality decides
            // this.
            if (current.Link is not null && current.Link != link) throw new WriteRejectedException("Der Outlook-Eintrag gehört zu einer anderen Datenquelle.");
            Apply(native, item, link); native.Save();
            return ReadAfterSave(native, item.Kind);
        }
        finally { Release(parent); Release(native); }
    }, cancellationToken);

    private void EnsureSupported(EntityKind kind)
    {
        if (kind == EntityKind.Appointment && !supportsAppointments) throw new ProfileException("DOMUS ERP synchronisiert ausschließlich Kontakte.");
    }

    private void Connect()
    {
        // The session, once opened, is reused by every later call on the worker until disposal.
        if (session is not null) return;
        if (!Environment.UserInteractive) throw new ProfileException("Outlook benötigt eine interaktive Windows-Sitzung. Die Aufgabe nur bei angemeldetem Benutzer ausführen.");
        try
        {
            Type type = Type.GetTypeFromProgID("Outlook.Application") ?? throw new ProfileException("Klassisches Outlook ist nicht als COM-Anwendung registriert.");
            application = Activator.CreateInstance(type) ?? throw new ProfileException("Klassisches Outlook konnte nicht gestartet werden.");
            dynamic dynamicApplication = application, dynamicSession; session = dynamicSession = dynamicApplication.GetNamespace("MAPI");
            // Arguments are the profile, an omitted password, no dialog and no new session, so the
            // call can attach to an Outlook instance that is already running.
            dynamicSession.Logon(options.ProfileName, Missing.Value, false, false);
            // The attached session may run a different profile than requested. The profile name is
            // compared case-insensitively after logon, and a mismatch aborts before any folder is
            // touched.
            if (!string.Equals((string)dynamicSession.CurrentProfileName, options.ProfileName, StringComparison.OrdinalIgnoreCase)) throw new ProfileException("Das geöffnete Outlook-Profil weicht vom konfigurierten Profil ab.");
        }
        catch { Release(session); session = null; Release(application); application = null; throw; }
    }

    private dynamic Folder(EntityKind kind)
    {
        dynamic folder = ((dynamic)session!).GetFolderFromID(FolderId(kind), StoreArgument(kind));
        // The folder's default item type must suit the kind. The folder is released before
        // throwing, because the caller never receives it to release.
        if ((int)folder.DefaultItemType != (kind == EntityKind.Contact ? 2 : 1)) { Release(folder); throw new ProfileException("Der gewählte Outlook-Ordner hat den falschen Eintragstyp."); }
        return folder;
    }

    private string FolderId(EntityKind kind) => kind == EntityKind.Contact ? options.ContactsFolderEntryId : options.CalendarFolderEntryId;
    private object StoreArgument(EntityKind kind)
    {
        string? storeId = kind == EntityKind.Contact ? options.ContactsStoreId : options.CalendarStoreId;
        // Blank store ids become Missing.Value, so COM sees the optional store argument as
        // omitted.
        return string.IsNullOrWhiteSpace(storeId) ? Missing.Value : storeId;
    }

    private SyncItem ReadAfterSave(dynamic native, EntityKind kind)
    {
        // The item is already saved at this point. Wrapping failures in IOException lets callers
        // tell "written but not reread" apart from a rejected write.
        try { return ReadItem(native, kind); }
        catch (Exception exception) { throw new IOException("The Outlook save completed but its result could not be reread.", exception); }
    }

    /// <summary>
    /// Builds Data in layers. First come the stored JSON metadata and the role flags, then native
    /// contact or appointment fields that overwrite metadata keys. The result is hashed into
    /// Revision.
    /// </summary>
    private SyncItem ReadItem(dynamic native, EntityKind kind)
    {
        dynamic properties = native.UserProperties;
        try
        {
            SortedDictionary<string, string> data = ReadMetadata(properties);
            // A present chunk count marks data this code wrote earlier, and it switches contact
            // reading to only the keys recorded there.
            bool ownedData = GetUserProperty(properties, "EasyOutlookSyncDataCount") is not null;
            foreach (var pair in RoleProperties)
            {
                (string key, string property) = pair;
                string? value = GetUserProperty(properties, property);
                // Role flags normalise to "true" or an empty string. A property value of "False"
                // or an unparsable one yields "".
                if (value is not null) data[key] = bool.TryParse(value, out bool present) && present ? "true" : "";
            }

            if (kind == EntityKind.Contact)
            {
                foreach (var pair in ContactFields(product))
                {
                    (string key, string property) = pair;
                    // On owned items, contact fields that were never part of the stored data stay
                    // absent. Reading therefore does not introduce keys the source did not send.
                    if (ownedData && !data.ContainsKey(key)) continue;
                    if (key == "Title" && !editContactTitle) continue;
                    data[key] = Text(Get(native, property));
                }

                // The address block follows the roles. With IsCreditor "true", Street is read from
                // BusinessAddressStreet; with no creditor or debtor flag, it comes from
                // HomeAddressStreet.
                string addressRole = Flag(data, "IsCreditor") || Flag(data, "IsDebtor") ? "BusinessAddress" : "HomeAddress";
                foreach (var pair in AddressProperties)
                {
                    (string key, string property) = pair;
                    data[key] = Text(Get(native, addressRole + property));
                }
                data["Fax"] = Text(Get(native, addressRole == "BusinessAddress" ? "BusinessFaxNumber" : "HomeFaxNumber"));
                // Derived only on read. A LastName or Keyword beginning with "Leerstand" in any
                // case sets "true", otherwise "".
                data["IsVacancy"] = ((data.GetValueOrDefault("LastName", "").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase) || data.GetValueOrDefault("Keyword", "").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase))) ? "true" : "";
            }
            else
            {
                data["Subject"] = Text(native.Subject);
                data["Body"] = Text(native.Body);
                data["Location"] = Text(native.Location);
                data["Beginning"] = Utc((DateTime)native.StartUTC);
                data["Ending"] = Utc((DateTime)native.EndUTC);
                // Falls back from the user property to the stored metadata value, then to the
                // constructor's appointmentUser, then to "".
                data["User"] = GetUserProperty(properties, "EasyOutlookSyncUser") ?? data.GetValueOrDefault("User", appointmentUser ?? "");
                foreach (string property in ReferenceProperties)
                {
                    string? value = GetUserProperty(properties, property);
                    // "0" is normalised to "", so unset references compare equal whatever form
                    // Outlook stored.
                    if (value is not null) data[property] = value == "0" ? "" : value;
                }
            }
            string? scope = GetUserProperty(properties, "EasyOutlookSyncScope"), sourceId = GetUserProperty(properties, "EasyOutlookSyncSourceId");
            // Scope and source id are written together by Apply. Only one of them being present
            // means the link is corrupt, and the item is refused.
            if ((scope is null) != (sourceId is null)) throw new WriteRejectedException("Die Datenquellenkennung eines Outlook-Eintrags ist unvollständig.");
            string? link = GetUserProperty(properties, kind == EntityKind.Contact ? "ContactId" : "AppointmentId");
            if (link is "" or "0") link = null;
            // Legacy contact ids without a dash get the person id appended. ContactId "123" with
            // ContactPersonId "7" becomes "123-7", while a ContactPersonId of "0" leaves "123".
            if (kind == EntityKind.Contact && link is not null && !link.Contains('-'))
            {
                string? contactPersonId = GetUserProperty(properties, "ContactPersonId");
                if (contactPersonId is not null and not "0" and not "") link = link + "-" + contactPersonId;
            }
            string? unsupported = null;
            // Recurring, meeting and all-day appointments are still listed but marked unsupported.
            // Validate and UpdateAsync refuse to write them.
            if (kind == EntityKind.Appointment && ((bool)native.IsRecurring || (int)native.MeetingStatus != 0 || (bool)native.AllDayEvent)) unsupported = "Serien-, Ganztags- und Besprechungstermine sind in dieser Zuordnung nicht enthalten.";
            SyncItem item = new()
            {
                Kind = kind,
                Id = (string)native.EntryID,
                Data = data,
                Link = scope is null ? null : new SourceLink(scope, sourceId!),
                LegacySourceId = link,
                UnsupportedReason = unsupported,
                ModifiedAt = new DateTimeOffset(((DateTime)native.LastModificationTime).ToUniversalTime())
            };
            // The revision covers content, modification time and link. A change to any of them,
            // including relinking alone, makes expectedRevision checks fail.
            string?[] parts = [ItemHash.Content(item), "|", item.ModifiedAt?.ToString("O"), "|", scope, "|", sourceId];
            return item with { Revision = ItemHash.Text(string.Concat(parts)) };
        }
        finally { Release(properties); }
    }

    private void Apply(dynamic native, SyncItem item, SourceLink? link)
    {
        dynamic properties = native.UserProperties;
        try
        {
            // The whole Data dictionary is kept as JSON metadata. This preserves keys with no
            // native Outlook field and records which contact keys the item owns.
            SortedDictionary<string, string> stored = new(item.Data, StringComparer.Ordinal);
            // These appointment columns live in native fields and are always reread from them, so
            // they are kept out of the metadata.
            if (item.Kind == EntityKind.Appointment) foreach (string column in new[] { "Beginning", "Ending", "Subject", "Body", "Location" }) stored.Remove(column);
            IReadOnlyList<string> metadata = MetadataChunks.Split(JsonSerializer.Serialize(stored));

            if (item.Kind == EntityKind.Contact)
            {
                // The managed notes are computed from the body before any field is set. The new
                // body is assigned only after the field loops.
                dynamic managedNotes = ManagedNotes.Update(Text(native.Body), item.Data);
                foreach (var pair in ContactFields(product))
                {
                    (string key, string property) = pair;
                    // Only keys present in Data are written, so missing keys leave the existing
                    // Outlook values untouched. Address fields below are always written, even as
                    // empty.
                    if (!item.Data.ContainsKey(key)) continue;
                    if (key == "Title" && !editContactTitle) continue;
                    Set(native, property, item.Value(key));
                }
                string addressRole = item.Flag("IsCreditor") || item.Flag("IsDebtor") ? "BusinessAddress" : "HomeAddress";
                foreach (var pair in AddressProperties)
                {
                    (string key, string property) = pair;
                    Set(native, addressRole + property, item.Value(key));
                }
                Set(native, addressRole == "BusinessAddress" ? "BusinessFaxNumber" : "HomeFaxNumber", item.Value("Fax"));
                native.Body = managedNotes;
                foreach (var pair in RoleProperties)
                {
                    (string key, string property) = pair;
                    // Role flags are stored as booleans with user property type 6 instead of the
                    // default text type 1.
                    SetUserProperty(properties, property, item.Flag(key), 6);
                }
            }
            else
            {
                native.StartUTC = ParseUtc(item.Value("Beginning")).UtcDateTime;
                native.EndUTC = ParseUtc(item.Value("Ending")).UtcDateTime;
                native.Subject = item.Value("Subject");
                native.Body = item.Value("Body");
                native.Location = item.Value("Location");
                SetUserProperty(properties, "EasyOutlookSyncUser", item.Value("User"));
                foreach (string property in ReferenceProperties) SetUserProperty(properties, property, item.Value(property));
            }
            // Metadata is written before the link, so both are saved together by the caller's
            // single Save.
            WriteMetadata(properties, metadata);
            if (link is not null)
            {
                SetUserProperty(properties, "EasyOutlookSyncScope", link.Scope);
                SetUserProperty(properties, "EasyOutlookSyncSourceId", link.SourceId);
                SetUserProperty(properties, item.Kind == EntityKind.Contact ? "ContactId" : "AppointmentId", link.SourceId);
                // ContactPersonId takes the segment after the first dash: "123-7" stores "7", and
                // a source id without a dash stores "0".
                if (item.Kind == EntityKind.Contact) SetUserProperty(properties, "ContactPersonId", link.SourceId.Contains('-') ? link.SourceId.Split('-')[1] : "0");
            }
        }
        finally { Release(properties); }
    }

    private static void Validate(SyncItem item)
    {
        if (item.UnsupportedReason is not null) throw new WriteRejectedException(item.UnsupportedReason);
        // An equal start and end is rejected as well; malformed times throw from ParseUtc before
        // the comparison.
        if (item.Kind == EntityKind.Appointment && ParseUtc(item.Value("Ending")) <= ParseUtc(item.Value("Beginning"))) throw new WriteRejectedException("Das Terminende muss nach dem Beginn liegen.");
        // At least one of first name, last name or company must be non-blank.
        if (item.Kind == EntityKind.Contact && string.IsNullOrWhiteSpace(item.Value("FirstName")) && string.IsNullOrWhiteSpace(item.Value("LastName")) && string.IsNullOrWhiteSpace(item.Value("CompanyName"))) throw new WriteRejectedException("Kontakte benötigen einen Namen.");
    }
    /// <summary>
    /// Values must match the round-trip "O" pattern that Utc produces; any other form is rejected
    /// rather than guessed.
    /// </summary>
    private static DateTimeOffset ParseUtc(string? value) => DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : throw new WriteRejectedException("Terminzeiten müssen ISO 8601 mit ausdrücklichem UTC-Versatz verwenden.");
    /// <summary>
    /// StartUTC and EndUTC already hold UTC, so the kind is set to Utc and the text ends in a
    /// "+00:00" offset.
    /// </summary>
    private static string Utc(DateTime value) => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Metadata is split across numbered text properties because one property holds limited text.
    /// The chunks are joined in index order and parsed as one JSON object.
    /// </summary>
    private static SortedDictionary<string,string> ReadMetadata(dynamic properties)
    {
        string? countText = GetUserProperty(properties, "EasyOutlookSyncDataCount");
        if (countText is null) return new(StringComparer.Ordinal);
        // A count outside 0 through 1000 or non-numeric text is treated as damaged data, not as
        // absent data.
        if (!int.TryParse(countText, out int count) || count is < 0 or > 1000) throw new WriteRejectedException("Ungültige Outlook-Zuordnungsdaten.");
        StringBuilder chunks = new();
        // Chunk names are zero-padded to four digits, so index 3 reads EasyOutlookSyncData0003.
        // Any missing chunk aborts the read.
        for (int i = 0; i < count; i++) chunks.Append(GetUserProperty(properties, $"EasyOutlookSyncData{i:D4}") ?? throw new WriteRejectedException("Unvollständige Outlook-Zuordnungsdaten."));
        try { return JsonSerializer.Deserialize<SortedDictionary<string,string>>(chunks.ToString()) ?? throw new WriteRejectedException("Leere Outlook-Zuordnungsdaten."); }
        catch (JsonException) { throw new WriteRejectedException("Beschädigte Outlook-Zuordnungsdaten."); }
    }
    private static void WriteMetadata(dynamic properties, IReadOnlyList<string> chunks)
    {
        // Chunks past a smaller new count stay in place, but ReadMetadata ignores them because it
        // reads only up to the count written next.
        for (int i = 0; i < chunks.Count; i++) SetUserProperty(properties, $"EasyOutlookSyncData{i:D4}", chunks[i]);
        SetUserProperty(properties, "EasyOutlookSyncDataCount", chunks.Count.ToString(CultureInfo.InvariantCulture));
    }
    private static string? GetUserProperty(dynamic properties, string name) { dynamic? p = properties.Find(name, true); try { return p is null ? null : Text(p.Value); } finally { Release(p); } }
    /// <summary>
    /// An absent property is added with the given type before its value is assigned, and the
    /// property object is released either way.
    /// </summary>
    private static void SetUserProperty(dynamic properties, string name, object? value, int type = 1) { dynamic? p = properties.Find(name, true); p ??= properties.Add(name, type, false); try { p!.Value = value; } finally { Release(p); } }
    /// <summary>
    /// Reflection on the COM object lets property names be built at runtime, such as an address
    /// role plus a field suffix.
    /// </summary>
    private static object? Get(object instance, string name) => instance.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, instance, null, CultureInfo.InvariantCulture);
    private static void Set(object instance, string name, object? value) => instance.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, instance, [value], CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes "", so missing Outlook values and empty strings compare and hash the same.
    /// </summary>
    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    private static bool Flag(IDictionary<string, string> data, string name) => data.TryGetValue(name, out string? value) && bool.TryParse(value, out bool result) && result;
    /// <summary>
    /// Final release drops every runtime-callable-wrapper reference at once. Non-COM values such as
    /// strings pass through untouched.
    /// </summary>
    private static void Release(object? value) { if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
    private static readonly Dictionary<string, string> ContactProperties = new()
    {
        ["FirstName"] = "FirstName", ["LastName"] = "LastName", ["Title"] = "Title", ["CompanyName"] = "CompanyName", ["Department"] = "Department",
        ["Keyword"] = "FileAs", ["PhoneBusiness"] = "BusinessTelephoneNumber", ["PhoneBusinessSecond"] = "Business2TelephoneNumber",
        ["PhoneHome"] = "HomeTelephoneNumber", ["PhoneHomeSecond"] = "Home2TelephoneNumber", ["PhoneMobile"] = "MobileTelephoneNumber", ["PhoneMobileSecond"] = "OtherTelephoneNumber", ["Email"] = "Email1Address", ["EmailSecond"] = "Email2Address",
        ["Website"] = "BusinessHomePage"
    };
    private static readonly Dictionary<string, string> AddressProperties = new()
    {
        ["Street"] = "Street", ["PoBox"] = "PostOfficeBox", ["Country"] = "Country", ["PostalCode"] = "PostalCode", ["City"] = "City"
    };
    private static readonly Dictionary<string, string> ErpContactProperties = new()
    {
        ["JobTitle"] = "JobTitle", ["EmailThird"] = "Email3Address", ["MailingStreet"] = "OtherAddressStreet",
        ["MailingPoBox"] = "OtherAddressPostOfficeBox", ["MailingCountry"] = "OtherAddressCountry",
        ["MailingPostalCode"] = "OtherAddressPostalCode", ["MailingCity"] = "OtherAddressCity"
    };
    private static readonly Dictionary<string, string> RoleProperties = new()
    {
        ["IsCreditor"] = "Kreditor", ["IsTenant"] = "Mieter", ["IsOwner"] = "Eigentümer", ["IsDebtor"] = "Debitor"
    };
    private static readonly string[] ReferenceProperties = ["ClientId", "CircleId", "BuildingId", "BuildingUnitId", "TenantId", "ContactId"];
    /// <summary>
    /// The extended product appends job title, a third e-mail and the other-address block to the
    /// base contact map. Other products use the base map alone.
    /// </summary>
    private static IEnumerable<KeyValuePair<string,string>> ContactFields(DomusProduct product) => product == DomusProduct.DomusErp ? ContactProperties.Concat(ErpContactProperties) : ContactProperties;
    public async ValueTask DisposeAsync()
    {
        // Release runs on the worker, where the COM objects were created. CancellationToken.None
        // keeps the release from being skipped, and the worker is disposed only afterwards.
        await worker.InvokeAsync(() => { Release(session); session = null; Release(application); application = null; return true; }, CancellationToken.None);
        worker.Dispose();
    }

    private readonly StaWorker worker;
    /// <summary>
    /// Shared by every operation and created lazily by Connect. They are only touched inside worker
    /// calls.
    /// </summary>
    private object? application; private object? session;
    private OutlookOptions options; private string? appointmentUser; private bool editContactTitle; private bool supportsAppointments; private DomusProduct product;
}
