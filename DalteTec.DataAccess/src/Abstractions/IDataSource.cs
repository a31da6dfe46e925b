namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Provides access to a data source (Excel file, database, Google Sheets, etc.).
/// </summary>
/// <remarks>
/// Implementations of this interface abstract away the differences between
/// various data source types so that DalteTec components can work with
/// data from any supported source using a unified API.
/// </remarks>
public interface IDataSource : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Gets the display name of this data source instance.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets a value indicating whether the data source is currently connected.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Connects to the data source.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the connection attempt.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnects from the data source.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the disconnection attempt.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the names of all tables/sheets/worksheets in this data source.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that returns a list of table names.</returns>
    Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the column names for a specific table/sheet.
    /// </summary>
    /// <param name="tableName">The name of the table/sheet.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that returns a list of column names.</returns>
    Task<IReadOnlyList<string>> GetColumnsAsync(string tableName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads all records from a table/sheet.
    /// </summary>
    /// <param name="tableName">The name of the table/sheet.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that returns all records from the table.</returns>
    Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads records from a table/sheet with selected columns only.
    /// </summary>
    /// <param name="tableName">The name of the table/sheet.</param>
    /// <param name="columns">The columns to include.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that returns records with only the specified columns.</returns>
    Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, IEnumerable<string> columns, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the total number of records in a table/sheet.
    /// </summary>
    /// <param name="tableName">The name of the table/sheet.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A task that returns the record count.</returns>
    Task<int> GetRecordCountAsync(string tableName, CancellationToken cancellationToken = default);
}
