/*
 * Reads table lists, column lists and rows from a MySQL database over the single connection held
 * in _connection. ConnectAsync opens that connection, and each public query method calls
 * EnsureConnected first and throws if the connection is not open. Schema queries read
 * information_schema for the current database. Record reads build SELECT text with backtick-quoted
 * names and hand it to ExecuteQueryAsync, which wraps each Dapper dynamic row in a DataRecord.
 * DisconnectAsync or either Dispose method releases the connection.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using DalteTec.DataAccess.Abstractions;
using MySqlConnector;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// Data source implementation for MySQL databases using MySqlConnector.
/// </summary>
public sealed class MySqlDataSource : IDataSource
{
    private readonly string _connectionString;
    /// <summary>
    /// Seconds allowed per command, passed to Dapper for record reads, counts and test or custom
    /// queries; it is 30 when the source is built from a bare connection string.
    /// </summary>
    private readonly int _commandTimeout;
    /// <summary>
    /// Null until ConnectAsync succeeds and again after DisconnectAsync or disposal; query methods
    /// dereference it only after EnsureConnected has found it open.
    /// </summary>
    private MySqlConnection? _connection;
    private bool _disposed;

    public string Name { get; }
    /// <summary>
    /// True only when a connection exists and its state is Open, the same test EnsureConnected
    /// applies.
    /// </summary>
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public MySqlDataSource(string connectionString, string? displayName = null)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        // The display name falls back to "MySQL" when none is given.
        Name = displayName ?? "MySQL";
        _commandTimeout = 30;
    }

    public MySqlDataSource(DatabaseConnectionSettings settings)
    {
        // Rejects settings made for another source type, so this class never opens a connection
        // string meant for a different provider.
        if (settings.Type != DataSourceType.MySql)
        {
            throw new ArgumentException("Settings must be for MySQL type.", nameof(settings));
        }

        _connectionString = settings.ConnectionString;
        Name = settings.DisplayName ?? "MySQL";
        _commandTimeout = settings.CommandTimeoutSeconds;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A fresh connection is created on each call, so the source can be reconnected after
        // DisconnectAsync has cleared it; an earlier open connection is closed first.
        await DisconnectAsync(cancellationToken);
        _connection = new MySqlConnection(_connectionString);
        await _connection.OpenAsync(cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is not null)
        {
            // Closes and disposes the connection, then clears the field, so IsConnected turns
            // false and a later ConnectAsync starts from scratch; with no connection the call does
            // nothing.
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    public async Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Lists the base tables and views of the database the connection has selected; sorting by
        // table_type first puts every 'BASE TABLE' row before every 'VIEW' row, each group
        // alphabetical, so orders, users, v_sales come out in that order.
        var sql = """
            SELECT table_name
            FROM information_schema.tables
            WHERE table_schema = DATABASE()
              AND table_type IN ('BASE TABLE', 'VIEW')
            ORDER BY table_type, table_name
            """;

        var tables = await _connection!.QueryAsync<string>(
            new CommandDefinition(sql, cancellationToken: cancellationToken));

        return tables.ToList();
    }

    public async Task<IReadOnlyList<string>> GetColumnsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The table name is bound as the @TableName parameter instead of being spliced into the
        // text; ordinal_position keeps columns in their defined order, and an unknown table yields
        // an empty list.
        var sql = """
            SELECT column_name
            FROM information_schema.columns
            WHERE table_schema = DATABASE()
              AND table_name = @TableName
            ORDER BY ordinal_position
            """;

        var columns = await _connection!.QueryAsync<string>(
            new CommandDefinition(sql, new { TableName = tableName }, cancellationToken: cancellationToken));

        return columns.ToList();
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

        // Each requested column is quoted on its own and the results are joined with commas, so id
        // and na`me become `id`, `na``me`.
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
        // Wraps the name in backticks and doubles any backtick inside it, so my`tbl becomes
        // `my``tbl` and is read as one identifier.
        return $"`{identifier?.Replace("`", "``")}`";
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
        if (!_disposed)
        {
            // Shares the _disposed flag with Dispose, so whichever runs first releases the
            // connection and the other does nothing.
            if (_connection is not null)
            {
                await _connection.DisposeAsync();
                _connection = null;
            }
            _disposed = true;
        }
    }
}
