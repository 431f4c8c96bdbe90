/*
 * Pins the rules of the command-line parser, the profile file format and its validation, the state
 * store and the per-profile lock. CliArguments.Parse must yield exactly one explicit command, with
 * help only when nothing else is given. Bad argument combinations surface as ProfileException, and
 * each row asserts only that the message contains a known fragment. Profile and state tests each
 * work in their own temporary directory, which Dispose deletes after every test. The state tests
 * check the binding that JsonStateStore records, and that a corrupt file is refused and left
 * untouched.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;
using ZALDATO.EasyOutlookSync.State;

namespace ZALDATO.EasyOutlookSync.Tests;

public sealed class RuleTestsCli
{
    /// <summary>
    /// No arguments, --help or -h alone all resolve to the help command; the empty InlineData
    /// passes an empty params array.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--help")]
    [InlineData("-h")]
    public void HelpOnlyAlone(params string[] args) => Assert.Equal("help", CliArguments.Parse(args).Command);

    /// <summary>
    /// Rows cover help mixed with other options, a repeated flag, two commands, a flag whose value
    /// is missing (at the end or followed by another flag), options without any command, --dry-run
    /// combined with --validate, and --record-id missing for resolve-pending or given to another
    /// command.
    /// </summary>
    [Theory]
    [InlineData("Unbekannter", "--help", "--profile", "p.json")]
    [InlineData("mehrfach", "--profile", "p.json", "--once", "--once")]
    [InlineData("genau einen Befehl", "--profile", "p.json", "--once", "--validate")]
    [InlineData("genau einen Befehl", "--profile", "p.json", "--once", "--discard-pending", "op")]
    [InlineData("fehlt ein Wert", "--once", "--profile")]
    [InlineData("fehlt ein Wert", "--profile", "--once")]
    [InlineData("ausdrücklicher Befehl", "--profile", "p.json")]
    [InlineData("ausdrücklicher Befehl", "--once")]
    [InlineData("--dry-run", "--profile", "p.json", "--validate", "--dry-run")]
    [InlineData("--record-id", "--profile", "p.json", "--resolve-pending", "op")]
    [InlineData("--record-id", "--profile", "p.json", "--once", "--record-id", "r")]
    public void RefusesBadCalls(string message, params string[] args)
        => Assert.Contains(message, Assert.Throws<ProfileException>(() => CliArguments.Parse(args)).Message);

    /// <summary>
    /// Option order is free: --dry-run may come before or after the command, and resolve-pending
    /// takes its operation id plus --record-id. The expected value is built with the constructor,
    /// so record equality compares path, command, dry-run flag, operation and record together.
    /// </summary>
    [Theory]
    [InlineData("once", true, null, null, "--dry-run", "--profile", "p.json", "--once")]
    [InlineData("migrate-to-microsoft365", true, null, null, "--profile", "p.json", "--migrate-to-microsoft365", "--dry-run")]
    [InlineData("resolve-pending", false, "op", "r", "--resolve-pending", "op", "--record-id", "r", "--profile", "p.json")]
    [InlineData("discard-pending", false, "op", null, "--profile", "p.json", "--discard-pending", "op")]
    public void ParsesCommands(string command, bool dryRun, string? operation, string? record, params string[] args)
        => Assert.Equal(new CliArguments("p.json", command, dryRun, operation, record), CliArguments.Parse(args));
}

public sealed class RuleTestsProfile : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh directory that Dispose
    /// removes.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("eos-profile").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Builds a profile that can pass every Validate demand when contactsFolder and graphAccount
    /// are filled. An empty graphAccount leaves TenantId at organizations, and any other value gets
    /// a random GUID, so callers can build an account-less Graph profile.
    /// </summary>
    internal static SyncProfile Profile(DomusProduct product = DomusProduct.Domus1000, OutlookProvider provider = OutlookProvider.Classic,
        ContactFilter? filter = null, bool trial = false, string contactsFolder = "", string graphAccount = "") => new()
    {
        Id = "p1", Product = product, SourceInstanceId = "src", UseTrialEdition = trial, ContactFilter = filter ?? new(),
        Database = new() { ConnectionStringEnvironmentVariable = "X" },
        Contacts = new() { Direction = SyncDirection.Bidirectional }, ConflictPolicy = ConflictPolicy.TargetWins,
        Outlook = new() { Provider = provider, ContactsFolderEntryId = contactsFolder, CalendarFolderEntryId = "cal",
            Graph = new() { ClientId = Guid.NewGuid().ToString(), ContactsFolderId = contactsFolder, AccountId = graphAccount, UserId = graphAccount,
                TenantId = graphAccount == "" ? "organizations" : Guid.NewGuid().ToString() } }
    };

    [Theory]
    [InlineData(DomusProduct.Domus1000, true)]
    [InlineData(DomusProduct.DomusErp, false)]
    public void SaveLoadRoundTripsWithEnumNames(DomusProduct product, bool calendarKeys)
    {
        var path = Path.Combine(dir, "sub", "p.json");
        ProfileFiles.Save(path, Profile(product));
        var text = File.ReadAllText(path);
        Assert.Contains("\"Bidirectional\"", text);
        Assert.Contains("\"TargetWins\"", text);
        Assert.Equal(calendarKeys, text.Contains("Appointments"));
        Assert.Equal(calendarKeys, text.Contains("CalendarFolderEntryId"));
        var loaded = ProfileFiles.Load(path);
        Assert.Equal((product, SyncDirection.Bidirectional, ConflictPolicy.TargetWins), (loaded.Product, loaded.Contacts.Direction, loaded.ConflictPolicy));
        // Save creates the missing sub directory and leaves exactly one file behind, so no
        // temporary or backup copy survives a save.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    /// <summary>
    /// An unknown property, an unknown enum name and a JSON null document must all raise
    /// ProfileException rather than load a default profile.
    /// </summary>
    [Theory]
    [InlineData("{\"Id\":\"p1\",\"Bogus\":1}")]
    [InlineData("{\"Id\":\"p1\",\"Product\":\"Domus2000\"}")]
    [InlineData("null")]
    public void LoadRefusesUnknownOrEmpty(string json)
    {
        var path = Path.Combine(dir, "p.json");
        File.WriteAllText(path, json);
        Assert.Throws<ProfileException>(() => ProfileFiles.Load(path));
    }

    [Fact]
    public void ValidateRefusesTheOtherProduct()
        => Assert.Throws<ProfileException>(() => Profile(DomusProduct.Domus1000).Validate(DomusProduct.DomusErp, false, false, false));

    [Fact]
    public void InvalidFilterRangeRefusedUnlessTrial()
    {
        // Building 10 to building 5 is a reversed range: validation refuses it, yet the same
        // filter passes when the trial flag is set.
        var range = new ContactFilter { FromBuilding = 10, ToBuilding = 5 };
        Assert.Throws<ProfileException>(() => Profile(filter: range).Validate(DomusProduct.Domus1000, false, false, false));
        Profile(filter: range, trial: true).Validate(DomusProduct.Domus1000, false, false, false);
    }

    /// <summary>
    /// The incomplete profile lacks the database variable, the contacts folder and the Graph
    /// account. The three flags are passed to Validate in that order, and only the demanded check
    /// fails, with a message naming what is missing.
    /// </summary>
    [Theory]
    [InlineData(OutlookProvider.Classic, true, false, false, "Datenbankverbindung")]
    [InlineData(OutlookProvider.Classic, false, true, false, "Kontaktordner")]
    [InlineData(OutlookProvider.Microsoft365, false, false, true, "anmelden")]
    [InlineData(OutlookProvider.Microsoft365, false, true, false, "Kontaktordner")]
    public void IncompleteProfileOnlyRefusedWhenDemanded(OutlookProvider provider, bool connection, bool folders, bool account, string message)
    {
        var incomplete = new SyncProfile { Id = "p1", SourceInstanceId = "src", Product = DomusProduct.Domus1000,
            Outlook = new() { Provider = provider, CalendarFolderEntryId = "cal", Graph = new() { ClientId = Guid.NewGuid().ToString() } } };
        // With no demands set, the incomplete profile must pass.
        incomplete.Validate(DomusProduct.Domus1000, false, false, false);
        Assert.Contains(message, Assert.Throws<ProfileException>(() => incomplete.Validate(DomusProduct.Domus1000, connection, folders, account)).Message);
    }

    [Fact]
    public void CompleteProfilePassesAllDemands()
    {
        // With a contacts folder set, and an account as well for Graph, all three demands pass for
        // both providers.
        Profile(DomusProduct.Domus1000, OutlookProvider.Classic, contactsFolder: "f").Validate(DomusProduct.Domus1000, true, true, true);
        var graph = Profile(DomusProduct.DomusErp, OutlookProvider.Microsoft365, contactsFolder: "f", graphAccount: "a");
        graph.Validate(DomusProduct.DomusErp, true, true, true);
    }

    [Theory]
    [InlineData(DomusProduct.Domus1000, OutlookProvider.Classic, 2)]
    [InlineData(DomusProduct.DomusErp, OutlookProvider.Classic, 1)]
    [InlineData(DomusProduct.Domus1000, OutlookProvider.Microsoft365, 1)]
    public void AppointmentsOnlyForDomus1000WithClassicOutlook(DomusProduct product, OutlookProvider provider, int kinds)
    {
        // Only Domus1000 with Classic Outlook enables two kinds, and dropping either condition
        // leaves one; Contact always comes first.
        var enabled = Profile(product, provider).EnabledKinds().ToArray();
        Assert.Equal(kinds, enabled.Length);
        Assert.Equal(EntityKind.Contact, enabled[0]);
    }
}

public sealed class RuleTestsState : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("eos-state").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task NewStateIsEmptyAndAnotherBindingRefused()
    {
        // The parent directory does not exist yet, and loading a missing file returns an empty
        // state bound to the requested binding.
        var store = new JsonStateStore(Path.Combine(dir, "s", "state.json"));
        var state = await store.LoadAsync("A", default);
        Assert.Equal("A", state.Binding);
        Assert.Empty(state.Entries);
        Assert.Empty(state.Pending);
        state.Entries.Add(new SyncEntry(EntityKind.Contact, "S1", "T1", "h1", "h2"));
        await store.SaveAsync(state, default);
        Assert.Single((await store.LoadAsync("A", default)).Entries);
        // Loading under a different binding than the saved one is refused, and the message points
        // to the migrate-to-microsoft365 command.
        Assert.Contains("migrate-to-microsoft365", (await Assert.ThrowsAsync<ProfileException>(() => store.LoadAsync("B", default))).Message);
    }

    [Fact]
    public async Task CorruptStateRefused()
    {
        var path = Path.Combine(dir, "state.json");
        File.WriteAllText(path, "{ broken");
        await Assert.ThrowsAsync<ProfileException>(() => new JsonStateStore(path).LoadAsync("A", default));
        // The refusal must leave the corrupt file exactly as it was.
        Assert.Equal("{ broken", File.ReadAllText(path));
    }

    [Fact]
    public void ProfileLockIsExclusiveUntilDisposed()
    {
        var path = Path.Combine(dir, "locks", "p.lock");
        // Acquire creates the lock directory. A second acquire while the first lock is held
        // throws, and after Dispose the same path can be acquired again.
        var first = ProfileLock.Acquire(path);
        Assert.Throws<AlreadyRunningException>(() => ProfileLock.Acquire(path));
        first.Dispose();
        ProfileLock.Acquire(path).Dispose();
    }
}
