/*
 * xUnit tests that run the command-line application in-process for both DOMUS products and check
 * exit codes and printed JSON lines. CliRun gives each test its own temporary folder, points the
 * per-user data and config folders there, writes a profile, captures Console.Out around each run,
 * and deletes the folder on dispose. The tests cover help, validation, refused profiles, a held
 * profile lock, and probing the database.
 */
using System.Text.Json;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;
using ZALDATO.EasyOutlookSync.State;

// The CLI writes to the process console and reads per-user folders from the environment, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALDATO.EasyOutlookSync.Tests;

/// <summary>Runs a command line as the programs do and keeps the JSON lines it printed.</summary>
public sealed class CliRun : IDisposable
{
    /// <summary>
    /// Each CliRun gets a fresh folder named "eos-test-" plus a random suffix.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("eos-test-").FullName;

    public CliRun()
    {
        // Licence, quota ledger and token cache stay in this test's own folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Directory, "user-data"));
        // These are process-wide environment variables, so the last CliRun created decides where
        // the CLI looks.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Directory, "user-config"));
    }

    /// <summary>
    /// The json argument is inserted after the Outlook object inside the root object, so it must
    /// begin with a comma, as in ", \"Unbekannt\": 1". With $$ raw strings, single braces stay
    /// literal and {{…}} interpolates. The product is written by its enum name.
    /// </summary>
    public string Profile(DomusProduct product, string json = "", string name = "profile.json")
    {
        var path = Path.Combine(Directory, name);
        File.WriteAllText(path, $$"""
            { "Id": "test", "Product": "{{product}}", "SourceInstanceId": "Testverwaltung",
              "Database": { "ConnectionStringEnvironmentVariable": "EOS_TEST_CONNECTION" },
              "Outlook": { "Provider": "Classic", "ContactsFolderEntryId": "Kontakte", "CalendarFolderEntryId": "Kalender" }{{json}} }
            """);
        return path;
    }

    public async Task<(int ExitCode, List<JsonElement> Lines)> RunAsync(DomusProduct product, params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console.Out is swapped before the run and restored in the finally block even when the
        // run throws.
        Console.SetOut(output);
        int exitCode;
        try
        {
            // Each product gets its own endpoint factory, which the CLI calls with the profile's
            // database options.
            exitCode = product == DomusProduct.Domus1000
                ? await CliApplication.RunAsync(args, product, options => new Domus1000.Domus1000Endpoint(options))
                : await CliApplication.RunAsync(args, product, options => new DomusErp.DomusErpEndpoint(options));
        }
        finally { Console.SetOut(previous); }
        // Only lines that start with '{' are parsed. A trailing '\r' left by splitting on '\n' is
        // whitespace, which JsonDocument.Parse accepts after the value.
        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith('{')).Select(x => JsonDocument.Parse(x).RootElement).ToList();
        return (exitCode, lines);
    }

    /// <summary>
    /// The recursive delete also removes logs, state and user data written during the run.
    /// </summary>
    public void Dispose() => System.IO.Directory.Delete(Directory, true);
}

public sealed class CliTests
{
    [Fact]
    public async Task HelpListsEveryCommand()
    {
        using var cli = new CliRun();
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        // The factory throws, so help must finish without ever building an endpoint.
        try { Assert.Equal(ExitCodes.Success, await CliApplication.RunAsync(["--help"], DomusProduct.DomusErp, _ => throw new InvalidOperationException())); }
        finally { Console.SetOut(previous); }
        // "--once [--dry-run]" must appear as this exact text, not just the two options
        // separately.
        foreach (var command in new[] { "--validate", "--probe-database", "--probe-outlook", "--list-folders", "--microsoft-login", "--microsoft-logout", "--once [--dry-run]", "--migrate-to-microsoft365", "--resolve-pending", "--discard-pending" })
            Assert.Contains(command, output.ToString());
    }

