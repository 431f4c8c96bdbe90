/*
 * Loads and saves sync profiles as JSON and turns their relative directory and credential paths
 * into absolute ones based on the profile file's folder. It then supplies the database connection
 * string either from a DPAPI credential file or from an environment variable. It also declares the
 * result records for scheduled task upgrades.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Hosting;

public static class ProfileFiles
{
    /// <summary>
    /// JSON that deserializes to null, such as the literal null, is reported as an empty profile,
    /// and JSON errors become ProfileException; file errors propagate.
    /// </summary>
    public static SyncProfile Load(string path){try{return JsonSerializer.Deserialize<SyncProfile>(File.ReadAllText(path),SyncProfile.Json)??throw new ProfileException("Die Profildatei ist leer.");}catch(JsonException){throw new ProfileException("Die Profildatei enthält ungültige oder unbekannte Einstellungen.");}}
    /// <summary>
    /// For profiles without appointment support, the appointment settings and the Outlook calendar
    /// folder keys are dropped from the JSON tree before writing. Output is UTF-8 without a byte
    /// order mark and goes through a temp file and move, as in CredentialVault.Write.
    /// </summary>
    public static void Save(string path,SyncProfile profile){var full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);var temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";try{var node=JsonSerializer.SerializeToNode(profile,SyncProfile.Json)!;if(!profile.SupportsAppointments){var root=node.AsObject();root.Remove("Appointments");root.Remove("AppointmentUser");var outlook=node["Outlook"]!.AsObject();outlook.Remove("CalendarFolderEntryId");outlook.Remove("CalendarFolderPath");outlook.Remove("CalendarStoreId");}File.WriteAllText(temp,node.ToJsonString(SyncProfile.Json),new UTF8Encoding(false));File.Move(temp,full,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// Example: with profile C:\p\a.json and StateDirectory "state", the result is C:\p\state. The
    /// resolver captures the absolute credential path and decrypts the file on each call instead of
    /// once.
    /// </summary>
    public static void ResolvePaths(SyncProfile profile,string profilePath){var dir=Path.GetDirectoryName(Path.GetFullPath(profilePath))!;profile.StateDirectory=Path.GetFullPath(profile.StateDirectory,dir);profile.LogDirectory=Path.GetFullPath(profile.LogDirectory,dir);if(!string.IsNullOrWhiteSpace(profile.Database.CredentialFile)){var credential=Path.GetFullPath(profile.Database.CredentialFile,dir);profile.Database.ConnectionStringResolver=()=>CredentialVault.Read(credential);}}
    public static string ReadConnection(SyncProfile profile,string? profilePath)
    {
        // An unsaved profile has no folder against which to resolve a relative credential path, so
        // it is rejected.
        if(!string.IsNullOrWhiteSpace(profile.Database.CredentialFile)){ if(profilePath is null)throw new ProfileException("Das Profil muss zuerst gespeichert werden."); var dir=Path.GetDirectoryName(Path.GetFullPath(profilePath))!; return CredentialVault.Read(Path.GetFullPath(profile.Database.CredentialFile,dir));}
        // An unset variable yields an empty string rather than null.
        return Environment.GetEnvironmentVariable(profile.Database.ConnectionStringEnvironmentVariable)??"";
    }
}

public sealed record ScheduledTaskUpgradeResult(
    IReadOnlyList<string> UpdatedTasks,
    IReadOnlyList<ScheduledTaskUpgradeIssue> Issues);

public sealed record ScheduledTaskUpgradeIssue(string TaskName,string Message);
