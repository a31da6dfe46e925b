namespace DalteTec.DataAccess.Abstractions;

/// <summary>
/// Represents a single record from a data source.
/// </summary>
public sealed class DataRecord
{
    private readonly Dictionary<string, object?> _values;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataRecord"/> class with the specified values.
    /// </summary>
    /// <param name="values">The column values.</param>
    public DataRecord(IDictionary<string, object?> values)
    {
        // Copies the values into a case-insensitive dictionary, so later changes to the caller's
        // dictionary are not seen. Keys that differ only in case throw ArgumentException.
        _values = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataRecord"/> class.
    /// </summary>
    public DataRecord()
    {
        _values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets or sets a value by column name.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <returns>The column value, or null if not found.</returns>
    public object? this[string column]
    {
        // A missing column and a stored null both read as null. HasColumn tells them apart.
        get => _values.TryGetValue(column, out var value) ? value : null;
        // Matching ignores case. Setting "NAME" when "Name" exists overwrites the value and keeps
        // the stored key "Name".
        set => _values[column] = value;
    }

    /// <summary>
    /// Gets all column names in this record.
    /// </summary>
    public IReadOnlyCollection<string> Columns => _values.Keys;

    /// <summary>
    /// Gets the number of columns in this record.
    /// </summary>
    public int ColumnCount => _values.Count;

    /// <summary>
    /// Gets a value as a string, converting if necessary.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <returns>The string value, or empty string if null.</returns>
    public string GetString(string column)
    {
        var value = this[column];
        return value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Gets a value as an integer, converting if necessary.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <param name="defaultValue">The default value if conversion fails.</param>
    /// <returns>The integer value.</returns>
    public int GetInt32(string column, int defaultValue = 0)
    {
        var value = this[column];
        // Only int, long and integer text convert. Other numeric types such as short or decimal
        // return defaultValue. Text is parsed with the current culture.
        return value switch
        {
            int i => i,
            long l => (int)l,
            string s when int.TryParse(s, out var result) => result,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Gets a value as a decimal, converting if necessary.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <param name="defaultValue">The default value if conversion fails.</param>
    /// <returns>The decimal value.</returns>
    public decimal GetDecimal(string column, decimal defaultValue = 0m)
    {
        var value = this[column];
        // Text is parsed with the current culture, so the same string can give different values
        // under different locales.
        return value switch
        {
            decimal d => d,
            double db => (decimal)db,
            float f => (decimal)f,
            int i => i,
            long l => l,
            string s when decimal.TryParse(s, out var result) => result,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Gets a value as a DateTime, converting if necessary.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <returns>The DateTime value, or null if conversion fails.</returns>
    public DateTime? GetDateTime(string column)
    {
        var value = this[column];
        // Types other than DateTime and parseable text, such as DateTimeOffset, give null.
        return value switch
        {
            DateTime d => d,
            string s when DateTime.TryParse(s, out var result) => result,
            _ => null
        };
    }

    /// <summary>
    /// Gets a value as a boolean, converting if necessary.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <param name="defaultValue">The default value if conversion fails.</param>
    /// <returns>The boolean value.</returns>
    public bool GetBoolean(string column, bool defaultValue = false)
    {
        var value = this[column];
        // Strings convert without the default: "true" and "yes" in any case, or exactly "1", give
        // true. Any other string, including "" and "false", gives false. Types other than bool,
        // int and string give defaultValue.
        return value switch
        {
            bool b => b,
            int i => i != 0,
            string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       s.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                       s.Equals("1", StringComparison.Ordinal),
            _ => defaultValue
        };
    }

    /// <summary>
    /// Checks if the record has a value for the specified column.
    /// </summary>
    /// <param name="column">The column name.</param>
    /// <returns>True if the column exists, false otherwise.</returns>
    public bool HasColumn(string column) => _values.ContainsKey(column);

    /// <summary>
    /// Converts the record to a string dictionary for comparison/analysis.
    /// </summary>
    /// <returns>A dictionary with string values.</returns>
    public IReadOnlyDictionary<string, string> ToStringDictionary()
    {
        return _values.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value?.ToString() ?? string.Empty,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the record values as a read-only dictionary.
    /// </summary>
    /// <returns>A dictionary with the column values.</returns>
    public IReadOnlyDictionary<string, object?> ToDictionary() => _values;
}
