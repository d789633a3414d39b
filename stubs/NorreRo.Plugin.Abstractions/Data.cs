// Stand-in for the site platform's plug-in SDK, written from the plug-in's call sites alone.
// The plug-in's tables: queries as data, rows as data; the platform runs them.
using System.Globalization;

namespace NorreRo.Plugin.Abstractions;

/// <summary>The plug-in's tables, as declared through <see cref="IDataBuilder"/>.</summary>
public interface IPluginData
{
    IDataTable Table(string name);
}

/// <summary>
/// One table. Values are given by column name: <see cref="long"/> for Int, <see cref="string"/>
/// for Text, <see cref="DateTime"/> (UTC) for Timestamp, null for none.
/// </summary>
public interface IDataTable
{
    Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default);

    /// <summary>The row with this id, or null.</summary>
    Task<DataRow?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>The first row the query finds, or null.</summary>
    Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default);

    /// <summary>Adds a row and answers its id.</summary>
    Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);

    Task UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    Task UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
    Task DeleteWhereAsync(DataQuery query, CancellationToken ct = default);
    Task<long> CountAsync(DataQuery query, CancellationToken ct = default);

    /// <summary>
    /// Adds <paramref name="by"/> to an Int column of one row in one atomic update, writing
    /// <paramref name="alsoSet"/> in the same update; answers the new value, or null without a row.
    /// </summary>
    Task<long?> IncrementAsync(long id, string column, long by, IReadOnlyDictionary<string, object?>? alsoSet = null, CancellationToken ct = default);
}

/// <summary>
/// Which rows, in which order, which page. <see cref="Filters"/> all hold; of each group in
/// <see cref="AnyOf"/> at least one holds.
/// </summary>
public sealed record DataQuery
{
    private DataQuery() { }

    /// <summary>All rows.</summary>
    public static DataQuery Everything { get; } = new();

    public IReadOnlyList<DataFilter> Filters { get; private init; } = [];
    public IReadOnlyList<IReadOnlyList<DataFilter>> AnyOf { get; private init; } = [];
    public IReadOnlyList<DataOrder> Order { get; private init; } = [];

    /// <summary>The zero-based page, of <see cref="PageSize"/> rows; null: no paging.</summary>
    public int? PageIndex { get; private init; }
    public int? PageSize { get; private init; }

    public DataQuery Eq(string column, object? value) => Where(column, DataOp.Eq, value);

    public DataQuery Where(string column, DataOp op, object? value = null) =>
        this with { Filters = [.. Filters, new DataFilter(column, op, value)] };

    /// <summary>At least one of <paramref name="filters"/> holds.</summary>
    public DataQuery Either(params DataFilter[] filters) => this with { AnyOf = [.. AnyOf, filters] };

    /// <summary>Orders by one more column, after those given before.</summary>
    public DataQuery OrderBy(string column, bool desc = false) =>
        this with { Order = [.. Order, new DataOrder(column, desc)] };

    public DataQuery Page(int index, int size) => this with { PageIndex = index, PageSize = size };
}

/// <summary>One condition on a column; <see cref="Value"/> is unused for IsNull and IsNotNull, a list for In.</summary>
public sealed record DataFilter(string Column, DataOp Op, object? Value = null);

public sealed record DataOrder(string Column, bool Descending);

public enum DataOp
{
    Eq,
    IsNull,
    IsNotNull,

    /// <summary>The column's value is one of a list.</summary>
    In,

    /// <summary>The column contains the text, ignoring case.</summary>
    Like,

    LessThan,
}

/// <summary>A row as read: its id and its values by column name (see <see cref="IDataTable"/>).</summary>
public sealed record DataRow(long Id, IReadOnlyDictionary<string, object?> Values)
{
    /// <summary>The value as a number; 0 for null or no such column.</summary>
    public long Int(string column) =>
        Values.GetValueOrDefault(column) is { } v ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;

    /// <summary>The value as text; "" for null or no such column.</summary>
    public string Text(string column) =>
        Convert.ToString(Values.GetValueOrDefault(column), CultureInfo.InvariantCulture) ?? "";

    /// <summary>The value as a point in time (UTC), or null.</summary>
    public DateTime? Timestamp(string column) => Values.GetValueOrDefault(column) as DateTime?;
}
