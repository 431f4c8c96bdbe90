/*
 * Describes the DOMUS 1000 Access tables for addresses, contact persons and appointments to the
 * shared relational endpoint, which reads and writes through OleDb connections made by the factory
 * passed to its constructor. The constructor insists that the connection string names a database
 * file and builds the identity from product, file and time zone. Each entity map lists field name,
 * column, optional length and value conversion, followed by the two change-tracking column names.
 * After reading, EnrichAsync adds the derived vacancy flag, and before writing,
 * ValidateReadOnlyFields lets IsOwner pass only when it agrees with IsTenant.
 */
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Data;

namespace ZALDATO.EasyOutlookSync.Domus1000;

/// <summary>
/// DOMUS 1000 on its Access database through OleDb: contacts with contact persons, and
/// appointments.
/// </summary>
public sealed class Domus1000Endpoint : RelationalDomusEndpoint
{
    private readonly string identity;
    public override string Identity => identity;
    // Drops the time zone, so changing only the zone keeps the same license identity.
    public override string ContactLicenseIdentity => string.Join('|', identity.Split('|')[..^1]).ToUpperInvariant();

    /// <summary>
    /// The factory lambda calls GetConnectionString again each time the base opens a connection, so
    /// the string checked here is not cached for later connections.
    /// </summary>
    public Domus1000Endpoint(DatabaseOptions options)
        : base(options, sqlServer: false, () => new OleDbConnection(options.GetConnectionString()))
    {
        // DbConnectionStringBuilder matches keys case-insensitively, so "data source=x.mdb" is
        // found as well.
        var builder = new DbConnectionStringBuilder { ConnectionString = options.GetConnectionString() };
        var source = builder.TryGetValue("Data Source", out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        // A missing or blank Data Source stops construction with a ProfileException before any
        // connection is opened.
        if (string.IsNullOrWhiteSpace(source)) throw new ProfileException("Bitte die DOMUS-1000-Datenbankdatei eintragen.");
        // For example "Domus1000|x.mdb|Europe/Berlin". ContactLicenseIdentity drops the last
        // segment and uppercases the rest to "DOMUS1000|X.MDB", so a path that differs only in
        // letter case gives the same license identity.
        identity = $"Domus1000|{source}|{options.TimeZoneId}";
    }

    /// <summary>
    /// The number after a column name is its length. The ERP test shows a 51-character value being
    /// rejected for a field of length 50. Entries with null or no length carry no such number.
    /// </summary>
    protected override EntityMap Contacts { get; } = new(
        "Adressen", "AdressNr",
        [
            new("Title", "Titel", 25),
            new("FirstName", "Vorname", 50),
            new("LastName", "Name", 50),
            new("CompanyName", "Firma", 100),
            new("Department", "Abteilung", 50),
            new("Keyword", "Suchbegriff", 50),
            new("Street", "Strasse", 70),
            new("PoBox", "Postfach", 50),
            new("Country", "Land", 3),
            new("PostalCode", "PLZ", 10),
            new("City", "Ort", 50),
            new("PhoneBusiness", "TelGeschaeftlich", 50),
            new("PhoneBusinessSecond", "TelGeschaeftlich2", 50),
            new("PhoneHome", "TelPrivat", 50),
            new("PhoneHomeSecond", "TelPrivat2", 50),
            new("PhoneMobile", "Mobil", 50),
            new("PhoneMobileSecond", "Mobil2", 50),
            new("Fax", "Fax", 50),
            new("Email", "EMail", 100),
            new("EmailSecond", "EMail2", 100),
            new("Website", "Homepage", 100),
            // One shared tenant/owner flag: IsOwner reads it and is written through IsTenant.
            new("IsTenant", "MieterEigentuemer", null, ColumnValue.SmallBoolean),
            new("IsOwner", "MieterEigentuemer", null, ColumnValue.SmallBoolean, ReadOnly: true),
            new("IsCreditor", "Kreditor", null, ColumnValue.SmallBoolean),
            new("IsDebtor", "Debitor", null, ColumnValue.SmallBoolean),
            new("BuildingNumbers", "ObjektNummern", ReadOnly: true)
        ], "Geaendert", "GeaendertVon");

    /// <summary>
    /// The extra last argument "AdressNr" ties each person row to its address. The read test shows
    /// persons as their own items with ids such as "2-1" for a person under address 2.
    /// </summary>
    protected override EntityMap Persons { get; } = new(
        "Ansprechpartner", "AnsprechpartnerNr",
        [
            new("Title", "Titel", 25),
            new("FirstName", "Vorname", 50),
            new("LastName", "Name", 50),
            new("Department", "Abteilung", 50),
            new("PhoneBusiness", "TelGeschaeftlich", 50),
            new("PhoneMobile", "Mobil", 50),
            new("Fax", "Fax", 50),
            new("Email", "EMail", 100)
        ], "Geaendert", "GeaendertVon", "AdressNr");

    /// <summary>
    /// Beginning and Ending use the LocalDateTime conversion. The test reads them back as
    /// round-trip strings such as "2025-04-02T08:00:00.0000000+00:00".
    /// </summary>
    protected override EntityMap Appointments { get; } = new(
        "Termine", "TerminNr",
        [
            new("Subject", "Betreff", 255),
            new("Body", "Notiz"),
            new("Location", "Ort", 100),
            new("Beginning", "Beginn", null, ColumnValue.LocalDateTime),
            new("Ending", "Ende", null, ColumnValue.LocalDateTime),
            new("User", "Benutzer", 50),
            new("ClientId", "MandantNr", null, ColumnValue.Integer),
            new("CircleId", "KreisNr", null, ColumnValue.Integer),
            new("BuildingId", "ObjektNr", null, ColumnValue.Integer),
            new("BuildingUnitId", "EinheitNr", null, ColumnValue.Integer),
            new("TenantId", "MieterNr", null, ColumnValue.Integer),
            new("ContactId", "AdressNr", null, ColumnValue.Integer)
        ], "Geaendert", "GeaendertVon");

    protected override async Task<string> ReadVersionAsync(DbConnection connection, CancellationToken token)
    {
        // The version table is expected to hold exactly one row.
        var rows = await QueryAsync(connection, null, "SELECT [Version] FROM " + Table("Datenbankversion"), [], token);
        // Zero rows or several rows give an empty version rather than an error. The sample
        // database yields "1000.25.1".
        return rows.Count == 1 ? Convert.ToString(rows[0]["Version"], CultureInfo.InvariantCulture) ?? "" : "";
    }

    // Vacancy is derived as on the Outlook side, from a "Leerstand" prefix on last name or keyword.
    protected override Task EnrichAsync(List<SyncItem> items, DbConnection connection, DbTransaction? transaction, CancellationToken token)
    {
        // Only contact items are touched. Because || binds tighter than ?:, either prefix is
        // enough: a keyword of "leerstand Whg 3" gives "true" because the comparison ignores case.
        // Otherwise the flag is the empty string rather than "false".
        foreach (var item in items.Where(x => x.Kind == EntityKind.Contact))
            item.Data["IsVacancy"] = item.Value("LastName").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase)
                || item.Value("Keyword").StartsWith("Leerstand", StringComparison.OrdinalIgnoreCase) ? "true" : "";
        return Task.CompletedTask;
    }

    // IsOwner may change only in step with IsTenant, whose column both share.
    protected override void ValidateReadOnlyFields(SyncItem item, SyncItem? before, HashSet<string> writable)
    {
        // Adding IsOwner to the writable set before the base check lets a create with IsTenant
        // "true" and IsOwner "true" through. With IsTenant "true" and IsOwner "", IsOwner is left
        // read-only for the base validation.
        if (item.Flag("IsOwner") == item.Flag("IsTenant")) writable.Add("IsOwner");
        base.ValidateReadOnlyFields(item, before, writable);
    }
}
