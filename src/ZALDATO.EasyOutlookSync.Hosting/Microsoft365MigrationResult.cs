/*
 * Immutable value carrying a contact count, two status flags and an optional backup path.
 */
namespace ZALDATO.EasyOutlookSync.Hosting;

/// <summary>
/// BackupPath defaults to null when a caller leaves it out.
/// </summary>
public sealed record Microsoft365MigrationResult(int Contacts, bool Preview, bool Completed, string? BackupPath = null);
