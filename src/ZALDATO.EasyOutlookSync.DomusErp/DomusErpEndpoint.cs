/*
 * Connects the sync engine to a DOMUS SQL Server database. Contacts map to TA0160_Adresse and
 * persons to TA0165_AdresseAP, where a contact Id is "parent" and a person Id is "parent-person".
 * The overrides here add data kept in side tables. On read, EnrichAsync fills communication
 * values, role flags, building numbers, title and salutation texts and formatted additional
 * addresses, and records unresolvable data in UnsupportedReason. On write, SupplementAsync runs in
 * the caller's transaction: it first writes title and salutation keys, then communication rows,
 * then role links for main addresses only. ValidateSupplementResult then compares the stored
 * result with the request. Person items expect their parent item in the same list.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Data;
using Microsoft.Data.SqlClient;

namespace ZALDATO.EasyOutlookSync.DomusErp;

public sealed class DomusErpEndpoint : RelationalDomusEndpoint
{
    /// <summary>
    /// Set once in the constructor as "DomusErp|server|database|schema|timezone", so a change to
    /// any of these parts gives a different identity.
    /// </summary>
    public override string Identity => identity;
    private readonly string identity;
    /// <summary>
    /// Drops the last '|' segment, the time zone, and uppercases the rest;
    /// "DomusErp|srv|db|dbo|Europe/Berlin" becomes "DOMUSERP|SRV|DB|DBO", so changing only the time
    /// zone keeps the same license identity.
    /// </summary>
    public override string ContactLicenseIdentity => string.Join('|', identity.Split('|')[..^1]).ToUpperInvariant();
    /// <summary>
    /// Sixteen references, four for each of the four name slots (title, address salutation, mailing
    /// title, mailing address salutation); only the slot-1 salutations also carry a legacy text
    /// column.
    /// </summary>
    private static readonly NameReference[] AddressReferences =
        Enumerable.Range(1, 4).SelectMany(index =>
        {
            // Slot 1 gives fields with no suffix, such as "Title"; slot 3 gives "TitleThird" with
            // column "AdressenTitel3LFN".
            var suffix = index switch { 1 => "", 2 => "Second", 3 => "Third", _ => "Fourth" };
            return new[]
            {
                new NameReference("Title" + suffix, "AdressenTitel" + index + "LFN", true),
                new NameReference("AddressSalutation" + suffix, "AdressenAnschrift" + index + "LFN", false, index == 1 ? "AdressenAnschrift" : null),
                new NameReference("MailingTitle" + suffix, "AdressenPostTitel" + index + "LFN", true),
                new NameReference("MailingAddressSalutation" + suffix, "AdressenPostAnschrift" + index + "LFN", false, index == 1 ? "AdressenPostAnschrift" : null)
            };
        }).ToArray();
    /// <summary>
    /// Persons have only one name slot and no legacy text columns, so an unset key always reads
    /// back as an empty string for them.
    /// </summary>
    private static readonly NameReference[] PersonReferences =
    [
        new("Title", "AdressenAPTitelLFN", true),
        new("AddressSalutation", "AdressenAPAnschriftLFN", false)
    ];
    /// <summary>
    /// Loads every contact kind and checks that each configured type exists with the contact and
    /// value type its field expects. Returns KontaktartLFN mapped to the trimmed display name,
    /// which EnrichAsync uses to label unmapped communication rows.
    /// </summary>
    private async Task<Dictionary<int, string>> ReadCommunicationKindsAsync(
        DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        // Keyed by KontaktartLFN; a repeated key would make ToDictionary throw.
        var rows = (await QueryAsync(connection, transaction,
            "SELECT [KontaktartLFN],[KontaktTyp],[Bezeichnung],[WertTyp] FROM " + Table("TZ0919_Kontaktart"),
            Array.Empty<(object?, DbType)>(), token)).ToDictionary(x => Number(x, "KontaktartLFN"));
        // A mapping such as Email to a kind whose WertTyp is 1 fails here, which stops profile
        // probing and every enrichment.
        foreach (var (type, field) in communicationFields)
        {
            var expectedTypes = CommunicationFieldTypes[field];
            if (!rows.TryGetValue(type, out var row)
                || Number(row, "KontaktTyp") != expectedTypes.ContactType
                || Number(row, "WertTyp") != expectedTypes.ValueType)
                throw new ProfileException($"Die ERP-Kontaktart {type} für {field} fehlt oder hat einen unpassenden Kontakt-/Werttyp.");
        }
        return rows.ToDictionary(x => x.Key, x => RowText(x.Value, "Bezeichnung").Trim());
    }
    /// <summary>
    /// Reads both lookup tables in full; a null key column becomes 0 through Number.
    /// </summary>
    private async Task<(Dictionary<int, string> Titles, Dictionary<int, string> Salutations)> ReadNameLookupsAsync(
        DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        var titles = await QueryAsync(connection, transaction,
            "SELECT [TitelLFN],[Titel] FROM " + Table("TZ0916_Titel"), Array.Empty<(object?, DbType)>(), token);
        var salutations = await QueryAsync(connection, transaction,
            "SELECT [AnschriftLFN],[Anschrift] FROM " + Table("TZ0902_Anschrift"), Array.Empty<(object?, DbType)>(), token);
        return (titles.ToDictionary(x => Number(x, "TitelLFN"), x => RowText(x, "Titel")),
            salutations.ToDictionary(x => Number(x, "AnschriftLFN"), x => RowText(x, "Anschrift")));
    }

    /// <summary>
    /// Replaces each title and salutation field with the text its numeric key resolves to. The
    /// address and person tables are read in full and matched in memory. An empty list still runs
    /// every query, which ProbeSupplementSchemaAsync relies on to check the columns.
    /// </summary>
    private async Task EnrichNameReferencesAsync(
        List<SyncItem> items, DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        var (titles, salutations) = await ReadNameLookupsAsync(connection, transaction, token);
        var addresses = await QueryAsync(connection, transaction,
            "SELECT [AdressenLFN]," + string.Join(",", AddressReferences.Select(x => Quote(x.Column))) + " FROM " + Table("TA0160_Adresse"),
            Array.Empty<(object?, DbType)>(), token);
        var personAddresses = await QueryAsync(connection, transaction,
            "SELECT [AdresseAPLFN],[AdressenLFN]," + string.Join(",", PersonReferences.Select(x => Quote(x.Column))) + " FROM " + Table("TA0165_AdresseAP"),
            Array.Empty<(object?, DbType)>(), token);
        var addressRows = addresses.ToDictionary(x => Number(x, "AdressenLFN"));
        // Person rows are keyed by parent and person together, because a person number alone is
        // looked up only under its own address.
        var personRows = personAddresses.ToDictionary(x => (Parent: Number(x, "AdressenLFN"), Person: Number(x, "AdresseAPLFN")));
        // Main items are indexed so person items can copy fields from their parent; a person whose
        // parent is not in the list makes the indexer throw.
        var mainItems = items.Where(x => !x.Id.Contains('-')).ToDictionary(x => x.Id, StringComparer.Ordinal);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            // "123-45" and "123" both give parent 123.
            var parentId = int.Parse(item.Id.Split('-')[0], CultureInfo.InvariantCulture);
            var isPerson = item.Id.Contains('-');
            // Persons are matched through their PersonId data value rather than the second Id
            // segment; a missing row throws KeyNotFoundException.
            var row = isPerson ? personRows[(parentId, int.Parse(item.Value("PersonId"), CultureInfo.InvariantCulture))] : addressRows[parentId];
            if (isPerson)
            {
                var parentItem = mainItems[parentId.ToString(CultureInfo.InvariantCulture)];
                // Persons inherit the 14 address name fields that share no field name with
                // PersonReferences; their own "Title" and "AddressSalutation" are resolved below
                // from the person row.
                foreach (var reference in AddressReferences.Where(x => !PersonReferences.Any(y => y.Field == x.Field)))
                    item.Data[reference.Field] = parentItem.Value(reference.Field);
            }
            foreach (var reference in References(item))
            {
                var key = Number(row, reference.Column);
                var lookup = reference.IsTitle ? titles : salutations;
                // The fallback is the legacy text already read into the item by the contact map,
                // used when the key is null or 0; AddressSalutation thus keeps its
                // AdressenAnschrift text.
                var fallback = reference.LegacyColumn is null ? "" : item.Value(reference.Field);
                // A key that points at a missing lookup entry appends a reason to any existing
                // one, which keeps the duplicate-communication reason from EnrichAsync. The item
                // variable is reassigned so later references write to the replaced item.
                if (key > 0 && !lookup.ContainsKey(key))
                    item = items[index] = item with { UnsupportedReason = (item.UnsupportedReason is null ? "" : item.UnsupportedReason + " ") + $"Die ERP-Referenz {reference.Column}={key} kann nicht aufgelöst werden." };
                // Example: key 7 with titles {7: "Dr."} gives "Dr."; an unresolvable key 9 gives
                // "".
                item.Data[reference.Field] = key > 0 ? lookup.GetValueOrDefault(key, "") : fallback;
            }
        }
    }
    /// <summary>
    /// An Id with '-' denotes a person; this split decides reading, writing, allowed fields and
    /// validation alike.
    /// </summary>
    private static IReadOnlyList<NameReference> References(SyncItem item)
        => item.Id.Contains('-') ? PersonReferences : AddressReferences;

    /// <summary>
    /// Writes only changed references. Each changed text must match exactly one existing lookup
    /// entry; its key goes into the reference column, plus the text into the legacy column where
    /// one exists. Unchanged fields send no statements.
    /// </summary>
    private async Task WriteNameReferencesAsync(SyncItem item, SyncItem? before, DbConnection connection,
        DbTransaction transaction, CancellationToken token)
    {
        var isPerson = item.Id.Contains('-');
        foreach (var reference in References(item))
        {
            var value = item.Value(reference.Field);
            // For a new item, before is null, so any non-empty value counts as a change.
            var oldValue = before?.Value(reference.Field) ?? "";
            if (value == oldValue) continue;
            // 25 characters for titles and 50 for salutations, taken from NameReference.MaxLength.
            if (value.Length > reference.MaxLength)
                throw new WriteRejectedException($"Das Feld {reference.Field} überschreitet die ERP-Grenze von {reference.MaxLength} Zeichen.");
            // An empty value clears the reference by writing NULL, with no lookup query.
            object keyValue = DBNull.Value;
            if (value.Length > 0)
            {
                // The SQL comparison follows the column collation and may match
                // case-insensitively; the ordinal filter keeps only exact matches.
                var possible = (await QueryAsync(connection, transaction,
                    $"SELECT {Quote(reference.KeyColumn)},{Quote(reference.TextColumn)} FROM {Table(reference.LookupTable)}"
                    + $" WHERE {Quote(reference.TextColumn)}=@p0",
                    [(value, System.Data.DbType.String)], token))
                    .Where(x => string.Equals(RowText(x, reference.TextColumn), value, StringComparison.Ordinal)).ToList();
                // Zero matches reject the write, because no new entries are created; so do two
                // exact duplicates in the lookup table.
                if (possible.Count != 1)
                    throw new WriteRejectedException($"Für {reference.Field} ist genau ein vorhandener ERP-Stammdateneintrag erforderlich. Es werden keine neuen Titel oder Anreden angelegt.");
                keyValue = Number(possible[0], reference.KeyColumn);
            }
            var table = isPerson ? "TA0165_AdresseAP" : "TA0160_Adresse";
            var idColumn = isPerson ? "AdresseAPLFN" : "AdressenLFN";
            // The row id is the last Id segment: 45 for person "123-45", 123 for contact "123".
            var rowId = int.Parse(item.Id.Split('-')[^1], CultureInfo.InvariantCulture);
            // Positions in this list give the @p numbers, so each Parameter call takes the count
            // before its value is added.
            var parameters = new List<(object?, DbType)> { (keyValue, DbType.Int32) };
            var assignments = Quote(reference.Column) + "=@p0";
            if (reference.LegacyColumn is not null)
            {
                assignments += "," + Quote(reference.LegacyColumn) + "=@p1";
                parameters.Add((value, DbType.String));
            }
            // With a legacy column the list is [key, text], so the id is @p2; for a person without
            // one it is @p1, and the parent check then takes @p2.
            var predicate = Quote(idColumn) + "=" + Parameter(parameters.Count);
            parameters.Add((rowId, DbType.Int32));
            if (isPerson)
            {
                // Persons are also matched on their parent, so a person id under another address
                // changes no row.
                predicate += " AND [AdressenLFN]=" + Parameter(parameters.Count);
                parameters.Add((int.Parse(item.Id.Split('-')[0], CultureInfo.InvariantCulture), DbType.Int32));
            }
            await using var command = Command(connection, transaction,
                $"UPDATE {Table(table)} SET {assignments} WHERE {predicate}", parameters);
            // Zero or several affected rows are reported as a concurrency conflict instead of
            // silently passing.
            if (await ExecuteWriteCountAsync(command, token) != 1)
                throw new ConcurrencyException("Die ERP-Titel-/Anredenänderung hat nicht genau einen Datensatz geändert.");
        }
    }
    /// <summary>
    /// Formats every row of TA0166_Anschrift as a text block and stores, for each item, all blocks
    /// of its parent address in ErpAdditionalAddresses. Persons get the same text as their parent.
    /// </summary>
    private async Task EnrichAdditionalAddressesAsync(
        List<SyncItem> items, DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        var kindRows = await QueryAsync(connection, transaction,
            "SELECT [AnschriftArtLFN],[AnschriftArtBez] FROM " + Table("TZ0918_AnschriftArt"),
            Array.Empty<(object?, DbType)>(), token);
        // Kind 0 is the standard address; EnrichAsync checks the same rule and relies on it when
        // telling standard from other communication rows.
        if (!kindRows.Any(x => Number(x, "AnschriftArtLFN") == 0))
            throw new ProfileException("Die ERP-Standardanschrift mit AnschriftArtLFN=0 fehlt.");
        var kindNames = kindRows.ToDictionary(x => Number(x, "AnschriftArtLFN"), x => RowText(x, "AnschriftArtBez"));
        var (titles, salutations) = await ReadNameLookupsAsync(connection, transaction, token);
        var columns = new[]
        {
            "AdressenLFN", "AnschriftArtLFN", "Anschrift", "Anrede", "Anrede2", "Anrede3", "Anrede4",
            "Titel1LFN", "Vorname1", "Name1", "Titel2LFN", "Vorname2", "Name2", "Titel3LFN", "Vorname3", "Name3", "Titel4LFN", "Vorname4", "Name4",
            "Strasse", "Postfach", "Land", "PLZ", "Ort", "Ortsteil", "BundeslandNr", "Branche", "GueltigVon", "GueltigBis",
            "Anschrift1LFN", "Anschrift2LFN", "Anschrift3LFN", "Anschrift4LFN"
        };
        var rows = await QueryAsync(connection, transaction,
            "SELECT " + string.Join(",", columns.Select(Quote)) + " FROM " + Table("TA0166_Anschrift")
            + " ORDER BY [AdressenLFN],[AnschriftArtLFN]", Array.Empty<(object?, DbType)>(), token);
        // Rows are ordered by address and kind and GroupBy keeps that order, so blocks appear by
        // kind and are separated by a blank line.
        var formattedByParent = rows.GroupBy(x => Number(x, "AdressenLFN")).ToDictionary(x => x.Key, x => string.Join("\n\n", x.Select(row =>
        {
            // Unknown kinds get the heading "Weitere Anschrift".
            var lines = new List<string>
            {
                kindNames.GetValueOrDefault(Number(row, "AnschriftArtLFN"), "Weitere Anschrift")
            };
            for (var index = 1; index <= 4; index++)
            {
                // A missing or unresolved salutation key falls back, in slot 1 only, to the free
                // text in column Anschrift.
                var salutation = salutations.GetValueOrDefault(Number(row, "Anschrift" + index + "LFN"), index == 1 ? RowText(row, "Anschrift") : "");
                // Empty parts are dropped, so salutation "Frau", title "Dr." and an empty first
                // name give "Frau Dr. Name".
                var nameLine = string.Join(" ", new[]
                {
                    salutation,
                    titles.GetValueOrDefault(Number(row, "Titel" + index + "LFN"), ""),
                    RowText(row, "Vorname" + index),
                    RowText(row, "Name" + index)
                }.Where(x => x.Length > 0));
                if (nameLine.Length > 0) lines.Add(nameLine);
                // The first letter salutation column has no number suffix, while the following ones
                // are Anrede2 to Anrede4.
                var letterSalutation = RowText(row, "Anrede" + (index == 1 ? "" : index.ToString(CultureInfo.InvariantCulture)));
                if (letterSalutation.Length > 0) lines.Add("Briefanrede: " + letterSalutation);
            }
            foreach (var (columnName, label) in new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Strasse"] = "Straße", ["Postfach"] = "Postfach", ["Land"] = "Land", ["PLZ"] = "PLZ",
                ["Ort"] = "Ort", ["Ortsteil"] = "Ortsteil", ["BundeslandNr"] = "Bundeslandnummer",
                ["Branche"] = "Branche", ["GueltigVon"] = "Gültig von", ["GueltigBis"] = "Gültig bis"
            })
            {
                // Dates use a fixed invariant format so the text does not depend on machine
                // culture.
                var value = row.GetValueOrDefault(columnName) is DateTime date
                    ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : RowText(row, columnName);
                if (value.Length > 0) lines.Add(label + ": " + value);
            }
            return string.Join("\n", lines);
        })));
        // Items without rows get an empty string, so a field that earlier held text is cleared.
        foreach (var item in items)
            item.Data["ErpAdditionalAddresses"] = formattedByParent.GetValueOrDefault(
                int.Parse(item.Id.Split('-')[0], CultureInfo.InvariantCulture), "");
    }
    /// <summary>
    /// A missing or null column gives "".
    /// </summary>
    private static string RowText(Dictionary<string, object?> row, string column)
        => Convert.ToString(row.GetValueOrDefault(column), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Opens plain SqlConnection instances from the profile's connection string.
    /// </summary>
    public DomusErpEndpoint(DatabaseOptions options) : this(options, () => new SqlConnection(options.GetConnectionString())) { }
    /// <summary>
    /// The factory supplies connections to the base class, while this constructor still parses the
    /// connection string itself to validate it and build the identity.
    /// </summary>
    internal DomusErpEndpoint(DatabaseOptions options, Func<DbConnection> connectionFactory)
        : base(options, sqlServer: true, connectionFactory)
    {
        var builder = new SqlConnectionStringBuilder(options.GetConnectionString());
        if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            throw new ProfileException("Bitte SQL-Server und Datenbank vollständig eintragen.");
        // The schema and time zone come straight from options and are not checked here.
        identity = $"DomusErp|{builder.DataSource}|{builder.InitialCatalog}|{options.SqlSchema}|{options.TimeZoneId}";
        // Starts from the default mapping turned into field → type: PhoneBusiness → 1, up to
        // PhoneHome → 6.
        var communicationTypes = DefaultCommunicationFields.ToDictionary(x => x.Value, x => x.Key, StringComparer.Ordinal);
        // Profile entries override or add mappings, but only for the 11 fields in
        // CommunicationFieldTypes and only with positive types.
        foreach (var (field, type) in options.ErpCommunicationTypes)
        {
            if (!CommunicationFieldTypes.ContainsKey(field) || type <= 0)
                throw new ProfileException("Ungültige ERP-Kommunikationszuordnung für " + field + ".");
            communicationTypes[field] = type;
        }
        // Each ERP kind may feed one field only; setting Fax to 1 collides with the default
        // PhoneBusiness → 1 unless PhoneBusiness is remapped too.
        if (communicationTypes.Values.Distinct().Count() != communicationTypes.Count)
            throw new ProfileException("Eine ERP-Kontaktart darf nur einem Outlook-Feld zugeordnet werden.");
        // Inverted to type → field; the check above makes the inversion free of collisions.
        communicationFields = communicationTypes.ToDictionary(x => x.Value, x => x.Key);
    }
    /// <summary>
    /// Maps contact fields onto TA0160_Adresse columns with their length limits. The four role
    /// flags are SmallBoolean columns, and EnrichAsync overwrites them with values from
    /// TA0167_AdressArtLink.
    /// </summary>
    protected override EntityMap Contacts { get; } = new(
        "TA0160_Adresse", "AdressenLFN",
        [
            new("Salutation", "AdressenAnrede", 50),
            new("AddressSalutation", "AdressenAnschrift", 50),
            new("SalutationSecond", "AdressenAnrede2", 50),
            new("SalutationThird", "AdressenAnrede3", 50),
            new("SalutationFourth", "AdressenAnrede4", 50),
            new("FirstName", "AdressenvName1", 50),
            new("LastName", "AdressenName1", 50),
            new("FirstNameSecond", "AdressenvName2", 50),
            new("LastNameSecond", "AdressenName2", 50),
            new("FirstNameThird", "AdressenvName3", 50),
            new("LastNameThird", "AdressenName3", 50),
            new("FirstNameFourth", "AdressenvName4", 50),
            new("LastNameFourth", "AdressenName4", 50),
            new("Street", "AdressenStr", 70),
            new("PoBox", "AdressenPostfach", 50),
            new("Country", "AdressenLand", 3),
            new("PostalCode", "AdressenPLZ", 10),
            new("City", "AdressenOrt", 50),
            new("District", "AdressenOrtsteil", 50),
            new("MailingSalutation", "AdressenPostAnrede", 50),
            new("MailingAddressSalutation", "AdressenPostAnschrift", 50),
            new("MailingSalutationSecond", "AdressenPostAnrede2", 50),
            new("MailingSalutationThird", "AdressenPostAnrede3", 50),
            new("MailingSalutationFourth", "AdressenPostAnrede4", 50),
            new("MailingFirstName", "AdressenPostvName1", 50),
            new("MailingLastName", "AdressenPostName1", 50),
            new("MailingFirstNameSecond", "AdressenPostvName2", 50),
            new("MailingLastNameSecond", "AdressenPostName2", 50),
            new("MailingFirstNameThird", "AdressenPostvName3", 50),
            new("MailingLastNameThird", "AdressenPostName3", 50),
            new("MailingFirstNameFourth", "AdressenPostvName4", 50),
            new("MailingLastNameFourth", "AdressenPostName4", 50),
            new("MailingStreet", "AdressenPostStr", 70),
            new("MailingPoBox", "AdressenPostPostfach", 50),
            new("MailingCountry", "AdressenPostLand", 3),
            new("MailingPostalCode", "AdressenPostPLZ", 10),
            new("MailingCity", "AdressenPostOrt", 50),
            new("MailingDistrict", "AdressenPostOrtsteil", 50),
            new("PhoneHome", "AdressenTelPrivat", 50),
            new("PhoneBusiness", "AdressenTelFirma", 50),
            new("PhoneMobile", "AdressenMobil", 50),
            new("Fax", "AdressenFax", 50),
            new("Email", "AdressenEMAIL", 254),
            new("Website", "AdressenHomepage", 50),
            new("Keyword", "AdressenAlpha", 100),
            new("IsCreditor", "AdressenKred", null, ColumnValue.SmallBoolean),
            new("IsTenant", "AdressenMieter", null, ColumnValue.SmallBoolean),
            new("IsOwner", "AdressenEIG", null, ColumnValue.SmallBoolean),
            new("IsDebtor", "AdressenDeb", null, ColumnValue.SmallBoolean)
        ], "AdressenGeaendert", "AdressenGeaendertVon");
    /// <summary>
    /// Person fields live in TA0165_AdresseAP. AdressenLFN is the column this class's queries use
    /// to link each person row to its address.
    /// </summary>
    protected override EntityMap Persons { get; } = new(
        "TA0165_AdresseAP", "AdresseAPLFN",
        [
            new("Salutation", "AdressenAPAnrede", 50),
            new("FirstName", "AdressenAPVorname", 50),
            new("LastName", "AdressenAPName", 50),
            new("PhoneHome", "AdressenAPTelPrivat", 50),
            new("PhoneBusiness", "AdressenAPTel", 50),
            new("PhoneMobile", "AdressenAPMobil", 50),
            new("Fax", "AdressenAPFax", 50),
            new("Email", "AdressenAPeMail", 255),
            new("Department", "AdressenAPAbteilung", 100),
            new("JobTitle", "AdressenAPFunktion", 50),
            new("PersonInfo", "AdressenAPInfo", 2000)
        ], null, null, "AdressenLFN");
    /// <summary>
    /// Used only when the profile does not override a field; the keys are TZ0919 KontaktartLFN
    /// values.
    /// </summary>
    private static readonly Dictionary<int, string> DefaultCommunicationFields = new()
    {
        [1] = "PhoneBusiness",
        [2] = "Fax",
        [3] = "PhoneMobile",
        [4] = "Email",
        [5] = "Website",
        [6] = "PhoneHome"
    };
    /// <summary>
    /// Expected KontaktTyp and WertTyp for each field that may be mapped; phone fields need (1, 1),
    /// e-mail fields (3, 2).
    /// </summary>
    private static readonly Dictionary<string, (int ContactType, int ValueType)> CommunicationFieldTypes
        = new(StringComparer.Ordinal)
        {
            ["PhoneBusiness"] = (1, 1), ["PhoneBusinessSecond"] = (1, 1), ["PhoneHome"] = (1, 1),
            ["PhoneHomeSecond"] = (1, 1), ["PhoneMobile"] = (1, 1), ["PhoneMobileSecond"] = (1, 1),
            ["Fax"] = (2, 1), ["Email"] = (3, 2), ["EmailSecond"] = (3, 2),
            ["EmailThird"] = (3, 2), ["Website"] = (4, 3)
        };
    /// <summary>
    /// AdressArtLFN values in TA0167_AdressArtLink that map to the role flags; 3 and 4 are not
    /// mapped.
    /// </summary>
    private static readonly Dictionary<int, string> RoleFields = new()
    {
        [1] = "IsOwner",
        [2] = "IsTenant",
        [5] = "IsCreditor",
        [6] = "IsDebtor"
    };
    /// <summary>
    /// Type → field, fixed per instance; read, write, validation and probing all iterate it.
    /// </summary>
    private readonly Dictionary<int, string> communicationFields;

    /// <summary>
    /// Any row count other than one gives an empty version string rather than an error.
    /// </summary>
    protected override async Task<string> ReadVersionAsync(DbConnection connection, CancellationToken token)
    {
        var rows = await QueryAsync(connection, null,
            "EXEC " + Table("sp__Domus4000DataVersion"),
            Array.Empty<(object?, DbType)>(), token);
        return rows.Count == 1
            ? Convert.ToString(rows[0].GetValueOrDefault("BuildNumber"), CultureInfo.InvariantCulture) ?? ""
            : "";
    }
    /// <summary>
    /// Each WHERE 1=0 query returns no rows but fails if a table or column is missing, so the
    /// supplement schema is checked without reading data.
    /// </summary>
    protected override async Task ProbeSupplementSchemaAsync(DbConnection connection, CancellationToken token)
    {
        await QueryAsync(connection, null,
            "SELECT [KommunikationId],[AdressenLFN],[AdresseApLFN],[AnschriftArtLFN],"
            + "[KontaktartLFN],[WertString],[Created],[CreatedBy],[Changed],[ChangedBy] FROM "
            + Table("TA0169_AdresseKommunikation") + " WHERE 1=0", Array.Empty<(object?, DbType)>(), token);
        await QueryAsync(connection, null,
            "SELECT [AdressenLFN],[AdressArtLFN] FROM " + Table("TA0167_AdressArtLink")
            + " WHERE 1=0", Array.Empty<(object?, DbType)>(), token);
        await QueryAsync(connection, null,
            $"SELECT m.[AdressenLFN],o.[ObjektNR] FROM {Table("TA0300_MietEig")} m"
            + $" INNER JOIN {Table("TA0200_Objekt")} o ON m.[ObjektLFN]=o.[ObjektLFN] WHERE 1=0",
            Array.Empty<(object?, DbType)>(), token);
        await QueryAsync(connection, null,
            "SELECT [UStVaMeldezeitraum],[AdressePassiv] FROM " + Table("TA0160_Adresse")
            + " WHERE 1=0", Array.Empty<(object?, DbType)>(), token);
        // These calls also check the configured contact kinds and standard address kind 0, and run
        // the enrichment queries against an empty item list.
        await ReadCommunicationKindsAsync(connection, null, token);
        await EnrichNameReferencesAsync([], connection, null, token);
        await EnrichAdditionalAddressesAsync([], connection, null, token);
    }

    /// <summary>
    /// Only the first item's kind is checked, so the list is treated as all contacts or none. Side
    /// tables are loaded in full and matched in memory. The two final enrichment calls run last so
    /// their reasons append to the duplicate reason set here.
    /// </summary>
    protected override async Task EnrichAsync(List<SyncItem> items, DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        if (items.Count == 0 || items[0].Kind != EntityKind.Contact) return;
        var communicationKinds = await ReadCommunicationKindsAsync(connection, transaction, token);
        var addressKinds = await QueryAsync(connection, transaction,
            "SELECT [AnschriftArtLFN],[AnschriftArtBez] FROM " + Table("TZ0918_AnschriftArt"),
            Array.Empty<(object?, DbType)>(), token);
        if (!addressKinds.Any(x => Number(x, "AnschriftArtLFN") == 0))
            throw new ProfileException("Die ERP-Standardanschrift mit AnschriftArtLFN=0 fehlt.");
        // Uses the indexer and a null-forgiving cast, unlike the GetValueOrDefault reads
        // elsewhere, so the column must be present in each row.
        var addressKindNames = addressKinds.ToDictionary(
            x => Number(x, "AnschriftArtLFN"), x => Convert.ToString(x["AnschriftArtBez"], CultureInfo.InvariantCulture)!);
        var roleLinkRows = await QueryAsync(connection, transaction,
            "SELECT [AdressenLFN],[AdressArtLFN] FROM " + Table("TA0167_AdressArtLink"), Array.Empty<(object?, DbType)>(), token);
        var roles = roleLinkRows.GroupBy(x => Number(x, "AdressenLFN")).ToDictionary(
            x => x.Key, x => x.Select(y => Number(y, "AdressArtLFN")).ToHashSet());
        var communicationRows = await QueryAsync(connection, transaction,
            "SELECT [KommunikationId],[AdressenLFN],[AdresseApLFN],[AnschriftArtLFN],"
            + "[KontaktartLFN],[WertString] FROM " + Table("TA0169_AdresseKommunikation")
            + " ORDER BY [KommunikationId]", Array.Empty<(object?, DbType)>(), token);
        // A NULL AdresseApLFN keeps a null key instead of 0, so the rows of a main address match a
        // main item's null personId.
        var communications = communicationRows.GroupBy(x => (Number(x, "AdressenLFN"),
            x["AdresseApLFN"] is null ? (int?)null : Number(x, "AdresseApLFN")))
            .ToDictionary(x => x.Key, x => x.ToList());
        var buildingRows = await QueryAsync(connection, transaction,
            $"SELECT m.[AdressenLFN],o.[ObjektNR] FROM {Table("TA0300_MietEig")} m"
            + $" INNER JOIN {Table("TA0200_Objekt")} o ON m.[ObjektLFN]=o.[ObjektLFN]",
            Array.Empty<(object?, DbType)>(), token);
        // ObjektNR goes through Number, so values are sorted numerically and repeats are removed:
        // 12, 3, 12 gives "3,12".
        var buildingNumbers = buildingRows.GroupBy(x => Number(x, "AdressenLFN")).ToDictionary(
            x => x.Key, x => string.Join(",", x.Select(y => Number(y, "ObjektNR")).Distinct().Order()));
        var mainItems = items.Where(x => !x.Id.Contains('-')).ToDictionary(x => x.Id, StringComparer.Ordinal);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var parent = int.Parse(item.Id.Split('-')[0], CultureInfo.InvariantCulture);
            // The person id comes from the PersonId data value, as in EnrichNameReferencesAsync.
            int? personId = item.Id.Contains('-') ? int.Parse(item.Value("PersonId"), CultureInfo.InvariantCulture) : null;
            // Persons show their parent's website; the parent must be in the list or the indexer
            // throws.
            if (personId is not null)
                item.Data["Website"] = mainItems[parent.ToString(CultureInfo.InvariantCulture)].Value("Website");
            // Persons also receive their parent's role flags; "" rather than "false" marks an
            // absent role.
            foreach (var (type, field) in RoleFields)
                item.Data[field] = roles.GetValueOrDefault(parent)?.Contains(type) == true ? "true" : "";
            var rows = communications.GetValueOrDefault((parent, personId), []);
            var duplicateFields = new List<string>();
            foreach (var (type, field) in communicationFields)
            {
                // TryAdd keeps a value the base read already placed in the field, such as a column
                // value; a single matching row then replaces it.
                item.Data.TryAdd(field, "");
                // Only standard-address rows (kind 0) feed the mapped fields; all other rows end
                // up in ErpAdditionalCommunications.
                var matches = rows.Where(x => Number(x, "AnschriftArtLFN") == 0
                    && Number(x, "KontaktartLFN") == type).ToArray();
                if (matches.Length > 1) duplicateFields.Add(field);
                else if (matches.Length == 1)
                    item.Data[field] = Convert.ToString(matches[0]["WertString"], CultureInfo.InvariantCulture) ?? "";
            }
            // Duplicates replace any earlier reason, and the field keeps its pre-existing value;
            // SupplementAsync rejects writes to such a field for the same cause.
            if (duplicateFields.Count > 0)
                items[index] = item with { UnsupportedReason =
                    "Mehrere ERP-Kommunikationseinträge für " + string.Join(", ", duplicateFields)
                    + ". Eine bevorzugte Zuordnung ist im vorliegenden Datenmodell nicht belegt." };
            // Each line reads "address kind: contact kind: value", with "Anschriftsart 3" or
            // "Kontaktart 9" when a name is unknown.
            item.Data["ErpAdditionalCommunications"] = string.Join("\n", rows.Where(x =>
                Number(x, "AnschriftArtLFN") != 0 || !communicationFields.ContainsKey(Number(x, "KontaktartLFN")))
                .Select(x => (addressKindNames.GetValueOrDefault(Number(x, "AnschriftArtLFN"),
                    "Anschriftsart " + Number(x, "AnschriftArtLFN")) + ": "
                    + communicationKinds.GetValueOrDefault(Number(x, "KontaktartLFN"),
                        "Kontaktart " + Number(x, "KontaktartLFN")) + ": " + x["WertString"])));
            item.Data["BuildingNumbers"] = buildingNumbers.GetValueOrDefault(parent, "");
            // Set when the last name or keyword starts with "Leerstand", case-insensitively.
            item.Data["IsVacancy"] = item.Value("LastName").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase)
                || item.Value("Keyword").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase) ? "true" : "";
        }
        await EnrichNameReferencesAsync(items, connection, transaction, token);
        await EnrichAdditionalAddressesAsync(items, connection, transaction, token);
    }
    /// <summary>
    /// Adds the mapped communication fields and the name reference fields for the item's kind to
    /// the set of accepted fields, for contacts only.
    /// </summary>
    protected override void AllowSupplementFields(HashSet<string> fields, SyncItem item)
    {
        if (item.Kind == EntityKind.Contact)
        {
            fields.UnionWith(communicationFields.Values);
            fields.UnionWith(References(item).Select(x => x.Field));
        }
    }
    /// <summary>
    /// Checks only fields the request changed; if the stored result differs, for example cut or
    /// changed by the database, the write is rejected.
    /// </summary>
    protected override void ValidateSupplementResult(SyncItem item, SyncItem? before, SyncItem result)
    {
        foreach (var field in communicationFields.Values.Concat(References(item).Select(x => x.Field)))
            if (item.Value(field) != (before?.Value(field) ?? "") && item.Value(field) != result.Value(field))
                throw new WriteRejectedException($"Das Feld {field} wurde in DOMUS abweichend gespeichert. Die Transaktion wurde zurückgerollt.");
    }
    /// <summary>
    /// New rows (empty Id) get 0 for UStVaMeldezeitraum and AdressePassiv; existing rows get no
    /// extra columns. The map argument is not inspected.
    /// </summary>
    protected override Task<Dictionary<string, object?>> ExtraColumnsAsync(
        SyncItem item, EntityMap map, DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        var result = new Dictionary<string, object?>();
        if (string.IsNullOrEmpty(item.Id))
        {
            result["UStVaMeldezeitraum"] = 0;
            result["AdressePassiv"] = (short)0;
        }
        return Task.FromResult(result);
    }
    /// <summary>
    /// Writes side-table data after the base row write, using the caller's transaction. Name
    /// references go first, then communications, then role links. Every failure throws, so a partly
    /// failed item leaves the whole transaction for the caller to roll back.
    /// </summary>
    protected override async Task SupplementAsync(
        SyncItem item, SyncItem? before, DbConnection connection, DbTransaction transaction, CancellationToken token)
    {
        if (item.Kind != EntityKind.Contact) return;
        var parent = int.Parse(item.Id.Split('-')[0], CultureInfo.InvariantCulture);
        // Contact "123" gives person 0, which stands for "no person" in the predicates and inserts
        // below.
        var person = item.Id.Contains('-') ? int.Parse(item.Id.Split('-')[1], CultureInfo.InvariantCulture) : 0;
        await WriteNameReferencesAsync(item, before, connection, transaction, token);
        foreach (var (type, field) in communicationFields)
        {
            var value = item.Value(field);
            // Unchanged fields are skipped; for new items only non-empty values are written. An
            // emptied field writes an empty WertString by UPDATE, or by INSERT when no row exists.
            if (before != null && value == before.Value(field)) continue;
            if (before == null && value.Length == 0) continue;
            if (value.Length > 254) throw new WriteRejectedException($"Das Feld {field} überschreitet die Grenze für Kommunikationsdaten.");
            // Main addresses match AdresseApLFN IS NULL, persons match their own id; only
            // standard-address rows (kind 0) are touched.
            var predicate = "[AdressenLFN]=" + Parameter(0) + " AND "
                + (person == 0 ? "[AdresseApLFN] IS NULL" : "[AdresseApLFN]=" + Parameter(1));
            predicate += " AND [AnschriftArtLFN]=0";
            var predicateParameters = new List<(object?, DbType)> { (parent, DbType.Int32) };
            if (person != 0) predicateParameters.Add((person, DbType.Int32));
            // The kind parameter index follows the list length: @p1 for a main address, @p2 for a
            // person.
            predicate += " AND [KontaktartLFN]=" + Parameter(predicateParameters.Count);
            predicateParameters.Add((type, DbType.Int32));
            var existing = await QueryAsync(connection, transaction,
                "SELECT [KommunikationId] FROM " + Table("TA0169_AdresseKommunikation") + " WHERE " + predicate,
                predicateParameters, token);
            if (existing.Count > 1) throw new WriteRejectedException($"Mehrere Kommunikationseinträge für {field}. Die Aktualisierung benötigt eine eindeutige Zuordnung.");
            // New rows get a client-generated Guid as KommunikationId.
            var id = existing.Count == 0 ? Guid.NewGuid() : (Guid)existing[0]["KommunikationId"]!;
            // @p0 to @p3 are shared by the UPDATE and the INSERT; the INSERT adds @p4 to @p8 below
            // in column order.
            var commandParameters = new List<(object?, DbType)> { (value, DbType.String), (Clock.Now(), DbType.DateTime), ("EasyOutlookSync", DbType.String), (id, DbType.Guid) };
            var sql = existing.Count == 1
                ? "UPDATE " + Table("TA0169_AdresseKommunikation") + " SET [WertString]=@p0,[Changed]=@p1,[ChangedBy]=@p2 WHERE [KommunikationId]=@p3"
                : "INSERT INTO " + Table("TA0169_AdresseKommunikation")
                    + " ([WertString],[Changed],[ChangedBy],[KommunikationId],[AdressenLFN],[AdresseApLFN],[AnschriftArtLFN],[KontaktartLFN],[Created],[CreatedBy]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,0,@p6,@p7,@p8)";
            if (existing.Count == 0)
            {
                commandParameters.Add((parent, DbType.Int32));
                // DBNull rather than 0 is written for main addresses, matching the IS NULL
                // predicate used to find the row again.
                commandParameters.Add((person == 0 ? DBNull.Value : person, DbType.Int32));
                commandParameters.Add((type, DbType.Int32));
                commandParameters.Add((Clock.Now(), DbType.DateTime));
                commandParameters.Add(("EasyOutlookSync", DbType.String));
            }
            await using var command = Command(connection, transaction, sql, commandParameters);
            if (await ExecuteWriteCountAsync(command, token) != 1)
                throw new ConcurrencyException("Die ERP-Kommunikationsänderung hat nicht genau einen Datensatz geändert.");
        }
        // Role links belong to the address, so persons stop here.
        if (person != 0) return;
        foreach (var (type, field) in RoleFields)
        {
            // For new items every role runs: set flags insert a link and clear ones delete
            // nothing.
            if (before != null && item.Flag(field) == before.Flag(field)) continue;
            // The IF NOT EXISTS guard keeps repeated inserts from adding a second link; the
            // affected count is not checked here, unlike the other writes.
            await using var command = Command(connection, transaction, item.Flag(field)
                ? $"IF NOT EXISTS (SELECT 1 FROM {Table("TA0167_AdressArtLink")} WHERE [AdressenLFN]=@p0 AND [AdressArtLFN]=@p1) INSERT INTO {Table("TA0167_AdressArtLink")} ([AdressenLFN],[AdressArtLFN]) VALUES (@p0,@p1)"
                : "DELETE FROM " + Table("TA0167_AdressArtLink") + " WHERE [AdressenLFN]=@p0 AND [AdressArtLFN]=@p1",
                [(parent, DbType.Int32), (type, DbType.Int32)]);
            await command.ExecuteNonQueryAsync(token);
        }
    }
    /// <summary>
    /// Missing or null values give 0, which the lookups treat as "no reference"; a non-numeric
    /// value makes Convert throw.
    /// </summary>
    private static int Number(Dictionary<string, object?> row, string column)
        => row.GetValueOrDefault(column) is { } value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// One title or salutation reference: Column holds the numeric key in the address or person
    /// table, IsTitle selects the lookup table and its columns, and LegacyColumn, when set, also
    /// receives the text.
    /// </summary>
    private sealed record NameReference(string Field, string Column, bool IsTitle, string? LegacyColumn = null)
    {
        public string LookupTable => IsTitle ? "TZ0916_Titel" : "TZ0902_Anschrift";
        public string KeyColumn => IsTitle ? "TitelLFN" : "AnschriftLFN";
        public string TextColumn => IsTitle ? "Titel" : "Anschrift";
        /// <summary>
        /// Length limits for the text checked before lookup, not for the key column.
        /// </summary>
        public int MaxLength => IsTitle ? 25 : 50;
    }
}
