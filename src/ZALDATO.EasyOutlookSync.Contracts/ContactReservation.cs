namespace ZALDATO.EasyOutlookSync.Contracts;

/// <summary>
/// Identifies a reserved contact and whether this call newly reserved it.
/// </summary>
public sealed record ContactReservation(string Key, bool NewlyReserved);
