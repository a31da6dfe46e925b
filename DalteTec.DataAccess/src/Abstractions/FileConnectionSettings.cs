namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Settings for file-based data sources (Excel, CSV).
/// </summary>
public sealed class FileConnectionSettings : ConnectionSettings
{
    /// <inheritdoc />
    public override DataSourceType Type { get; }

    /// <summary>
    /// Gets or sets the path to the data file.
    /// </summary>
    public required string FilePath { get; set; }

    /// <summary>
    /// Gets or sets the CSV delimiter character.
    /// </summary>
    /// <remarks>Only applicable for CSV sources.</remarks>
    public char Delimiter { get; set; } = ',';

    /// <summary>
    /// Gets or sets whether the file has a header row.
    /// </summary>
    public bool HasHeaderRow { get; set; } = true;

    /// <summary>
    /// Gets or sets the file encoding.
    /// </summary>
    public string Encoding { get; set; } = "UTF-8";

    /// <summary>
    /// Initializes a new instance of the <see cref="FileConnectionSettings"/> class.
    /// </summary>
    /// <param name="type">The file type (Excel or Csv).</param>
    /// <exception cref="ArgumentException">If the type is not a file type.</exception>
    public FileConnectionSettings(DataSourceType type)
    {
        // Only Excel and Csv are accepted. Type has no setter, so a settings object keeps its
        // kind. Delimiter, HasHeaderRow and Encoding are plain values that this class does not
        // check against the type.
        if (type is not (DataSourceType.Excel or DataSourceType.Csv))
        {
            throw new ArgumentException("FileConnectionSettings only supports Excel and CSV types.", nameof(type));
        }

        Type = type;
    }
}
