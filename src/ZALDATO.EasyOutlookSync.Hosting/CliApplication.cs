/*
 * Runs one command-line invocation end to end: it parses the arguments, loads the profile and
 * checks it against the host's product, then runs the chosen command and turns each outcome or
 * exception into an exit code. Messages are written as JSON to standard output until the run log
 * exists and to the log afterwards, and errors fall back to standard error. Commands are tried in
 * a fixed order, and each later group needs more: logout needs only the profile, validate and
 * login add the log and the timeout, the probes add the database source or the Outlook endpoint,
 * and the remaining commands also take the profile lock, state store, binding and quota. The
 * caller supplies the product and a factory for the database endpoint.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Core;
using ZALDATO.EasyOutlookSync.Outlook.Graph;
using ZALDATO.EasyOutlookSync.State;

namespace ZALDATO.EasyOutlookSync.Hosting;

/// <summary>
/// Gemeinsame Host-Orchestrierung. Fachoperationen gehen ausschließlich über Core-Ports.
/// </summary>
public static class CliApplication
{
    /// <summary>
    /// Enum values in console JSON are written as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJson = new() { Converters = { new JsonStringEnumConverter() } };

    public static async Task<int> RunAsync(
        string[] args,
        DomusProduct product,
        Func<DatabaseOptions, IDomusEndpoint> sourceFactory)
    {
        // Stays null until the profile is validated and logout is handled, so messages and errors
        // before that go to the console instead.
        RunLog? log = null;
        void Write(string code, object? details = null)
        {
            if (log is null)
            {
                Console.WriteLine(JsonSerializer.Serialize(new { generatedAt = DateTimeOffset.UtcNow, code, details = details }, OutputJson));
                return;
            }

            log.Write(code, details);
        }
        void WriteError(string message)
        {
            // An IOException while writing the error to the log still lets the message reach
            // standard error. Other exceptions from the log are not caught here.
            try
            {
                if (log is not null)
                {
                    log.Write("error", new { message }, error: true);
                    return;
                }
            }
            catch (IOException)
            {
            }

            Console.Error.WriteLine(JsonSerializer.Serialize(new { generatedAt = DateTimeOffset.UtcNow, code = "error", message }));
        }
        // Passed to the sync engine as its per-item callback, so each SyncEvent becomes an "item"
        // entry.
        void WriteItem(SyncEvent value)
        {
            Write("item", value);
        }

        try
        {
            var cli = CliArguments.Parse(args);
            if (cli.Command == "help")
            {
                Console.WriteLine(Help(product));
                return ExitCodes.Success;
            }

            // GetFileName returns an empty string for a path ending in a separator, so a directory
            // such as "C:\profiles\" is rejected like a missing path.
            if (cli.ProfilePath is null || Path.GetFileName(cli.ProfilePath) == string.Empty)
            {
                throw new ProfileException("Der Profilpfad ist erforderlich.");
            }

            // The full path is used for loading, for resolving the profile's relative paths and
            // for saving the account later.
            var profilePath = Path.GetFullPath(cli.ProfilePath);
            var profile = ProfileFiles.Load(profilePath);
            // A profile for the other product stops here as a configuration error, before any
            // database or Outlook access.
            if (profile.Product != product)
            {
                throw new ProfileException("Das ausgewählte Profil gehört zum anderen DOMUS-System.");
            }
            ProfileFiles.ResolvePaths(profile, profilePath);
            // Sign-in, sign-out, the database probe and the offline validation need no confirmed
            // account; those but the validation and the folder listing need no target folder.
            var needsFolders = cli.Command is not ("microsoft-login" or "microsoft-logout" or "probe-database" or "list-folders");
            // Traced: "validate" passes (true, true, false), "list-folders" passes (true, false,
            // false) and "once" passes (true, true, true).
            profile.Validate(product, true, needsFolders, needsFolders && cli.Command != "validate");
            // Logout runs before the log and the timeout exist, so on success it writes no JSON
            // and Ctrl+C does not affect it.
            if (cli.Command == "microsoft-logout")
            {
                await new MicrosoftAuthentication(profile.Outlook.Graph).SignOutAsync().ConfigureAwait(false);
                SaveAccount(profilePath, null);
                return ExitCodes.Success;
            }

            // Disposed in the outer finally, which runs after any catch, so error entries are
            // logged before the log closes.
            log = new RunLog(profile.LogDirectory, profile.Id);

            // The profile's timeout bounds the whole run.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(profile.TimeoutSeconds));
            // Because the process keeps running, the cancelled token surfaces as
            // OperationCanceledException, which is mapped to the cancelled exit code after the
            // disposals run.
            ConsoleCancelEventHandler cancellationHandler = (_, eventArgs) =>
            {
                // Die Graceful-Stop-Zusage wird nicht vorzeitig durch das Beenden des Prozesses beantwortet.
                eventArgs.Cancel = true;
                cancellation.Cancel();
            };
            Console.CancelKeyPress += cancellationHandler;
            try
            {
                // Reaching this line means the profile has already loaded and validated
                // successfully, and that is the whole validation.
                if (cli.Command == "validate")
                {
                    Write("done", new { ok = true, validated = true });
                    return ExitCodes.Success;
                }

                if (cli.Command == "microsoft-login")
                {
                    // The account is saved only after sign-in returns, so a cancelled or failed
                    // sign-in leaves the profile file unchanged.
                    var signedIn = await new MicrosoftAuthentication(profile.Outlook.Graph).SignInAsync(cancellation.Token).ConfigureAwait(false);
                    SaveAccount(profilePath, signedIn);
                    Write("info", new { message = "Microsoft-Anmeldung bestätigt.", account = signedIn.UserName });
                    Write("done", new { ok = true, action = "microsoft-login", account = signedIn.AccountId });
                    return ExitCodes.Success;
                }

                // Each call creates and disposes its own source, so "probe" opens the database
                // once here and does not reuse that connection.
                async Task ProbeDatabaseAsync()
                {
                    await using var probeSource = sourceFactory(profile.Database);
                    Write("database-verified", new { Version = await probeSource.ProbeAsync(cancellation.Token).ConfigureAwait(false), Source = product.ToString() });
                }
                if (cli.Command == "probe-database")
                {
                    await ProbeDatabaseAsync().ConfigureAwait(false);
                    return ExitCodes.Success;
                }

                // Every command below this line needs a working Outlook endpoint. With Microsoft
                // 365, that means a completed sign-in.
                await using var outlook = OutlookTargetFactory.Create(profile);
                if (cli.Command == "list-folders")
                {
                    var folders = await outlook.ListFoldersAsync(cancellation.Token).ConfigureAwait(false);
                    Write("folders", folders);
                    return ExitCodes.Success;
                }

                // The configured folders are read, so a missing folder or sign-in shows here.
                async Task ProbeOutlookAsync()
                {
                    // The returned contacts are discarded. Only a throw from any enabled kind
                    // matters.
                    foreach (var kind in profile.EnabledKinds())
                    {
                        await outlook.ReadAsync(kind, cancellation.Token).ConfigureAwait(false);
                    }
                    var microsoft = profile.Outlook.Provider == OutlookProvider.Microsoft365;
                    // Reports the Graph user name for Microsoft 365 and the Outlook profile name
                    // otherwise.
                    Write("probe", new { ok = true, source = microsoft ? "microsoft365" : "classic", mailbox = microsoft ? profile.Outlook.Graph.UserName : profile.Outlook.ProfileName });
                }
                if (cli.Command == "probe-outlook")
                {
                    await ProbeOutlookAsync().ConfigureAwait(false);
                    return ExitCodes.Success;
                }

                if (cli.Command == "probe")
                {
                    await ProbeDatabaseAsync().ConfigureAwait(false);
                    await ProbeOutlookAsync().ConfigureAwait(false);
                    return ExitCodes.Success;
                }

                // Only commands that can change state reach this point. The lock is held by the
                // using until the method returns, so the state store, source and engine below all
                // run under it.
                using var profileLock = ProfileLock.Acquire(Path.Combine(profile.StateDirectory, profile.Id + ".lock"));
                // With profile Id "a1" this is "a1.state.json" in StateDirectory. Migration needs
                // the path in addition to the store.
                var statePath = Path.Combine(profile.StateDirectory, profile.Id + ".state.json");
                await using var store = new JsonStateStore(statePath);
                await using var source = sourceFactory(profile.Database);
                // The binding ties together the profile, the source identity and the Outlook
                // identity. It feeds the quota, the Graph scope and the engine.
                var binding = OutlookIdentity.Binding(profile, source.Identity, outlook.Identity);
                using var quota = new LocalContactQuota(source.ContactLicenseIdentity, binding, new UserLicenseStore().Status(profile.UseTrialEdition));
                if (cli.Command == "migrate-to-microsoft365")
                {
                    // Migration works only on the Graph endpoint, so a classic Outlook target is a
                    // configuration error.
                    var graph = outlook as GraphOutlookEndpoint ?? throw new ProfileException("Für die Übernahme bitte zuerst Microsoft 365 als Outlook-Ziel wählen.");
                    var result = await Microsoft365Migration.RunAsync(profile, source, graph, store, statePath, quota, cli.DryRun, cancellation.Token).ConfigureAwait(false);
                    Write("microsoft365-migration", result);
                    Write("done", new { ok = true, action = "migrate-to-microsoft365", contacts = result.Contacts, completed = result.Completed, backup = result.BackupPath, dryRun = cli.DryRun });
                    return ExitCodes.Success;
                }

                // Runs accept only contacts linked to this binding.
                if (outlook is GraphOutlookEndpoint runTarget)
                {
                    // Set before the engine is built, so every engine command on Graph runs with
                    // this scope.
                    runTarget.RequiredScope = binding;
                }
                var engine = new SyncEngine(source, outlook, store, profile, binding, WriteItem, quota);
                if (cli.Command == "discard-pending")
                {
                    // Parse always reads an operation id together with this command, so the value
                    // is not null.
                    await engine.DiscardPendingAsync(cli.OperationId!, cancellation.Token).ConfigureAwait(false);
                    Write("info", new { message = "Nicht als vorhanden bestätigte Kontaktanlage bestätigt verworfen.", operationId = cli.OperationId });
                    return ExitCodes.Success;
                }

                if (cli.Command == "resolve-pending")
                {
                    // Parse rejects resolve-pending without --record-id, so both ids are set here.
                    await engine.ResolvePendingAsync(cli.OperationId!, cli.RecordId!, cancellation.Token).ConfigureAwait(false);
                    Write("info", new { message = "Nicht abgeschlossene Kontaktanlage manuell bestätigt.", operationId = cli.OperationId, recordId = cli.RecordId });
                    return ExitCodes.Success;
                }

                // Parse accepts only the commands handled above plus "once", so only "once"
                // reaches this line.
                var summary = await engine.RunAsync(cli.DryRun, cancellation.Token).ConfigureAwait(false);
                Write("summary", summary);

                Write("done", new { ok = summary.Succeeded });
                // "done" is written in both cases, and only the exit code reflects failure.
                return summary.Succeeded ? ExitCodes.Success : ExitCodes.SynchronizationFailed;
            }
            finally
            {
                Console.CancelKeyPress -= cancellationHandler;
            }
        }
        catch (OperationCanceledException)
        {
            // The profile timeout and Ctrl+C both cancel the same token and both end here.
            WriteError("Vorgang wurde abgebrochen. Profil- und Outlook-Zustand werden sicher geschlossen.");
            return ExitCodes.Cancelled;
        }
        catch (AlreadyRunningException exception)
        {
            WriteError(exception.Message);
            return ExitCodes.AlreadyRunning;
        }
        catch (ProfileException exception)
        {
            WriteError(exception.Message);
            return ExitCodes.InvalidConfiguration;
        }
        catch (System.Data.Common.DbException exception)
        {
            // A missing database, table or column is a setting to correct, not a sync failure.
            WriteError("Die DOMUS-Datenbank ist nicht erreichbar oder passt nicht zur Zuordnung: " + exception.Message);
            // This catch must come before the general handlers so that database errors are
            // reported as configuration errors.
            return ExitCodes.InvalidConfiguration;
        }
        catch (InvalidOperationException exception)
        {
            // Any InvalidOperationException not caught earlier counts as a sync failure, and its
            // message is shown.
            WriteError(exception.Message);
            return ExitCodes.SynchronizationFailed;
        }
        catch (Exception exception)
        {
            // For these exception types only a fixed message is written and the exception text is
            // withheld.
            if (exception is System.Runtime.InteropServices.COMException || exception is System.Net.Http.HttpRequestException
                or System.Security.Authentication.AuthenticationException or System.Security.Cryptography.CryptographicException)
            {
                WriteError("Ein Outlook-, Authentifizierungs-, Netzwerk- oder Sicherheitsfehler ist aufgetreten. Details wären möglicherweise personenbezogen und werden in keine Ausgabe geschrieben.");
                return ExitCodes.SynchronizationFailed;
            }
            WriteError(exception.Message);
            return ExitCodes.SynchronizationFailed;
        }
        finally
        {
            // This runs after any catch has written its error.
            log?.Dispose();
        }
    }

    /// <summary>
    /// Stores the confirmed Microsoft account in the profile file, or clears it on sign-out; the
    /// file is read again, so resolved paths are not written back.
    /// </summary>
    private static void SaveAccount(string profilePath, MicrosoftAccount? account)
    {
        // The profile is read from disk again and turned into a JSON tree, so only the Graph
        // account fields below are changed.
        var node = JsonSerializer.SerializeToNode(ProfileFiles.Load(profilePath), SyncProfile.Json)!;
        var graph = node["Outlook"]!["Graph"]!;
        // On sign-out these become empty strings instead of being removed.
        graph["AccountId"] = account?.AccountId ?? "";
        graph["UserId"] = account?.UserId ?? "";
        graph["UserName"] = account?.UserName ?? "";
        if (account is not null)
        {
            // TenantId is only overwritten on sign-in, so sign-out keeps the last tenant.
            graph["TenantId"] = account.TenantId;
        }
        // The edited tree is turned back into a SyncProfile so that Save gets the same type that
        // Load returned.
        ProfileFiles.Save(profilePath, node.Deserialize<SyncProfile>(SyncProfile.Json)!);
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal, and {{product}} inserts the product name. The
    /// help text is printed as plain text, not JSON.
    /// </summary>
    private static string Help(DomusProduct product) => $$"""
        EasyOutlookSync .NET 10 - {{product}}
        --profile <absolute-path> --validate
        --profile <absolute-path> --list-folders
        --profile <absolute-path> --probe
        --profile <absolute-path> --probe-database
        --profile <absolute-path> --probe-outlook
        --profile <absolute-path> --microsoft-login
        --profile <absolute-path> --microsoft-logout
        --profile <absolute-path> --migrate-to-microsoft365 [--dry-run]
        --profile <absolute-path> --once [--dry-run]
        --profile <absolute-path> --resolve-pending <operation-id> --record-id <verified-id>
        --profile <absolute-path> --discard-pending <operation-id>

        --validate prüft das Profil offline. --probe liest Datenbank und Outlook.
        --probe-database prüft nur die Datenbank, --probe-outlook nur die Outlook-Ordner.
        --once führt genau einen Lauf aus. --dry-run verändert keine Fachdaten und keinen Fortschritt.
        --resolve-pending benötigt eine manuell geprüfte vorhandene Datensatzkennung.
        --discard-pending nur verwenden, wenn nachweislich nichts angelegt wurde.
        Klassisch: installiertes Outlook und angemeldete Windows-Sitzung erforderlich.
        Microsoft 365: Entra-Desktop-App und ausdrückliche Microsoft-Anmeldung erforderlich;
        danach laufen Kontaktabgleiche ohne lokales Outlook und ohne Anmeldedialog.
        --migrate-to-microsoft365 übernimmt nach eindeutiger Prüfung vorhandene Zuordnungen;
        es werden dabei keine Kontakte angelegt oder gelöscht. Status und Profilkennung beibehalten.
        Rückgabewerte: 0 erfolgreich; 1 Abgleichfehler; 2 Konfiguration; 3 Profil belegt; 4 abgebrochen.
        """;
}
