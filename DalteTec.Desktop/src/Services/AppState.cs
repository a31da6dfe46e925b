/*
 * Holds the settings and last-run details that persist between sessions, as plain properties that
 * AppStateService writes to JSON. AppState is the root object. Each database and Google Sheets
 * source has its own settings object, which stays null when none was saved. ColumnConfigState
 * holds one column's options. The initial values set here apply to a new state and also to any
 * property missing from the saved file, since the JSON deserializer leaves unmatched properties as
 * the constructor set them.
 */
namespace DalteTec.Desktop.Services;

/// <summary>
/// The user's choices, saved between sessions by <see cref="AppStateService"/>.
/// </summary>
public class AppState
{
    public string? LastFilePath { get; set; }
    /// <summary>"EXCEL", "CSV", "GOOGLESHEETS" or a database source's name.</summary>
    public string FileType { get; set; } = "EXCEL";
    public string SelectedSheet { get; set; } = "";
    public string CsvDelimiter { get; set; } = ",";
    public List<string> AvailableColumns { get; set; } = new();
    /// <summary>
    /// AppStateService.LoadStateAsync replaces a null here, or in AvailableColumns, with an empty
    /// list.
    /// </summary>
    public List<ColumnConfigState> ColumnConfigurations { get; set; } = new();
    /// <summary>Percent, 0–100.</summary>
    public int SimilarityThreshold { get; set; } = 80;
    /// <summary>"Excel" or "CSV".</summary>
    public string OutputFormat { get; set; } = "Excel";
    public bool IncludeExactMatches { get; set; }

    public SqlServerSettings? SqlServer { get; set; }
    public PostgreSqlSettings? PostgreSql { get; set; }
    public AccessSettings? Access { get; set; }
    public MySqlSettings? MySql { get; set; }
    public SqliteSettings? Sqlite { get; set; }
    public OdbcSettings? Odbc { get; set; }
    public GoogleSheetsSettings? GoogleSheets { get; set; }

    /// <summary>
    /// The default is the logical processor count when the state object is created.
    /// </summary>
    public int ThreadCount { get; set; } = Environment.ProcessorCount;
    /// <summary>
    /// DuplicateFinder passes preprocessing progress on only at multiples of this count and at the
    /// last record. At 100 with 250 records, reports come at 100, 200 and 250.
    /// </summary>
    public int ReportEveryRecords { get; set; } = 100;
    /// <summary>0 reads every record.</summary>
    public int LimitRecords { get; set; }
    public bool RemoveSubsetGroups { get; set; } = true;
    public bool IncludeNonDuplicatesInOutput { get; set; }
    /// <summary>
    /// DuplicateFinder reads this value. True merges every chain of matches into one group; false
    /// makes one group from each record and its direct matches.
    /// </summary>
    public bool UseTransitiveGrouping { get; set; } = true;
    public bool DebugMode { get; set; }

    public string? LastResultsFilePath { get; set; }
    /// <summary>
    /// Written together with LastResultsFilePath by the main window once a run's review session is
    /// created.
    /// </summary>
    public string? LastReviewSessionId { get; set; }
    public DateTime? LastRunTime { get; set; }
}

/// <summary>
/// The saved form of a <see cref="Views.ColumnConfiguration"/>.
/// </summary>
public class ColumnConfigState
{
    public string ColumnName { get; set; } = "";
    public bool IsSearchColumn { get; set; }
    public bool IsOutput { get; set; } = true;
    public bool IsMatchOnly { get; set; }
    public string FilterPattern { get; set; } = "";
    /// <summary>
    /// "= 0" is the value DuplicateFinder.CheckCharConstraint treats as no prefix rule.
    /// </summary>
    public string CharsToMatch { get; set; } = "= 0";
    public bool UsePhoneticMatch { get; set; }
    public bool EquateSynonyms { get; set; }
    public bool EquateAddressAbbreviations { get; set; }
    public bool RemoveTitles { get; set; }
    /// <summary>
    /// This default and the RemoveConsecutiveBlanks default are the same as ColumnConfig's, so a
    /// column saved without them preprocesses like a new one.
    /// </summary>
    public bool RemovePunctuation { get; set; } = true;
    public bool RemoveArticles { get; set; }
    public bool RemoveCustom { get; set; }
    public bool RemoveBlanks { get; set; }
    public bool RemoveConsecutiveBlanks { get; set; } = true;
    public bool RemoveNumerics { get; set; }
    public bool RemoveNonNumerics { get; set; }
    public bool CaseSensitive { get; set; }
    public bool IgnoreWordOrder { get; set; }
    public double Weight { get; set; } = 1.0;
}

public class SqlServerSettings
{
    public string ServerName { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    /// <summary>"Windows" or "SqlServer".</summary>
    public string AuthType { get; set; } = "Windows";
    /// <summary>
    /// The class holds no password property; only the user name is kept.
    /// </summary>
    public string Username { get; set; } = "";
    public string SelectedTable { get; set; } = "";
    public string? CustomSqlQuery { get; set; }
}

public class PostgreSqlSettings
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Kept as text, so an empty port is a valid saved value.
    /// </summary>
    public string Port { get; set; } = "";
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public string SelectedTable { get; set; } = "";
    public string? CustomSqlQuery { get; set; }
}

public class AccessSettings
{
    public string FilePath { get; set; } = "";
    public string SelectedTable { get; set; } = "";
    public string? CustomSqlQuery { get; set; }
}

public class MySqlSettings
{
    public string Host { get; set; } = "";
    public string Port { get; set; } = "";
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public string SelectedTable { get; set; } = "";
    public string? CustomSqlQuery { get; set; }
}

public class SqliteSettings
{
    public string FilePath { get; set; } = "";
    public string SelectedTable { get; set; } = "";
    public string? CustomSqlQuery { get; set; }
}

public class OdbcSettings
{
    /// <summary>
    /// Stored whole as one string, where the other database settings keep separate host and
    /// database fields.
    /// </summary>
    public string ConnectionString { get; set; } = "";
    public string SelectedTable { get; set; } = "";
    public string? CustomSqlQuery { get; set; }
}

public class GoogleSheetsSettings
{
    public string SpreadsheetUrl { get; set; } = "";
    /// <summary>"Public" or "OAuth".</summary>
    public string AuthType { get; set; } = "Public";
    public string SelectedSheet { get; set; } = "";
}
