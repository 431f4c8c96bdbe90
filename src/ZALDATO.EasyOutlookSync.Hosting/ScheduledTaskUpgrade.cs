/*
 * Finds a product's scheduled tasks anywhere below a Task Scheduler folder and rewrites each one
 * through ScheduledTaskUpgradePlan. Before re-registering a task under the current user, it saves
 * the task's previous XML to a backup directory. Apply fixes the root folder and a per-user backup
 * path, then delegates to ApplyInFolder, which holds a per-user mutex for the whole walk. The
 * nested Visit recursion handles a folder's tasks before its subfolders and releases each COM
 * object it obtains. The expected failure types become issues rather than exceptions, so the
 * result lists both updated task paths and problems.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;
using System.Xml.Linq;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Hosting;

/// <summary>
/// Setzt die sichere Ersatzstrategie für eine künftige Aufgabenübernahme um.
/// </summary>
public static class ScheduledTaskUpgrade
{
    /// <summary>
    /// Flags passed to RegisterTask with every rewritten definition.
    /// </summary>
    internal const int UpdateFlags = 4 | 48;

    /// <summary>
    /// Logon type passed to RegisterTask together with plan.UserId and a null password.
    /// </summary>
    private const int InteractiveTokenLogon = 3;

    public static ScheduledTaskUpgradeResult Apply(
        DomusProduct product,
        string applicationDirectory,
        CancellationToken token = default)
    {
        // Backups go to local application data, one TaskUpdates folder per product. The search
        // starts at the scheduler's root folder.
        return ApplyInFolder(
            product,
            applicationDirectory,
            @"\",
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalriRo",
                "EasyOutlookSync",
                product.ToString(),
                "TaskUpdates"),
            token);
    }

    internal static ScheduledTaskUpgradeResult ApplyInFolder(
        DomusProduct product,
        string applicationDirectory,
        string taskFolder,
        string backupDirectory,
        CancellationToken token = default)
    {
        // Normalized so the mutex name and the plans see one spelling of the install directory.
        string directory = Path.GetFullPath(applicationDirectory);
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Both the account name and the SID string count as the current user, compared without
        // regard to case. A missing SID adds an empty string.
        var userIds = new HashSet<string>(
            [identity.Name, identity.User?.Value ?? ""],
            StringComparer.OrdinalIgnoreCase);
        // The name hashes the SID, the product and the upper-cased directory. Runs for the same
        // user, product and install exclude each other, while other installs do not. The hash
        // keeps the name at a fixed 64 hex characters.
        using var mutex = new Mutex(false, @"Local\JalriRo.EasyOutlookSync.TaskUpgrade." + Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                identity.User?.Value + "|" + product + "|" + directory.ToUpperInvariant()))));
        bool lockTaken = false;
        var updated = new List<string>();
        var issues = new List<ScheduledTaskUpgradeIssue>();
        dynamic? scheduler = null;
        dynamic? root = null;
        try
        {
            try
            {
                // Zero timeout: a concurrent second run does not wait, but returns an empty result
                // at once.
                lockTaken = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // After this exception the thread owns the abandoned mutex, so it is released in
                // finally like a normal acquisition.
                lockTaken = true;
            }
            if (!lockTaken)
                return new(updated, issues);
            token.ThrowIfCancellationRequested();
            // Late-bound COM through the ProgID. A missing ProgID becomes ProfileException, which
            // the outer catch reports as an issue.
            scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new ProfileException("Die Windows-Aufgabenplanung ist nicht verfügbar."));
            scheduler.Connect();
            root = scheduler.GetFolder(taskFolder);
            void Visit(dynamic folder)
            {
                token.ThrowIfCancellationRequested();
                dynamic? tasks = null;
                dynamic? folders = null;
                try
                {
                    tasks = folder.GetTasks(1);
                    int taskCount = (int)tasks.Count;
                    // COM collections are 1-based, so the index runs from 1 to Count inclusive.
                    for (int index = 1; index <= taskCount; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        dynamic? task = null;
                        dynamic? registered = null;
                        string taskName = "";
                        try
                        {
                            task = tasks.Item(index);
                            taskName = (string)task.Name;
                            if (!ScheduledTaskUpgradePlan.IsProductTask(taskName, product))
                                continue;
                            string taskPath = (string)task.Path;
                            string taskXml = (string)task.Xml;
                            ScheduledTaskUpgradePlan? plan = ScheduledTaskUpgradePlan.Create(
                                taskPath, taskXml, product, directory, userIds, File.Exists, out string? issue);
                            // The issue is recorded independently of the plan. A null plan skips
                            // the task whether or not an issue was reported.
                            if (issue is not null)
                                issues.Add(new ScheduledTaskUpgradeIssue(taskPath, issue));
                            if (plan is null)
                                continue;

                            token.ThrowIfCancellationRequested();
                            Directory.CreateDirectory(backupDirectory);
                            // The first 16 hex characters of the path hash identify the task
                            // without path characters. The file name is the UTC timestamp with
                            // seven fraction digits, a dash, these 16 characters and ".xml".
                            string taskIdentifier = Convert.ToHexString(
                                SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(taskPath))).Substring(0, 16);
                            string backup = Path.Combine(
                                backupDirectory,
                                DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ") + "-" + taskIdentifier + ".xml");
                            // The backup keeps the encoding named in the XML declaration, falling
                            // back to UTF-8 without BOM. An unknown encoding name throws
                            // ArgumentException, which the per-task catch handles.
                            string? encodingName = XDocument.Parse(taskXml).Declaration?.Encoding;
                            System.Text.Encoding encoding = string.IsNullOrWhiteSpace(encodingName)
                                ? new System.Text.UTF8Encoding(false)
                                : System.Text.Encoding.GetEncoding(encodingName);
                            // CreateNew never overwrites an earlier backup. A name clash throws
                            // IOException and leaves the task unchanged.
                            using (var writer = new StreamWriter(new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None), encoding))
                                writer.Write(taskXml);

                            // Re-reading after the backup catches a change made meanwhile.
                            // Registering then would replace a definition the backup does not
                            // hold.
                            if (!string.Equals((string)task.Xml, taskXml, StringComparison.Ordinal))
                            {
                                issues.Add(new ScheduledTaskUpgradeIssue(
                                    taskPath,
                                    "Die Aufgabe wurde zwischenzeitlich geändert und bleibt unverändert. Sie wird beim nächsten Programmstart erneut geprüft."));
                                continue;
                            }

                            registered = folder.RegisterTask(
                                taskName,
                                plan.UpdatedXml,
                                UpdateFlags,
                                plan.UserId,
                                null,
                                InteractiveTokenLogon,
                                null);
                            // The stored definition is read back. On a mismatch the new
                            // registration stays, and the old XML remains only in the backup.
                            if (!ScheduledTaskUpgradePlan.Equivalent((string)registered.Xml, plan.UpdatedXml))
                            {
                                issues.Add(new ScheduledTaskUpgradeIssue(
                                    taskPath,
                                    "Die gespeicherte Aufgabe konnte nicht vollständig bestätigt werden. Ihre vorherige Definition wurde unter TaskUpdates gesichert."));
                                continue;
                            }
                            updated.Add(taskPath);
                        }
                        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException
                            or IOException or XmlException or ArgumentException)
                        {
                            // Uses taskName because the path may not have been read yet. An empty
                            // name means Item or Name itself failed.
                            issues.Add(new ScheduledTaskUpgradeIssue(
                                taskName,
                                "Die Aufgabe konnte nicht automatisch aktualisiert werden. Bitte die Zugriffsrechte und das vollständige Programmpaket prüfen."));
                        }
                        finally
                        {
                            // Runs on every path, including each continue, so no task wrapper
                            // outlives its iteration.
                            Release(registered);
                            Release(task);
                        }
                    }

                    folders = folder.GetFolders(0);
                    int folderCount = (int)folders.Count;
                    for (int index = 1; index <= folderCount; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        dynamic? child = null;
                        try
                        {
                            child = folders.Item(index);
                            // Depth-first recursion. A COMException escaping a subfolder's Visit
                            // skips the rest of that subfolder without recording an issue.
                            Visit(child);
                        }
                        catch (COMException)
                        {
                        }
                        finally
                        {
                            Release(child);
                        }
                    }
                }
                finally
                {
                    Release(folders);
                    Release(tasks);
                }
            }

            // Cancellation anywhere in the walk unwinds to the catch below. Tasks already
            // re-registered stay in the updated list.
            Visit(root);
        }
        catch (OperationCanceledException)
        {
            // An empty path marks an issue for the whole run rather than for one task.
            issues.Add(new ScheduledTaskUpgradeIssue(
                "",
                "Die automatische Aufgabenaktualisierung wurde unterbrochen und wird beim nächsten Programmstart erneut geprüft."));
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException
            or IOException or ProfileException)
        {
            issues.Add(new ScheduledTaskUpgradeIssue(
                "",
                "Die Windows-Aufgabenplanung konnte nicht vollständig geprüft werden. Vorhandene Aufgaben werden beim nächsten Programmstart erneut geprüft."));
        }
        finally
        {
            Release(root);
            Release(scheduler);
            // Released only when this call owns the mutex, because ReleaseMutex throws for a
            // non-owner.
            if (lockTaken)
                mutex.ReleaseMutex();
        }
        return new(updated, issues);
    }

    private static void Release(object? value)
    {
        // FinalReleaseComObject drops all references of the wrapper at once. Null and non-COM
        // values are ignored, so callers can pass variables that were never assigned.
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
