namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Settings for Google Sheets connections.
/// </summary>
public sealed class GoogleSheetsConnectionSettings : ConnectionSettings
{
    /// <inheritdoc />
    public override DataSourceType Type => DataSourceType.GoogleSheets;

    /// <summary>
    /// Gets or sets the spreadsheet ID.
    /// </summary>
    /// <remarks>
    /// This is the long string in the URL: docs.google.com/spreadsheets/d/{SPREADSHEET_ID}/edit
    /// </remarks>
    public required string SpreadsheetId { get; set; }

    /// <summary>
    /// Gets or sets the authentication type.
    /// </summary>
    public GoogleSheetsAuthType AuthType { get; set; } = GoogleSheetsAuthType.OAuth;

    /// <summary>
    /// Gets or sets the API key for public spreadsheets.
    /// </summary>
    /// <remarks>
    /// Required when AuthType is ApiKey.
    /// </remarks>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the OAuth 2.0 client ID.
    /// </summary>
    /// <remarks>
    /// Required when AuthType is OAuth.
    /// </remarks>
    public string? ClientId { get; set; }

    /// <summary>
    /// Gets or sets the OAuth 2.0 client secret.
    /// </summary>
    /// <remarks>
    /// Required when AuthType is OAuth.
    /// </remarks>
    public string? ClientSecret { get; set; }

    /// <summary>
    /// Gets or sets the OAuth token store path.
    /// </summary>
    /// <remarks>
    /// Where to persist the OAuth refresh token.
    /// </remarks>
    public string? TokenStorePath { get; set; }
}
