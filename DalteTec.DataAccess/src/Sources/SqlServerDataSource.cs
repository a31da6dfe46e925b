/*
 * Reads SQL Server tables and views through Dapper and turns each result row into a DataRecord. A
 * single SqlConnection is kept in a field. ConnectAsync opens it, each query method first checks
 * through EnsureConnected that it is open, and DisconnectAsync or either Dispose method releases
 * it. Table and column names go into the SQL text only after bracket quoting, while the column
 * lookup passes the table name as a parameter. Record reads, the row count, and the custom and
 * test queries all run with the configured command timeout.
 */
using System.Data;
using Dapper;
using DalteTec.DataAccess.Abstractions;
using Microsoft.Data.SqlClient;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// SQL Server data source implementation.
/// </summary>
public sealed class SqlServerDataSource : IDataSource
{
    /// <summary>
    /// A new SqlConnection is built from this string on every ConnectAsync call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Passed in seconds as commandTimeout for record reads, counts and the custom and test
    /// queries. It is 30 when the source is built from a bare connection string.
    /// </summary>
    private readonly int _commandTimeout;
    /// <summary>
    /// Null before the first connect and after disconnect or dispose. It can hold an unopened
    /// connection if OpenAsync threw, and IsConnected then reports false.
    /// </summary>
    private SqlConnection? _connection;
    /// <summary>
    /// Guards both Dispose methods so that repeated calls do nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Gets the display name of the data source.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a value indicating whether the data source is connected.
    /// </summary>
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerDataSource"/> class.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <param name="displayName">The display name.</param>
    public SqlServerDataSource(string connectionString, string? displayName = null)
    {
        // A null connection string is rejected here rather than later at connect time.
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        Name = displayName ?? "SQL Server";
        _commandTimeout = 30;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerDataSource"/> class from settings.
    /// </summary>
    /// <param name="settings">The database connection settings.</param>
    public SqlServerDataSource(DatabaseConnectionSettings settings)
    {
        // DatabaseConnectionSettings accepts several database types, so the SQL Server type is
        // checked here.
        if (settings.Type != DataSourceType.SqlServer)
        {
            throw new ArgumentException("Settings must be for SQL Server type.", nameof(settings));
        }

        _connectionString = settings.ConnectionString;
        Name = settings.DisplayName ?? "SQL Server";
        _commandTimeout = settings.CommandTimeoutSeconds;
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Any earlier connection is released first, so calling ConnectAsync twice replaces the old
        // connection instead of leaving it open.
        await DisconnectAsync(cancellationToken);
        _connection = new SqlConnection(_connectionString);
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
    public async Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // 'BASE TABLE' sorts before 'VIEW', so tables come first and then views, each in
        // alphabetical order. Names are returned without their schema, so a name used in two
        // schemas appears twice.
        const string sql = """
            SELECT TABLE_NAME
            FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_TYPE IN ('BASE TABLE', 'VIEW')
            ORDER BY TABLE_TYPE, TABLE_NAME
            """;

        var tables = await _connection!.QueryAsync<string>(
            new CommandDefinition(sql, cancellationToken: cancellationToken));
        return tables.ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetColumnsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // The table name is bound as a parameter. There is no schema filter, so the columns of
        // every table with that name, in any schema, are returned together.
        const string sql = """
            SELECT COLUMN_NAME
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME = @TableName
            ORDER BY ORDINAL_POSITION
            """;

        var columns = await _connection!.QueryAsync<string>(
            new CommandDefinition(sql, new { TableName = tableName }, cancellationToken: cancellationToken));
        return columns.ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // QuoteIdentifier wraps the whole name, so "dbo.Orders" is read as one identifier named
        // dbo.Orders, not as schema dbo and table Orders.
        var sql = $"SELECT * FROM {QuoteIdentifier(tableName)}";
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, IEnumerable<string> columns, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Each requested column is quoted on its own, and the resulting records hold only those
        // columns.
        var columnList = string.Join(", ", columns.Select(c => QuoteIdentifier(c)));
        var sql = $"SELECT {columnList} FROM {QuoteIdentifier(tableName)}";
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<int> GetRecordCountAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var sql = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
        return await _connection!.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken));
    }

    private async Task<IReadOnlyList<DataRecord>> ExecuteQueryAsync(string sql, CancellationToken cancellationToken)
    {
        // These queries and the count use the configured timeout. The metadata queries run with
        // the provider default.
        var results = await _connection!.QueryAsync(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken));

        var records = new List<DataRecord>();
        foreach (var row in results)
        {
            // Dapper's untyped rows implement IDictionary<string, object>. DataRecord copies each
            // row into its own case-insensitive dictionary.
            var dict = (IDictionary<string, object>)row;
            records.Add(new DataRecord(dict));
        }

        return records;
    }

    /// <summary>
    /// Executes a test query and returns sample data.
    /// </summary>
    /// <param name="sql">The SQL query to test.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Tuple of (columns, row count).</returns>
    public async Task<(IReadOnlyList<string> Columns, int RowCount)> TestQueryAsync(string sql, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // All rows are loaded into a list so they can be counted. Column names come from the first
        // row only, so an empty result gives no columns and a count of 0.
        var results = (await _connection!.QueryAsync(
            new CommandDefinition(sql, commandTimeout: _commandTimeout, cancellationToken: cancellationToken))).ToList();

        var columns = new List<string>();
        if (results.Count > 0)
        {
            var firstRow = (IDictionary<string, object>)results[0];
            columns.AddRange(firstRow.Keys);
        }

        return (columns, results.Count);
    }

    /// <summary>
    /// Executes a custom query and returns records.
    /// </summary>
    /// <param name="sql">The SQL query.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The query results.</returns>
    public async Task<IReadOnlyList<DataRecord>> ExecuteCustomQueryAsync(string sql, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The SQL text is run exactly as given, with the configured timeout.
        return await ExecuteQueryAsync(sql, cancellationToken);
    }

    private static string QuoteIdentifier(string identifier)
    {
        // Closing brackets are doubled, so "a]b" becomes "[a]]b]", and a null name becomes "[]".
        return "[" + (identifier ?? string.Empty).Replace("]", "]]") + "]";
    }

    private void EnsureConnected()
    {
        // This covers both a source that was never connected and one whose connection exists but
        // is not open.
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
            // Disposing the SqlConnection also closes it, so no separate close call is made here.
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
            // Unlike DisconnectAsync, this path disposes the connection without an explicit close.
            // In both cases _connection is cleared afterwards.
            if (_connection is not null)
            {
                await _connection.DisposeAsync();
                _connection = null;
            }

            _disposed = true;
        }
    }
}
