namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Settings for database connections.
/// </summary>
public sealed class DatabaseConnectionSettings : ConnectionSettings
{
    /// <inheritdoc />
    public override DataSourceType Type { get; }

    /// <summary>
    /// Gets or sets the connection string.
    /// </summary>
    public required string ConnectionString { get; set; }

    /// <summary>
    /// Gets or sets the command timeout in seconds.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseConnectionSettings"/> class.
    /// </summary>
    /// <param name="type">The database type (SqlServer, PostgreSql, MySql, Sqlite, Access, or Odbc).</param>
    /// <exception cref="ArgumentException">If the type is not a database type.</exception>
    public DatabaseConnectionSettings(DataSourceType type)
    {
        // Only the database types are accepted, each of which has a source that takes these
        // settings. Type has no setter, so it cannot change after construction.
        if (type is not (DataSourceType.SqlServer or DataSourceType.PostgreSql or DataSourceType.MySql
            or DataSourceType.Sqlite or DataSourceType.Access or DataSourceType.Odbc))
        {
            throw new ArgumentException("DatabaseConnectionSettings only supports database types.", nameof(type));
        }

        Type = type;
    }
}
