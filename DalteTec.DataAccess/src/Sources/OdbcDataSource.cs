/*
 * Reads table lists, column lists and rows through an ODBC driver over the single connection kept
 * in _connection. ConnectAsync opens that connection, and each public query method calls
 * EnsureConnected first and throws if it is not open. Table and column lists come from the
 * driver's GetSchema collections rather than from SQL, and they are filtered and sorted in memory.
 * Record reads build SELECT text with double-quoted names and pass it to ExecuteQueryAsync, which
 * wraps each Dapper dynamic row in a DataRecord. DisconnectAsync or either Dispose method releases
 * the connection.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Dapper;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// Data source implementation for ODBC connections.
/// </summary>
public sealed class OdbcDataSource : IDataSource
{
    private readonly string _connectionString;
    /// <summary>
    /// Seconds allowed per command, passed to Dapper for record reads, counts and test or custom
    /// queries; it is 30 when the source is built from a bare connection string.
    /// </summary>
    private readonly int _commandTimeout;
    /// <summary>
    /// Null until ConnectAsync succeeds and again after DisconnectAsync or disposal; query methods
    /// dereference it only after EnsureConnected has confirmed it is open.
    /// </summary>
    private OdbcConnection? _connection;
    private bool _disposed;

    public string Name { get; }
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public OdbcDataSource(string connectionString, string? displayName = null)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        // The display name falls back to "ODBC Connection" when none is given.
        Name = displayName ?? "ODBC Connection";
        _commandTimeout = 30;
    }

    public OdbcDataSource(DatabaseConnectionSettings settings)
    {
        // Rejects settings made for another source type before any connection string is stored.
        if (settings.Type != DataSourceType.Odbc)
        {
            throw new ArgumentException("Settings must be for ODBC type.", nameof(settings));
        }

        _connectionString = settings.ConnectionString;
        Name = settings.DisplayName ?? "ODBC Connection";
        _commandTimeout = settings.CommandTimeoutSeconds;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A fresh connection is created on each call, so the source can be reconnected after
        // DisconnectAsync has cleared it; an earlier open connection is closed first.
        await DisconnectAsync(cancellationToken);
        _connection = new OdbcConnection(_connectionString);
        await _connection.OpenAsync(cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is not null)
        {
            // Closes and disposes the connection, then clears the field, so IsConnected turns
            // false and ConnectAsync can build a new one; with no connection the call does
            // nothing.
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // GetSchema runs synchronously, so the whole list is built here and returned as an already
        // completed task.
        var schema = _connection!.GetSchema("Tables");
        var tables = new List<string>();

        foreach (DataRow row in schema.Rows)
        {
            var tableType = row["TABLE_TYPE"]?.ToString();
            // Keeps only rows whose TABLE_TYPE is exactly TABLE or VIEW, so any other type the
            // driver reports, such as SYSTEM TABLE, is left out; rows with an empty name are
            // skipped as well.
            if (tableType == "TABLE" || tableType == "VIEW")
            {
                var tableName = row["TABLE_NAME"]?.ToString();
                if (!string.IsNullOrEmpty(tableName))
                {
                    tables.Add(tableName);
                }
            }
        }

        // Tables and views are mixed together and sorted by name alone with the default string
        // comparer, unlike the MySQL source, which lists all tables before views.
        return Task.FromResult<IReadOnlyList<string>>(tables.OrderBy(t => t).ToList());
    }

    public Task<IReadOnlyList<string>> GetColumnsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The restriction array follows the ODBC Columns order of catalog, schema, table and
        // column, so only the third entry filters, by table name.
        var schema = _connection!.GetSchema("Columns", new[] { null, null, tableName, null });
        var columns = new List<(string Name, int Ordinal)>();

        foreach (DataRow row in schema.Rows)
        {
            var columnName = row["COLUMN_NAME"]?.ToString();
            // A DBNull ordinal becomes 0, which sorts that column ahead of numbered ones; OrderBy
            // is stable, so tied ordinals keep the order the driver returned.
            var ordinal = row["ORDINAL_POSITION"] != DBNull.Value ? Convert.ToInt32(row["ORDINAL_POSITION"]) : 0;
            if (!string.IsNullOrEmpty(columnName))
            {
                columns.Add((columnName, ordinal));
            }
        }

        return Task.FromResult<IReadOnlyList<string>>(columns.OrderBy(c => c.Ordinal).Select(c => c.Name).ToList());
    }

    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var sql = $"SELECT * FROM {QuoteIdentifier(tableName)}";
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, IEnumerable<string> columns, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Each requested column is quoted separately and the results are joined with commas, so id
        // and a"b become "id", "a""b".
        var columnList = string.Join(", ", columns.Select(c => QuoteIdentifier(c)));
        var sql = $"SELECT {columnList} FROM {QuoteIdentifier(tableName)}";
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    public async Task<int> GetRecordCountAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var sql = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
        // The single COUNT(*) value is converted to int by ExecuteScalarAsync.
        return await _connection!.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken));
    }

    private static string QuoteIdentifier(string? identifier)
    {
        // Wraps the name in double quotes and doubles any double quote inside it, so a"b becomes
        // "a""b" and is read as one identifier.
        return $"\"{identifier?.Replace("\"", "\"\"")}\"";
    }

    private async Task<IReadOnlyList<DataRecord>> ExecuteQueryAsync(string sql, CancellationToken cancellationToken)
    {
        var queryResult = await _connection!.QueryAsync(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken));

        var records = new List<DataRecord>();
        // Rows from Dapper's untyped QueryAsync can be cast to a column-name dictionary; each
        // becomes one DataRecord, in result order.
        foreach (IDictionary<string, object?> row in queryResult)
        {
            records.Add(new DataRecord(row));
        }

        return records;
    }

    public async Task<(IReadOnlyList<string> Columns, int RecordCount)> TestQueryAsync(string sql, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var queryResult = await _connection!.QueryAsync(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken));

        // The rows are materialized once, so the count and the first row come from the same
        // result.
        var materialized = queryResult.ToList();

        var columns = new List<string>();
        // Column names come from the first row's keys, so a query that returns no rows reports no
        // columns and a count of 0.
        if (materialized.Count > 0)
        {
            var firstRow = (IDictionary<string, object?>)materialized[0];
            columns.AddRange(firstRow.Keys);
        }

        return (columns, materialized.Count);
    }

    public async Task<IReadOnlyList<DataRecord>> ExecuteCustomQueryAsync(string sql, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    private void EnsureConnected()
    {
        if (_connection?.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("Data source is not connected. Call ConnectAsync first.");
        }
    }

    public void Dispose()
    {
        // The _disposed flag makes repeated calls do nothing; disposing the connection also closes
        // it.
        if (!_disposed)
        {
            _connection?.Dispose();
            _connection = null;
            _disposed = true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Shares the _disposed flag with Dispose, so whichever runs first releases the connection
        // and the other does nothing.
        if (!_disposed)
        {
            if (_connection is not null)
            {
                await _connection.DisposeAsync();
                _connection = null;
            }
            _disposed = true;
        }
    }
}
