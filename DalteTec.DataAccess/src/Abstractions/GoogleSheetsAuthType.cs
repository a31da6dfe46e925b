namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Authentication type for Google Sheets access.
/// </summary>
public enum GoogleSheetsAuthType
{
    /// <summary>
    /// OAuth 2.0 authentication (required for private spreadsheets).
    /// </summary>
    OAuth,

    /// <summary>
    /// API key authentication (for public spreadsheets).
    /// </summary>
    ApiKey,

    /// <summary>
    /// Public spreadsheet.
    /// </summary>
    Public
}
