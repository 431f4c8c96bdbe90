/*
 * Records describe how an entity's fields map to table columns, giving each column's length limit,
 * conversion kind, name combining and read-only flag.
 */
namespace ZALDATO.EasyOutlookSync.Data;

public sealed record ColumnMap(string Field, string Column, int? MaxLength = null, ColumnValue Type = ColumnValue.Text, bool CombineName = false, bool ReadOnly = false);
public sealed record EntityMap(string Table, string KeyColumn, IReadOnlyList<ColumnMap> Columns, string? ModifiedColumn = null, string? EditorColumn = null, string? ParentColumn = null);
public enum ColumnValue { Text, Integer, Boolean, SmallBoolean, LocalDateTime }