    [Theory]
    [InlineData(DomusProduct.Domus1000)]
    [InlineData(DomusProduct.DomusErp)]
    public async Task ValidateAcceptsACompleteProfile(DomusProduct product)
    {
        using var cli = new CliRun();
        var (exitCode, lines) = await cli.RunAsync(product, "--profile", cli.Profile(product), "--validate");
        Assert.Equal(ExitCodes.Success, exitCode);
        // Exactly one done line is expected, and it must carry the profile's Id "test".
        var done = Assert.Single(lines, x => x.GetProperty("Code").GetString() == "done");
        Assert.Equal("test", done.GetProperty("ProfileId").GetString());
        // The log directory resolves against the profile's folder.
        Assert.Single(System.IO.Directory.GetFiles(Path.Combine(cli.Directory, "logs"), "test.*.jsonl"));
    }

    [Fact]
    public async Task ProfileOfTheOtherProductOrWithUnknownSettingsIsAConfigurationError()
    {
        using var cli = new CliRun();
        // Three refusals: a DOMUS 1000 profile given to the ERP program, an unknown top-level
        // setting, and no --profile at all.
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(DomusProduct.DomusErp, "--profile", cli.Profile(DomusProduct.Domus1000), "--validate")).ExitCode);
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(DomusProduct.DomusErp, "--profile", cli.Profile(DomusProduct.DomusErp, ", \"Unbekannt\": 1"), "--validate")).ExitCode);
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(DomusProduct.DomusErp, "--validate")).ExitCode);
    }

    [Fact]
    public async Task HeldProfileLockEndsWithTheLockExitCode()
    {
        using var cli = new CliRun();
        var profile = cli.Profile(DomusProduct.DomusErp);
        // The lock path "state/test.lock" beside the profile is the one the CLI must take. With
        // the lock held, "--discard-pending x" ends with AlreadyRunning, so the lock decides the
        // outcome here.
        using (ProfileLock.Acquire(Path.Combine(cli.Directory, "state", "test.lock")))
            Assert.Equal(ExitCodes.AlreadyRunning, (await cli.RunAsync(DomusProduct.DomusErp, "--profile", profile, "--discard-pending", "x")).ExitCode);
    }

    [Theory]
    [InlineData(DomusProduct.Domus1000, "domus1000.sql", "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0}/sample.db", "1000.25.1")]
    [InlineData(DomusProduct.DomusErp, "domus-erp.sql", "Data Source={0};Initial Catalog=sample", "4.0.1200")]
    public async Task ProbeDatabaseReportsTheVersionAndRefusesAnotherOrAMissingDatabase(DomusProduct product, string script, string connection, string version)
    {
        using var cli = new CliRun();
        // The connection string goes through an environment variable named in the profile. {0}
        // becomes the test folder, giving Data Source "<folder>/sample.db" for DOMUS 1000 and
        // "<folder>" with catalog "sample" for ERP.
        Environment.SetEnvironmentVariable("EOS_TEST_CONNECTION", string.Format(connection, cli.Directory));
        var profile = cli.Profile(product);
        // No sample.db exists yet. Opening fails, as the stub opens SQLite in ReadWrite mode, and
        // this must end as a configuration error.
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(product, "--profile", profile, "--probe-database")).ExitCode);
        DatabaseEndpointTests.Create(script, Path.Combine(cli.Directory, "sample.db"));
        var (exitCode, lines) = await cli.RunAsync(product, "--profile", profile, "--probe-database");
        Assert.Equal(ExitCodes.Success, exitCode);
        // The version reported in Details must be the one stored by the sample script.
        Assert.Equal(version, lines.Single(x => x.GetProperty("Code").GetString() == "database-verified").GetProperty("Details").GetProperty("Version").GetString());
        var expectingOther = cli.Profile(product, "", "other.json");
        // The text replace inserts "ExpectedVersion": "0.9" into the Database object. A database
        // reporting another version is a configuration error.
        File.WriteAllText(expectingOther, File.ReadAllText(expectingOther).Replace("\"EOS_TEST_CONNECTION\"", "\"EOS_TEST_CONNECTION\", \"ExpectedVersion\": \"0.9\""));
        Assert.Equal(ExitCodes.InvalidConfiguration, (await cli.RunAsync(product, "--profile", expectingOther, "--probe-database")).ExitCode);
    }
}
