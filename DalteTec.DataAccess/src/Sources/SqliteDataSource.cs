/*
 * Wraps one Microsoft.Data.Sqlite connection to list a database's tables and views, read their
 * column names, count rows and read rows as DataRecord lists. ConnectAsync opens the connection
 * kept in _connection. Every query method calls EnsureConnected before running its SQL through
 * Dapper, so ConnectAsync must come first. ExecuteQueryAsync is the common path that turns Dapper
 * rows into DataRecords. DisconnectAsync releases the connection but permits reconnecting; Dispose
 * and DisposeAsync set _disposed so that later calls do nothing.
 */
using System.Data;
using Dapper;
using DalteTec.DataAccess.Abstractions;
using Microsoft.Data.Sqlite;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// SQLite data source implementation using Microsoft.Data.Sqlite.
/// </summary>
public sealed class SqliteDataSource : IDataSource
{
    /// <summary>
    /// Built from a file path by the first constructor, or taken unchanged from settings.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Command timeout in seconds for the Dapper calls that pass it: 30 for the file-path
    /// constructor.
    /// </summary>
    private readonly int _commandTimeout;
    /// <summary>
    /// Null until ConnectAsync and again after DisconnectAsync or disposal.
    /// </summary>
    private SqliteConnection? _connection;
    private bool _disposed;

    /// <summary>
    /// Gets the display name of this data source.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a value indicating whether the data source is connected.
    /// </summary>
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteDataSource"/> class.
    /// </summary>
    /// <param name="filePath">Path to the SQLite database file.</param>
    /// <param name="displayName">Optional display name.</param>
    public SqliteDataSource(string filePath, string? displayName = null)
    {
        // A null path fails here, before the builder below receives it.
        ArgumentNullException.ThrowIfNull(filePath);
        // The builder quotes the path, so a path containing ';' or '=' stays one value.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ConnectionString;
        // With no display name the file name is used, so a path such as data/app.db shows as
        // app.db.
        Name = displayName ?? Path.GetFileName(filePath);
        _commandTimeout = 30;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteDataSource"/> class with settings.
    /// </summary>
    /// <param name="settings">Database connection settings.</param>
    public SqliteDataSource(DatabaseConnectionSettings settings)
    {
        // Settings for any other source type are rejected before any field is set.
        if (settings.Type != DataSourceType.Sqlite)
        {
            throw new ArgumentException("Settings must be for SQLite type.", nameof(settings));
        }

        _connectionString = settings.ConnectionString;
        Name = settings.DisplayName ?? "SQLite";
        _commandTimeout = settings.CommandTimeoutSeconds;
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Each call makes a new connection after closing and disposing any earlier one.
        await DisconnectAsync(cancellationToken);
        _connection = new SqliteConnection(_connectionString);
        // A failed open leaves a connection in _connection that is not open; IsConnected reports
        // false, and a later ConnectAsync disposes it first.
        await _connection.OpenAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is not null)
        {
            // Clearing the field afterwards makes EnsureConnected reject queries; _disposed stays
            // false, so ConnectAsync may be called again.
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // sqlite_master lists schema objects. The LIKE filter leaves out SQLite's internal sqlite_
        // tables, and ordering by type puts tables before views.
        const string sql = """
            SELECT name FROM sqlite_master
            WHERE type IN ('table', 'view')
              AND name NOT LIKE 'sqlite_%'
            ORDER BY type, name
            """;

        // Runs synchronously and returns an already-completed task, so the token is not consulted
        // here.
        var result = _connection!.Query<string>(sql);

        return Task.FromResult<IReadOnlyList<string>>(result.ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetColumnsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var sql = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
        var result = _connection!.Query(sql);

        // The rows are dynamic, so c.name is read at run time and cast to string.
        var columns = result.Select(c => (string)c.name).ToList();
        return Task.FromResult<IReadOnlyList<string>>(columns);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The table name is inserted as a quoted identifier because identifiers cannot be bound as
        // parameters.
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
        return await _connection!.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Wraps a name in backticks and doubles any inner ones, so a`b becomes `a``b` and stays a
    /// single identifier.
    /// </summary>
    private static string QuoteIdentifier(string? name)
    {
        return "`" + name?.Replace("`", "``") + "`";
    }

    private async Task<IReadOnlyList<DataRecord>> ExecuteQueryAsync(
        string sql,
        CancellationToken cancellationToken)
    {
        // Each untyped Dapper row is cast to a name-to-value dictionary and wrapped in a
        // DataRecord, keeping the query's row order.
        var rows = await _connection!.QueryAsync(
            new CommandDefinition(
                sql,
                commandTimeout: _commandTimeout,
                cancellationToken: cancellationToken));

        var result = new List<DataRecord>();
        foreach (var row in rows)
        {
            var dict = (IDictionary<string, object?>)row;
            result.Add(new DataRecord(dict));
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<(IReadOnlyList<string> Columns, int RecordCount)> TestQueryAsync(
        string sql,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var rows = await _connection!.QueryAsync(
            new CommandDefinition(
                sql,
                commandTimeout: _commandTimeout,
                cancellationToken: cancellationToken));

        // Listing the rows gives the count but keeps the whole result in memory.
        var materializedRows = rows.ToList();
        var columns = new List<string>();

        // With no rows there is no first row to read keys from, so the column list stays empty.
        if (materializedRows.Count > 0)
        {
            var firstRow = (IDictionary<string, object?>)materializedRows[0];
            columns.AddRange(firstRow.Keys);
        }

        return (columns, materializedRows.Count);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ExecuteCustomQueryAsync(
        string sql,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    /// <summary>
    /// Guards every query method and throws both when no connection exists and when one exists but
    /// is not open.
    /// </summary>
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
        if (!_disposed)
        {
            // Disposes synchronously and clears the field; the flag makes a second Dispose or
            // DisposeAsync a no-op.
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
                // Awaits the connection's own async disposal rather than blocking on it.
                await _connection.DisposeAsync();
                _connection = null;
            }
            _disposed = true;
        }
    }
}
