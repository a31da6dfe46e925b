/*
 * Exposes one CSV file as a single-table data source that is read through CsvHelper. ConnectAsync
 * copies the file to a GUID-named temp file, and every read opens its own reader over that copy.
 * Reads therefore see the file as it was at connect time and hold no handle on the source. Column
 * names are read from the header row, or made up as Column1, Column2 and so on when there is none,
 * and cached in _headers until DisconnectAsync clears them. DisconnectAsync and Dispose both
 * delete the temp copy.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// CSV file data source using CsvHelper.
/// </summary>
public sealed class CsvDataSource : IDataSource
{
    private readonly string _filePath;
    private readonly CsvConfiguration _configuration;
    private bool _isConnected;
    private bool _disposed;
    /// <summary>
    /// Column names cached by GetColumnsAsync and refreshed by each record read; null until the
    /// first of those calls and again after DisconnectAsync.
    /// </summary>
    private string[]? _headers;
    /// <summary>
    /// Path of the connect-time copy that every read opens; null when not connected.
    /// </summary>
    private string? _tempFilePath;

    /// <inheritdoc />
    public string Name => Path.GetFileName(_filePath);

    /// <inheritdoc />
    public bool IsConnected => _isConnected;

    /// <summary>
    /// Creates a new CsvDataSource.
    /// </summary>
    public CsvDataSource(string filePath, char delimiter = ',', bool hasHeaderRow = true)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));

        // Setting MissingFieldFound and BadDataFound to null tells CsvHelper to ignore short rows
        // and bad fields rather than throw, and the invariant culture keeps parsing the same on
        // every machine.
        _configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = delimiter.ToString(),
            HasHeaderRecord = hasHeaderRow,
            MissingFieldFound = null,
            BadDataFound = null
        };
    }

    /// <summary>
    /// Creates a new CsvDataSource from settings.
    /// </summary>
    public CsvDataSource(FileConnectionSettings settings)
    {
        // Only CSV settings are accepted, and they supply the same delimiter and header options as
        // the other constructor.
        if (settings.Type != DataSourceType.Csv)
        {
            throw new ArgumentException("Settings must be for CSV type.", nameof(settings));
        }

        _filePath = settings.FilePath;
        _configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = settings.Delimiter.ToString(),
            HasHeaderRecord = settings.HasHeaderRow,
            MissingFieldFound = null,
            BadDataFound = null
        };
    }

    /// <inheritdoc />
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The check runs before DisconnectAsync, so a missing file leaves any existing connection
        // and temp copy in place.
        if (!File.Exists(_filePath))
        {
            throw new FileNotFoundException($"CSV file not found: {_filePath}");
        }

        // Calling ConnectAsync again first deletes the earlier temp copy.
        DisconnectAsync(cancellationToken);

        // Copy file to temp to avoid locking
        _tempFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.csv");
        // The copy is a snapshot taken at connect time, so edits to the source file later are not
        // seen until the next ConnectAsync.
        File.Copy(_filePath, _tempFilePath, overwrite: true);

        _isConnected = true;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Clearing _headers makes the next GetColumnsAsync read its names from the new copy after
        // a reconnect.
        _isConnected = false;
        _headers = null;

        if (_tempFilePath is not null && File.Exists(_tempFilePath))
        {
            try { File.Delete(_tempFilePath); } catch { /* Ignore cleanup errors */ }
            _tempFilePath = null;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        // CSV files are treated as a single "table"
        return Task.FromResult<IReadOnlyList<string>>(new[] { Name });
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetColumnsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Later calls return the cached names without opening the file again.
        if (_headers is not null)
        {
            return _headers;
        }

        using var reader = new StreamReader(_tempFilePath!, Encoding.UTF8);
        using var csv = new CsvReader(reader, _configuration);

        await csv.ReadAsync();
        // When HasHeaderRecord is false, the first row is data: the columns are named Column1,
        // Column2, ... after its fields, and the reads and counts below start at it.
        if (_configuration.HasHeaderRecord)
            csv.ReadHeader();
        // With a header row, CsvHelper fills HeaderRecord; without one, the first row's field
        // count is used, so a row a,b,c gives Column1, Column2 and Column3.
        _headers = csv.HeaderRecord ?? Enumerable.Range(1, csv.Parser.Count).Select(i => $"Column{i}").ToArray();

        return _headers;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        // tableName is passed along, but no method here uses it to choose data, since the file is
        // the only table.
        var columns = await GetColumnsAsync(tableName, cancellationToken);
        return await ReadRecordsAsync(tableName, columns, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        IEnumerable<string> columns,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Matching ignores case, and an empty filter means every column; for example, headers
        // Id,Name with the filter {"name"} keep only Name.
        var columnSet = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        var records = new List<DataRecord>();

        using var reader = new StreamReader(_tempFilePath!, Encoding.UTF8);
        using var csv = new CsvReader(reader, _configuration);

        if (_configuration.HasHeaderRecord)
        {
            await csv.ReadAsync();
            csv.ReadHeader();
        }
        // Without a header row, HeaderRecord is null, so the names come from GetColumnsAsync
        // through its own reader; this reader has consumed nothing yet, so the first row is read
        // as data.
        var headers = csv.HeaderRecord ?? (await GetColumnsAsync(tableName, cancellationToken)).ToArray();
        _headers = headers;

        while (await csv.ReadAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var record = new DataRecord();
            for (var i = 0; i < headers.Length; i++)
            {
                var header = headers[i];
                // Include all columns if no filter, otherwise only requested columns
                if (columnSet.Count == 0 || columnSet.Contains(header))
                {
                    // Fields are taken by position, so a row's i-th field is stored under the i-th
                    // header.
                    record[header] = csv.GetField(i);
                }
            }

            // Rows that match no requested column add no record, so a filter naming no existing
            // column gives an empty list.
            if (record.ColumnCount > 0)
            {
                records.Add(record);
            }
        }

        return records;
    }

    /// <summary>
    /// Reads all records, reporting progress along the way.
    /// </summary>
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsWithProgressAsync(
        string tableName,
        IProgress<(int Count, int Total)>? progress,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var records = new List<DataRecord>();

        using var reader = new StreamReader(_tempFilePath!, Encoding.UTF8);
        using var csv = new CsvReader(reader, _configuration);

        if (_configuration.HasHeaderRecord)
        {
            await csv.ReadAsync();
            csv.ReadHeader();
        }
        var headers = csv.HeaderRecord ?? (await GetColumnsAsync(tableName, cancellationToken)).ToArray();
        _headers = headers;

        // A total of -1 means the total is not yet known; the final report gives the count as both
        // values.
        progress?.Report((0, -1)); // CsvHelper doesn't easily give total count upfront

        while (await csv.ReadAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var record = new DataRecord();
            for (var i = 0; i < headers.Length; i++)
            {
                var header = headers[i];
                record[header] = csv.GetField(i);
            }

            if (record.ColumnCount > 0)
            {
                records.Add(record);
            }

            // Report progress every 100 records
            if (records.Count % 100 == 0)
            {
                progress?.Report((records.Count, -1));
            }
        }

        // For example, 250 records report (0,-1), (100,-1), (200,-1) and then (250,250).
        progress?.Report((records.Count, records.Count));
        return records;
    }

    /// <inheritdoc />
    public async Task<int> GetRecordCountAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var count = 0;

        using var reader = new StreamReader(_tempFilePath!, Encoding.UTF8);
        using var csv = new CsvReader(reader, _configuration);

        // Only the header row is skipped, so without a header every row counts; a header plus
        // three rows gives 3.
        if (_configuration.HasHeaderRecord)
        {
            await csv.ReadAsync();
            csv.ReadHeader();
        }

        while (await csv.ReadAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();
            count++;
        }

        return count;
    }

    private void EnsureConnected()
    {
        if (!_isConnected)
        {
            throw new InvalidOperationException("Data source is not connected. Call ConnectAsync first.");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (!_disposed)
        {
            _isConnected = false;

            // Mirrors DisconnectAsync's temp-file cleanup but leaves _headers as they were.
            if (_tempFilePath is not null && File.Exists(_tempFilePath))
            {
                try { File.Delete(_tempFilePath); } catch { /* Ignore cleanup errors */ }
                _tempFilePath = null;
            }

            _disposed = true;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // There is no asynchronous work to do, so the same synchronous cleanup runs.
        Dispose();
        return ValueTask.CompletedTask;
    }
}
