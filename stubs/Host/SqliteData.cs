// Stand-in for the site platform: the SQLite tables behind IPluginData and IDataTable.
// The plug-in declares its tables through IDataBuilder; EnsureSchema creates them; each IDataTable
// call opens a pooled connection and runs one statement. Table and column names come only from the
// declaration (a query naming anything else is refused), and every value is a parameter.
// Int is stored as INTEGER (long), Text as TEXT, Timestamp as UTC ISO-8601 text, so ordering and
// LessThan compare them correctly. Ids are AUTOINCREMENT: a purged row's id is never given again.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace NorreRo.Plugin.Host;

public sealed class SqliteData : IDataBuilder, IPluginData
{
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>The SQL function behind <see cref="DataOp.Like"/>.</summary>
    private const string ContainsFunction = "host_contains";

    private readonly string _connectionString;
    private readonly Dictionary<string, TableDef> _tables = new(StringComparer.Ordinal);

    public SqliteData(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            // Seconds a command may take, including waiting while another connection writes.
            DefaultTimeout = 30,
        }.ToString();
    }

    public void Table(string name, Action<IDataTableBuilder> define)
    {
        if (_tables.ContainsKey(CheckName(name)))
        {
            throw new InvalidOperationException($"Table '{name}' is declared twice.");
        }
        var table = new TableDef(name);
        define(table);
        _tables[name] = table;
    }

    public IDataTable Table(string name) =>
        _tables.TryGetValue(name, out var table)
            ? new SqliteTable(this, table)
            : throw new ArgumentException($"Table '{name}' is not declared.", nameof(name));

    /// <summary>Creates the declared tables and indexes that are missing.</summary>
    public void EnsureSchema()
    {
        using var connection = Open();
        Execute(connection, "PRAGMA journal_mode=WAL");
        foreach (var table in _tables.Values)
        {
            var columns = table.Columns.Select(ColumnSql);
            Execute(connection, $"CREATE TABLE IF NOT EXISTS {Quote(table.Name)} (id INTEGER PRIMARY KEY AUTOINCREMENT, {string.Join(", ", columns)})");

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM pragma_table_info(@table)";
                command.Parameters.AddWithValue("@table", table.Name);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    existing.Add(reader.GetString(0));
                }
            }
            foreach (var column in table.Columns.Where(c => !existing.Contains(c.Name)))
            {
                Execute(connection, $"ALTER TABLE {Quote(table.Name)} ADD COLUMN {ColumnSql(column)}");
            }

            foreach (var (unique, names) in table.Indexes)
            {
                var cols = names.Select(n => table.Column(n).Name).ToList();
                var index = $"{(unique ? "ux" : "ix")}_{table.Name}_{string.Join("_", cols)}";
                Execute(connection, $"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Quote(index)} ON {Quote(table.Name)} ({string.Join(", ", cols.Select(Quote))})");
            }
        }
    }

    // ------------------------------------------------------ connections and SQL text

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        AddFunctions(connection);
        return connection;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        AddFunctions(connection);
        return connection;
    }

    /// <summary>
    /// Like: a substring match that ignores case for every letter (umlauts too); % and _ in the
    /// needle are plain characters.
    /// </summary>
    private static void AddFunctions(SqliteConnection connection) =>
        connection.CreateFunction(ContainsFunction, (string? value, string? needle) =>
            value is not null && needle is not null &&
            CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, needle, CompareOptions.IgnoreCase) >= 0,
            isDeterministic: true);

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static string ColumnSql(Column c)
    {
        var sql = Quote(c.Name) + (c.Type == ColumnType.Int ? " INTEGER" : " TEXT");
        if (c.NotNull)
        {
            sql += " NOT NULL";
        }
        if (c.Default is { } d)
        {
            sql += " DEFAULT " + (c.Type == ColumnType.Int
                ? long.Parse(d, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                : "'" + d.Replace("'", "''") + "'");
        }
        return sql;
    }

    private static string Quote(string name) => "\"" + name + "\"";

    private static string CheckName(string name) =>
        Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$")
            ? name
            : throw new ArgumentException($"'{name}' is not a valid table or column name.", nameof(name));

    private static string Param(SqliteCommand command, object? value)
    {
        var name = "@p" + command.Parameters.Count.ToString(CultureInfo.InvariantCulture);
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return name;
    }

    // ------------------------------------------------------ the declaration

    private enum ColumnType
    {
        Int,
        Text,
        Timestamp,
    }

    private sealed record Column(string Name, ColumnType Type, bool NotNull = false, string? Default = null)
    {
        /// <summary>A value from the plug-in as it is stored: long, string, ISO text or null.</summary>
        public object? ToDb(object? value) => (Type, value) switch
        {
            (_, null) => null,
            (ColumnType.Int, long l) => l,
            (ColumnType.Int, bool b) => b ? 1L : 0L,
            (ColumnType.Int, int or short or byte or sbyte or ushort or uint or Enum) => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            (ColumnType.Text, string s) => s,
            (ColumnType.Timestamp, DateTime t) =>
                (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t).ToString(TimeFormat, CultureInfo.InvariantCulture),
            _ => throw new ArgumentException($"Column '{Name}' ({Type}) cannot hold a {value!.GetType().Name}."),
        };

        public object? Read(SqliteDataReader reader, int i) =>
            reader.IsDBNull(i) ? null : Type switch
            {
                ColumnType.Int => reader.GetInt64(i),
                ColumnType.Text => reader.GetString(i),
                _ => DateTime.ParseExact(reader.GetString(i), TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            };
    }

    private sealed class TableDef(string name) : IDataTableBuilder
    {
        private static readonly Column Id = new("id", ColumnType.Int);
        private readonly Dictionary<string, Column> _byName = new(StringComparer.Ordinal);

        public string Name { get; } = name;
        public List<Column> Columns { get; } = [];
        public List<(bool Unique, string[] Columns)> Indexes { get; } = [];

        /// <summary>A declared column, or <c>id</c>; anything else is refused.</summary>
        public Column Column(string name) =>
            name == "id" ? Id
            : _byName.TryGetValue(name, out var column) ? column
            : throw new ArgumentException($"Table '{Name}' has no column '{name}'.", nameof(name));

        /// <summary>A declared column that may be written (not <c>id</c>).</summary>
        public Column Writable(string name) =>
            name != "id" ? Column(name) : throw new ArgumentException($"Column 'id' of '{Name}' cannot be written.", nameof(name));

        public IDataTableBuilder Int(string name, bool notNull = false, string? defaultValue = null) =>
            Add(new Column(name, ColumnType.Int, notNull, defaultValue));

        public IDataTableBuilder Text(string name, bool notNull = false, string? defaultValue = null) =>
            Add(new Column(name, ColumnType.Text, notNull, defaultValue));

        public IDataTableBuilder Timestamp(string name) => Add(new Column(name, ColumnType.Timestamp));

        public IDataTableBuilder Index(params string[] columns)
        {
            Indexes.Add((false, columns));
            return this;
        }

        public IDataTableBuilder UniqueIndex(params string[] columns)
        {
            Indexes.Add((true, columns));
            return this;
        }

        private TableDef Add(Column column)
        {
            if (column.Name == "id" || !_byName.TryAdd(CheckName(column.Name), column))
            {
                throw new InvalidOperationException($"Column '{column.Name}' of '{Name}' is declared twice.");
            }
            Columns.Add(column);
            return this;
        }
    }

    // ------------------------------------------------------ one table

    private sealed class SqliteTable(SqliteData data, TableDef table) : IDataTable
    {
        private readonly string _name = Quote(table.Name);
        private readonly string _select = "SELECT id, " + string.Join(", ", table.Columns.Select(c => Quote(c.Name))) + " FROM " + Quote(table.Name);

        public async Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default) =>
            await ReadAsync(query, firstOnly: false, ct);

        public async Task<DataRow?> GetAsync(long id, CancellationToken ct = default) =>
            (await ReadAsync(DataQuery.Everything.Eq("id", id), firstOnly: true, ct)).FirstOrDefault();

        public async Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default) =>
            (await ReadAsync(query, firstOnly: true, ct)).FirstOrDefault();

        public async Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
        {
            await using var connection = await data.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            var columns = values.Keys.Select(k => table.Writable(k)).ToList();
            var parameters = columns.Select(c => Param(command, c.ToDb(values[c.Name]))).ToList();
            command.CommandText = columns.Count == 0
                ? $"INSERT INTO {_name} DEFAULT VALUES RETURNING id"
                : $"INSERT INTO {_name} ({string.Join(", ", columns.Select(c => Quote(c.Name)))}) VALUES ({string.Join(", ", parameters)}) RETURNING id";
            return (long)(await command.ExecuteScalarAsync(ct))!;
        }

        public Task UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default) =>
            UpdateWhereAsync(DataQuery.Everything.Eq("id", id), values, ct);

        /// <summary>Updates every row the query's filters match (its order and page are not used).</summary>
        public async Task UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
        {
            if (values.Count == 0)
            {
                return;
            }
            await using var connection = await data.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            var set = Set(command, values);
            command.CommandText = $"UPDATE {_name} SET {set}{Where(command, query)}";
            await command.ExecuteNonQueryAsync(ct);
        }

        public Task DeleteAsync(long id, CancellationToken ct = default) =>
            DeleteWhereAsync(DataQuery.Everything.Eq("id", id), ct);

        /// <summary>Deletes every row the query's filters match (its order and page are not used).</summary>
        public async Task DeleteWhereAsync(DataQuery query, CancellationToken ct = default)
        {
            await using var connection = await data.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM {_name}{Where(command, query)}";
            await command.ExecuteNonQueryAsync(ct);
        }

        /// <summary>Counts the rows the query's filters match (its order and page are not used).</summary>
        public async Task<long> CountAsync(DataQuery query, CancellationToken ct = default)
        {
            await using var connection = await data.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM {_name}{Where(command, query)}";
            return (long)(await command.ExecuteScalarAsync(ct))!;
        }

        /// <summary>A null counter counts as 0, so a column without a default can still be counted up.</summary>
        public async Task<long?> IncrementAsync(long id, string column, long by, IReadOnlyDictionary<string, object?>? alsoSet = null, CancellationToken ct = default)
        {
            var counter = table.Writable(column);
            if (counter.Type != ColumnType.Int || (alsoSet?.ContainsKey(column) ?? false))
            {
                throw new ArgumentException($"'{column}' is not an Int column of '{table.Name}' or is also set.", nameof(column));
            }
            await using var connection = await data.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            var c = Quote(counter.Name);
            var set = $"{c} = COALESCE({c}, 0) + {Param(command, by)}";
            if (alsoSet is { Count: > 0 })
            {
                set += ", " + Set(command, alsoSet);
            }
            command.CommandText = $"UPDATE {_name} SET {set} WHERE id = {Param(command, id)} RETURNING {c}";
            return await command.ExecuteScalarAsync(ct) is long value ? value : null;
        }

        private async Task<IReadOnlyList<DataRow>> ReadAsync(DataQuery query, bool firstOnly, CancellationToken ct)
        {
            await using var connection = await data.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            var sql = _select + Where(command, query);

            var order = query.Order.Select(o => Quote(table.Column(o.Column).Name) + (o.Descending ? " DESC" : "")).ToList();
            if (!query.Order.Any(o => o.Column == "id"))
            {
                order.Add("id");
            }
            sql += " ORDER BY " + string.Join(", ", order);

            var offset = (long)(query.PageIndex ?? 0) * (query.PageSize ?? 0);
            if (firstOnly)
            {
                sql += $" LIMIT 1 OFFSET {Param(command, offset)}";
            }
            else if (query.PageSize is { } size)
            {
                sql += $" LIMIT {Param(command, size)} OFFSET {Param(command, offset)}";
            }
            command.CommandText = sql;

            var rows = new List<DataRow>();
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var values = new Dictionary<string, object?>(table.Columns.Count, StringComparer.Ordinal);
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    values[table.Columns[i].Name] = table.Columns[i].Read(reader, i + 1);
                }
                rows.Add(new DataRow(reader.GetInt64(0), values));
            }
            return rows;
        }

        private string Set(SqliteCommand command, IReadOnlyDictionary<string, object?> values) =>
            string.Join(", ", values.Select(v =>
            {
                var column = table.Writable(v.Key);
                return $"{Quote(column.Name)} = {Param(command, column.ToDb(v.Value))}";
            }));

        /// <summary>The filters AND-ed, each AnyOf group OR-ed inside; "" without any.</summary>
        private string Where(SqliteCommand command, DataQuery query)
        {
            var parts = query.Filters.Select(f => Condition(command, f)).ToList();
            foreach (var group in query.AnyOf)
            {
                parts.Add(group.Count == 0 ? "0" : "(" + string.Join(" OR ", group.Select(f => Condition(command, f))) + ")");
            }
            return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts);
        }

        private string Condition(SqliteCommand command, DataFilter filter)
        {
            var column = table.Column(filter.Column);
            var c = Quote(column.Name);
            switch (filter.Op)
            {
                case DataOp.Eq when filter.Value is null:
                case DataOp.IsNull:
                    return c + " IS NULL";
                case DataOp.IsNotNull:
                    return c + " IS NOT NULL";
                case DataOp.Eq:
                    return $"{c} = {Param(command, column.ToDb(filter.Value))}";
                case DataOp.LessThan:
                    return $"{c} < {Param(command, column.ToDb(filter.Value))}";
                case DataOp.Like:
                    return $"{ContainsFunction}({c}, {Param(command, Convert.ToString(filter.Value, CultureInfo.InvariantCulture))})";
                case DataOp.In:
                    if (filter.Value is not IEnumerable list || filter.Value is string)
                    {
                        throw new ArgumentException($"In on '{filter.Column}' needs a list of values.");
                    }
                    var items = list.Cast<object?>().Select(v => Param(command, column.ToDb(v))).ToList();
                    return items.Count == 0 ? "0" : $"{c} IN ({string.Join(", ", items)})";
                default:
                    throw new ArgumentOutOfRangeException(nameof(filter), filter.Op, "Unknown DataOp.");
            }
        }
    }
}
