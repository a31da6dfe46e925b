/*
 * Reads tables from a Microsoft Access file over OLE DB, with Dapper running the SQL. ConnectAsync
 * opens one OleDbConnection that every read method then shares. Each read first calls
 * EnsureConnected, so ConnectAsync must come before any of them, and DisconnectAsync or disposal
 * releases the connection. Table and column lists come from the provider's schema tables. Record
 * reads build SELECT text with bracket-quoted names and turn Dapper's dynamic rows into DataRecord
 * objects through ExecuteQueryAsync, using the command timeout fixed at construction.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Dapper;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// Microsoft Access data source using Dapper.
/// </summary>
public sealed class AccessDataSource : IDataSource
{
    /// <summary>
    /// Built once in the constructor and reused by every ConnectAsync call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Seconds passed to Dapper as commandTimeout on every command: 30 for the file-path
    /// constructor, otherwise taken from the settings.
    /// </summary>
    private readonly int _commandTimeout;
    /// <summary>
    /// Null before ConnectAsync and after DisconnectAsync or disposal; EnsureConnected treats null,
    /// or any state other than Open, as not connected.
    /// </summary>
    private OleDbConnection? _connection;
    private bool _disposed;

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    /// <summary>
    /// Creates a new AccessDataSource.
    /// </summary>
    public AccessDataSource(string filePath, string? displayName = null)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        // The builder quotes the path, so a path containing ';' or '=' stays one value.
        _connectionString = new DbConnectionStringBuilder { ["Provider"] = "Microsoft.ACE.OLEDB.12.0", ["Data Source"] = filePath }.ConnectionString;
        // Without a display name, the file name part of the path is used, so the folder part is
        // dropped.
        Name = displayName ?? Path.GetFileName(filePath);
        _commandTimeout = 30;
    }

    /// <summary>
    /// Creates a new AccessDataSource from settings.
    /// </summary>
    public AccessDataSource(DatabaseConnectionSettings settings)
    {
        // Only Access settings are accepted, and their connection string is then used exactly as
        // given, with no provider added.
        if (settings.Type != DataSourceType.Access)
        {
            throw new ArgumentException("Settings must be for Access type.", nameof(settings));
        }

        _connectionString = settings.ConnectionString;
        Name = settings.DisplayName ?? "Access Database";
        _commandTimeout = settings.CommandTimeoutSeconds;
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A second ConnectAsync call closes and disposes the connection it held before.
        await DisconnectAsync(cancellationToken);
        // A fresh connection object is made on each connect because DisconnectAsync just above
        // disposed the old one.
        _connection = new OleDbConnection(_connectionString);
        await _connection.OpenAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is not null)
        {
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The Tables schema also lists views and system tables, so rows are filtered by TABLE_TYPE
        // and by name below.
        var schema = _connection!.GetSchema("Tables");
        var tables = new List<string>();

        foreach (DataRow row in schema.Rows)
        {
            var tableType = row["TABLE_TYPE"]?.ToString();
            if (tableType == "TABLE")
            {
                var tableName = row["TABLE_NAME"]?.ToString();
                // Names starting with MSys are Access's own system tables and are left out; the
                // kept names are sorted with the default string comparer.
                if (!string.IsNullOrEmpty(tableName) && !tableName.StartsWith("MSys"))
                {
                    tables.Add(tableName);
                }
            }
        }

        return Task.FromResult<IReadOnlyList<string>>(tables.OrderBy(t => t).ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetColumnsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The restriction array follows the OLE DB order of catalog, schema, table and column, so
        // only the table slot is set and the null slots match anything.
        var schema = _connection!.GetSchema("Columns", new[] { null, null, tableName, null });
        var columns = new List<(string Name, int Ordinal)>();

        foreach (DataRow row in schema.Rows)
        {
            var columnName = row["COLUMN_NAME"]?.ToString();
            // The list is sorted by this ordinal below, so it follows the table's column order
            // whatever order the schema rows come in; for example, ordinals 3, 1, 2 come out as 1,
            // 2, 3.
            var ordinal = Convert.ToInt32(row["ORDINAL_POSITION"]);
            if (!string.IsNullOrEmpty(columnName))
            {
                columns.Add((columnName, ordinal));
            }
        }

        return Task.FromResult<IReadOnlyList<string>>(
            columns.OrderBy(c => c.Ordinal).Select(c => c.Name).ToList());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The table name is an identifier, so it cannot be a Dapper parameter; bracket quoting
        // lets names with spaces work.
        var sql = $"SELECT * FROM {QuoteIdentifier(tableName)}";
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        IEnumerable<string> columns,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Each requested column is quoted the same way and joined in the order given.
        var columnList = string.Join(", ", columns.Select(c => QuoteIdentifier(c)));
        var sql = $"SELECT {columnList} FROM {QuoteIdentifier(tableName)}";
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<int> GetRecordCountAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var sql = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
        // Dapper converts the COUNT(*) scalar to int.
        return await _connection!.ExecuteScalarAsync<int>(new CommandDefinition(
            sql,
            commandTimeout: _commandTimeout,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Executes a raw SQL query and returns dynamic results.
    /// </summary>
    private async Task<IReadOnlyList<DataRecord>> ExecuteQueryAsync(string sql, CancellationToken cancellationToken)
    {
        // Without a type argument, Dapper returns dynamic rows that implement IDictionary<string,
        // object?>, which is what makes the cast below valid; the keys are the result's column
        // names.
        var results = await _connection!.QueryAsync(new CommandDefinition(
            sql,
            commandTimeout: _commandTimeout,
            cancellationToken: cancellationToken));

        var records = new List<DataRecord>();
        foreach (var row in results)
        {
            var dict = (IDictionary<string, object?>)row;
            records.Add(new DataRecord(dict));
        }

        return records;
    }

    /// <summary>
    /// Executes a query and returns its column names and record count.
    /// </summary>
    public async Task<(IReadOnlyList<string> Columns, int RecordCount)> TestQueryAsync(
        string sql,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Every row is materialised, and ToList below provides the count.
        var results = await _connection!.QueryAsync(new CommandDefinition(
            sql,
            commandTimeout: _commandTimeout,
            cancellationToken: cancellationToken));

        var resultList = results.ToList();
        var columns = new List<string>();

        // Column names come from the first row's keys, so a query returning no rows reports no
        // columns and a count of 0.
        if (resultList.Count > 0)
        {
            var first = (IDictionary<string, object?>)resultList[0];
            columns.AddRange(first.Keys);
        }

        return (columns, resultList.Count);
    }

    /// <summary>
    /// Executes a custom SQL query.
    /// </summary>
    public async Task<IReadOnlyList<DataRecord>> ExecuteCustomQueryAsync(
        string sql,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The SQL text runs exactly as given, with no quoting or parameters added.
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    private static string QuoteIdentifier(string? name)
    {
        // Wraps the name in brackets and doubles any ']', so a]b becomes [a]]b] and null becomes
        // [].
        return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }

    private void EnsureConnected()
    {
        if (_connection?.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("Data source is not connected. Call ConnectAsync first.");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag makes repeated Dispose or DisposeAsync calls do nothing.
        if (!_disposed)
        {
            _connection?.Dispose();
            _connection = null;
            _disposed = true;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            if (_connection is not null)
            {
                // Disposing a DbConnection also closes it, so this path needs no CloseAsync.
                await _connection.DisposeAsync();
                _connection = null;
            }
            _disposed = true;
        }
    }
}
