/*
 * Reads an Excel workbook's sheets as tables of records using the OpenXML SDK. ConnectAsync copies
 * the workbook to a temporary file and opens that copy read-only. Every read method checks the
 * connection first through EnsureConnected. The first row of a sheet is the header, and data cells
 * are matched to header names by column letter through GetColumnIndex. GetCellValue turns each
 * cell into text, loading the shared string table once per connection. DisconnectAsync or Dispose
 * closes the document and deletes the copy, and all work runs synchronously behind completed
 * tasks.
 */
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// Data source for Excel files (.xlsx, .xlsm) using OpenXML.
/// </summary>
public sealed class ExcelDataSource : IDataSource
{
    /// <summary>
    /// Path of the source workbook; it is read only to make the copy and to build Name.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Package opened over the temporary copy; null means not connected, which IsConnected and
    /// EnsureConnected both test.
    /// </summary>
    private SpreadsheetDocument? _document;
    private string? _tempFilePath;
    private bool _disposed;
    /// <summary>
    /// Lazily filled cache of shared string texts, indexed the same way as the workbook's shared
    /// string table; DisconnectAsync clears it so a later connection reloads it.
    /// </summary>
    private string[]? _sharedStrings;

    /// <inheritdoc />
    public string Name => Path.GetFileName(_filePath);

    /// <inheritdoc />
    public bool IsConnected => _document is not null;

    /// <summary>
    /// Creates a new Excel data source from a file path.
    /// </summary>
    public ExcelDataSource(string filePath)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    /// <summary>
    /// Creates a new Excel data source from connection settings.
    /// </summary>
    public ExcelDataSource(FileConnectionSettings settings)
    {
        // Settings of any other source type are rejected before any field is set.
        if (settings.Type != DataSourceType.Excel)
            throw new ArgumentException("Settings must be for Excel type.", nameof(settings));
        _filePath = settings.FilePath;
    }

