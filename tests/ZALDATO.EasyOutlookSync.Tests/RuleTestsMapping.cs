/*
 * Checks the pure conversion rules between sync items and their stored forms. These cover Graph
 * contact JSON with its extended properties, the managed block in notes, the chunking of metadata
 * strings, the contact filter, and typed database column values with their local clock. Each class
 * calls static helpers directly with hand-built SyncItem data or JsonObject payloads, so no
 * endpoint or file is involved. Most refusals are expected as WriteRejectedException, while filter
 * range validation raises ProfileException. The round-trip test compares ItemHash.Content of the
 * original and the re-read item, so any lost or altered field shows up as a hash difference.
 */
using System.Text.Json.Nodes;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Data;
using ZALDATO.EasyOutlookSync.Outlook.Com;
using ZALDATO.EasyOutlookSync.Outlook.Graph;

namespace ZALDATO.EasyOutlookSync.Tests;

public sealed class RuleTestsGraphMapping
{
    /// <summary>
    /// The source id 123-4 in this link is what Read must report back as LegacySourceId.
    /// </summary>
    private static readonly SourceLink Link = new("scope", "123-4");

    /// <summary>
    /// Keys are ordinal, and a duplicate key among the arguments would make ToDictionary throw.
    /// </summary>
    private static SyncItem Contact(params (string Key, string Value)[] data) => new()
    {
        Kind = EntityKind.Contact, Id = "S1",
        Data = new(data.ToDictionary(x => x.Key, x => x.Value), StringComparer.Ordinal)
    };

    /// <summary>
    /// Mixes fields written only for DomusErp, such as the third email, job title and mailing city,
    /// with common ones, and includes a salutation that ends up in the notes block.
    /// </summary>
    private static SyncItem Erp() => Contact(("FirstName", "Anna"), ("LastName", "Meyer"), ("Email", "a@x.de"), ("EmailThird", "c@x.de"),
        ("JobTitle", "Chefin"), ("IsCreditor", "true"), ("Street", "Hauptstr. 1"), ("City", "Berlin"), ("Country", "DE"), ("Fax", "123"),
        ("MailingCity", "Bonn"), ("Salutation", "Frau"), ("PhoneBusinessSecond", "555"));

    /// <summary>What Graph returns after a write: the written object plus id and ETag.</summary>
    private static SyncItem ReadBack(JsonObject written, DomusProduct product)
    {
        // Read needs an id and an ETag, and it gets the extended properties back from the written
        // object through Properties.
        written["id"] = "G1";
        written["@odata.etag"] = "W/\"1\"";
        return GraphContactMapping.Read(written, GraphContactMapping.Properties(written), product, false);
    }

    [Fact]
    public void WriteThenReadKeepsContentLinkAndUserNotes()
    {
        // The existing user note must stay at the start, with the managed block holding the
        // salutation after it.
        var written = GraphContactMapping.Write(Erp(), new JsonObject { ["personalNotes"] = "Eigene Notiz" }, Link, DomusProduct.DomusErp, false);
        Assert.StartsWith("Eigene Notiz", written["personalNotes"]!.GetValue<string>());
        Assert.Contains("Anrede: Frau", written["personalNotes"]!.GetValue<string>());
        var read = ReadBack(written, DomusProduct.DomusErp);
        // Equal content hashes show that every field survived the write and read back.
        Assert.Equal(ItemHash.Content(Erp()), ItemHash.Content(read));
        // UnsupportedReason null means the re-read contact is fully supported.
        Assert.Equal((Link, "123-4", (string?)null), (read.Link, read.LegacySourceId, read.UnsupportedReason));
    }

    [Theory]
    [InlineData(DomusProduct.DomusErp, true)]
    [InlineData(DomusProduct.Domus1000, false)]
    public void ErpOnlyFieldsLeftOutForTheOtherProduct(DomusProduct product, bool present)
    {
        // With no existing contact, Domus1000 leaves out the ERP-only Graph properties on write
        // and ignores the third email on read.
        var written = GraphContactMapping.Write(Erp(), null, Link, product, false);
        Assert.Equal(present, written.ContainsKey("tertiaryEmailAddress"));
        Assert.Equal(present, written.ContainsKey("jobTitle"));
        Assert.Equal(present, written.ContainsKey("otherAddress"));
        var foreign = new JsonObject { ["id"] = "G1", ["@odata.etag"] = "e", ["surname"] = "X", ["tertiaryEmailAddress"] = new JsonObject { ["address"] = "c@x.de" } };
        Assert.Equal(present, GraphContactMapping.Read(foreign, [], product, false).Data.ContainsKey("EmailThird"));
    }

