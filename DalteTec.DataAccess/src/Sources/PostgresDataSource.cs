/*
 * Wraps one Npgsql connection so callers can list the tables and columns of the public schema,
 * count rows and read rows as DataRecord lists. ConnectAsync opens the shared connection kept in
 * _connection. Every query method first calls EnsureConnected and then runs its SQL through Dapper
 * on that connection, so ConnectAsync must succeed before any query. Row-returning queries go
 * through ExecuteQueryAsync, which turns each Dapper row into a DataRecord. DisconnectAsync drops
 * the connection but allows reconnecting, while Dispose and DisposeAsync mark the instance as
 * disposed.
 */
using System.Data;
using Dapper;
using DalteTec.DataAccess.Abstractions;
using Npgsql;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// PostgreSQL data source implementation using Npgsql.
/// </summary>
public sealed class PostgresDataSource : IDataSource
{
    /// <summary>
    /// Either supplied as is or taken from settings; it is never rebuilt here.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Seconds passed to Dapper as the command timeout: 30 unless the settings give another value.
    /// </summary>
    private readonly int _commandTimeout;
    /// <summary>
    /// Null before the first ConnectAsync and after DisconnectAsync or disposal; the null-forgiving
    /// uses below rely on EnsureConnected having seen it open.
    /// </summary>
    private NpgsqlConnection? _connection;
    /// <summary>
    /// Set once by Dispose or DisposeAsync so that a second call does nothing.
    /// </summary>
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
    /// Initializes a new instance of the <see cref="PostgresDataSource"/> class.
    /// </summary>
    /// <param name="connectionString">PostgreSQL connection string.</param>
    /// <param name="displayName">Optional display name.</param>
    public PostgresDataSource(string connectionString, string? displayName = null)
    {
        // A null string fails here at construction rather than later, when the connection opens.
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        Name = displayName ?? "PostgreSQL";
        _commandTimeout = 30;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PostgresDataSource"/> class with settings.
    /// </summary>
    /// <param name="settings">Database connection settings.</param>
    public PostgresDataSource(DatabaseConnectionSettings settings)
    {
        // Settings meant for another source type are rejected before any field is set.
        if (settings.Type != DataSourceType.PostgreSql)
        {
            throw new ArgumentException("Settings must be for PostgreSQL type.", nameof(settings));
        }

        _connectionString = settings.ConnectionString;
        Name = settings.DisplayName ?? "PostgreSQL";
        _commandTimeout = settings.CommandTimeoutSeconds;
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Each call makes a new connection after closing and disposing any earlier one.
        await DisconnectAsync(cancellationToken);
        _connection = new NpgsqlConnection(_connectionString);
        // If opening throws, _connection stays set but not open, so IsConnected is false and
        // EnsureConnected throws until a later ConnectAsync or disposal releases it.
        await _connection.OpenAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is not null)
        {
            // Closing, disposing and then clearing the field makes IsConnected false and
            // EnsureConnected reject queries; _disposed is left unset so ConnectAsync can open
            // again.
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Only the public schema is listed; ordering by table_type puts every 'BASE TABLE' before
        // any 'VIEW', and each group is sorted by name.
        const string sql = """
            SELECT table_name
            FROM information_schema.tables
            WHERE table_schema = 'public'
              AND table_type IN ('BASE TABLE', 'VIEW')
            ORDER BY table_type, table_name
            """;

        var result = await _connection!.QueryAsync<string>(
            new CommandDefinition(sql, cancellationToken: cancellationToken));

        return result.ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetColumnsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The table name goes in as the @TableName parameter and is compared as a value, so an
        // unknown name gives an empty list; ordinal_position keeps the declared column order.
        const string sql = """
            SELECT column_name
            FROM information_schema.columns
            WHERE table_schema = 'public'
              AND table_name = @TableName
            ORDER BY ordinal_position
            """;

        var result = await _connection!.QueryAsync<string>(
            new CommandDefinition(sql, new { TableName = tableName }, cancellationToken: cancellationToken));

        return result.ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Table names cannot be bound as parameters, so the name is spliced in after
        // QuoteIdentifier has quoted it.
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

        // Each requested column is quoted separately, and the order given is the order selected.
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
    /// Wraps a name in double quotes and doubles any inner ones, so my"table becomes "my""table"
    /// and is read as one identifier with its case kept as written.
    /// </summary>
    private static string QuoteIdentifier(string? name)
    {
        return "\"" + name?.Replace("\"", "\"\"") + "\"";
    }

    private async Task<IReadOnlyList<DataRecord>> ExecuteQueryAsync(
        string sql,
        CancellationToken cancellationToken)
    {
        // Dapper's untyped query yields rows that can be viewed as column-name-to-value
        // dictionaries; the loop casts each one and wraps it in a DataRecord.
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

        // All rows are materialized to count them, so a large result is held in memory in full.
        var rows = await _connection!.QueryAsync(
            new CommandDefinition(
                sql,
                commandTimeout: _commandTimeout,
                cancellationToken: cancellationToken));

        var materializedRows = rows.ToList();
        var columns = new List<string>();

        // Column names come from the first row's keys, so a query that returns no rows reports no
        // columns even when it has some.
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
    /// Covers both a null connection and one that exists but is not open, such as after a failed
    /// open.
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
            // Disposes without awaiting, and after this IsConnected is false.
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
                await _connection.DisposeAsync();
                _connection = null;
            }
            _disposed = true;
        }
    }
}
