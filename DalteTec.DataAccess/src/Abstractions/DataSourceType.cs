namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Types of data sources supported by DalteTec.
/// </summary>
public enum DataSourceType
{
    /// <summary>
    /// Microsoft Excel file (.xlsx, .xls).
    /// </summary>
    Excel,

    /// <summary>
    /// Comma-separated values file (.csv).
    /// </summary>
    Csv,

    /// <summary>
    /// Microsoft SQL Server database.
    /// </summary>
    SqlServer,

    /// <summary>
    /// PostgreSQL database.
    /// </summary>
    PostgreSql,

    /// <summary>
    /// MySQL/MariaDB database.
    /// </summary>
    MySql,

    /// <summary>
    /// SQLite database file.
    /// </summary>
    Sqlite,

    /// <summary>
    /// Microsoft Access database (via OLEDB).
    /// </summary>
    Access,

    /// <summary>
    /// ODBC data source.
    /// </summary>
    Odbc,

    /// <summary>
    /// Google Sheets.
    /// </summary>
    GoogleSheets
}