    [Theory]
    [InlineData(true, "businessAddress", "String 0x3A24")]
    [InlineData(false, "homeAddress", "String 0x3A25")]
    public void RolePicksAddressAndFaxSlot(bool creditor, string address, string fax)
    {
        // IsCreditor true puts the city into businessAddress and the fax into one extended
        // property; any other value uses homeAddress and another property.
        var written = GraphContactMapping.Write(Contact(("LastName", "M"), ("IsCreditor", creditor ? "true" : ""), ("City", "Bonn"), ("Fax", "9")), null, null, DomusProduct.DomusErp, false);
        Assert.Equal("Bonn", written[address]!["city"]!.GetValue<string>());
        Assert.Equal("9", GraphContactMapping.Properties(written)[fax]);
    }

    [Theory]
    [InlineData("e", "Germany", "DEU", false)]
    [InlineData("e", "Atlantis", "Atlantis", true)]
    [InlineData("", "DE", "DE", true)]
    public void PlainOutlookContactIsReadWithoutStoredData(string etag, string country, string expectedCountry, bool unsupported)
    {
        // A contact made in Outlook has no link and no stored data, so Read fills fields from
        // plain Graph properties. Here the surname yields IsVacancy true and companyName is not
        // taken. Germany becomes DEU, an unknown country stays as given but marks the item
        // unsupported, and so does an empty ETag.
        var value = new JsonObject
        {
            ["id"] = "G1", ["@odata.etag"] = etag, ["givenName"] = "Anna", ["surname"] = "Leerstand 3", ["companyName"] = "Firma",
            ["emailAddresses"] = new JsonArray(new JsonObject { ["address"] = "a@x.de" }),
            ["homeAddress"] = new JsonObject { ["city"] = "Wien", ["countryOrRegion"] = country }
        };
        var item = GraphContactMapping.Read(value, [], DomusProduct.Domus1000, false);
        Assert.Equal(("Anna", "a@x.de", "true", expectedCountry), (item.Value("FirstName"), item.Value("Email"), item.Value("IsVacancy"), item.Value("Country")));
        Assert.False(item.Data.ContainsKey("CompanyName"));
        Assert.Null(item.Link);
        Assert.Equal(unsupported, item.UnsupportedReason is not null);
    }

    [Theory]
    [InlineData("EasyOutlookSyncScope", "s")]
    [InlineData("EasyOutlookSyncScope", "s", "EasyOutlookSyncSourceId", "")]
    [InlineData("EasyOutlookSyncDataCount", "0")]
    [InlineData("EasyOutlookSyncDataCount", "2", "EasyOutlookSyncData0000", "{}")]
    [InlineData("EasyOutlookSyncDataCount", "1", "EasyOutlookSyncData0000", "{bad")]
    public void BrokenSyncPropertiesRefused(params string[] pairs)
    {
        // Named builds the extended property key for a name, and keys compare case-insensitively.
        // The rows cover a scope without source id, an empty source id, a zero chunk count, a
        // count larger than the chunks present, and a chunk that is not valid JSON.
        var properties = pairs.Chunk(2).ToDictionary(x => GraphContactMapping.Named(x[0]), x => x[1], StringComparer.OrdinalIgnoreCase);
        Assert.Throws<WriteRejectedException>(() => GraphContactMapping.Read(new JsonObject { ["id"] = "G1", ["@odata.etag"] = "e" }, properties, DomusProduct.DomusErp, false));
    }

    [Fact]
    public void WriteNeedsAName()
        => Assert.Throws<WriteRejectedException>(() => GraphContactMapping.Write(Contact(("Email", "a@x.de")), null, Link, DomusProduct.DomusErp, false));
}

public sealed class RuleTestsNotesAndChunks
{
    /// <summary>
    /// Salutation and BuildingNumbers are rendered into the block, each on its own labelled line.
    /// </summary>
    private static readonly Dictionary<string, string> Data = new() { ["Salutation"] = "Herr", ["BuildingNumbers"] = "12,40" };
    private static readonly string N = Environment.NewLine;

    [Fact]
    public void ManagedBlockIsReplacedNotRepeated()
    {
        // Update appends the block once, and applying it again gives the same text. Empty values
        // remove the whole block together with its separating newline, and text after the block is
        // kept.
        var once = ManagedNotes.Update("Notiz", Data);
        Assert.Equal($"Notiz{N}[EasyOutlookSync]{N}Anrede: Herr{N}Objektnummern: 12,40{N}[/EasyOutlookSync]", once);
        Assert.Equal(once, ManagedNotes.Update(once, Data));
        Assert.Equal("Notiz", ManagedNotes.Update(once, new Dictionary<string, string> { ["Salutation"] = "" }));
        Assert.Equal($"Notiz{N}danach", ManagedNotes.Update(once + $"{N}danach", new Dictionary<string, string>()));
    }

