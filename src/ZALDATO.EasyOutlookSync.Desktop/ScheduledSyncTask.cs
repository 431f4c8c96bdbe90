using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ZALDATO.EasyOutlookSync.Desktop;

/// <summary>
/// The Windows task that runs one profile with the windowless Scheduled program.
/// </summary>
public static class ScheduledSyncTask
{
    private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// The form "EasyOutlookSync.{product}.{id}" is what the start-up upgrade recognises as this
    /// product's task.
    /// </summary>
    public static string Name(SyncProfile profile) => $"EasyOutlookSync.{profile.Product}.{profile.Id}";

    public static string Executable(DomusProduct product) => Path.Combine(AppContext.BaseDirectory, $"JalriRo.EasyOutlookSync.{product}.Scheduled.exe");

    /// <summary>
    /// Runs "--profile <path> --once" every interval minutes in the logged-on user's session
    /// (InteractiveToken), so no password is stored and the protected connection stays readable.
    /// </summary>
    public static string Definition(SyncProfile profile, string path, int interval)
    {
        var executable = Executable(profile.Product);
        XElement E(string name, params object[] content) => new(TaskNamespace + name, content);
        return new XDocument(E("Task", new XAttribute("version", "1.2"),
            E("RegistrationInfo", E("Description", "EasyOutlookSync-Synchronisation für Profil " + profile.Id)),
            E("Triggers", E("TimeTrigger",
                E("Repetition", E("Interval", $"PT{interval}M")),
                E("StartBoundary", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                E("Enabled", "true"))),
            E("Principals", E("Principal", new XAttribute("id", "Author"),
                E("UserId", Environment.UserDomainName + "\\" + Environment.UserName),
                E("LogonType", "InteractiveToken"),
                E("RunLevel", "LeastPrivilege"))),
            E("Settings",
                E("MultipleInstancesPolicy", "IgnoreNew"),
                E("DisallowStartIfOnBatteries", "false"),
                E("StopIfGoingOnBatteries", "false"),
                E("StartWhenAvailable", "true"),
                E("Enabled", "true")),
            E("Actions", new XAttribute("Context", "Author"), E("Exec",
                E("Command", executable),
                E("Arguments", "--profile \"" + Path.GetFullPath(path) + "\" --once"),
                E("WorkingDirectory", Path.GetDirectoryName(executable)!))))).ToString();
    }

    /// <summary>
    /// Creates or replaces the task in the root folder through the Task Scheduler COM server.
    /// 6 is TASK_CREATE_OR_UPDATE, 3 TASK_LOGON_INTERACTIVE_TOKEN.
    /// </summary>
    public static void Register(string name, string definition)
    {
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new ProfileException("Die Windows-Aufgabenplanung ist nicht verfügbar."))!;
        dynamic? folder = null;
        dynamic? task = null;
        try
        {
            scheduler.Connect();
            folder = scheduler.GetFolder(@"\");
            task = folder.RegisterTask(name, definition, 6, null, null, 3, null);
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException)
        {
            throw new ProfileException("Die Aufgabe konnte nicht in der Windows-Aufgabenplanung gespeichert werden. Bitte Berechtigungen und Profilpfad prüfen.");
        }
        finally
        {
            foreach (object? value in new object?[] { task, folder, scheduler })
                if (value is not null && Marshal.IsComObject(value))
                    Marshal.FinalReleaseComObject(value);
        }
    }
}
