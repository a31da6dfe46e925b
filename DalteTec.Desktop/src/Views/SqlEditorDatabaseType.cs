using System.Windows;
using System.Windows.Controls;
using DalteTec.DataAccess;
using DalteTec.DataAccess.Abstractions;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Database type for SQL query execution.
/// </summary>
public enum SqlEditorDatabaseType
{
    /// <summary>
    /// Picks the provider used to run queries entered in the SQL editor.
    /// </summary>
    SqlServer,
    PostgreSql,
    Access,
    MySql,
    Sqlite,
    Odbc
}
