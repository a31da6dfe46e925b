using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using DalteTec.DataAccess.Abstractions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Util.Store;

namespace DalteTec.DataAccess.Sources;

/// <summary>
/// Google Sheets data source implementation.
/// Supports both public sheets (URL access) and OAuth authentication for private sheets.
/// </summary>
public sealed class GoogleSheetsDataSource : IDataSource
{
    private const string ApplicationName = "SeltevanEcho Duplicate Detection";
    private static readonly string[] Scopes = [SheetsService.Scope.SpreadsheetsReadonly];

    private readonly string _spreadsheetId;
    private readonly GoogleSheetsAuthType _authType;
    private readonly string? _clientId;
    private readonly string? _clientSecret;
    private readonly string _tokenStorePath;

    private SheetsService? _sheetsService;
    private Spreadsheet? _spreadsheet;
    private HttpClient? _httpClient;
    private List<string>? _publicSheetNames;
    private bool _isConnected;
    private bool _disposed;

    /// <inheritdoc />
    public string Name { get; private set; }

    /// <inheritdoc />
    public bool IsConnected => _isConnected;

    /// <summary>
    /// Creates a new Google Sheets data source for a public sheet.
    /// </summary>
    public static GoogleSheetsDataSource CreatePublic(string spreadsheetId)
    {
        return new GoogleSheetsDataSource(
            spreadsheetId,
            GoogleSheetsAuthType.Public,
            clientId: null,
            clientSecret: null,
            tokenStorePath: null);
    }

    /// <summary>
    /// Creates a new Google Sheets data source with OAuth authentication.
    /// </summary>
    public static GoogleSheetsDataSource CreateWithOAuth(
        string spreadsheetId,
        string clientId,
        string clientSecret,
        string? tokenStorePath = null)
    {
        return new GoogleSheetsDataSource(
            spreadsheetId,
            GoogleSheetsAuthType.OAuth,
            clientId,
            clientSecret,
            tokenStorePath);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GoogleSheetsDataSource"/> class.
    /// </summary>
    /// <param name="spreadsheetId">The spreadsheet ID or URL.</param>
    /// <param name="clientId">OAuth client ID.</param>
    /// <param name="clientSecret">OAuth client secret.</param>
    /// <param name="tokenStorePath">Path to store OAuth tokens (optional).</param>
    public GoogleSheetsDataSource(
        string spreadsheetId,
        string clientId,
        string clientSecret,
        string? tokenStorePath = null)
        : this(spreadsheetId, GoogleSheetsAuthType.OAuth, clientId, clientSecret, tokenStorePath)
    {
    }

    private GoogleSheetsDataSource(
        string spreadsheetId,
        GoogleSheetsAuthType authType,
        string? clientId,
        string? clientSecret,
        string? tokenStorePath)
    {
        _spreadsheetId = ExtractSpreadsheetId(spreadsheetId);
        _authType = authType;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _tokenStorePath = tokenStorePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Seltevan,LLC", "SeltevanEcho", "GoogleTokens");
        Name = "Google Sheets";
    }

    /// <summary>
    /// Creates a Google Sheets data source from connection settings.
    /// </summary>
    public GoogleSheetsDataSource(GoogleSheetsConnectionSettings settings)
    {
        // This overload accepts only Google Sheets settings; the auth type comes from the
        // settings, not from the constructor chosen.
        if (settings.Type != DataSourceType.GoogleSheets)
        {
            throw new ArgumentException("Settings must be for Google Sheets type.", nameof(settings));
        }

        _spreadsheetId = ExtractSpreadsheetId(settings.SpreadsheetId);
        _authType = settings.AuthType;
        _clientId = settings.ClientId;
        _clientSecret = settings.ClientSecret;
        _tokenStorePath = settings.TokenStorePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Seltevan,LLC", "SeltevanEcho", "GoogleTokens");
        Name = settings.DisplayName ?? "Google Sheets";
    }

    /// <summary>
    /// Extracts the spreadsheet ID from a URL or returns the input if already an ID.
    /// </summary>
    public static string ExtractSpreadsheetId(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("Spreadsheet ID or URL cannot be empty.", nameof(input));
        }

        // Check if it's a URL
        if (input.Contains("docs.google.com/spreadsheets"))
        {
            // Extract ID from URL format: https://docs.google.com/spreadsheets/d/{ID}/...
            var match = Regex.Match(input, @"/spreadsheets/d/([a-zA-Z0-9-_]+)");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            throw new ArgumentException("Could not extract spreadsheet ID from URL.", nameof(input));
        }

        // Assume it's already an ID
        return input.Trim();
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_authType == GoogleSheetsAuthType.Public)
        {
            await ConnectPublicAsync(cancellationToken);
        }
        else
        {
            await ConnectWithOAuthAsync(cancellationToken);
        }

