/*
 * Keeps one sync profile from running twice and stores its sync state as indented JSON with enums
 * written as names. ProfileLock lives as long as an unshared handle on the lock file.
 * JsonStateStore loads the state, refuses a state bound to another source or target, and saves by
 * writing a temporary file that then replaces the state file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.State;

/// <summary>An exclusive lock file; a held lock throws AlreadyRunningException.</summary>
public sealed class ProfileLock : IDisposable
{
    private readonly FileStream stream;
    private ProfileLock(FileStream stream) => this.stream = stream;

    public static ProfileLock Acquire(string path)
    {
        // GetFullPath makes sure a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // It is the open handle that locks, not the file's existence, and Dispose leaves the file
        // in place. Any IOException while opening, not only a sharing violation, is reported as
        // AlreadyRunningException.
        try { return new(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
        catch (IOException) { throw new AlreadyRunningException("Das Profil wird bereits von einem anderen Abgleich verwendet."); }
    }

    public void Dispose() => stream.Dispose();
}

public sealed class JsonStateStore : IStateStore, IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() }, WriteIndented = true };
    private readonly string path;

    public JsonStateStore(string path) => this.path = Path.GetFullPath(path);

    /// <summary>Null when no state was written yet.</summary>
    public async Task<SyncState?> LoadExistingAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            // A file that holds the JSON literal null deserializes to null and is treated like
            // broken JSON. Read errors other than JsonException propagate unchanged.
            return await JsonSerializer.DeserializeAsync<SyncState>(stream, Json, cancellationToken) ?? throw new JsonException();
        }
        catch (JsonException) { throw new ProfileException("Die Statusdatei ist beschädigt. Sie wird nicht automatisch ersetzt."); }
    }

    /// <summary>
    /// A state of another binding is refused: a changed target needs the Microsoft 365 migration.
    /// </summary>
    public async Task<SyncState> LoadAsync(string binding, CancellationToken cancellationToken)
    {
        // A missing file yields a fresh state with the asked binding, so the comparison below
        // passes on a first run.
        var state = await LoadExistingAsync(cancellationToken) ?? new SyncState { Binding = binding };
        return state.Binding == binding ? state : throw new ProfileException("Die Statusdatei gehört zu einer anderen Datenquelle oder einem anderen Outlook-Ziel. Für den Wechsel zu Microsoft 365 zuerst --migrate-to-microsoft365 ausführen.");
    }

    public async Task SaveAsync(SyncState state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary name sits beside the target and is unique, and CreateNew refuses an
        // existing file, so two saves never share a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await JsonSerializer.SerializeAsync(stream, state, Json, cancellationToken);
            // Move with overwrite replaces the old state in one step. The finally block deletes
            // the temporary file only when serialization or the move failed.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Nothing is held open between calls.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
