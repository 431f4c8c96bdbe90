/*
 * Converts between database cells and a SyncItem's string values, choosing the conversion by each
 * ColumnMap's Type. Read gives strings, Write gives parameter values, Type supplies the matching
 * DbType, and date columns use the shared DatabaseClock both ways.
 */
using System.Data;
using System.Globalization;
using ZALDATO.EasyOutlookSync.Contracts;
namespace ZALDATO.EasyOutlookSync.Data;

public static class ColumnValues
{
    public static string Read(object? value, ColumnMap column, DatabaseClock clock)
    {
        // Null and DBNull read as empty; for either boolean kind any nonzero number reads as
        // "true" and zero as empty, so 2 gives "true".
        return value is null or DBNull ? "" : column.Type switch
        {
            ColumnValue.Boolean or ColumnValue.SmallBoolean => Convert.ToInt32(value, CultureInfo.InvariantCulture) == 0 ? "" : "true",
            ColumnValue.LocalDateTime => clock.Read(value),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };
    }

    public static object? Write(SyncItem item, ColumnMap column, DatabaseClock clock)
    {
        var value = item.Value(column.Field);
        // A field such as X.LastName also reads X.FirstName and joins the non-blank parts, so
        // "Anna" and "Berg" give "Anna Berg".
        if (column.CombineName)
        {
            var first = item.Value(column.Field.Replace("LastName", "FirstName", StringComparison.Ordinal));
            value = string.Join(" ", new[] { first, value }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        // The limit counts the combined text, and longer values are rejected rather than
        // shortened.
        if (column.MaxLength is { } max && value.Length > max) throw new WriteRejectedException($"Das Feld {column.Field} überschreitet die DOMUS-Grenze von {max} Zeichen. Es wurde kein Text gekürzt.");
        return column.Type switch
        {
            ColumnValue.Boolean => bool.TryParse(value, out var flag) && flag,
            ColumnValue.SmallBoolean => (short)(bool.TryParse(value, out var flag) && flag ? 1 : 0),
            ColumnValue.Integer => string.IsNullOrEmpty(value) || value == "0" ? DBNull.Value : int.TryParse(value, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : throw new WriteRejectedException("Das Feld " + column.Field + " muss eine positive numerische Kennung sein."),
            ColumnValue.LocalDateTime => clock.Write(value),
            _ => value
        };
    }

    public static DbType Type(ColumnMap column) => column.Type switch { ColumnValue.Integer => DbType.Int32, ColumnValue.Boolean => DbType.Boolean, ColumnValue.SmallBoolean => DbType.Int16, ColumnValue.LocalDateTime => DbType.DateTime, _ => DbType.String };
}