        // Set only after the chosen connect path finishes without throwing, so a failed OAuth
        // sign-in leaves the source disconnected.
        _isConnected = true;
    }

    private async Task ConnectPublicAsync(CancellationToken cancellationToken)
    {
        _httpClient = new HttpClient();

        // For public sheets, we fetch the HTML page and parse the sheet list
        // This gives us actual sheet names even for public sheets
        try
        {
            var editUrl = $"https://docs.google.com/spreadsheets/d/{_spreadsheetId}/edit";
            var html = await _httpClient.GetStringAsync(editUrl, cancellationToken);

            // Try to extract the spreadsheet title
            var titleMatch = Regex.Match(html, "<title>([^<]+)</title>");
            if (titleMatch.Success)
            {
                var title = titleMatch.Groups[1].Value;
                // Remove " - Google Sheets" suffix if present
                if (title.EndsWith(" - Google Sheets"))
                {
                    // Sixteen is the length of " - Google Sheets", so only that suffix is cut from
                    // the title.
                    title = title[..^16];
                }
                Name = title;
            }

            // Extract sheet names from the page
            _publicSheetNames = [];

            // Look for the aria-label of the sheet tab buttons
            var sheetMatches = Regex.Matches(html, @"aria-label=""([^""]+)""\s+id=""sheet-button");
            if (sheetMatches.Count > 0)
            {
                foreach (Match match in sheetMatches)
                {
                    _publicSheetNames.Add(match.Groups[1].Value);
                }
            }
            else
            {
                // Fallback: try to find sheet names in the script data
                var scriptMatches = Regex.Matches(html, @"""sheets"":\s*\[\s*\{[^}]*""name"":\s*""([^""]+)""");
                foreach (Match match in scriptMatches)
                {
                    _publicSheetNames.Add(match.Groups[1].Value);
                }
            }

            // If we still don't have sheet names, default to "Sheet1" as the first sheet is usually named that
            if (_publicSheetNames.Count == 0)
            {
                _publicSheetNames.Add("Sheet1");
            }
        }
        catch
        {
            // If we can't fetch HTML, fall back to default
            _publicSheetNames = ["Sheet1"];
            Name = "Google Sheets";
        }
    }

    private async Task ConnectWithOAuthAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_clientId) || string.IsNullOrEmpty(_clientSecret))
        {
            throw new InvalidOperationException(
                "OAuth credentials are not configured. Please set up Google OAuth in application settings.");
        }

        var clientSecrets = new ClientSecrets
        {
            ClientId = _clientId,
            ClientSecret = _clientSecret
        };

        // Ensure token store directory exists
        if (!string.IsNullOrEmpty(_tokenStorePath))
        {
            // The file token store writes into this folder, so it is created first.
            Directory.CreateDirectory(_tokenStorePath);
        }

        // Opens a browser sign-in the first time; later runs reuse the token saved under the
        // "user" key in the store.
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            clientSecrets,
            Scopes,
            "user",
            cancellationToken,
            new FileDataStore(_tokenStorePath, true));

        _sheetsService = new SheetsService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = ApplicationName
        });

        var spreadsheetRequest = _sheetsService.Spreadsheets.Get(_spreadsheetId);
        // Only sheet properties are needed for tab names and row counts, so cell data is left out
        // of this request.
        spreadsheetRequest.IncludeGridData = false;
        _spreadsheet = await spreadsheetRequest.ExecuteAsync(cancellationToken);

        Name = _spreadsheet.Properties?.Title ?? "Google Sheets";
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _sheetsService?.Dispose();
        _sheetsService = null;
        _spreadsheet = null;
        _httpClient?.Dispose();
        _httpClient = null;
        _publicSheetNames = null;
        _isConnected = false;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    /// <remarks>
    /// For Google Sheets, this returns the worksheet (tab) names.
    /// </remarks>
    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        if (_authType == GoogleSheetsAuthType.Public)
        {
            return Task.FromResult<IReadOnlyList<string>>(_publicSheetNames ?? ["Sheet1"]);
        }

        return Task.FromResult<IReadOnlyList<string>>(
            _spreadsheet!.Sheets
                .Where(s => s.Properties?.Title != null)
                .Select(s => s.Properties!.Title!)
                .ToList());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetColumnsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        if (_authType == GoogleSheetsAuthType.Public)
        {
            return await GetColumnsPublicAsync(tableName, cancellationToken);
        }

        // Get the first row to use as headers
        var range = $"'{EscapeSheetName(tableName)}'!1:1";
        var request = _sheetsService!.Spreadsheets.Values.Get(_spreadsheetId, range);
        var response = await request.ExecuteAsync(cancellationToken);

        if (response.Values == null || response.Values.Count == 0)
        {
            return Array.Empty<string>();
        }

        return response.Values[0]
            .Select(v => v?.ToString() ?? string.Empty)
            .ToList();
    }

    private async Task<IReadOnlyList<string>> GetColumnsPublicAsync(
        string tableName,
        CancellationToken cancellationToken)
    {
        var url = GetPublicCsvUrl(tableName);
        var csvContent = await _httpClient!.GetStringAsync(url, cancellationToken);

        // Parse the first line as headers
        using var reader = new StringReader(csvContent);
        using var csv = new CsvReader(reader, new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true
        });

        // The first record has to be read before ReadHeader can take it as the header; an empty
        // export returns no columns.
        if (await csv.ReadAsync() && csv.ReadHeader())
        {
            return csv.HeaderRecord?.ToList() ?? [];
        }

        return Array.Empty<string>();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        var columns = await GetColumnsAsync(tableName, cancellationToken);
        return await ReadRecordsAsync(tableName, columns, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsAsync(
        string tableName,
        IEnumerable<string> columns,
        CancellationToken cancellationToken = default)
    {
        return await ReadRecordsWithProgressAsync(tableName, columns, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataRecord>> ReadRecordsWithProgressAsync(
        string tableName,
        IEnumerable<string>? columns,
        IProgress<(int Current, int Total)>? progress,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        if (_authType == GoogleSheetsAuthType.Public)
        {
            return await ReadRecordsPublicAsync(tableName, columns, progress, cancellationToken);
        }

        var range = $"'{EscapeSheetName(tableName)}'";
        var request = _sheetsService!.Spreadsheets.Values.Get(_spreadsheetId, range);
        // Values come unformatted, so numbers and dates arrive as raw values rather than their
        // displayed text, which can differ from the same sheet read through the public export.
        request.ValueRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.ValueRenderOptionEnum.UNFORMATTEDVALUE;
        var response = await request.ExecuteAsync(cancellationToken);

        // Rows come back as a list of rows with the header at index 0, so fewer than two entries
        // means there is no data row and no record is built.
        if (response.Values == null || response.Values.Count < 2) // Need at least headers + 1 row
        {
            return Array.Empty<DataRecord>();
        }

        var headers = response.Values[0].Select(v => v?.ToString() ?? string.Empty).ToList();
        var targetColumns = columns?.ToList();

        // Create a case-insensitive HashSet for efficient lookups
        var columnSet = targetColumns?.Count > 0
            ? new HashSet<string>(targetColumns, StringComparer.OrdinalIgnoreCase)
            : null;

        var totalRows = response.Values.Count - 1; // Exclude header row
        progress?.Report((0, totalRows));

        var records = new List<DataRecord>(totalRows);

        for (var rowIndex = 1; rowIndex < response.Values.Count; rowIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var row = response.Values[rowIndex];
            var record = new DataRecord();

            // The API drops trailing empty cells, so a row can be shorter than the header;
            // stopping at the shorter of the two leaves those columns out of the record instead of
            // indexing past the row.
            for (var colIndex = 0; colIndex < headers.Count && colIndex < row.Count; colIndex++)
            {
                var columnName = headers[colIndex];
                // Header cells with no text are skipped, so those columns never appear in a record
                // even when no filter is given.
                if (string.IsNullOrEmpty(columnName))
                    continue;

                if (columnSet is null || columnSet.Contains(columnName))
                {
                    record[columnName] = row[colIndex]?.ToString() ?? string.Empty;
                }
            }

            // A row that contributes no columns, such as one whose selected cells all lie past its
            // end, is dropped, so the record count can be lower than the sheet's row count.
            if (record.ColumnCount > 0)
            {
                records.Add(record);
            }

            // Report progress every 500 rows
            if (rowIndex % 500 == 0 || rowIndex == response.Values.Count - 1)
            {
                progress?.Report((rowIndex, totalRows));
            }
        }

        return records;
    }

    private async Task<IReadOnlyList<DataRecord>> ReadRecordsPublicAsync(
        string tableName,
        IEnumerable<string>? columns,
        IProgress<(int Current, int Total)>? progress,
        CancellationToken cancellationToken)
    {
        var url = GetPublicCsvUrl(tableName);
        var csvContent = await _httpClient!.GetStringAsync(url, cancellationToken);

        var targetColumns = columns?.ToList();

        // Create a case-insensitive HashSet for efficient lookups
        var columnSet = targetColumns?.Count > 0
            ? new HashSet<string>(targetColumns, StringComparer.OrdinalIgnoreCase)
            : null;

        using var reader = new StringReader(csvContent);
        using var csv = new CsvReader(reader, new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true
        });

        var records = new List<DataRecord>();
        var rowIndex = 0;

        // Reads and stores the header record so the loop below starts at the first data row.
        await csv.ReadAsync();
        csv.ReadHeader();

        var headers = csv.HeaderRecord ?? [];

        // Estimate total rows for progress (CSV doesn't have known count without reading all)
        var totalRows = csvContent.Split('\n').Length - 1; // Rough estimate

        progress?.Report((0, totalRows));

        while (await csv.ReadAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var record = new DataRecord();

            for (var i = 0; i < headers.Length; i++)
            {
                var columnName = headers[i];
                if (string.IsNullOrEmpty(columnName))
                    continue;

                if (columnSet is null || columnSet.Contains(columnName))
                {
                    record[columnName] = csv.GetField(i) ?? string.Empty;
                }
            }

            if (record.ColumnCount > 0)
            {
                records.Add(record);
            }

            rowIndex++;

            // Report progress every 500 rows
            if (rowIndex % 500 == 0)
            {
                progress?.Report((rowIndex, totalRows));
            }
        }

        // Final progress report with actual count
        progress?.Report((rowIndex, rowIndex));

        return records;
    }

    /// <inheritdoc />
    public async Task<int> GetRecordCountAsync(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        if (_authType == GoogleSheetsAuthType.Public)
        {
            // For public sheets, we need to read the data
            var records = await ReadRecordsAsync(tableName, cancellationToken);
            return records.Count;
        }

        // A sheet of another name, or one without grid properties, counts 0
        var sheet = _spreadsheet!.Sheets.FirstOrDefault(s => s.Properties?.Title == tableName);
        if (sheet?.Properties?.GridProperties?.RowCount is null)
        {
            return 0;
        }

        // The grid's row count takes in its empty rows too, so the data rows are read and counted
        return (await ReadRecordsAsync(tableName, cancellationToken)).Count;
    }

    private string GetPublicCsvUrl(string sheetName)
    {
        // For public sheets, we use the gviz/tq endpoint which can select sheets by name
        var encodedSheetName = Uri.EscapeDataString(sheetName);
        // The sheet is chosen by name, so the names gathered at connect time must match the tab
        // titles for the right tab to be read.
        return $"https://docs.google.com/spreadsheets/d/{_spreadsheetId}/gviz/tq?tqx=out:csv&sheet={encodedSheetName}";
    }

    private static string EscapeSheetName(string sheetName)
    {
        // Escape single quotes in sheet names
        return sheetName.Contains('\'') ? sheetName.Replace("'", "''") : sheetName;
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
        // Guarded so a second call does nothing; DisconnectAsync clears the same fields but leaves
        // the object reusable.
        if (!_disposed)
        {
            _sheetsService?.Dispose();
            _sheetsService = null;
            _spreadsheet = null;
            _httpClient?.Dispose();
            _httpClient = null;
            _publicSheetNames = null;
            _isConnected = false;
            _disposed = true;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
