/*
 * Converts Outlook contacts between Microsoft Graph JSON and the flat field dictionary of a
 * SyncItem, in both directions. Read combines the Graph contact with its single-value extended
 * properties. When a JSON snapshot of the item data is stored in numbered chunk properties, Read
 * restores it first and then refreshes from Graph only the fields that snapshot holds; otherwise
 * it takes a fixed field set. Write builds a contact body from the item and an optional previous
 * contact, and stores the full data again as chunks together with link, role and raw phone, fax
 * and post-box properties. Named ids must match on both sides so that written values are found
 * again on read.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Outlook.Com;

namespace ZALDATO.EasyOutlookSync.Outlook.Graph;

internal static class GraphContactMapping
{
    /// <summary>
    /// Property-set GUID placed in every named-property id built by Named.
    /// </summary>
    private const string PublicStrings = "{00020329-0000-0000-C000-000000000046}";
    /// <summary>
    /// Maps item flag keys to the names of Boolean named properties; Read and Write both loop over
    /// it, so a new role needs only an entry here.
    /// </summary>
    public static readonly Dictionary<string, string> Roles = new()
    {
        ["IsCreditor"] = "Kreditor",
        ["IsTenant"] = "Mieter",
        ["IsOwner"] = "Eigentümer",
        ["IsDebtor"] = "Debitor"
    };
    /// <summary>
    /// Item field to Graph contact property, for plain string fields copied one-to-one.
    /// </summary>
    private static readonly Dictionary<string, string> Basic = new()
    {
        ["FirstName"] = "givenName", ["LastName"] = "surname", ["Title"] = "title", ["CompanyName"] = "companyName",
        ["Department"] = "department", ["Keyword"] = "fileAs", ["Website"] = "businessHomePage"
    };
    /// <summary>
    /// Ids to request up front: five String named properties, the four Boolean role properties and
    /// ten raw ids, 19 in all. The data chunk ids are not listed, because their number is only
    /// known once EasyOutlookSyncDataCount has been read.
    /// </summary>
    public static readonly string[] InitialPropertyIds = new List<string>(
        new[] { "EasyOutlookSyncScope", "EasyOutlookSyncSourceId", "ContactId", "ContactPersonId", "EasyOutlookSyncDataCount" }
            .Select(x => Named(x)).Concat(Roles.Values.Select(x => Named(x, true))))
    {
        "String 0x3A24", "String 0x3A25", "String 0x3A2B", "String 0x3A5E", "String 0x3A64",
        "String 0x3A1F", "String 0x3A08", "String 0x3A1B", "String 0x3A09", "String 0x3A2F"
    }.ToArray();
    public const string Select = "id,parentFolderId,changeKey,lastModifiedDateTime,displayName,givenName,surname,title,companyName,department,fileAs,businessHomePage,businessPhones,homePhones,mobilePhone,emailAddresses,primaryEmailAddress,secondaryEmailAddress,tertiaryEmailAddress,jobTitle,homeAddress,businessAddress,otherAddress,personalNotes";
    /// <summary>
    /// The order here is the order in which ReadAddress and WriteAddress visit the address parts.
    /// </summary>
    private static readonly (string Field, string Microsoft)[] Address =
        [("Street", "street"), ("PostalCode", "postalCode"), ("City", "city"), ("Country", "countryOrRegion")];
    /// <summary>
    /// Built once on first use: a case-insensitive lookup from English and native region names to a
    /// region. A name claimed by regions with different ISO codes is set to null and stays null, so
    /// ambiguous names never resolve.
    /// </summary>
    private static readonly Lazy<Dictionary<string, System.Globalization.RegionInfo?>> CountryNames = new(() =>
    {
        Dictionary<string, System.Globalization.RegionInfo?> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            System.Globalization.RegionInfo region = new(culture.Name);
            foreach (string name in new[] { region.EnglishName, region.NativeName })
                if (result.TryGetValue(name, out System.Globalization.RegionInfo? existing))
                {
                    if (existing is null || existing.ThreeLetterISORegionName != region.ThreeLetterISORegionName)
                        result[name] = null;
                }
                else
                    result.Add(name, region);
        }
        return result;
    });
    /// <summary>
    /// For example, Named("ContactId") gives "String " + PublicStrings + " Name ContactId", and
    /// Named("Mieter", true) starts with "Boolean ".
    /// </summary>
    public static string Named(string name, bool boolean = false) { return (boolean ? "Boolean " : "String ") + PublicStrings + " Name " + name; }
    /// <summary>
    /// Builds a URL-escaped $expand clause that filters extended properties by id, doubling single
    /// quotes as OData literals require. For ids a and b it yields
    /// singleValueExtendedProperties($filter=id eq 'a' or id eq 'b') before escaping.
    /// </summary>
    public static string Expand(IEnumerable<string> ids) { return Uri.EscapeDataString("singleValueExtendedProperties($filter=" + string.Join(" or ", ids.Select(x => "id eq '" + x.Replace("'", "''", StringComparison.Ordinal) + "'")) + ")"); }
    public static Dictionary<string,string> Properties(JsonObject value)
    {
        // A contact without expanded properties yields an empty, case-insensitive map, so later
        // lookups simply miss.
        if (value["singleValueExtendedProperties"] is not JsonArray array) return new(StringComparer.OrdinalIgnoreCase);
        return array.Select(x => x!.AsObject()).ToDictionary(x => Text(x, "id"), x => Text(x, "value"), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when no snapshot was stored. NumberStyles.None accepts digits only, with no
    /// sign or spaces; any count outside 1..1000 rejects the contact.
    /// </summary>
    public static int? ChunkCount(Dictionary<string,string> properties)
    {
        if (!properties.TryGetValue(Named("EasyOutlookSyncDataCount"), out string? value)) return null;
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count is < 1 or > 1000)
            throw new WriteRejectedException("Ungültige Microsoft-/Outlook-Zuordnungsdaten.");
        return count;
    }
    /// <summary>
    /// Builds a SyncItem from a Graph contact. When a snapshot exists, Graph refreshes only the
    /// keys it contains; address, PoBox, Fax and IsVacancy are always recomputed. The Link,
    /// LegacySourceId and UnsupportedReason values it sets come from the stored link properties,
    /// the ETag and the country names.
    /// </summary>
    public static SyncItem Read(JsonObject value, Dictionary<string,string> properties, DomusProduct product, bool editTitle)
    {
        int? count = ChunkCount(properties);
        SortedDictionary<string,string> data = new(StringComparer.Ordinal);
        if (count is { } chunked)
        {
            // Chunks are named with four digits (EasyOutlookSyncData0000, 0001, …) and joined in
            // order. A single missing chunk rejects the whole contact rather than yielding partial
            // data.
            string json = string.Concat(Enumerable.Range(0, chunked).Select(i => properties.GetValueOrDefault(Named($"EasyOutlookSyncData{i:D4}")) ?? throw new WriteRejectedException("Die Outlook-Zusatzdaten in Microsoft 365 sind unvollständig.")));
            try { data = JsonSerializer.Deserialize<SortedDictionary<string, string>>(json) ?? throw new JsonException(); }
            catch (JsonException) { throw new WriteRejectedException("Die Outlook-Zusatzdaten in Microsoft 365 sind beschädigt."); }
        }

        // A present role property overrides the snapshot: "true" becomes "true", and anything
        // else, including "false" as written by Write, becomes an empty string.
        foreach ((string property, string name) in Roles)
            if (properties.TryGetValue(Named(name, true), out string? role))
                data[property] = bool.TryParse(role, out bool flag) && flag ? "true" : "";
        // With a snapshot, only fields it holds are refreshed. Without one, every field except
        // CompanyName and Department is taken from Graph. Title is read only when editTitle is
        // set.
        foreach ((string field, string microsoft) in Basic)
            if ((!count.HasValue || data.ContainsKey(field)) && (field != "Title" || editTitle))
                if (count.HasValue || field != "CompanyName" && field != "Department") data[field] = Text(value, microsoft);
        // If either raw id for a phone kind exists, both slots of that kind come from the raw
        // properties. For example, 0x3A08 present but 0x3A1B absent leaves PhoneBusinessSecond as
        // "" even when businessPhones has a second entry.
        foreach ((string field, string microsoft, int index) in new[] { ("PhoneBusiness", "businessPhones", 0), ("PhoneBusinessSecond", "businessPhones", 1), ("PhoneHome", "homePhones", 0), ("PhoneHomeSecond", "homePhones", 1) })
            if (!count.HasValue || data.ContainsKey(field))
                data[field] = properties.ContainsKey(microsoft == "businessPhones" ? "String 0x3A08" : "String 0x3A09")
                    || properties.ContainsKey(microsoft == "businessPhones" ? "String 0x3A1B" : "String 0x3A2F")
                    ? properties.GetValueOrDefault(index == 0 ? microsoft == "businessPhones" ? "String 0x3A08" : "String 0x3A09" : microsoft == "businessPhones" ? "String 0x3A1B" : "String 0x3A2F", "")
                    : value[microsoft] is JsonArray phones && phones.Count > index ? phones[index]?.GetValue<string>() ?? "" : "";
        if (!count.HasValue || data.ContainsKey("PhoneMobile")) data["PhoneMobile"] = Text(value, "mobilePhone");
        if (!count.HasValue || data.ContainsKey("PhoneMobileSecond")) data["PhoneMobileSecond"] = properties.GetValueOrDefault("String 0x3A1F", "");
        // EmailThird is handled only for DomusErp. A dedicated Graph property, when present, wins
        // over the emailAddresses entry at the same position.
        foreach ((string field, string microsoft, int index) in new[] { ("Email", "primaryEmailAddress", 0), ("EmailSecond", "secondaryEmailAddress", 1), ("EmailThird", "tertiaryEmailAddress", 2) })
            if (field != "EmailThird" || product == DomusProduct.DomusErp)
            if (!count.HasValue || data.ContainsKey(field))
                data[field] = value.ContainsKey(microsoft)
                    ? value[microsoft]?["address"]?.GetValue<string>() ?? ""
                    : value["emailAddresses"] is JsonArray emails && emails.Count > index ? emails[index]?["address"]?.GetValue<string>() ?? "" : "";
        // Creditor or debtor contacts use the business address, fax and post box; all others use
        // the home ones.
        bool business = IsBusiness(data);
        JsonObject? address = value[business ? "businessAddress" : "homeAddress"] as JsonObject;
        ReadAddress(data, address, "");
        data["PoBox"] = properties.GetValueOrDefault(business ? "String 0x3A2B" : "String 0x3A5E", "");
        data["Fax"] = properties.GetValueOrDefault(business ? "String 0x3A24" : "String 0x3A25", "");
        if (product == DomusProduct.DomusErp)
        {
            // JobTitle is refreshed only when the snapshot holds it; without a snapshot it is
            // never set.
            if (count.HasValue && data.ContainsKey("JobTitle")) data["JobTitle"] = Text(value, "jobTitle");
            // Passing data.ContainsKey restricts the mailing address to the parts the snapshot
            // holds; null lets all four be read.
            ReadAddress(data, value["otherAddress"] as JsonObject, "Mailing", count.HasValue ? data.ContainsKey : null);
            if (!count.HasValue || data.ContainsKey("MailingPoBox")) data["MailingPoBox"] = properties.GetValueOrDefault("String 0x3A64", "");
        }
        // Marked as vacancy when LastName or Keyword begins with "Leerstand", ignoring case.
        data["IsVacancy"] = data.GetValueOrDefault("LastName", "").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase)
            || data.GetValueOrDefault("Keyword", "").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase) ? "true" : "";
        string? scope = properties.GetValueOrDefault(Named("EasyOutlookSyncScope"));
        string? sourceId = properties.GetValueOrDefault(Named("EasyOutlookSyncSourceId"));
        // Scope and source id must be both absent or both present and non-empty; one without the
        // other rejects the contact.
        if (scope is null != (sourceId is null) || scope == "" || sourceId == "")
            throw new WriteRejectedException("Die Microsoft-Kontaktzuordnung ist unvollständig.");
        string? legacyId = properties.GetValueOrDefault(Named("ContactId"));
        if (legacyId is "" or "0") legacyId = null;
        string? person = properties.GetValueOrDefault(Named("ContactPersonId"));
        // Joins an older contact id with its person id. For example, ContactId "42" and
        // ContactPersonId "7" give "42-7", while "42-7" written by LinkProperties stays unchanged.
        if (legacyId is not null && !legacyId.Contains('-') && person is not null and not "" and not "0") legacyId += "-" + person;
        string revision = Text(value, "@odata.etag");
        // A country still longer than three characters is a name that Country could not map to a
        // unique code.
        bool unsupportedCountry = new[] { "Country", "MailingCountry" }.Any(x => data.GetValueOrDefault(x, "").Length > 3);
        return new SyncItem { Kind = EntityKind.Contact, Id = Text(value, "id"), Data = data, Revision = revision,
            Link = scope is null ? null : new SourceLink(scope, sourceId!), LegacySourceId = legacyId,
            ModifiedAt = DateTimeOffset.TryParse(Text(value, "lastModifiedDateTime"), CultureInfo.InvariantCulture, out DateTimeOffset modified) ? modified : null,
            UnsupportedReason = revision.Length == 0 ? "Microsoft Graph liefert keine ETag-Versionskennung für diesen Kontakt. Änderungen wurden gesperrt." :
                unsupportedCountry ? "Die Länderbezeichnung kann nicht eindeutig einem DOMUS-Ländercode zugeordnet werden. Bitte den Kontakt prüfen." : null };
    }

    /// <summary>
    /// Builds a Graph contact body from the item. Values found only in before, such as displayName,
    /// email display names, address parts not managed here and existing notes, are carried over.
    /// </summary>
    public static JsonObject Write(SyncItem item, JsonObject? before, SourceLink? link, DomusProduct product, bool editTitle)
    {
        if (item.Kind != EntityKind.Contact) throw new WriteRejectedException("Die Microsoft-365-Anbindung unterstützt Kontakte.");
        if (item.UnsupportedReason is not null) throw new WriteRejectedException(item.UnsupportedReason);
        // At least one of first name, last name or company name must be non-blank.
        if (string.IsNullOrWhiteSpace(item.Value("FirstName")) && string.IsNullOrWhiteSpace(item.Value("LastName")) &&
            string.IsNullOrWhiteSpace(item.Value("CompanyName"))) throw new WriteRejectedException("Kontakte benötigen einen Namen.");
        JsonObject result = new();
        foreach ((string field, string microsoft) in Basic) if (item.Data.ContainsKey(field) && (field != "Title" || editTitle)) result[microsoft] = item.Value(field);
        // Deep-cloned because a JsonNode that already has a parent cannot be added to a second
        // object.
        if (before?.ContainsKey("displayName") == true) result["displayName"] = before["displayName"]!.DeepClone();
        if (item.Data.ContainsKey("PhoneMobile")) result["mobilePhone"] = item.Value("PhoneMobile");
        // An empty address sends null to clear the Graph property. Otherwise the previous display
        // name is kept, falling back to the address itself.
        foreach ((string field, string microsoft) in new[] { ("Email", "primaryEmailAddress"), ("EmailSecond", "secondaryEmailAddress"), ("EmailThird", "tertiaryEmailAddress") })
            if (item.Data.ContainsKey(field) && (field != "EmailThird" || product == DomusProduct.DomusErp))
                result[microsoft] = item.Value(field).Length == 0 ? null : new JsonObject
                {
                    ["address"] = item.Value(field),
                    ["name"] = before?[microsoft]?["name"]?.GetValue<string>() ?? item.Value(field)
                };
        bool business = item.Flag("IsCreditor") || item.Flag("IsDebtor");
        string physical = business ? "businessAddress" : "homeAddress";
        // Only the physical address chosen by the role flags is written; the other one is left as
        // Graph has it.
        result[physical] = WriteAddress(item, before?[physical] as JsonObject, "");
        if (product == DomusProduct.DomusErp)
        {
            if (item.Data.ContainsKey("JobTitle")) result["jobTitle"] = item.Value("JobTitle");
            // Any key starting with "Mailing", including MailingPoBox alone, causes otherAddress
            // to be written.
            if (item.Data.Keys.Any(x => x.StartsWith("Mailing", StringComparison.Ordinal))) result["otherAddress"] = WriteAddress(item, before?["otherAddress"] as JsonObject, "Mailing");
        }
        result["personalNotes"] = ManagedNotes.Update(before is null ? "" : Text(before, "personalNotes"), item.Data);
        Dictionary<string, string> properties = LinkProperties(link);
        // The whole item data is stored as JSON chunks so that Read can restore it; the count and
        // the four-digit names must match what Read and ChunkCount expect.
        IReadOnlyList<string> chunks = MetadataChunks.Split(JsonSerializer.Serialize(item.Data));
        properties[Named("EasyOutlookSyncDataCount")] = chunks.Count.ToString(CultureInfo.InvariantCulture);
        for (int i = 0; i < chunks.Count; i++) properties[Named($"EasyOutlookSyncData{i:D4}")] = chunks[i];
        // Every role is written explicitly as "true" or "false", so a cleared flag also overwrites
        // an earlier true.
        foreach ((string property, string name) in Roles) properties[Named(name, true)] = item.Flag(property) ? "true" : "false";
        foreach ((string field, string propertyId) in new[] { ("PhoneBusiness", "String 0x3A08"), ("PhoneBusinessSecond", "String 0x3A1B"),
                 ("PhoneHome", "String 0x3A09"), ("PhoneHomeSecond", "String 0x3A2F") })
            if (item.Data.ContainsKey(field)) properties[propertyId] = item.Value(field);
        // Fax and PoBox are always written to the business or home id, even when empty.
        properties[business ? "String 0x3A24" : "String 0x3A25"] = item.Value("Fax");
        properties[business ? "String 0x3A2B" : "String 0x3A5E"] = item.Value("PoBox");
        if (item.Data.ContainsKey("PhoneMobileSecond")) properties["String 0x3A1F"] = item.Value("PhoneMobileSecond");
        if (product == DomusProduct.DomusErp && item.Data.ContainsKey("MailingPoBox")) properties["String 0x3A64"] = item.Value("MailingPoBox");
        result["singleValueExtendedProperties"] = Extended(properties);
        return result;
    }

    /// <summary>
    /// No link gives an empty set. Otherwise the source id is stored twice, and ContactPersonId
    /// takes the part after the first dash. For example, "42-7" gives "7" and "42" gives "0".
    /// </summary>
    public static Dictionary<string, string> LinkProperties(SourceLink? link) => link is null ? [] : new Dictionary<string, string>
    {
        [Named("EasyOutlookSyncScope")] = link.Scope,
        [Named("EasyOutlookSyncSourceId")] = link.SourceId,
        [Named("ContactId")] = link.SourceId,
        [Named("ContactPersonId")] = link.SourceId.Contains('-') ? link.SourceId.Split('-')[1] : "0"
    };
    /// <summary>
    /// Turns each id/value pair into the object shape Graph uses for single-value extended
    /// properties.
    /// </summary>
    public static JsonArray Extended(Dictionary<string,string> properties) { return [.. properties.Select(x => (JsonNode)new JsonObject { ["id"] = x.Key, ["value"] = x.Value })]; }
    /// <summary>
    /// A missing or null field reads as an empty string.
    /// </summary>
    public static string Text(JsonObject value, string field) { return value[field]?.GetValue<string>() ?? ""; }
    /// <summary>
    /// Parses the stored strings, so "true" in any case counts as set, and an empty or missing
    /// value counts as not set.
    /// </summary>
    private static bool IsBusiness(IReadOnlyDictionary<string, string> data)
    {
        return bool.TryParse(data.GetValueOrDefault("IsCreditor"), out bool creditor) && creditor ||
            bool.TryParse(data.GetValueOrDefault("IsDebtor"), out bool debtor) && debtor;
    }
    /// <summary>
    /// With managed set, only the parts it accepts are written into data; otherwise all four are,
    /// as empty strings when the address is missing.
    /// </summary>
    private static void ReadAddress(SortedDictionary<string, string> data, JsonObject? address, string prefix, Func<string, bool>? managed = null)
    {
        foreach ((string field, string microsoft) in Address)
            if (managed is null || managed(prefix + field))
            {
                string value = address is null ? "" : Text(address, microsoft);
                data[prefix + field] = field == "Country" ? Country(value, data.GetValueOrDefault(prefix + field, "")) : value;
            }
    }
    /// <summary>
    /// Turns a country name from Graph back into an ISO code shaped like the previous value. Values
    /// of three characters or fewer, unknown names and ambiguous names pass through unchanged.
    /// </summary>
    private static string Country(string value, string previous)
    {
        if (value.Length <= 3 || !CountryNames.Value.TryGetValue(value, out System.Globalization.RegionInfo? region) || region is null) return value;
        // The two-letter form is chosen only when the previous value is two ASCII letters;
        // otherwise the three-letter form is used. For example, "Germany" with previous "DE" gives
        // "DE", and with previous "" gives "DEU".
        string result = previous.Length == 2 && previous.All(char.IsAsciiLetter) ? region.TwoLetterISORegionName : region.ThreeLetterISORegionName;
        // Returning previous on a case-insensitive match keeps its spelling, so "deu" stays "deu".
        return string.Equals(result, previous, StringComparison.OrdinalIgnoreCase) ? previous : result;
    }
    private static JsonObject WriteAddress(SyncItem item, JsonObject? before, string prefix)
    {
        // Starts from a clone of the earlier address so that Graph keys not managed here survive.
        JsonObject result = before?.DeepClone().AsObject() ?? new JsonObject();
        foreach ((string field, string microsoft) in Address)
            if (item.Data.ContainsKey(prefix + field))
            {
                string value = item.Value(prefix + field);
                // The country is written only if the name already in Graph does not map to the
                // item's code. For example, Graph "Germany" with item "DE" maps to "DE", so
                // "Germany" is kept.
                if (field != "Country" || before is null || Country(Text(before, microsoft), value) != value) result[microsoft] = value;
            }
        // state is always present in the result, and an existing value is never overwritten.
        if (!result.ContainsKey("state")) result["state"] = "";
        return result;
    }
}