    [Fact]
    public void UnclosedBlockRefused()
        => Assert.Throws<WriteRejectedException>(() => ManagedNotes.Update("[/EasyOutlookSync] x [EasyOutlookSync] y", Data));

    [Theory]
    [InlineData(0, 0, 0)]
    [InlineData(450, 3, 50)]
    [InlineData(200_000, 1000, 200)]
    public void ChunksOf200(int length, int count, int last)
    {
        var chunks = MetadataChunks.Split(new string('a', length));
        Assert.Equal(count, chunks.Count);
        if (count > 0) Assert.Equal(last, chunks[^1].Length);
    }

    [Fact]
    public void ChunkNeverSplitsASurrogatePairAndSizeIsCapped()
    {
        // The emoji occupies UTF-16 positions 199 and 200, so a cut at 200 would split it; the
        // first chunk stops at 199 instead, and concatenation restores the text. One character
        // over 200,000 is refused.
        var text = new string('a', 199) + "😀" + "b";
        var chunks = MetadataChunks.Split(text);
        Assert.Equal((199, text), (chunks[0].Length, string.Concat(chunks)));
        Assert.Throws<WriteRejectedException>(() => MetadataChunks.Split(new string('a', 200_001)));
    }
}

public sealed class RuleTestsFilter
{
    /// <summary>
    /// Inclusive ranges of buildings 30 to 50 and keywords A to C; the rows with b and C show that
    /// keywords compare ignoring case.
    /// </summary>
    private static readonly ContactFilter Range = new() { FromBuilding = 30, ToBuilding = 50, FromKeyword = "A", ToKeyword = "C" };

    private static SyncItem Item(string personId, string buildings, string keyword, bool tenant = false, EntityKind kind = EntityKind.Contact) => new()
    {
        Kind = kind, Id = "1",
        Data = new(StringComparer.Ordinal) { ["PersonId"] = personId, ["BuildingNumbers"] = buildings, ["Keyword"] = keyword, ["IsTenant"] = tenant ? "true" : "" }
    };

    /// <summary>
    /// An item passes when its person id is empty or 0, at least one numeric building is in range
    /// (non-numeric parts are ignored), and its keyword is in range. Person id 5 excludes the item,
    /// and 12,x has no building in range.
    /// </summary>
    [Theory]
    [InlineData("", "12,x,40", "b", true)]
    [InlineData("0", "50", "C", true)]
    [InlineData("5", "40", "b", false)]
    [InlineData("", "12,x", "b", false)]
    [InlineData("", "40", "d", false)]
    public void MatchesPersonBuildingAndKeyword(string personId, string buildings, string keyword, bool expected)
        => Assert.Equal(expected, Range.Matches(Item(personId, buildings, keyword)));

    /// <summary>
    /// Tenant null ignores the flag, true requires IsTenant, and false lets a non-tenant pass.
    /// </summary>
    [Theory]
    [InlineData(null, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, false, true)]
    public void RoleFlagFilter(bool? tenant, bool isTenant, bool expected)
        => Assert.Equal(expected, new ContactFilter { Tenant = tenant }.Matches(Item("", "", "", isTenant)));

    [Fact]
    public void AppointmentsAndContactPersonsWhenIncludedPass()
    {
        // Appointments bypass every contact criterion, and IncludeContactPersons lets a non-zero
        // person id pass.
        Assert.True(Range.Matches(Item("5", "", "z", kind: EntityKind.Appointment)));
        Assert.True(new ContactFilter { IncludeContactPersons = true }.Matches(Item("5", "", "")));
    }

    /// <summary>
    /// Rows: building 51 to 50 is reversed, keyword b to A is reversed ignoring case, and a
    /// one-sided building range with a to A (equal ignoring case) passes.
    /// </summary>
    [Theory]
    [InlineData(51L, 50L, null, null, true)]
    [InlineData(null, null, "b", "A", true)]
    [InlineData(null, 5L, "a", "A", false)]
    public void ValidateRefusesReversedRanges(long? from, long? to, string? fromKeyword, string? toKeyword, bool refused)
    {
        var filter = new ContactFilter { FromBuilding = from, ToBuilding = to, FromKeyword = fromKeyword, ToKeyword = toKeyword };
        if (refused) Assert.Throws<ProfileException>(filter.Validate); else filter.Validate();
    }
}

