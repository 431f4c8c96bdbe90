/*
 * Integration tests that run the Microsoft 365 jobs through CliRun against a test Graph and
 * sign-in server and SQLite sample databases, then check the mailbox, the source database and the
 * CLI's JSON output lines. Each test begins with SignIn, which resets the mailbox, writes a fresh
 * sample.db and profile, points EOS_TEST_CONNECTION at that database and runs the sign-in job.
 * Later steps inspect results through Graph and Folder for the mailbox, Domus for the source
 * records, and Lines, Details, Items and Count for the output. EOS_TEST_CONNECTION and the current
 * directory are process-wide, so SignIn sets the variable again for every test, and the ledger
 * test restores the directory in a finally block. HttpTap watches HttpClient's diagnostic events
 * so a test can inject a competing edit, or lose a response, in the middle of an endpoint's own
 * request.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;
using ZALDATO.EasyOutlookSync.Outlook.Graph;

namespace ZALDATO.EasyOutlookSync.Tests;

/// <summary>
/// The Microsoft 365 jobs through CliApplication.RunAsync against the Graph and sign-in stand-in
/// (stubs/graph-standin.sh; .ci/run starts it) and the sample databases.
/// </summary>
public sealed class MicrosoftJobTests
{
    // Ids of the stand-in's mailbox (stubs/graph-mailbox.json).
    private const string Beispiel = "AAMkAGI2JZS2qS6_scMxLet9AcAV-5Xp--m9e8a1J68HgT7HuRA";
    /// <summary>
    /// Id of a second mailbox folder; the ledger test points a second profile at it so the two runs
    /// write to different folders.
    /// </summary>
    private const string Kontakte = "AAMkAGI2JrJdRXWXp7BGP5Yg9mbdEKosQ3OlBZZ8fI1wkiotbs4";
    /// <summary>
    /// Account id the sign-in is expected to store; the AccountId saved in the profile must start
    /// with it followed by a dot.
    /// </summary>
    private const string UserId = "2b7e1c4d-9a3f-4e8b-8c6d-5f0a1b2c3d4e";
    /// <summary>
    /// Classic-form target ids for the migration test's state entries; after migration these
    /// entries must carry the Graph ids of the matching folder contacts instead.
    /// </summary>
    private const string ClaraClassicId = "00000000A1B2C3D4E5F60718293A4B5C6D7E8F900700B1C2D3E4F5061728394A5B6C7D8E9F00000000010E0000";
    private const string DieterClassicId = "00000000A1B2C3D4E5F60718293A4B5C6D7E8F900700B1C2D3E4F5061728394A5B6C7D8E9F00000000010F0000";
    /// <summary>
    /// Named extended properties that link a contact: the scope property holds the binding a
    /// contact belongs to, and the source id property holds the linked source record's id. Tests
    /// compare the scope with what Binding returns.
    /// </summary>
    private const string ScopeProperty = "String {00020329-0000-0000-C000-000000000046} Name EasyOutlookSyncScope";
    private const string SourceIdProperty = "String {00020329-0000-0000-C000-000000000046} Name EasyOutlookSyncSourceId";
    // The stand-in accepts any bearer token; the test uses it to play the other mailbox user.
    private static readonly HttpClient Http = new() { DefaultRequestHeaders = { { "Authorization", "Bearer test" } } };

    /// <summary>
    /// Sends one request with the fixed bearer token and returns the body as a JSON object,
    /// throwing on any non-success status.
    /// </summary>
    private static async Task<JsonObject> Graph(HttpMethod method, string path, JsonObject? body = null)
    {
        // Content is set only when a body is given, so GET requests go out without a body.
        using var request = new HttpRequestMessage(method, "https://graph.microsoft.com/v1.0/" + path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // An empty response body becomes an empty object, so callers that ignore the result of a
        // PATCH still work; any other body must parse as a JSON object.
        return text.Length == 0 ? [] : JsonNode.Parse(text)!.AsObject();
    }

    /// <summary>Contacts of the chosen folder with their link properties, as another client sees them.</summary>
    private static async Task<List<JsonObject>> Folder()
    {
        // The filter keeps only the two link properties in each contact's extended properties; it
        // is escaped because it holds spaces, quotes and braces.
        var expand = Uri.EscapeDataString($"singleValueExtendedProperties($filter=id eq '{ScopeProperty}' or id eq '{SourceIdProperty}')");
        // Only the first page's "value" is read, and $top=999 asks for all contacts on that page.
        var page = await Graph(HttpMethod.Get, $"me/contactFolders/{Beispiel}/contacts?$top=999&$expand={expand}");
        return page["value"]!.AsArray().Select(x => x!.AsObject()).ToList();
    }

    /// <summary>
    /// Yields null when the contact has no extended property array or none with this id; GetValue
    /// throws if the matching value is not a string.
    /// </summary>
    private static string? Property(JsonObject contact, string id)
        => (contact["singleValueExtendedProperties"] as JsonArray)?.FirstOrDefault(x => (string?)x!["id"] == id)?["value"]?.GetValue<string>();

    /// <summary>
    /// Single throws when no contact or more than one contact carries the source id, so every use
    /// also checks that the link is unique.
    /// </summary>
    private static JsonObject Linked(List<JsonObject> folder, string sourceId) => folder.Single(x => Property(x, SourceIdProperty) == sourceId);

    /// <summary>
    /// Reads the folder again and finds the contact by surname; Single fails if the surname occurs
    /// more than once.
    /// </summary>
    private static async Task<string> ContactId(string surname) => (string)(await Folder()).Single(x => (string?)x["surname"] == surname)["id"]!;

    /// <summary>Writes extended properties onto a contact of the folder as another client would.</summary>
    private static async Task SetProperties(string surname, params (string Id, string Value)[] properties)
        => await Graph(HttpMethod.Patch, "me/contacts/" + await ContactId(surname), new JsonObject
        {
            ["singleValueExtendedProperties"] = new JsonArray(properties.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["value"] = x.Value }).ToArray())
        });

    /// <summary>
    /// Resets the mailbox, makes the sample database and a Microsoft 365 profile on the folder
    /// "DOMUS Beispiel", and signs in as the programs do.
    /// </summary>
    private static async Task<string> SignIn(CliRun cli, DomusProduct product)
    {
        (await Http.PostAsync("https://login.microsoftonline.com/_standin/reset", null)).EnsureSuccessStatusCode();
        // The product decides both the SQL script and the connection string form: DomusErp uses a
        // directory with Initial Catalog "sample", and the other form names sample.db through an
        // OLE DB provider.
        var erp = product == DomusProduct.DomusErp;
        // Writes sample.db from the product's script into the run's directory.
        DatabaseEndpointTests.Create(erp ? "domus-erp.sql" : "domus1000.sql", Path.Combine(cli.Directory, "sample.db"));
        // The profile names only this variable, so every CLI run and every Source endpoint reads
        // whichever database it points at when they open it.
        Environment.SetEnvironmentVariable("EOS_TEST_CONNECTION", erp ? $"Data Source={cli.Directory};Initial Catalog=sample" : $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={cli.Directory}/sample.db");
        var path = Path.Combine(cli.Directory, "profile.json");
        // The profile has a bidirectional contact direction and the chosen folder, but no account
        // yet; the sign-in job adds UserId, UserName, TenantId and AccountId to its Graph section.
        File.WriteAllText(path, $$"""
            { "Id": "test", "Product": "{{product}}", "SourceInstanceId": "Testverwaltung",
              "Database": { "ConnectionStringEnvironmentVariable": "EOS_TEST_CONNECTION" },
              "Outlook": { "Provider": "Microsoft365", "Graph": { "ClientId": "0c5b7d9e-3f21-4a6b-8e4d-7a1c2b3d4e5f", "ContactsFolderId": "{{Beispiel}}" } },
              "Contacts": { "Direction": "Bidirectional" } }
            """);
        // Sign-in must succeed before any other job can get a token for the profile.
        Assert.Equal(ExitCodes.Success, (await cli.RunAsync(product, "--profile", path, "--microsoft-login")).ExitCode);
        return path;
    }

    /// <summary>
    /// Parses the whole profile, lets the caller change the tree, and writes it back, so the next
    /// CLI run or ProfileFiles.Load sees the change.
    /// </summary>
    private static void Edit(string profilePath, Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(profilePath))!;
        edit(node);
        File.WriteAllText(profilePath, node.ToJsonString());
    }

    /// <summary>
    /// Both endpoints read EOS_TEST_CONNECTION, so the test sees the same database the CLI ran
    /// against.
    /// </summary>
    private static Data.RelationalDomusEndpoint Source(DomusProduct product)
    {
        var options = new DatabaseOptions { ConnectionStringEnvironmentVariable = "EOS_TEST_CONNECTION" };
        return product == DomusProduct.Domus1000 ? new Domus1000.Domus1000Endpoint(options) : new DomusErp.DomusErpEndpoint(options);
    }

    /// <summary>
    /// Reads every contact record keyed by Id; ToDictionary throws if two records share an id. The
    /// endpoint is disposed when the method returns.
    /// </summary>
    private static async Task<Dictionary<string, SyncItem>> Domus(DomusProduct product)
    {
        await using var source = Source(product);
        return (await source.ReadAsync(EntityKind.Contact, CancellationToken.None)).ToDictionary(x => x.Id);
    }

    /// <summary>The profile's binding with the given Outlook target identity, as the CLI forms it.</summary>
    private static string Binding(string profilePath, Func<SyncProfile, string> target)
    {
        // Loads the profile the way the CLI does and joins the source endpoint's identity with the
        // target identity the caller picks (Graph or Classic). The result is compared with the
        // scope property and with the state file's Binding.
        var profile = ProfileFiles.Load(profilePath);
        return OutlookIdentity.Binding(profile, Source(profile.Product).Identity, target(profile));
    }

    private static void Sql(string directory, string sql, params (string Name, object Value)[] values)
    {
        // Pooling=False means disposing the connection also releases the database file, instead of
        // a pooled handle keeping it open while the CLI runs.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(directory, "sample.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameters are bound by name as given, for example "$last" in AddTenants.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>Adds the addresses 10 to <paramref name="last"/> ("Mieter 10", ...) to the sample DOMUS 1000 database.</summary>
    private static void AddTenants(string directory, int last)
        => Sql(directory, "WITH RECURSIVE n(i) AS (SELECT 10 UNION ALL SELECT i + 1 FROM n WHERE i < $last) INSERT INTO Adressen (AdressNr, Name) SELECT i, 'Mieter ' || i FROM n", ("$last", last));

    /// <summary>
    /// Each CLI output line is a JSON object with a Code and Details; these helpers filter the
    /// lines by Code.
    /// </summary>
    private static IEnumerable<JsonElement> Lines(List<JsonElement> lines, string code) => lines.Where(x => x.GetProperty("Code").GetString() == code);
    /// <summary>
    /// Single makes a test fail if the code appears more than once or not at all.
    /// </summary>
    private static JsonElement Details(List<JsonElement> lines, string code) => Lines(lines, code).Single().GetProperty("Details");
    /// <summary>
    /// Collects the inner Details.Code of every "item" line, such as "simultaneous-change" or
    /// "recovered".
    /// </summary>
    private static List<string> Items(List<JsonElement> lines) => Lines(lines, "item").Select(x => x.GetProperty("Details").GetProperty("Code").GetString()!).ToList();
    /// <summary>
    /// Reads one counter, such as Created or Updated, from the single summary line.
    /// </summary>
    private static int Count(List<JsonElement> lines, string counter) => Details(lines, "summary").GetProperty(counter).GetInt32();

    [Theory]
    [InlineData(DomusProduct.Domus1000)]
    [InlineData(DomusProduct.DomusErp)]
    public async Task SignInBindsTheProfileToTheAccountAndSignOutUnbindsIt(DomusProduct product)
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, product);
        // Keeps the signed-in profile text so it can be written back after sign-out.
        var signedIn = File.ReadAllText(path);
        var graph = JsonNode.Parse(signedIn)!["Outlook"]!["Graph"]!;
        // Sign-in stores the account's user id, user name and tenant id in the profile's Graph
        // section.
        Assert.Equal((UserId, "verwaltung@hausverwaltung-beispiel.example", "6f1d2c3b-4a5e-4f60-9b7a-8c9d0e1f2a3b"),
            ((string?)graph["UserId"], (string?)graph["UserName"], (string?)graph["TenantId"]));
        Assert.StartsWith(UserId + ".", (string?)graph["AccountId"]);

        // Sign-out succeeds, clears AccountId to an empty string, and a sync run is then refused
        // as a configuration error.
        Assert.Equal(ExitCodes.Success, (await cli.RunAsync(product, "--profile", path, "--microsoft-logout")).ExitCode);
        Assert.Equal("", (string?)JsonNode.Parse(File.ReadAllText(path))!["Outlook"]!["Graph"]!["AccountId"]);
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(product, "--profile", path, "--once")).ExitCode);
        // The token cache no longer holds the account: the old binding alone gets no token.
        File.WriteAllText(path, signedIn);
        // The probe fails even with the old AccountId written back, because the token for it comes
        // only from the cache.
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(product, "--profile", path, "--probe-outlook")).ExitCode);
    }

    [Fact]
    public async Task ListFoldersNamesEveryMailboxFolderBeforeOneIsChosen()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // With no folder chosen, listing folders must still work, since the list is what a user
        // picks the folder from.
        Edit(path, x => x["Outlook"]!["Graph"]!["ContactsFolderId"] = "");
        var (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--list-folders");
        Assert.Equal(ExitCodes.Success, exitCode);
        // Maps each folder's Path to its EntryId; ToDictionary also makes the test fail on
        // duplicate paths.
        var folders = Details(lines, "folders").EnumerateArray().ToDictionary(x => x.GetProperty("Path").GetString()!, x => x.GetProperty("EntryId").GetString());
        // Ordinal sorting makes the comparison independent of the order the mailbox returns
        // folders in.
        Assert.Equal(["Microsoft 365/Kontakte", "Microsoft 365/Kontakte/DOMUS Beispiel", "Microsoft 365/Privat"], folders.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(Beispiel, folders["Microsoft 365/Kontakte/DOMUS Beispiel"]);
    }

    [Fact]
    public async Task ProbeOutlookReadsTheChosenFolderAndRefusesAMissingOne()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        var (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--probe-outlook");
        Assert.Equal(ExitCodes.Success, exitCode);
        var probe = Details(lines, "probe");
        Assert.Equal(("microsoft365", "verwaltung@hausverwaltung-beispiel.example"), (probe.GetProperty("source").GetString(), probe.GetProperty("mailbox").GetString()));
        // A folder id the mailbox does not know makes the probe fail with InvalidConfiguration.
        Edit(path, x => x["Outlook"]!["Graph"]!["ContactsFolderId"] = "AAMkAGI2-geloescht");
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--probe-outlook")).ExitCode);
    }

    [Theory]
    [InlineData(DomusProduct.Domus1000, "1000.25.1")]
    [InlineData(DomusProduct.DomusErp, "4.0.1200")]
    public async Task ProbeChecksTheDatabaseAndTheMailbox(DomusProduct product, string version)
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, product);
        var (exitCode, lines) = await cli.RunAsync(product, "--profile", path, "--probe");
        Assert.Equal(ExitCodes.Success, exitCode);
        // The expected version per product comes from the InlineData, so the sample scripts must
        // report these versions.
        Assert.Equal(version, Details(lines, "database-verified").GetProperty("Version").GetString());
        Assert.Equal("microsoft365", Details(lines, "probe").GetProperty("source").GetString());
    }

    /// <summary>
    /// The format takes {0} as the record id and {1} as the city, because the two products use
    /// different table and column names.
    /// </summary>
    [Theory]
    [InlineData(DomusProduct.Domus1000, "UPDATE Adressen SET Ort = '{1}' WHERE AdressNr = {0}")]
    [InlineData(DomusProduct.DomusErp, "UPDATE TA0160_Adresse SET AdressenOrt = '{1}' WHERE AdressenLFN = {0}")]
    public async Task OnceCreatesBothWaysCarriesEditsOverAndFollowsTheConflictPolicy(DomusProduct product, string setCity)
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, product);
        // Runs --once with optional extra arguments and asserts the exit code, so each step below
        // states its expected outcome.
        async Task<List<JsonElement>> Once(int expected, params string[] more)
        {
            var (exitCode, lines) = await cli.RunAsync(product, ["--profile", path, "--once", .. more]);
            Assert.Equal(expected, exitCode);
            return lines;
        }

        // Three DOMUS contacts (persons are filtered out) go to Outlook, the folder's three to DOMUS.
        Assert.Equal(6, Count(await Once(ExitCodes.Success, "--dry-run"), "Created"));
        // The dry run counts six creates but writes no scope property to the folder and no state
        // file.
        Assert.All(await Folder(), x => Assert.Null(Property(x, ScopeProperty)));
        Assert.False(File.Exists(Path.Combine(cli.Directory, "state", "test.state.json")));
        Assert.Equal(6, Count(await Once(ExitCodes.Success), "Created"));
        var folder = await Folder();
        Assert.Equal(6, folder.Count);
        // All six contacts carry one and the same non-null scope, the binding of this run.
        Assert.NotNull(Assert.Single(folder.Select(x => Property(x, ScopeProperty)).Distinct()));
        // A contact from the folder has reached the source database.
        Assert.Contains((await Domus(product)).Values, x => x.Value("LastName") == "Neumann");

        // One edit on each side is carried over.
        var hans = (string)Linked(folder, "1")["id"]!;
        await Graph(HttpMethod.Patch, "me/contacts/" + hans, new JsonObject { ["mobilePhone"] = "0170 5555555" });
        Sql(cli.Directory, string.Format(setCity, 2, "Halle"));
        // Two updates: the phone edit goes to the source and the city edit for record 2 goes to
        // the mailbox.
        Assert.Equal(2, Count(await Once(ExitCodes.Success), "Updated"));
        Assert.Equal("0170 5555555", (await Domus(product))["1"].Value("PhoneMobile"));
        Assert.Equal("Halle", (string?)Linked(await Folder(), "2")["businessAddress"]!["city"]);

        // Both sides changed: Report overwrites nothing, SourceWins writes DOMUS over Outlook.
        await Graph(HttpMethod.Patch, "me/contacts/" + hans, new JsonObject { ["mobilePhone"] = "0170 6666666" });
        // Record 1 is now changed on both sides since the last run, which makes a simultaneous
        // change.
        Sql(cli.Directory, string.Format(setCity, 1, "Köln"));
        // With no ConflictPolicy in the profile, the run ends with SynchronizationFailed, counts
        // one conflict and reports one item.
        var report = await Once(ExitCodes.SynchronizationFailed);
        Assert.Equal((1, "simultaneous-change"), (Count(report, "Conflicts"), Assert.Single(Items(report))));
        // The mailbox keeps its own edit, so nothing was overwritten under the default policy.
        Assert.Equal("0170 6666666", (string?)Linked(await Folder(), "1")["mobilePhone"]);
        // SourceWins makes the next run write the source record over the folder contact.
        Edit(path, x => x["ConflictPolicy"] = "SourceWins");
        Assert.Equal(1, Count(await Once(ExitCodes.Success), "Updated"));
        var merged = Linked(await Folder(), "1");
        // The phone falls back to the value the source held since the first carried-over edit, and
        // the source's new city arrives in the home address.
        Assert.Equal(("0170 5555555", "Köln"), ((string?)merged["mobilePhone"], (string?)merged["homeAddress"]!["city"]));

        // A run with no further edits finds all six linked pairs unchanged.
        var settled = await Once(ExitCodes.Success);
        Assert.Equal((0, 0, 6), (Count(settled, "Created"), Count(settled, "Updated"), Count(settled, "Unchanged")));
    }

    [Fact]
    public async Task FreeEditionRefusesMoreThan50ContactsAndTheTrialHandlesAFixed50()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // Adds addresses 10 to 59, 50 more records, which pushes the contact count past the free
        // limit.
        AddTenants(cli.Directory, 59);
        var records = (await Domus(DomusProduct.Domus1000)).Count;
        var (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--once");
        // The free run is refused as a whole: the folder still has its three unlinked contacts and
        // the source record count is the same.
        Assert.Equal(ExitCodes.InvalidConfiguration, exitCode);
        Assert.All(await Folder(), x => Assert.Null(Property(x, ScopeProperty)));
        Assert.Equal(3, (await Folder()).Count);
        Assert.Equal(records, (await Domus(DomusProduct.Domus1000)).Count);

        // Setting UseTrialEdition lets the same data run, limited to a selection of 50.
        Edit(path, x => x["UseTrialEdition"] = true);
        (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--once");
        Assert.Equal(ExitCodes.Success, exitCode);
        Assert.Contains("trial-selection", Items(lines));
        // Exactly 50 creates are counted, and 50 folder contacts carry a scope afterwards.
        Assert.Equal(50, Count(lines, "Created"));
        Assert.Equal(50, (await Folder()).Count(x => Property(x, ScopeProperty) is not null));
        // The source database gains no records in the trial run.
        Assert.Equal(records, (await Domus(DomusProduct.Domus1000)).Count);
    }

    [Fact]
    public async Task FreeEditionCountsRunsFromEveryWorkingDirectoryInOneLedger()
    {
        // CliRun's per-user data folder does not exist yet.
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // A second working folder with its own sample database and profile.
        var second = Directory.CreateDirectory(Path.Combine(cli.Directory, "zweites")).FullName;
        DatabaseEndpointTests.Create("domus1000.sql", Path.Combine(second, "sample.db"));
        // The first database gets addresses 10 to 35 (26 records) and the second gets addresses 10
        // to 25 (16 records).
        AddTenants(cli.Directory, 35);
        AddTenants(second, 25);
        var secondPath = Path.Combine(second, "profile.json");
        File.Copy(path, secondPath);
        // The second profile writes to the other mailbox folder, so the two runs share no target.
        Edit(secondPath, x => x["Outlook"]!["Graph"]!["ContactsFolderId"] = Kontakte);
        // The current directory is process-wide, so it is saved here and restored in finally.
        var previous = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(cli.Directory, "a")).FullName;
            Assert.Equal(ExitCodes.Success, (await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--once")).ExitCode);
            // Points the connection variable at the second database before the second run.
            Environment.SetEnvironmentVariable("EOS_TEST_CONNECTION", $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={second}/sample.db");
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(cli.Directory, "b")).FullName;
            // Run from a different directory with a different database and folder, the second run
            // is still refused, because both runs are counted in one ledger.
            Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(DomusProduct.Domus1000, "--profile", secondPath, "--once")).ExitCode);
        }
        finally { Environment.CurrentDirectory = previous; }
    }

    [Fact]
    public async Task ResolvePendingAdoptsTheVerifiedContactAndDiscardPendingDropsTheOpenWrite()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // The state must carry the Graph binding, or the CLI would not load it for this profile.
        var binding = Binding(path, x => OutlookIdentity.Graph(x.Outlook.Graph));
        var domus = await Domus(DomusProduct.Domus1000);
        // Builds a pending create toward the target for a source record, carrying that record and
        // its content hash.
        PendingWrite Create(string operation, string sourceId)
            => new(operation, EntityKind.Contact, WriteSide.Target, sourceId, null, ItemHash.Content(domus[sourceId]), "", domus[sourceId], DateTimeOffset.UtcNow);
        // Two creates of an earlier run whose outcome stayed open.
        var store = new State.JsonStateStore(Path.Combine(cli.Directory, "state", "test.state.json"));
        // Writes a state with the binding and two open creates, as if an earlier run had stopped
        // before learning their outcome.
        await store.SaveAsync(new SyncState { Binding = binding, Pending = [Create("anlage-1", "1"), Create("anlage-2", "2")] }, CancellationToken.None);
        // An existing folder contact that the resolve step names as the result of the first
        // create.
        var clara = await ContactId("Neumann");

        // Resolving anlage-1 with --record-id adopts that contact as the target of source record
        // 1.
        Assert.Equal(ExitCodes.Success, (await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--resolve-pending", "anlage-1", "--record-id", clara)).ExitCode);
        var state = await store.LoadAsync(binding, CancellationToken.None);
        // Only anlage-2 remains pending, and one entry now links source 1 to the adopted contact.
        Assert.Equal(("anlage-2", "1", clara), (Assert.Single(state.Pending).Id, Assert.Single(state.Entries).SourceId, state.Entries[0].TargetId));
        var linked = Linked(await Folder(), "1");
        // The adopted contact keeps its id and now carries this binding as its scope.
        Assert.Equal((clara, binding), ((string?)linked["id"], Property(linked, ScopeProperty)));

        Assert.Equal(ExitCodes.Success, (await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--discard-pending", "anlage-2")).ExitCode);
        Assert.Empty((await store.LoadAsync(binding, CancellationToken.None)).Pending);
        // A second discard of the same id is refused, because no such pending write exists any
        // more.
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--discard-pending", "anlage-2")).ExitCode);
    }

    [Fact]
    public async Task MigrationPreviewsThenRebindsTheClassicLinksWithoutCreatingContacts()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // Both bindings come from the same profile and differ only in the target identity.
        var classic = Binding(path, x => OutlookIdentity.Classic(x.Outlook));
        var microsoft = Binding(path, x => OutlookIdentity.Graph(x.Outlook.Graph));
        // DOMUS contact 2 (Wolf) still carries its classic link; contact 1 (Neumann) is found by its classic entry id.
        await SetProperties("Wolf", (ScopeProperty, classic), (SourceIdProperty, "2"));
        // State bound to the classic target, with entries whose target ids are in classic form.
        var statePath = Path.Combine(cli.Directory, "state", "test.state.json");
        await new State.JsonStateStore(statePath).SaveAsync(new SyncState
        {
            Binding = classic, Entries = [new(EntityKind.Contact, "1", ClaraClassicId, "a", "b"), new(EntityKind.Contact, "2", DieterClassicId, "c", "d")]
        }, CancellationToken.None);
        // Raw text of the classic state, to prove the dry run leaves it untouched and the backup
        // matches it.
        var classicState = File.ReadAllText(statePath);

        var (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--migrate-to-microsoft365", "--dry-run");
        Assert.Equal(ExitCodes.Success, exitCode);
        var preview = Details(lines, "microsoft365-migration");
        // The preview counts two linked contacts and is marked as a preview that has not
        // completed.
        Assert.Equal((2, true, false), (preview.GetProperty("Contacts").GetInt32(), preview.GetProperty("Preview").GetBoolean(), preview.GetProperty("Completed").GetBoolean()));
        Assert.Equal(classicState, File.ReadAllText(statePath));
        // The folder contact's classic scope is also left as it was.
        Assert.Equal(classic, Property(Linked(await Folder(), "2"), ScopeProperty));

        (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--migrate-to-microsoft365");
        Assert.Equal(ExitCodes.Success, exitCode);
        var result = Details(lines, "microsoft365-migration");
        Assert.True(result.GetProperty("Completed").GetBoolean());
        // The backup file holds the classic state exactly as it was before.
        Assert.Equal(classicState, File.ReadAllText(result.GetProperty("BackupPath").GetString()!));
        var state = await new State.JsonStateStore(statePath).LoadAsync(microsoft, CancellationToken.None);
        // After a completed migration the state holds no migration record.
        Assert.Null(state.Migration);
        // The entries now carry the Graph ids of the two folder contacts, ordered by source id.
        Assert.Equal([("1", await ContactId("Neumann")), ("2", await ContactId("Wolf"))], state.Entries.Select(x => (x.SourceId, x.TargetId)).Order());
        var folder = await Folder();
        // No contact was created; the folder still has its three contacts.
        Assert.Equal(3, folder.Count);
        // Both contacts, including the one found only by its classic id, now carry the Graph
        // binding as scope.
        Assert.Equal((microsoft, microsoft), (Property(Linked(folder, "1"), ScopeProperty), Property(Linked(folder, "2"), ScopeProperty)));
    }

    // ---- The Graph rules the jobs rest on, through the endpoint OutlookTargetFactory builds. ----

    [Fact]
    public async Task FolderWithAForeignLinkIsRefusedUnderTheRunsScope()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // One folder contact carries a scope from another profile, linked to source record 2.
        await SetProperties("Wolf", (ScopeProperty, "anderes-profil"), (SourceIdProperty, "2"));
        // The cast gives access to RequiredScope, which the test sets directly on the endpoint.
        await using var outlook = (GraphOutlookEndpoint)OutlookTargetFactory.Create(ProfileFiles.Load(path));
        outlook.RequiredScope = "dieses-profil";
        // A folder holding a contact with another scope is refused under a different required
        // scope.
        await Assert.ThrowsAsync<ProfileException>(() => outlook.ReadAsync(EntityKind.Contact, CancellationToken.None));
        outlook.RequiredScope = "anderes-profil";
        // With the matching scope the read succeeds and returns all three contacts.
        Assert.Equal(3, (await outlook.ReadAsync(EntityKind.Contact, CancellationToken.None)).Count);
    }

    [Fact]
    public async Task CreateForASourceIdTheFolderAlreadyHoldsIsRefused()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // A new contact with no id and only a last name.
        var item = new SyncItem { Kind = EntityKind.Contact, Id = "", Data = new(StringComparer.Ordinal) { ["LastName"] = "Schulz" } };
        // Wolf carries DOMUS contact 2 as the classic program's id, seen by the last read.
        await SetProperties("Wolf", ("String {00020329-0000-0000-C000-000000000046} Name ContactId", "2"));
        await using var outlook = OutlookTargetFactory.Create(ProfileFiles.Load(path));
        // The read lets the endpoint learn which contacts are already linked.
        await outlook.ReadAsync(EntityKind.Contact, CancellationToken.None);
        // A create for source id 2 is refused because the last read already saw a link to it.
        Assert.Contains("bestehenden Zuordnungen", (await Assert.ThrowsAsync<WriteRejectedException>(() => outlook.CreateAsync(item, new("bereich", "2"), CancellationToken.None))).Message);
        // Brandt is linked to DOMUS contact 3 after that read: the mailbox itself is asked.
        await SetProperties("Brandt", (ScopeProperty, "bereich"), (SourceIdProperty, "3"));
        // Source id 3 was linked after the read, so the endpoint asks the mailbox again and
        // refuses with a message to read anew.
        Assert.Contains("neu eingelesen", (await Assert.ThrowsAsync<WriteRejectedException>(() => outlook.CreateAsync(item, new("bereich", "3"), CancellationToken.None))).Message);
        // Neither refused create added a contact to the folder.
        Assert.Equal(3, (await Folder()).Count);
    }

    [Fact]
    public async Task ChangeBetweenCheckAndWriteIsAConcurrencyConflictAndNotOverwritten()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        await using var outlook = OutlookTargetFactory.Create(ProfileFiles.Load(path));
        // Reads the contacts and takes the one with last name Wolf along with its revision.
        var wolf = (await outlook.ReadAsync(EntityKind.Contact, CancellationToken.None)).Single(x => x.Value("LastName") == "Wolf");
        // Copies Data into a new ordinal dictionary with the changed phone, so the read item stays
        // unchanged.
        var edit = wolf with { Data = new(wolf.Data, StringComparer.Ordinal) { ["PhoneMobile"] = "0171 1111111" } };
        // Counts PATCH starts so the competing edit is sent only once.
        var patches = 0;
        // Another client saves the contact after the endpoint's revision check, just before its PATCH leaves.
        using (new HttpTap((name, request) =>
        {
            // On the first PATCH start the test sends its own PATCH and blocks until it is done;
            // that PATCH raises its own start event, which makes the count 2, so it does not
            // trigger again.
            if (name.EndsWith(".Start") && request.Method == HttpMethod.Patch && Interlocked.Increment(ref patches) == 1)
                Graph(HttpMethod.Patch, "me/contacts/" + wolf.Id, new JsonObject { ["mobilePhone"] = "0171 2222222" }).GetAwaiter().GetResult();
        }))
            Assert.Contains("nicht überschrieben", (await Assert.ThrowsAsync<ConcurrencyException>(() => outlook.UpdateAsync(edit, wolf.Revision, new("bereich", "2"), CancellationToken.None))).Message);
        // A revision already stale at the check is refused before anything is sent.
        await Assert.ThrowsAsync<ConcurrencyException>(() => outlook.UpdateAsync(edit, wolf.Revision, new("bereich", "2"), CancellationToken.None));
        // The competing edit is what the mailbox holds; neither update wrote over it.
        Assert.Equal("0171 2222222", (string?)(await Folder()).Single(x => (string?)x["id"] == wolf.Id)["mobilePhone"]);
    }

    [Fact]
    public async Task CreateWhoseAnswerIsLostStaysPendingAndTheNextRunRecoversItByItsLink()
    {
        using var cli = new CliRun();
        var path = await SignIn(cli, DomusProduct.Domus1000);
        // Counts finished contact POSTs so only the first answer is lost.
        var lost = 0;
        int exitCode;
        List<JsonElement> lines;
        // The mailbox stores the first created contact, but its answer never reaches the program.
        using (new HttpTap((name, request) =>
        {
            // Throwing when the first contact POST finishes makes the sender see a failure
            // although the mailbox already stored the contact.
            if (name.EndsWith(".Stop") && request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath.EndsWith("/contacts") && Interlocked.Increment(ref lost) == 1)
                throw new HttpRequestException("Verbindung unterbrochen");
        }))
            (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--once");
        // The run ends with SynchronizationFailed and reports the write as incomplete.
        Assert.Equal(ExitCodes.SynchronizationFailed, exitCode);
        Assert.Contains("write-incomplete", Items(lines));
        var store = new State.JsonStateStore(Path.Combine(cli.Directory, "state", "test.state.json"));
        // Exactly one pending write remains, and exactly one folder contact carries its source id.
        var pending = Assert.Single((await store.LoadExistingAsync(CancellationToken.None))!.Pending);
        Assert.Single(await Folder(), x => Property(x, SourceIdProperty) == pending.SourceId);

        (exitCode, lines) = await cli.RunAsync(DomusProduct.Domus1000, "--profile", path, "--once");
        // The next run finds the stored contact by its link and reports it as recovered.
        Assert.Equal(ExitCodes.Success, exitCode);
        Assert.Contains("recovered", Items(lines));
        Assert.Empty((await store.LoadExistingAsync(CancellationToken.None))!.Pending);
        // The pending write is gone and the folder still has one contact for that source id, so
        // none was created twice.
        Assert.Single(await Folder(), x => Property(x, SourceIdProperty) == pending.SourceId);
    }

    /// <summary>
    /// Sees the process's outgoing HTTP requests through HttpClient's diagnostic events, so a test
    /// can act between the endpoint's check and its write, or lose an answer the server acted on.
    /// </summary>
    private sealed class HttpTap : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        /// <summary>
        /// Called with the event name and the outgoing request for every HttpClient request event.
        /// </summary>
        private readonly Action<string, HttpRequestMessage> handle;
        /// <summary>
        /// Holds the subscription to all listeners and one to each HttpClient listener; it is
        /// locked because listener callbacks can come from other threads.
        /// </summary>
        private readonly List<IDisposable> subscriptions = [];

        /// <summary>
        /// Subscribing to AllListeners reports listeners that already exist and any created later.
        /// </summary>
        public HttpTap(Action<string, HttpRequestMessage> handle)
        {
            this.handle = handle;
            subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
        }

        public void OnNext(DiagnosticListener listener)
        {
            // Only HttpClient's handler listener is subscribed to; other listeners are ignored.
            if (listener.Name == "HttpHandlerDiagnosticListener") lock (subscriptions) subscriptions.Add(listener.Subscribe(this));
        }

        public void OnNext(KeyValuePair<string, object?> value)
        {
            // The payload types are not public, so the Request property is read by reflection;
            // events without a request are skipped.
            if (value.Key.StartsWith("System.Net.Http.HttpRequestOut.") && value.Value?.GetType().GetProperty("Request")?.GetValue(value.Value) is HttpRequestMessage request)
                handle(value.Key, request);
        }

        /// <summary>
        /// Completion and error signals need no handling.
        /// </summary>
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        /// <summary>
        /// Ends every subscription, so the tap stops at the end of the test's using block.
        /// </summary>
        public void Dispose() { lock (subscriptions) subscriptions.ForEach(x => x.Dispose()); }
    }
}
