/*
 * Writes one JSON Lines file per run for a profile and echoes each entry to the console.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALDATO.EasyOutlookSync.Hosting;

public sealed class RunLog : IDisposable
{
    private static readonly JsonSerializerOptions Json=new(){Converters={new JsonStringEnumConverter()}};
    private readonly StreamWriter writer; private readonly string profileId;
    /// <summary>
    /// The file name combines the profile id, the UTC time to 100-nanosecond precision and the
    /// process id. CreateNew throws if that file already exists, and FileShare.Read lets other
    /// processes read it while it is open.
    /// </summary>
    public RunLog(string directory,string profileId){this.profileId=profileId;Directory.CreateDirectory(directory);var path=Path.Combine(directory,profileId+"."+DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ")+"."+Environment.ProcessId+".jsonl");writer=new(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){AutoFlush=true};}
    /// <summary>
    /// Enums in details are written as names. Error entries are echoed to stderr, all others to
    /// stdout.
    /// </summary>
    public void Write(string code,object? details,bool error=false) {var line=JsonSerializer.Serialize(new {TimestampUtc=DateTimeOffset.UtcNow,ProfileId=profileId,Code=code,Details=details},Json);writer.WriteLine(line);if(error)Console.Error.WriteLine(line);else Console.WriteLine(line);} 
    public void Dispose()=>writer.Dispose();
}
