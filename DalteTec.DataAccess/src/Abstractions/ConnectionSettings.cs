namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Base settings for data source connections.
/// </summary>
public abstract class ConnectionSettings
{
    /// <summary>
    /// Gets the type of data source.
    /// </summary>
    public abstract DataSourceType Type { get; }

    /// <summary>
    /// Gets or sets the display name for this connection.
    /// </summary>
    public string? DisplayName { get; set; }
}
