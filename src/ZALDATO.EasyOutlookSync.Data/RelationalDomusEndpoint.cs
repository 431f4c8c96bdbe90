/*
 * Reads and writes contact, contact-person and optional appointment records in a relational DOMUS
 * database, turning rows into SyncItem objects and saving SyncItem changes back as rows.
 * Subclasses supply the EntityMap tables and the version query, and can override hooks that add,
 * enrich or check data. Each public call opens its own connection from the factory. Reads go
 * through RowsAsync, ToItem and a merge step that folds contact persons into their main address.
 * Writes run in one serializable transaction: re-read and compare the revision, build changed
 * columns, insert or update, run the supplement hook, re-read and verify, then commit.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Data;

public abstract class RelationalDomusEndpoint : IDomusEndpoint
{
    protected readonly DatabaseOptions Options;
    protected readonly DatabaseClock Clock;
    protected readonly bool SqlServer;
    private readonly Func<System.Data.Common.DbConnection> connectionFactory;
    protected RelationalDomusEndpoint(DatabaseOptions options, bool sqlServer,
        Func<System.Data.Common.DbConnection> connectionFactory)
    {
        Options = options;
        SqlServer = sqlServer;
        this.connectionFactory = connectionFactory;
        Clock = new DatabaseClock(options.TimeZoneId);
        // The timeout must be between 1 and 3600 seconds. Quoting the schema here rejects an
        // invalid schema name when the object is built, before any SQL is built with it.
        if (options.CommandTimeoutSeconds is < 1 or > 3600)
        {
            throw new ProfileException("Das Datenbank-Befehlszeitlimit muss zwischen 1 und 3600 Sekunden liegen.");
        }
        Quote(options.SqlSchema);
    }

    protected abstract EntityMap Contacts { get; }
    protected abstract EntityMap Persons { get; }
    /// <summary>
    /// Null means the adapter handles contacts only, and Map throws for appointments.
    /// </summary>
    protected virtual EntityMap? Appointments => null;
    public abstract string Identity { get; }
    public virtual string ContactLicenseIdentity => Identity;
    protected virtual Task ProbeSupplementSchemaAsync(System.Data.Common.DbConnection connection,
        CancellationToken token) => Task.CompletedTask;
    protected abstract Task<string> ReadVersionAsync(System.Data.Common.DbConnection connection,
        CancellationToken token);

    protected virtual Task EnrichAsync(List<SyncItem> items, System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction, CancellationToken token) => Task.CompletedTask;
    protected virtual Task SupplementAsync(SyncItem item, SyncItem? before,
        System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,
        CancellationToken token) => Task.CompletedTask;
    protected virtual void ValidateSupplementResult(SyncItem item, SyncItem? before, SyncItem result)
    {
    }
    protected virtual Task<Dictionary<string, object?>> ExtraColumnsAsync(SyncItem item, EntityMap map,
        System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction,
        CancellationToken token) => Task.FromResult(new Dictionary<string, object?>());
    /// <summary>
    /// Changes the caller's set: for contacts it adds IsVacancy. It rejects any field outside the
    /// set whose value differs from the stored one. On create, before is null, so any such field
    /// that is not empty is rejected.
    /// </summary>
    protected virtual void ValidateReadOnlyFields(SyncItem item, SyncItem? before,
        HashSet<string> writable)
    {
        if (item.Kind == EntityKind.Contact) writable.Add("IsVacancy");
        foreach (var (key, value) in item.Data.Where(x =>
                     !writable.Contains(x.Key) && x.Value != (before?.Value(x.Key) ?? string.Empty)))
        {
            throw new WriteRejectedException($"Das Feld {key} kann mit dieser DOMUS-Zuordnung nicht geändert werden.");
        }
    }

    /// <summary>
    /// Checks that the database is reachable and matches the mapping. It returns the version text,
    /// which must not be blank and must equal ExpectedVersion when one is set.
    /// </summary>
    public async Task<string> ProbeAsync(CancellationToken cancellationToken)
    {
        await using var connection = connectionFactory();
        await connection.OpenAsync(cancellationToken);
        var version = await ReadVersionAsync(connection, cancellationToken);
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ProfileException("DOMUS hat keine Datenbankversion zurückgegeben.");
        }
        if (!string.IsNullOrEmpty(Options.ExpectedVersion) && version != Options.ExpectedVersion)
        {
            throw new ProfileException(
                $"Die DOMUS-Datenbankversion '{version}' weicht von der erwarteten Version '{Options.ExpectedVersion}' ab.");
        }
        // Runs one schema check for each map that is configured. WHERE 1=0 returns no rows, but
        // the query still fails if the table or any mapped column is missing.
        foreach (var map in new[] { Contacts, Persons, Appointments }.OfType<EntityMap>())
        {
            var columns = map.Columns.Select(x => x.Column).Append(map.KeyColumn)
                .Concat(new[] { map.ModifiedColumn, map.EditorColumn, map.ParentColumn }.OfType<string>()).Distinct();
            await QueryAsync(connection, null,
                $"SELECT {string.Join(",", columns.Select(Quote))} FROM {Table(map.Table)} WHERE 1=0",
                [], cancellationToken);
        }
        await ProbeSupplementSchemaAsync(connection, cancellationToken);
        // A full read of all contacts, and of appointments if mapped, also tests value conversion
        // and the person merge on real data.
        await ReadItemsAsync(EntityKind.Contact, null, connection, null, cancellationToken);
        if (Appointments is not null)
        {
            await ReadItemsAsync(EntityKind.Appointment, null, connection, null, cancellationToken);
        }
        return version;
    }

    public async Task<IReadOnlyList<SyncItem>> ReadAsync(EntityKind kind, CancellationToken cancellationToken)
    {
        // Called first so an unsupported kind throws before any connection is opened.
        Map(kind);
        await using var connection = connectionFactory();
        await connection.OpenAsync(cancellationToken);
        return await ReadItemsAsync(kind, null, connection, null, cancellationToken);
    }

    // Contact persons are merged with the data of their main address record; their
    // item identity is '<main-address-id>-<contact-person-id>'.
    private async Task<List<SyncItem>> ReadItemsAsync(EntityKind kind, string? id,
        System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction,
        CancellationToken token)
    {
        var map = Map(kind);
        // For a composite id such as "12-7", this reads only main address 12, and the persons
        // below it are read by their parent column.
        var parentId = id?.Split('-')[0];
        var rows = await RowsAsync(map, parentId, connection, transaction, token);
        var items = rows.Select(row => ToItem(kind, map, row)).ToList();
        if (kind == EntityKind.Contact)
        {
            var personRows = await RowsAsync(Persons, null, connection, transaction, token,
                parentId is null ? null : Persons.ParentColumn!, parentId);
            var mains = items.ToDictionary(x => x.Id, StringComparer.Ordinal);
            foreach (var personRow in personRows)
            {
                var person = ToItem(kind, Persons, personRow);
                var mainId = Convert.ToString(personRow[Persons.ParentColumn!], CultureInfo.InvariantCulture) ?? "";
                // A person whose main address was not read is dropped, for example one whose
                // parent key is 0 or below.
                if (!mains.TryGetValue(mainId, out var main)) continue;
                // Person columns are copied over a copy of the main address data, so the shared
                // main fields stay in the person item. The main address item itself also stays in
                // the list.
                var data = new SortedDictionary<string, string>(main.Data, StringComparer.Ordinal);
                foreach (var column in Persons.Columns)
                {
                    data[column.Field] = person.Value(column.Field);
                }
                data["PersonId"] = person.Id;
                data["ParentId"] = mainId;
                items.Add(person with { Id = mainId + "-" + person.Id, Data = data });
            }
        }
        await EnrichAsync(items, connection, transaction, token);
        // The exact-id filter comes after enrichment. For "12-7" the list holds "12", "12-7" and
        // any sibling persons, and only "12-7" is kept. The revision is a hash of the item content
        // plus the round-trip modified timestamp, so a change to either gives a new revision.
        return items.Where(x => id is null || x.Id == id).Select(x => x with
        {
            Revision = ItemHash.Text(ItemHash.Content(x) + "|" + x.ModifiedAt?.ToString("O"))
        }).ToList();
    }

    private SyncItem ToItem(EntityKind kind, EntityMap map, Dictionary<string, object?> row)
    {
        var data = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var column in map.Columns)
        {
            data[column.Field] = ColumnValues.Read(row[column.Column], column, Clock);
        }
        DateTimeOffset? modified = null;
        // A null modified value leaves ModifiedAt null. A value that Clock.Read gives back in a
        // form that cannot be parsed throws.
        if (map.ModifiedColumn is not null && row[map.ModifiedColumn] is { } value)
        {
            modified = DateTimeOffset.Parse(Clock.Read(value), CultureInfo.InvariantCulture);
        }
        // A missing, unparsable or inverted time range does not throw here. It only marks the item
        // unsupported, and SaveAsync later refuses to write it.
        var invalidAppointment = kind == EntityKind.Appointment && (
            !DateTimeOffset.TryParse(data.GetValueOrDefault("Beginning"), out var begins) ||
            !DateTimeOffset.TryParse(data.GetValueOrDefault("Ending"), out var ends) || ends <= begins);
        return new SyncItem
        {
            Id = Convert.ToString(row[map.KeyColumn], CultureInfo.InvariantCulture) ?? "",
            Kind = kind,
            Data = data,
            ModifiedAt = modified,
            UnsupportedReason = invalidAppointment
                ? "Der Termin hat fehlende oder ungültige Anfangs-/Endzeiten." : null
        };
    }

    private async Task<List<Dictionary<string, object?>>> RowsAsync(EntityMap map, string? id,
        System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction,
        CancellationToken token, string? filterColumn = null, string? filterValue = null)
    {
        var columns = map.Columns.Select(x => x.Column).Append(map.KeyColumn)
            .Concat(new[] { map.ModifiedColumn, map.ParentColumn }.OfType<string>()).Distinct();
        var sql = $"SELECT {string.Join(",", columns.Select(Quote))} FROM {Table(map.Table)} " +
                  $"WHERE {Quote(map.KeyColumn)}>0";
        var arguments = new List<(object? Value, System.Data.DbType Type)>();
        // An explicit filter column wins. Otherwise a given id filters on the key column, and with
        // neither the whole table is read.
        var searchColumn = filterColumn ?? (id is not null ? map.KeyColumn : null);
        if (searchColumn is not null)
        {
            // The filter value must parse as a positive int, so non-numeric or zero ids are
            // rejected before they reach SQL.
            if (!int.TryParse(filterValue ?? id, out var identity) || identity <= 0) throw new WriteRejectedException("Ungültige DOMUS-Kennung.");
            sql += $" AND {Quote(searchColumn)}={Parameter(0)}";
            arguments.Add((identity, DbType.Int32));
        }
        return await QueryAsync(connection, transaction, sql, arguments, token);
    }

    /// <summary>
    /// Create and update differ only in the revision: null marks a create. The link argument is not
    /// used here.
    /// </summary>
    public Task<SyncItem> CreateAsync(SyncItem item, SourceLink link, CancellationToken cancellationToken) =>
        SaveAsync(item, null, cancellationToken);

    public Task<SyncItem> UpdateAsync(SyncItem item, string expectedRevision, SourceLink link,
        CancellationToken cancellationToken) => SaveAsync(item, expectedRevision, cancellationToken);

    private async Task<SyncItem> SaveAsync(SyncItem item, string? expectedRevision, CancellationToken token)
    {
        // A dash in a contact id marks a contact person, which is written to the Persons table.
        var isPerson = item.Kind == EntityKind.Contact && item.Id.Contains('-');
        var map = isPerson ? Persons : Map(item.Kind);
        var create = expectedRevision is null;
        // Checks that need no database run first, so items that are rejected open no connection.
        if (item.UnsupportedReason is not null) throw new WriteRejectedException(item.UnsupportedReason);
        if (item.Kind == EntityKind.Appointment)
        {
            if (!DateTimeOffset.TryParse(item.Value("Beginning"), out var begins) ||
                !DateTimeOffset.TryParse(item.Value("Ending"), out var ends) || ends <= begins)
            {
                throw new WriteRejectedException("Das Terminende muss nach dem Beginn liegen.");
            }
        }
        // A new contact needs at least a first name or a last name.
        if (create && item.Kind == EntityKind.Contact && string.IsNullOrWhiteSpace(item.Value("FirstName")) &&
            string.IsNullOrWhiteSpace(item.Value("LastName")))
        {
            throw new WriteRejectedException("Kontakte benötigen einen Namen.");
        }
        await using var connection = connectionFactory();
        await connection.OpenAsync(token);
        // Serializable isolation keeps the revision check, the write and the verification read
        // consistent. If any step throws, the transaction is disposed without a commit.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, token);
        var before = create ? null : (await ReadItemsAsync(item.Kind, item.Id, connection, transaction, token)).SingleOrDefault();
        // The revision is recomputed from the current row, so an edit since the caller's read, or
        // a deleted row, fails with a concurrency error.
        if (!create && (before is null || before.Revision != expectedRevision))
        {
            throw new ConcurrencyException("Der DOMUS-Datensatz wurde seit dem Einlesen geändert oder entfernt.");
        }
        if (before?.UnsupportedReason is not null) throw new WriteRejectedException(before.UnsupportedReason);
        var writable = map.Columns.Where(x => !x.ReadOnly).Select(x => x.Field).ToHashSet(StringComparer.Ordinal);
        // A CombineName column also makes its FirstName counterpart writable. For Field "LastName"
        // that adds "FirstName".
        foreach (var column in map.Columns.Where(x => x.CombineName))
        {
            writable.Add(column.Field.Replace("LastName", "FirstName", StringComparison.Ordinal));
        }
        AllowSupplementFields(writable, item);
        ValidateReadOnlyFields(item, before, writable);
        var fields = new List<(string Column, object? Value, System.Data.DbType Type)>();
        foreach (var column in map.Columns.Where(x => !x.ReadOnly))
        {
            // On update, only changed columns are written. A CombineName column is also written
            // when only its first-name counterpart changed. For example, FirstName "Anna" becoming
            // "Anne" rewrites the LastName column.
            if (!(create || before!.Value(column.Field) != item.Value(column.Field) ||
                  (column.CombineName && before.Value(column.Field.Replace("LastName", "FirstName", StringComparison.Ordinal)) !=
                   item.Value(column.Field.Replace("LastName", "FirstName", StringComparison.Ordinal)))))
            {
                continue;
            }
            fields.Add((column.Column, await ColumnWriteValueAsync(item, column, connection,
                transaction, token), ColumnValues.Type(column)));
        }
        foreach (var (key, value) in await ExtraColumnsAsync(item, map, connection, transaction, token))
        {
            // The DbType is inferred from the CLR type, and null or other types are sent as
            // String.
            fields.Add((key, value, value switch
            {
                DateTime => System.Data.DbType.DateTime,
                int => System.Data.DbType.Int32,
                short => System.Data.DbType.Int16,
                bool => System.Data.DbType.Boolean,
                _ => System.Data.DbType.String
            }));
        }
        // Modified and editor columns are added on every write. With either mapped, an update
        // always runs, even when no data field changed.
        if (map.ModifiedColumn is not null) fields.Add((map.ModifiedColumn, Clock.Now(), System.Data.DbType.DateTime));
        if (map.EditorColumn is not null) fields.Add((map.EditorColumn, "EasyOutlookSync", System.Data.DbType.String));

        string savedId;
        if (create)
        {
            // A map with a parent column is never inserted. This covers a create whose id has a
            // dash and so resolves to Persons.
            if (map.ParentColumn is not null)
            {
                throw new WriteRejectedException(
                    "Neue Ansprechpartner benötigen eine ausdrücklich zugeordnete vorhandene DOMUS-Hauptadresse.");
            }
            var insert = $"INSERT INTO {Table(map.Table)} ({string.Join(",", fields.Select(x => Quote(x.Column)))}) " +
                         $"VALUES ({string.Join(",", fields.Select((_, i) => Parameter(i)))})";
            // On SQL Server the new identity is read in the same batch with SCOPE_IDENTITY. Other
            // providers read @@IDENTITY in a second command on the same connection and
            // transaction.
            if (SqlServer)
            {
                await using var command = Command(connection, transaction,
                    insert + "; SELECT CAST(SCOPE_IDENTITY() AS int)", fields.Select(x => (x.Value, x.Type)).ToList());
                savedId = Convert.ToString(await command.ExecuteScalarAsync(token), CultureInfo.InvariantCulture) ?? "";
            }
            else
            {
                await using var command = Command(connection, transaction, insert,
                    fields.Select(x => (x.Value, x.Type)).ToList());
                await command.ExecuteNonQueryAsync(token);
                await using var identityCommand = Command(connection, transaction, "SELECT @@IDENTITY", []);
                savedId = Convert.ToString(await identityCommand.ExecuteScalarAsync(token), CultureInfo.InvariantCulture) ?? "";
            }
            // A missing or non-positive identity throws, and disposing the uncommitted transaction
            // undoes the insert.
            if (!int.TryParse(savedId, out var createdIdentity) || createdIdentity <= 0)
            {
                throw new WriteRejectedException("Die Datenbank hat keine gültige Kennung erzeugt. Die Anlage wurde zurückgerollt.");
            }
        }
        else
        {
            // For a composite id the last part is the person key. "12-7" updates Persons row 7,
            // and a plain "12" updates row 12.
            savedId = item.Id.Split('-')[^1];
            if (fields.Count > 0)
            {
                var update = $"UPDATE {Table(map.Table)} SET {string.Join(",", fields.Select((x, i) => Quote(x.Column) + "=" + Parameter(i)))} " +
                             $"WHERE {Quote(map.KeyColumn)}={Parameter(fields.Count)}";
                var parameters = fields.Select(x => (x.Value, x.Type)).ToList();
                parameters.Add((int.Parse(savedId, CultureInfo.InvariantCulture), System.Data.DbType.Int32));
                await using var command = Command(connection, transaction, update, parameters);
                // Exactly one row must be affected. Zero or several throws, and the transaction is
                // not committed.
                if (await ExecuteWriteCountAsync(command, token) != 1)
                {
                    throw new ConcurrencyException("Die DOMUS-Aktualisierung hat nicht genau einen Datensatz geändert.");
                }
            }
        }

        // The supplement hook and the re-read use the new key on create and the original, possibly
        // composite, id on update.
        var supplementId = create ? savedId : item.Id;
        var supplementItem = item with { Id = supplementId };
        await SupplementAsync(supplementItem, before, connection, transaction, token);
        // Single throws unless the saved record can be read back as exactly one item. The returned
        // item carries the new revision.
        var returned = (await ReadItemsAsync(item.Kind, supplementId, connection, transaction, token)).Single();
        // Each text column written in this save must read back exactly as ColumnValues.Write
        // produced it. Otherwise the whole save is refused before the commit.
        foreach (var column in map.Columns.Where(x => x.Type == ColumnValue.Text))
        {
            if (!fields.Any(x => x.Column == column.Column)) continue;
            var expected = (string?)ColumnValues.Write(item, column, Clock);
            if (!string.Equals(returned.Value(column.Field), expected, StringComparison.Ordinal))
            {
                throw new WriteRejectedException(
                    $"Das Feld {column.Field} wurde in DOMUS abweichend gespeichert. Die Transaktion wurde zurückgerollt.");
            }
        }
        ValidateSupplementResult(supplementItem, before, returned);
        await transaction.CommitAsync(token);
        return returned;
    }

    protected virtual void AllowSupplementFields(HashSet<string> fields, SyncItem item)
    {
    }

    /// <summary>
    /// Only Contact and Appointment are resolved. Appointment also needs a configured map, and
    /// other kinds throw.
    /// </summary>
    private EntityMap Map(EntityKind kind) => kind switch
    {
        EntityKind.Contact => Contacts,
        EntityKind.Appointment => Appointments ?? throw new ProfileException("Dieser DOMUS-Adapter unterstützt ausschließlich Kontakte."),
        _ => throw new ProfileException("Dieser DOMUS-Adapter unterstützt ausschließlich Kontakte.")
    };

    protected virtual Task<object?> ColumnWriteValueAsync(SyncItem item, ColumnMap column,
        System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction,
        CancellationToken token) => Task.FromResult(ColumnValues.Write(item, column, Clock));

    /// <summary>
    /// Only SQL Server adds the schema. Other providers use the bare quoted table name.
    /// </summary>
    protected string Table(string name) => SqlServer ? Quote(Options.SqlSchema) + "." + Quote(name) : Quote(name);

    // The strict pattern below is a final injection guard for identifiers that came from configuration.
    protected static string Quote(string name)
    {
        if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant))
        {
            throw new ProfileException("Ungültige Datenbankkennung in Zuordnung oder Konfiguration.");
        }
        return "[" + name + "]";
    }

    protected string Parameter(int index) => SqlServer ? "@p" + index : "?";

    protected async Task<int> ExecuteWriteCountAsync(System.Data.Common.DbCommand command, CancellationToken token)
    {
        if (!SqlServer) return await command.ExecuteNonQueryAsync(token);
        command.CommandText += "; SELECT CAST(@@ROWCOUNT AS int) AS [EasyOutlookSyncAffectedRows]";
        return Convert.ToInt32(await command.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
    }

    protected System.Data.Common.DbCommand Command(System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction, string sql,
        IReadOnlyList<(object? Value, System.Data.DbType Type)> parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.CommandTimeout = Options.CommandTimeoutSeconds;
        for (var i = 0; i < parameters.Count; i++)
        {
            var parameter = command.CreateParameter();
            // Names always use the @pN form, in the same order as the placeholders built by
            // Parameter.
            parameter.ParameterName = "@p" + i;
            parameter.DbType = parameters[i].Type;
            parameter.Value = parameters[i].Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }

    protected async Task<List<Dictionary<string, object?>>> QueryAsync(System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction, string sql,
        IReadOnlyList<(object? Value, System.Data.DbType Type)> parameters, CancellationToken token)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(token);
        var result = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(token))
        {
            // Row lookups ignore case, so map column names need not match the database's case.
            // Database nulls are stored as null.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
            }
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Nothing to release, because every operation opens and disposes its own connection.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
