/*
 * Decides whether a Task Scheduler task belongs to the product and the current user. If it does,
 * the task's Exec commands that start the product's Cli executable are rewritten to start the
 * Scheduled executable in the same application directory. Create filters by task name, principal
 * and command path, edits the parsed document in place, and returns a plan with both XML texts,
 * the user id and the count of rewritten actions. Equivalent compares two task XML texts while
 * ignoring whitespace.
 */
using System.Xml;
using System.Xml.Linq;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Hosting;

/// <summary>
/// OriginalXml is the input text unchanged, UpdatedXml is the rewritten document, and
/// ChangedActions is always at least one.
/// </summary>
internal sealed record ScheduledTaskUpgradePlan(string OriginalXml, string UpdatedXml, string UserId, int ChangedActions)
{
    internal static readonly XNamespace Namespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Only the leaf after the last backslash is checked, and the whole name is used when there is
    /// none. With prefix "EasyOutlookSync.P.", "\Tasks\EasyOutlookSync.P.daily-1" matches.
    /// "EasyOutlookSync.P." fails because its suffix is empty, and "EasyOutlookSync.P.a b" fails
    /// because of the space.
    /// </summary>
    internal static bool IsProductTask(string name, DomusProduct product)
    {
        var leaf = name[(name.LastIndexOf('\\') + 1)..];
        var prefix = $"EasyOutlookSync.{product}.";
        return leaf.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && leaf.Length > prefix.Length
                                                                              && leaf[prefix.Length..].All(x => char.IsAsciiLetterOrDigit(x) || x is '-' or '_');
    }

    /// <summary>
    /// Returns null for any task that does not apply. issue is set only when a matching action
    /// exists but cannot be migrated.
    /// </summary>
    internal static ScheduledTaskUpgradePlan? Create(
        string taskName, string xml, DomusProduct product, string applicationDirectory,
        IReadOnlySet<string> currentUserIds, Func<string, bool> fileExists, out string? issue)
    {
        issue = null;
        if (!IsProductTask(taskName, product)) return null;
        // Whitespace is preserved so the updated XML differs from the original only in rewritten
        // Command values.
        var document = Parse(xml, preserveWhitespace: true);
        var ns = Namespace;
        if (document.Root?.Name != ns + "Task") return null;
        var actions = document.Root.Element(ns + "Actions");
        if (actions is null) return null;
        var context = (string?)actions.Attribute("Context");
        var principals = document.Root.Element(ns + "Principals")?.Elements(ns + "Principal").ToArray() ?? [];
        // With a Context attribute the principal with that id is used, and duplicate ids make
        // SingleOrDefault throw. Without Context, a principal is used only when it is the only
        // one.
        var principal = context is null
            ? principals.Length == 1 ? principals[0] : null
            : principals.SingleOrDefault(x => (string?)x.Attribute("id") == context);
        // A missing principal or UserId gives "", which passes only if the set of current user ids
        // contains "".
        var userId = (string?)principal?.Element(ns + "UserId") ?? "";
        if (!currentUserIds.Contains(userId)) return null;

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));
        var cli = $"ZALDATO.EasyOutlookSync.{product}.Cli.exe";
        var newCli = $"JalriRo.EasyOutlookSync.{product}.Cli.exe";
        var newScheduled = $"JalriRo.EasyOutlookSync.{product}.Scheduled.exe";
        var changed = 0;
        foreach (var exec in actions.Elements(ns + "Exec"))
        {
            var command = exec.Element(ns + "Command");
            if (command is null) continue;
            var value = command.Value.Trim();
            // A command is treated as quoted only when it is wrapped in quotes and longer than one
            // character.
            var quoted = value.Length > 1 && value[0] == '"' && value[^1] == '"';
            var executable = quoted ? value[1..^1] : value;
            var fileName = Path.GetFileName(executable);
            // Executables that still contain a quote, or whose file name is neither the old nor
            // the new Cli name, are left untouched.
            if (executable.Contains('"')
                || !(string.Equals(fileName, cli, StringComparison.OrdinalIgnoreCase) || string.Equals(fileName, newCli, StringComparison.OrdinalIgnoreCase))) continue;
            var expanded = Environment.ExpandEnvironmentVariables(executable);
            // A relative path is resolved against the expanded WorkingDirectory. The action is
            // skipped when that directory is not fully qualified.
            if (!Path.IsPathFullyQualified(expanded))
            {
                var workingDirectory = Environment.ExpandEnvironmentVariables((string?)exec.Element(ns + "WorkingDirectory") ?? "");
                if (!Path.IsPathFullyQualified(workingDirectory)) continue;
                expanded = Path.GetFullPath(expanded, workingDirectory);
            }
            expanded = Path.GetFullPath(expanded);
            if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(expanded)!), root, StringComparison.OrdinalIgnoreCase)) continue;
            // A wrong logon type aborts the whole plan rather than skipping the action, so no
            // partial rewrite is returned.
            if ((string?)principal?.Element(ns + "LogonType") != "InteractiveToken")
            {
                issue = "Die Aufgabe verwendet eine abweichende Anmeldung und konnte nicht automatisch aktualisiert werden.";
                return null;
            }
            var replacement = Path.Combine(root, newScheduled);
            if (!fileExists(replacement))
            {
                issue = "Das neue Synchronisationsprogramm fehlt im bisherigen Programmordner. Bitte das vollständige Update dort entpacken.";
                return null;
            }
            // The original spelling of the directory part is kept and only the file name is
            // swapped. For example, "%ProgramFiles%\App\ZALDATO.EasyOutlookSync.P.Cli.exe" becomes
            // "%ProgramFiles%\App\JalriRo.EasyOutlookSync.P.Scheduled.exe".
            var replacementExecutable = executable[..^fileName.Length] + newScheduled;
            command.Value = quoted ? $"\"{replacementExecutable}\"" : replacementExecutable;
            changed++;
        }
        return changed == 0 ? null : new(xml, document.ToString(SaveOptions.DisableFormatting), userId, changed);
    }

    internal static bool Equivalent(string left, string right) => XNode.DeepEquals(Parse(left, false), Parse(right, false));
    /// <summary>
    /// DTDs are prohibited and no resolver is set, so the XML cannot pull in external content.
    /// </summary>
    private static XDocument Parse(string xml, bool preserveWhitespace)
    {
        using var reader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(reader, new()
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = !preserveWhitespace
        });
        return XDocument.Load(xmlReader, preserveWhitespace ? LoadOptions.PreserveWhitespace : LoadOptions.None);
    }
}
