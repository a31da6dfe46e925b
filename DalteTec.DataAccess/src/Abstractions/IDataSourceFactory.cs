namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Factory for creating data source instances.
/// </summary>
public interface IDataSourceFactory
{
    /// <summary>
    /// Creates a data source from connection settings.
    /// </summary>
    /// <param name="settings">The connection settings.</param>
    /// <returns>A new data source instance.</returns>
    IDataSource Create(ConnectionSettings settings);

    /// <summary>
    /// Creates a data source from a file path.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <returns>A new data source instance for the file.</returns>
    IDataSource CreateFromFile(string filePath);

    /// <summary>
    /// Gets all supported data source types by this factory.
    /// </summary>
    IReadOnlyList<DataSourceType> SupportedTypes { get; }

    /// <summary>
    /// Determines the data source type from a file path.
    /// </summary>
    /// <param name="filePath">The file path to analyze.</param>
    /// <returns>The detected type, or null if not supported.</returns>
    DataSourceType? DetectType(string filePath);
}
