namespace ZALDATO.EasyOutlookSync.Contracts;

/// <summary>
/// Reportable event of a sync run that callers can distinguish without
/// parsing exception text.
/// </summary>
public sealed record SyncEvent(
    string Code,
    string Message,
    EntityKind? Kind = null,
    string? SourceId = null,
    string? TargetId = null);

/// <summary>
/// Counters of one sync run.
/// </summary>
public sealed class SyncSummary
{
    /// <summary>
    /// Counters stay settable during the run, while DryRun is fixed at creation.
    /// </summary>
    public int SourceRead { get; set; }
    public int TargetRead { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int Skipped { get; set; }
    /// <summary>
    /// Succeeded depends only on Failed and Conflicts; Skipped or Unchanged items never make a run
    /// unsuccessful.
    /// </summary>
    public int Conflicts { get; set; }
    public int Failed { get; set; }
    /// <summary>Whether the run only previewed changes.</summary>
    public bool DryRun { get; init; }
    /// <summary>True when no item failed or conflicted.</summary>
    public bool Succeeded
        => Failed == 0 && Conflicts == 0;
}