    /// <inheritdoc />
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath))
            throw new FileNotFoundException($"Excel file not found: {_filePath}");

        // Copy to temp file to avoid locking the original
        _tempFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{Path.GetExtension(_filePath)}");
        // A fresh GUID name keeps separate instances from sharing a copy, and reading the copy
        // leaves the original file free for other programs.
        File.Copy(_filePath, _tempFilePath, overwrite: true);

        // The false argument opens the package read-only.
        _document = SpreadsheetDocument.Open(_tempFilePath, false);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _document?.Dispose();
        _document = null;
        _sharedStrings = null;

        // Cleanup temp file
        if (_tempFilePath is not null && File.Exists(_tempFilePath))
        {
            // A failed delete is swallowed so disconnecting still completes; the copy is then left
            // on disk.
            try { File.Delete(_tempFilePath); } catch { /* ignore cleanup errors */ }
            _tempFilePath = null;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var workbookPart = _document!.WorkbookPart;
        if (workbookPart?.Workbook.Sheets is null)
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Sheets without a name are skipped, and the rest keep workbook order.
        var sheets = workbookPart.Workbook.Sheets.Elements<Sheet>()
            .Where(s => s.Name?.Value is not null)
            .Select(s => s.Name!.Value!)
            .ToList();

        return Task.FromResult<IReadOnlyList<string>>(sheets);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetColumnsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var worksheetPart = GetWorksheetPart(tableName);
        if (worksheetPart is null)
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
        var headerRow = sheetData?.Elements<Row>().FirstOrDefault();
        
        if (headerRow is null)
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Only cells present in the XML are listed, so a blank header cell missing from the XML
        // leaves no entry and later names shift left.
        var columns = headerRow.Elements<Cell>()
            .Select(c => GetCellValue(c))
            .ToList();

        return Task.FromResult<IReadOnlyList<string>>(columns);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, CancellationToken cancellationToken = default)
    {
        // All header names are passed, so every headed column is read.
        var columns = await GetColumnsAsync(tableName, cancellationToken);
        return await ReadRecordsAsync(tableName, columns, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(string tableName, IEnumerable<string> columns, CancellationToken cancellationToken = default)
    {
        return ReadRecordsWithProgressAsync(tableName, columns, null, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<DataRecord>> ReadRecordsWithProgressAsync(
        string tableName, 
        IEnumerable<string> columns, 
        IProgress<(int current, int total)>? progress,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var worksheetPart = GetWorksheetPart(tableName);
        if (worksheetPart is null)
            return Task.FromResult<IReadOnlyList<DataRecord>>(Array.Empty<DataRecord>());

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
        var rows = sheetData?.Elements<Row>().ToList() ?? new List<Row>();

        // A sheet with only a header row, or with no rows, yields no records.
        if (rows.Count < 2)
            return Task.FromResult<IReadOnlyList<DataRecord>>(Array.Empty<DataRecord>());

        var total = rows.Count - 1;
        progress?.Report((0, total));

        var headerRow = rows[0];
        // Maps zero-based column index to header name; cells without a parsable reference are
        // dropped so data cells can be matched by position.
        var columnIndices = headerRow.Elements<Cell>()
            .Select(c => new { Index = GetColumnIndex(c.CellReference?.Value), Name = GetCellValue(c) })
            .Where(x => x.Index >= 0)
            .ToDictionary(x => x.Index, x => x.Name);

        var columnsList = columns?.ToList();
        // A null or empty column list means no filter; names are matched ignoring case.
        var columnsSet = columnsList is not null && columnsList.Count > 0 
            ? new HashSet<string>(columnsList, StringComparer.OrdinalIgnoreCase) 
            : null;

        var records = new List<DataRecord>(total);

        for (int i = 1; i < rows.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var row = rows[i];
            var record = new DataRecord();

            foreach (var cell in row.Elements<Cell>())
            {
                var colIndex = GetColumnIndex(cell.CellReference?.Value);
                // Data cells under a column with no header cell are ignored.
                if (colIndex >= 0 && columnIndices.TryGetValue(colIndex, out var colName))
                {
                    if (columnsSet is null || columnsSet.Contains(colName))
                    {
                        record[colName] = GetCellValue(cell);
                    }
                }
            }

            // Rows with no matching cells are left out, so the result can hold fewer than total
            // records.
            if (record.ColumnCount > 0)
            {
                records.Add(record);
            }

            // Report progress every 500 records
            if (i % 500 == 0 || i == rows.Count - 1)
            {
                // With 1201 rows, total is 1200 and reports go out at 0, 500, 1000 and 1200, since
                // i counts data rows after the header.
                progress?.Report((i, total));
            }
        }

        return Task.FromResult<IReadOnlyList<DataRecord>>(records);
    }

    /// <inheritdoc />
    public Task<int> GetRecordCountAsync(string tableName, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        var worksheetPart = GetWorksheetPart(tableName);
        if (worksheetPart is null)
            return Task.FromResult(0);

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
        // Counts every row element in the sheet, including rows that ReadRecordsWithProgressAsync
        // would skip as having no matching cells.
        var rowCount = sheetData?.Elements<Row>().Count() ?? 0;
        return Task.FromResult(Math.Max(0, rowCount - 1)); // Subtract header row
    }

    private WorksheetPart? GetWorksheetPart(string sheetName)
    {
        var workbookPart = _document!.WorkbookPart;
        // Sheet names are compared exactly and case-sensitively, and the first match wins.
        var sheet = workbookPart?.Workbook.Sheets?.Elements<Sheet>()
            .FirstOrDefault(s => s.Name?.Value == sheetName);

        if (sheet?.Id?.Value is null)
            return null;

        // The sheet's relationship id resolves to its part; a part that is not a worksheet gives
        // null, which callers treat as an empty table.
        return workbookPart?.GetPartById(sheet.Id.Value) as WorksheetPart;
    }

    private string GetCellValue(Cell cell)
    {
        // Inline strings keep their text in a child element, not in CellValue.
        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.GetFirstChild<InlineString>()?.InnerText ?? string.Empty;
        
        if (cell.CellValue is null)
            return string.Empty;

        var value = cell.CellValue.Text;

        // Handle shared string
        if (cell.DataType?.Value == CellValues.SharedString)
        {
            // Built on the first shared-string cell and reused for every later cell until
            // disconnect.
            _sharedStrings ??= _document!.WorkbookPart?.SharedStringTablePart?.SharedStringTable
                ?.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray();

            // For shared strings the stored value is an index; if it cannot be parsed or is past
            // the end of the table, the raw value is returned.
            if (_sharedStrings is not null && int.TryParse(value, out var ssIndex) && ssIndex < _sharedStrings.Length)
                return _sharedStrings[ssIndex];
        }

        // Numbers, booleans and dates come back as their raw stored text, with no number
        // formatting applied.
        return value ?? string.Empty;
    }

    private static int GetColumnIndex(string? cellReference)
    {
        if (string.IsNullOrEmpty(cellReference))
            return -1;

        // Takes the leading letters, so "AB12" gives "AB".
        var columnPart = new string(cellReference.TakeWhile(char.IsLetter).ToArray());
        if (string.IsNullOrEmpty(columnPart))
            return -1;

        // Convert column letters to zero-based index (A=0, B=1, ..., Z=25, AA=26, etc.)
        int index = 0;
        for (int i = 0; i < columnPart.Length; i++)
        {
            // Base-26 with digits 1 to 26: for "AB", A gives 1, then B gives 1*26+2=28, and the
            // final minus one returns 27.
            index = index * 26 + (char.ToUpperInvariant(columnPart[i]) - 'A' + 1);
        }
        return index - 1;
    }

    private void EnsureConnected()
    {
        if (_document is null)
            throw new InvalidOperationException("Data source is not connected. Call ConnectAsync first.");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (!_disposed)
        {
            _document?.Dispose();
            _document = null;

            if (_tempFilePath is not null && File.Exists(_tempFilePath))
            {
                try { File.Delete(_tempFilePath); } catch { }
                _tempFilePath = null;
            }

            _disposed = true;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Delegates to the synchronous Dispose, since no cleanup step is asynchronous.
        Dispose();
        return ValueTask.CompletedTask;
    }
}
