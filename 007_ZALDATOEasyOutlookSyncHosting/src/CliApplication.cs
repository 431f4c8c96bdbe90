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
    /// Enums in the output are written as their names rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJson = new() { Converters = { new JsonStringEnumConverter() } };

    public static async Task<int> RunAsync(
        string[] args,
        DomusProduct product,
        Func<DatabaseOptions, IDomusEndpoint> sourceFactory)
    {
        RunLog? log = null;
        // Output goes to stdout as JSON until the run log exists. After that, everything goes to
        // the log only.
        void Write(string code, object? details = null)
        {
            if (log is null)
            {
                Console.WriteLine(JsonSerializer.Serialize(new { generatedAt = DateTimeOffset.UtcNow, code, details = details }, OutputJson));
                return;
            }

            log.Write(code, details);
        }
        // If writing the error to the log fails with an IOException, the error still reaches
        // stderr instead of being lost.
        void WriteError(string message)
        {
            try
            {
                if (log is not null)
                {
                    log.Write("error", new { message }, truncated: true);
                    return;
                }
            }
            catch (IOException)
            {
            }

            Console.Error.WriteLine(JsonSerializer.Serialize(new { generatedAt = DateTimeOffset.UtcNow, code = "error", message }));
        }
        void WriteTruncated(SyncEvent value)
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

            // GetFileName returns an empty string for a path ending in a separator, so a bare
            // folder is rejected here.
            if (cli.ProfilePath is null || Path.GetFileName(cli.ProfilePath) == string.Empty)
            {
                throw new ProfileException("Der Profilpfad ist erforderlich.");
            }

            // The profile loads without a cancellation token because the Ctrl+C handler is not
            // attached until later.
            var profile = await JsonProfileLoader.LoadAsync(cli.ProfilePath, product, default).ConfigureAwait(false);
            var profilePath = Path.GetFullPath(cli.ProfilePath);
            // Logout runs before the log, the lock and the Outlook setup, so it leaves no run log
            // and needs no sign-in.
            if (cli.Command == "microsoft-logout")
            {
                using var account = new MicrosoftDelegatedAuthenticator(profilePath);
                await account.ClearCacheAsync(default).ConfigureAwait(false);
                return ExitCodes.Success;
            }

            // Errors raised before this point, including parse and profile errors, go only to the
            // console.
            log = RunLog.Create(profile.Paths.LogFolder);
            if (product == DomusProduct.Generic)
            {
                Write("warning", new { message = "Generisches Produkt: Standard-Entitätsfelder wurden ergänzt; produktspezifische Zusatzfelder erfordern ein ausdrückliches Profil." });
            }

            var cancellation = new CancellationTokenSource();
            ConsoleCancelEventHandler cancellationHandler = (_, eventArgs) =>
            {
                // Die Graceful-Stop-Zusage wird nicht vorzeitig durch das Beenden des Prozesses beantwortet.
                eventArgs.Cancel = true;
                cancellation.Cancel();
            };
            Console.CancelKeyPress += cancellationHandler;
            try
            {
                // Reaching this line means the profile has already loaded successfully, and that
                // load is the whole validation.
                if (cli.Command == "validate")
                {
                    Write("done", new { ok = true, validated = true });
                    return ExitCodes.Success;
                }

                if (cli.Command == "microsoft-login")
                {
                    using var account = new MicrosoftDelegatedAuthenticator(profile.ProfilePath);
                    var signedIn = await account.EnsureSignedInAsync(cancellation.Token).ConfigureAwait(false);
                    Write("info", new { message = "Microsoft-Anmeldung bestätigt.", account = signedIn.UserPrincipalName });
                    Write("done", new { ok = true, action = "microsoft-login", account = signedIn.AccountId });
                    return ExitCodes.Success;
                }

                // This is handled before the Outlook endpoint is opened, so it works without
                // Outlook and without a Microsoft sign-in.
                if (cli.Command == "probe-database")
                {
                    var probeSource = sourceFactory(profile.Database);
                    await probeSource.ConfigureAsync(profile.Fields, cancellation.Token).ConfigureAwait(false);
                    probeSource.Open();
                    Write("probe", new
                    {
                        ok = true,
                        source = product.ToString(),
                        sequence = await probeSource.GetLastSequenceAsync(cancellation.Token).ConfigureAwait(false),
                    });
                    return ExitCodes.Success;
                }

                // Every command below this line needs a working Outlook endpoint. With Microsoft
                // enabled, that means a completed sign-in.
                IOutlookEndpoint outlook;
                if (profile.Microsoft.Enabled)
                {
                    var authenticator = new MicrosoftDelegatedAuthenticator(profile.ProfilePath);
                    var account = await authenticator.EnsureSignedInAsync(cancellation.Token).ConfigureAwait(false);
                    outlook = new GraphOutlookEndpoint(account, profile.Paths.GraphDeltaCache, profile.Microsoft.UseDeltaQueries);
                }
                else
                {
                    outlook = ConfigurationDiscovery.OutlookStatus(profile.Fields).Open();
                }

                if (cli.Command == "list-folders")
                {
                    var folders = await outlook.ListFoldersAsync(cancellation.Token).ConfigureAwait(false);
                    Write("folders", folders);
                    return ExitCodes.Success;
                }

                if (cli.Command == "probe-outlook")
                {
                    Write("probe", new
                    {
                        ok = true,
                        source = profile.Microsoft.Enabled ? "microsoft365" : "classic",
                        mailbox = profile.Microsoft.Enabled ? profile.Microsoft.MailboxAddress : OutlookUtilities.GetMailboxAddress(),
                    });
                    return ExitCodes.Success;
                }

                if (cli.Command == "probe")
                {
                    var probeSource = sourceFactory(profile.Database);
                    await probeSource.ConfigureAsync(profile.Fields, cancellation.Token).ConfigureAwait(false);
                    probeSource.Open();
                    Write("probe", new { ok = true, source = product.ToString(), sequence = await probeSource.GetLastSequenceAsync(cancellation.Token).ConfigureAwait(false) });
                    Write("probe", new { ok = true, source = profile.Microsoft.Enabled ? "microsoft365" : "classic", mailbox = profile.Microsoft.Enabled ? profile.Microsoft.MailboxAddress : OutlookUtilities.GetMailboxAddress() });
                    return ExitCodes.Success;
                }

                // Only the state-changing commands below take the profile lock. The probes and
                // folder listing above run without it. A held lock ends with the lock-conflict
                // exit code.
                using var profileLock = ProfileLock.Acquire(profile.Paths.LockFile);
                // The store is disposed before the lock, because using-declarations are released
                // in reverse order.
                await using var store = new JsonStateStore(profile.Paths.StateFile, profilePath);
                if (cli.Command == "discard-pending")
                {
                    await store.DiscardPendingAsync(cli.OperationId!, cancellation.Token).ConfigureAwait(false);
                    Write("info", new { message = "Nicht als vorhanden bestätigte Kontaktanlage bestätigt verworfen.", operationId = cli.OperationId });
                    return ExitCodes.Success;
                }
                var quota = new LocalContactQuota(Path.Combine(profile.Paths.DataFolder, "contact-quota.json"), profilePath);
                if (cli.Command == "migrate-to-microsoft365")
                {
                    var result = await store.MigrateToMicrosoft365Async(cli.DryRun, cancellation.Token).ConfigureAwait(false);
                    Write("microsoft365-migration", result);
                    // A dry run reports the migration but never records it as reconciled.
                    if (!cli.DryRun)
                    {
                        await store.MarkReconciledAsync("microsoft365-migration", DateTimeOffset.UtcNow, cancellation.Token).ConfigureAwait(false);
                    }
                    // "planned" adds three counts. For example, 3 creations, 2 recovered mappings
                    // and 1 orphan give 6.
                    Write("done", new { ok = true, action = "migrate-to-microsoft365", planned = result.TargetCreatePlanned + result.RecoveredMappings + result.OrphanMappingsMarkedDeleted, blocked = result.RequiresUserDecision, dryRun = cli.DryRun });
                    return ExitCodes.Success;
                }

                if (cli.Command == "resolve-pending")
                {
                    await store.ResolvePendingAsync(cli.OperationId!, cli.RecordId!, cancellation.Token).ConfigureAwait(false);
                    Write("info", new { message = "Nicht abgeschlossene Kontaktanlage manuell bestätigt.", operationId = cli.OperationId, recordId = cli.RecordId });
                    return ExitCodes.Success;
                }

                var source = sourceFactory(profile.Database);
                await source.ConfigureAsync(profile.Fields, cancellation.Token).ConfigureAwait(false);
                source.Open();
                // Archiving is forced on whenever Microsoft 365 is enabled. The mapper and the
                // engine options must get the same value.
                var mapper = new SyncMapper(profile.Fields.ContactAccessKey, profile.Behavior.ArchiveStaleRecords || profile.Microsoft.Enabled);
                var engine = new SyncEngine(
                    source,
                    outlook,
                    store,
                    mapper,
                    quota,
                    options: new SyncEngineOptions
                    {
                        MaxRecords = profile.Behavior.MaxRecordsPerRun,
                        DryRun = cli.DryRun,
                        ArchiveStaleRecords = profile.Behavior.ArchiveStaleRecords || profile.Microsoft.Enabled,
                        MaximumBackoff = profile.Behavior.MaximumBackoff,
                    });
                // Integration fields are ensured before the pass, so the run can rely on them
                // existing.
                await engine.EnsureIntegrationFieldsAsync(cancellation.Token).ConfigureAwait(false);

                var summary = await engine.RunOnceAsync(cancellation.Token).ConfigureAwait(false);
                Write("summary", summary);

                Write("done", new { ok = true });
                return ExitCodes.Success;
            }
            finally
            {
                Console.CancelKeyPress -= cancellationHandler;
            }
        }
        catch (OperationCanceledException)
        {
            WriteError("Vorgang wurde abgebrochen. Profil- und Outlook-Zustand werden sicher geschlossen.");
            return ExitCodes.Cancelled;
        }
        catch (ProfileLockException exception)
        {
            WriteError(exception.Message);
            return ExitCodes.LockConflict;
        }
        catch (ProfileException exception)
        {
            WriteError(exception.Message);
            return ExitCodes.ConfigurationError;
        }
        catch (InvalidOperationException exception)
        {
            WriteError(exception.Message);
            return ExitCodes.SyncError;
        }
        catch (Exception exception)
        {
            // These exception messages are not printed because they may contain personal data.
            if (exception is System.Runtime.InteropServices.COMException || exception is System.Net.Http.HttpRequestException
                or System.Security.Authentication.AuthenticationException or System.Security.Cryptography.CryptographicException)
            {
                WriteError("Ein Outlook-, Authentifizierungs-, Netzwerk- oder Sicherheitsfehler ist aufgetreten. Details wären möglicherweise personenbezogen und werden in keine Ausgabe geschrieben.");
                return ExitCodes.SyncError;
            }
            WriteError(exception.Message);
            return ExitCodes.SyncError;
        }
        finally
        {
            // The log is disposed on every exit path, after any error has already been written to
            // it.
            if (log is not null)
            {
                await log.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The exit code numbers in this text are written out by hand. Change them together with
    /// ExitCodes.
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
