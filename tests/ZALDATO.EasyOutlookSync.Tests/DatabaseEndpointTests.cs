/*
 * xUnit tests that run both DOMUS endpoints against SQLite sample databases built from the SQL
 * scripts in stubs. xUnit creates a new instance for every test, so each test gets its own
 * temporary folder, removed in Dispose. Read, Changed and New build the SyncItems passed to the
 * endpoints. The tests cover probing, merged reads, create and update, revision conflicts, and
 * rejected values.
 */
using Microsoft.Data.Sqlite;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Domus1000;
using ZALDATO.EasyOutlookSync.DomusErp;

namespace ZALDATO.EasyOutlookSync.Tests;

/// <summary>Both DOMUS endpoints on fresh sample databases made from the scripts in stubs/.</summary>
public sealed class DatabaseEndpointTests : IDisposable
{
    /// <summary>
    /// Every write in these tests passes this same link.
    /// </summary>
    private static readonly SourceLink Link = new("test", "outlook-1");
    private readonly string folder = Directory.CreateTempSubdirectory("eos-db-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Sample(string script, string file)
    {
        var path = Path.Combine(folder, file);
        Create(script, path);
        return path;
    }

    /// <summary>Creates a sample database file from its script in stubs/.</summary>
    internal static void Create(string script, string path)
    {
        // Starting from the test output folder, the loop walks upward until it finds
        // stubs/<script>. At the file system root GetDirectoryName returns null, so a missing
        // script ends in an exception rather than an endless loop.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", script))) root = Path.GetDirectoryName(root)!;
        // Pooling=False keeps Microsoft.Data.Sqlite from holding the file open after the using
        // block, which lets the later folder delete succeed.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(root, "stubs", script));
        // The whole script runs as one command. Microsoft.Data.Sqlite executes each statement in
        // it in turn.
        command.ExecuteNonQuery();
    }

    private DomusErpEndpoint Erp()
    {
        Sample("domus-erp.sql", "domus.db");
        // The file is created as domus.db in the folder, matching Initial Catalog "domus", just as
        // CliTests pairs sample.db with catalog "sample".
        return new DomusErpEndpoint(new DatabaseOptions { ConnectionStringResolver = () => $"Data Source={folder};Initial Catalog=domus" });
    }

    private Domus1000Endpoint Domus1000()
    {
        var path = Sample("domus1000.sql", "domus1000.db");
        return new Domus1000Endpoint(new DatabaseOptions { ConnectionStringResolver = () => $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={path}" });
    }

    /// <summary>
    /// Single throws when the id is missing or appears twice, so every lookup also checks that ids
    /// are unique.
    /// </summary>
    private static async Task<SyncItem> Read(Data.RelationalDomusEndpoint endpoint, string id, EntityKind kind = EntityKind.Contact)
        => (await endpoint.ReadAsync(kind, CancellationToken.None)).Single(x => x.Id == id);

    private static SyncItem Changed(SyncItem item, params (string Field, string Value)[] changes)
    {
        // The data is copied into a new ordinal SortedDictionary, and `with` yields a new record,
        // so the original item keeps its values for later comparisons. A field named twice takes
        // its last value.
        var data = new SortedDictionary<string, string>(item.Data, StringComparer.Ordinal);
        foreach (var (field, value) in changes) data[field] = value;
        return item with { Data = data };
    }

    /// <summary>
    /// An empty Id marks an item that does not exist yet, as the create calls expect.
    /// </summary>
    private static SyncItem New(EntityKind kind, params (string Field, string Value)[] data)
        => Changed(new SyncItem { Kind = kind, Id = "" }, data);

    [Fact]
    public async Task ErpProbeReturnsTheVersion()
    {
        Assert.Equal("4.0.1200", await Erp().ProbeAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ErpReadMergesPersonsLookupsCommunicationsRolesAndObjects()
    {
        var items = (await Erp().ReadAsync(EntityKind.Contact, CancellationToken.None)).ToDictionary(x => x.Id);
        // Persons appear as items of their own beside their address, for example "1-1" for the
        // person under address 1.
        Assert.Equal(["1", "1-1", "2", "2-2", "3"], items.Keys.Order());
        Assert.Equal(("Dr.", "Herr", "030 7654321", "hans.meyer@example.org", "true", "100"),
            (items["1"].Value("Title"), items["1"].Value("AddressSalutation"), items["1"].Value("PhoneBusiness"), items["1"].Value("Email"), items["1"].Value("IsTenant"), items["1"].Value("BuildingNumbers")));
        Assert.Contains("Postanschrift", items["1"].Value("ErpAdditionalAddresses"));
        Assert.Equal(("Erika", "Frau", "0170 1111111", "Lindenstraße 4"),
            (items["1-1"].Value("FirstName"), items["1-1"].Value("AddressSalutation"), items["1-1"].Value("PhoneMobile"), items["1-1"].Value("Street")));
        Assert.Equal("Standardanschrift: Telefon Notdienst: 0341 999999", items["2"].Value("ErpAdditionalCommunications"));
        // A vacancy is detected on address 3, and several building numbers are joined with a
        // comma, as in "100,205".
        Assert.Equal(("true", "100,205"), (items["3"].Value("IsVacancy"), items["3"].Value("BuildingNumbers")));
    }

    [Fact]
    public async Task ErpCreateWritesAddressLookupsCommunicationsAndRoles()
    {
        var endpoint = Erp();
        var created = await endpoint.CreateAsync(New(EntityKind.Contact, ("FirstName", "Anna"), ("LastName", "Berg"),
            ("Title", "Prof."), ("Email", "anna.berg@example.org"), ("IsCreditor", "true")), Link, CancellationToken.None);
        // Id 4 follows the sample's addresses 1 to 3.
        Assert.Equal("4", created.Id);
        var read = await Read(endpoint, "4");
        Assert.Equal(("Berg", "Prof.", "anna.berg@example.org", "true"), (read.Value("LastName"), read.Value("Title"), read.Value("Email"), read.Value("IsCreditor")));
        // The revision returned by create equals that of a fresh read, so it can be passed
        // straight to the next update, as the DOMUS 1000 test does.
        Assert.Equal(created.Revision, read.Revision);
    }

    [Fact]
    public async Task ErpUpdateChangesAddressPersonAndCommunication()
    {
        var endpoint = Erp();
        var before = await Read(endpoint, "1");
        // An empty string clears the IsTenant flag.
        await endpoint.UpdateAsync(Changed(before, ("Email", "h.meyer@example.org"), ("Street", "Lindenstraße 6"), ("IsTenant", "")), before.Revision, Link, CancellationToken.None);
        var person = await Read(endpoint, "1-1");
        // The person is updated separately with its own revision after the address was changed.
        await endpoint.UpdateAsync(Changed(person, ("PhoneMobile", "0170 3333333")), person.Revision, Link, CancellationToken.None);
        var read = await Read(endpoint, "1");
        Assert.Equal(("h.meyer@example.org", "Lindenstraße 6", ""), (read.Value("Email"), read.Value("Street"), read.Value("IsTenant")));
        Assert.Equal("0170 3333333", (await Read(endpoint, "1-1")).Value("PhoneMobile"));
    }

    [Fact]
    public async Task StaleRevisionIsAConcurrencyConflict()
    {
        var endpoint = Erp();
        var before = await Read(endpoint, "2");
        await endpoint.UpdateAsync(Changed(before, ("City", "Halle")), before.Revision, Link, CancellationToken.None);
        // The second update still carries the revision from before the first, so it must fail with
        // ConcurrencyException.
        await Assert.ThrowsAsync<ConcurrencyException>(() => endpoint.UpdateAsync(Changed(before, ("City", "Dresden")), before.Revision, Link, CancellationToken.None));
    }

    [Fact]
    public async Task FieldOverItsLengthIsRejected()
    {
        var endpoint = Erp();
        var before = await Read(endpoint, "1");
        // 51 characters exceed the 50 allowed for the last name. The follow-up read shows that
        // nothing was written.
        await Assert.ThrowsAsync<WriteRejectedException>(() => endpoint.UpdateAsync(Changed(before, ("LastName", new string('x', 51))), before.Revision, Link, CancellationToken.None));
        Assert.Equal("Meyer", (await Read(endpoint, "1")).Value("LastName"));
    }

    [Fact]
    public async Task UnknownTitleIsRejected()
    {
        var endpoint = Erp();
        var before = await Read(endpoint, "1");
        // A title missing from the lookup is rejected instead of being added, and the stored title
        // stays "Dr.".
        await Assert.ThrowsAsync<WriteRejectedException>(() => endpoint.UpdateAsync(Changed(before, ("Title", "Dipl.-Ing.")), before.Revision, Link, CancellationToken.None));
        Assert.Equal("Dr.", (await Read(endpoint, "1")).Value("Title"));
    }

    [Fact]
    public async Task Domus1000ProbeReturnsTheVersion()
    {
        Assert.Equal("1000.25.1", await Domus1000().ProbeAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Domus1000ReadMergesPersonsAndSharesTheTenantOwnerFlag()
    {
        var items = (await Domus1000().ReadAsync(EntityKind.Contact, CancellationToken.None)).ToDictionary(x => x.Id);
        Assert.Equal(["1", "2", "2-1", "3"], items.Keys.Order());
        // Both flags read "true" because they come from the one shared column.
        Assert.Equal(("true", "true", "100"), (items["1"].Value("IsTenant"), items["1"].Value("IsOwner"), items["1"].Value("BuildingNumbers")));
        // Person 2-1 carries the company name and creditor flag of its address 2.
        Assert.Equal(("Karl", "Hausmeister Schulz GmbH", "true"), (items["2-1"].Value("FirstName"), items["2-1"].Value("CompanyName"), items["2-1"].Value("IsCreditor")));
        Assert.Equal("true", items["3"].Value("IsVacancy"));
    }

    [Fact]
    public async Task Domus1000CreateAndUpdateContact()
    {
        var endpoint = Domus1000();
        // IsOwner equals IsTenant, so ValidateReadOnlyFields leaves it writable and the create
        // succeeds.
        var created = await endpoint.CreateAsync(New(EntityKind.Contact, ("FirstName", "Anna"), ("LastName", "Berg"), ("IsTenant", "true"), ("IsOwner", "true")), Link, CancellationToken.None);
        Assert.Equal(("4", "true"), (created.Id, created.Value("IsOwner")));
        await endpoint.UpdateAsync(Changed(created, ("Email", "anna.berg@example.org")), created.Revision, Link, CancellationToken.None);
        Assert.Equal("anna.berg@example.org", (await Read(endpoint, "4")).Value("Email"));
    }

    [Fact]
    public async Task Domus1000CreateAndReadAppointment()
    {
        var endpoint = Domus1000();
        // The stored start time is read back as a round-trip string with offset +00:00.
        Assert.Equal("2025-04-02T08:00:00.0000000+00:00", (await Read(endpoint, "1", EntityKind.Appointment)).Value("Beginning"));
        var created = await endpoint.CreateAsync(New(EntityKind.Appointment, ("Subject", "Ablesung"), ("Beginning", "2025-07-01T07:00:00.0000000+00:00"),
            ("Ending", "2025-07-01T08:00:00.0000000+00:00"), ("BuildingId", "205"), ("User", "Verwaltung")), Link, CancellationToken.None);
        // The new appointment gets id 2, and the start time and building id come back exactly as
        // written.
        Assert.Equal(("2", "2025-07-01T07:00:00.0000000+00:00", "205"), (created.Id, created.Value("Beginning"), created.Value("BuildingId")));
    }
}
