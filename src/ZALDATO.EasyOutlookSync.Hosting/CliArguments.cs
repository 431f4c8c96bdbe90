/*
 * Turns the raw arguments into a record holding the profile path, exactly one command, the dry-run
 * flag and the ids for the pending commands. Any malformed input throws ProfileException, which
 * the host reports as a configuration error. The command is stored as its flag without the leading
 * "--".
 */
using System;
using System.Collections.Generic;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Hosting;

/// <summary>Validierte, vollständig aus expliziten Parametern aufgelöste Aufrufoptionen.</summary>
public sealed record CliArguments(
    string? ProfilePath,
    string Command,
    bool DryRun,
    string? OperationId,
    string? RecordId)
{
    /// <summary>Zerlegt Aufrufargumente strikt; fehlende Pflichtangaben sind Konfigurationsfehler.</summary>
    public static CliArguments Parse(string[] args)
    {
        // Help is returned only for no arguments or a lone "--help" or "-h". Used together with
        // other arguments, "--help" hits the default case as unknown.
        if (args.Length == 0 || (args is [ "--help" or "-h" ]))
        {
            return new CliArguments(null, "help", false, null, null);
        }

        string? profilePath = null;
        string? operationId = null;
        string? recordId = null;
        var command = string.Empty;
        var dryRun = false;
        // Values are skipped by ReadValue and never reach this set, so only repeated flags are
        // rejected. Ordinal comparison means "--Once" is an unknown parameter.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < args.Length; i++)
        {
            var argument = args[i];
            if (!seen.Add(argument))
            {
                throw new ProfileException("Ein Aufrufparameter wurde mehrfach angegeben.");
            }

            switch (argument)
            {
                case "--profile":
                    profilePath = ReadValue(args, ref i, argument);
                    break;

                case "--dry-run":
                    dryRun = true;
                    break;

                case "--record-id":
                    recordId = ReadValue(args, ref i, argument);
                    break;

                case "--resolve-pending" or "--discard-pending":
                    if (command.Length > 0)
                    {
                        throw new ProfileException("Bitte genau einen Befehl auswählen.");
                    }

                    // "--discard-pending" becomes "discard-pending", the same text CliApplication
                    // compares against.
                    command = argument[2..];
                    operationId = ReadValue(args, ref i, argument);
                    break;

                case "--once" or "--validate" or "--probe" or "--list-folders"
                    or "--probe-database" or "--probe-outlook" or "--microsoft-login"
                    or "--microsoft-logout" or "--migrate-to-microsoft365":
                    if (command.Length > 0)
                    {
                        throw new ProfileException("Bitte genau einen Befehl auswählen.");
                    }

                    command = argument[2..];
                    break;

                default:
                    throw new ProfileException("Unbekannter Aufrufparameter. Hilfe: --help.");
            }
        }

        if (string.IsNullOrWhiteSpace(profilePath) || command.Length == 0)
        {
            throw new ProfileException("Ein Profil und ein ausdrücklicher Befehl sind erforderlich. Hilfe: --help.");
        }
        // For example "--probe --dry-run" fails here, while "--once --dry-run" passes.
        if (dryRun && command is not "once" and not "migrate-to-microsoft365")
        {
            throw new ProfileException("--dry-run kann nur mit --once oder --migrate-to-microsoft365 verwendet werden.");
        }
        // This is true when exactly one side holds. It rejects resolve-pending without a record
        // id, and a record id given with any other command.
        if ((command == "resolve-pending") != (recordId is not null))
        {
            throw new ProfileException("--record-id ist ausschließlich für --resolve-pending erforderlich.");
        }

        return new CliArguments(profilePath, command, dryRun, operationId, recordId);
    }

    private static string ReadValue(string[] args, ref int i, string name)
    {
        // The pre-increment leaves i on the value, so the caller's loop goes on after it. A value
        // starting with "--", as in "--profile --once", counts as missing.
        if (++i >= args.Length || args[i].StartsWith("--", StringComparison.Ordinal))
        {
            throw new ProfileException($"Für den Parameter {name} fehlt ein Wert.");
        }

        return args[i];
    }
}