public sealed class RuleTestsColumns
{
    /// <summary>
    /// Database times are local to this zone, and the clock converts them to and from UTC strings
    /// with an explicit offset.
    /// </summary>
    private static readonly DatabaseClock Clock = new("Europe/Berlin");

    private static SyncItem Item(string field, string value) => new()
    {
        Kind = EntityKind.Contact, Id = "1", Data = new(StringComparer.Ordinal) { [field] = value, ["FirstName"] = "Anna" }
    };

    [Theory]
    [InlineData(10, "Anna Meyer")]
    [InlineData(9, null)]
    public void LengthCheckedAfterCombiningNames(int max, string? expected)
    {
        // CombineName joins FirstName and LastName before the length check, so Anna Meyer at 10
        // characters passes max 10 and is refused at max 9.
        var column = new ColumnMap("LastName", "Name", max, CombineName: true);
        if (expected is null) Assert.Throws<WriteRejectedException>(() => ColumnValues.Write(Item("LastName", "Meyer"), column, Clock));
        else Assert.Equal(expected, ColumnValues.Write(Item("LastName", "Meyer"), column, Clock));
    }

    [Theory]
    [InlineData(ColumnValue.SmallBoolean, "true", (short)1)]
    [InlineData(ColumnValue.SmallBoolean, "", (short)0)]
    [InlineData(ColumnValue.Boolean, "true", true)]
    [InlineData(ColumnValue.Integer, "7", 7)]
    [InlineData(ColumnValue.Text, "", "")]
    public void WritesTypedValues(ColumnValue type, string value, object expected)
    {
        var written = ColumnValues.Write(Item("F", value), new ColumnMap("F", "C", Type: type), Clock);
        Assert.Equal(expected, written);
        // The IsType check catches an equal value of another type, such as int 1 written where
        // short 1 is expected.
        Assert.IsType(expected.GetType(), written);
    }

    [Theory]
    [InlineData("0", false)]
    [InlineData("", false)]
    [InlineData("-3", true)]
    [InlineData("x", true)]
    public void IntegerZeroIsNullAndNonPositiveRefused(string value, bool refused)
    {
        // For integer columns, 0 and empty text both become DBNull, while negative or non-numeric
        // text is refused.
        var column = new ColumnMap("F", "C", Type: ColumnValue.Integer);
        if (refused) Assert.Throws<WriteRejectedException>(() => ColumnValues.Write(Item("F", value), column, Clock));
        else Assert.Same(DBNull.Value, ColumnValues.Write(Item("F", value), column, Clock));
    }

    [Theory]
    [InlineData(ColumnValue.SmallBoolean, (short)0, "")]
    [InlineData(ColumnValue.SmallBoolean, (short)1, "true")]
    [InlineData(ColumnValue.Integer, null, "")]
    [InlineData(ColumnValue.Integer, 42, "42")]
    public void ReadsTypedValues(ColumnValue type, object? value, string expected)
        => Assert.Equal(expected, ColumnValues.Read(value, new ColumnMap("F", "C", Type: type), Clock));

    [Fact]
    public void ClockRoundTripsThroughAnExplicitOffset()
    {
        // A summer local noon reads as 10:00 UTC at offset +2 and writes back to noon, and a
        // winter 12:00 UTC writes as 13:00 local at offset +1. DBNull reads as empty.
        var utc = Clock.Read(new DateTime(2024, 6, 1, 12, 0, 0));
        Assert.Equal("2024-06-01T10:00:00.0000000+00:00", utc);
        Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), Clock.Write(utc));
        Assert.Equal(new DateTime(2024, 1, 1, 13, 0, 0), Clock.Write("2024-01-01T12:00:00.0000000+00:00"));
        Assert.Equal("", Clock.Read(DBNull.Value));
    }

    [Theory]
    [InlineData("2024-03-31T02:30:00", true)]
    [InlineData("2024-10-27T02:30:00", true)]
    [InlineData("2024-10-27T00:30:00.0000000+00:00", false)]
    [InlineData("2024-06-01T12:00:00", false)]
    public void GapAmbiguousOrOffsetlessTimesRefused(string value, bool read)
    {
        // Read refuses local times in the spring gap or the repeated autumn hour. Write refuses a
        // UTC instant that falls into the repeated hour and a string without an offset.
        if (read) Assert.Throws<WriteRejectedException>(() => Clock.Read(DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture)));
        else Assert.Throws<WriteRejectedException>(() => Clock.Write(value));
    }
}
