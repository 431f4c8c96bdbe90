/*
 * Translates between the database's zone-less local timestamps and ISO 8601 round-trip strings
 * that carry an offset, using one time zone fixed at construction. Times that fall in a
 * daylight-saving gap or overlap are rejected instead of guessed.
 */
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Data;

public sealed class DatabaseClock
{
    private readonly TimeZoneInfo zone;

    public DatabaseClock(string timeZoneId) => zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

    public string Read(object? value)
    {
        if (value is null or DBNull) return "";
        var native = DateTime.SpecifyKind(Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
        // Wall times that a clock change skips or repeats have no single UTC instant, so reading
        // them throws.
        if (zone.IsInvalidTime(native) || zone.IsAmbiguousTime(native)) throw new WriteRejectedException("Ein Datenbankzeitpunkt ist in der eingestellten Zeitzone mehrdeutig oder ungültig.");
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(native, zone)).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    public DateTime Write(string value)
    {
        if (!DateTimeOffset.TryParseExact(value, "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var moment)) throw new WriteRejectedException("Ein gültiger Zeitstempel mit ausdrücklichem UTC-Versatz ist erforderlich.");
        var native = TimeZoneInfo.ConvertTime(moment, zone).DateTime;
        // Only the overlap is checked here, because converting a real instant never lands in a
        // gap.
        if (zone.IsAmbiguousTime(native)) throw new WriteRejectedException("Eine mehrdeutige Sommerzeit lässt sich in dieser Datenbank nicht eindeutig speichern.");
        return native;
    }

    public DateTime Now() => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime;
}
