namespace DalteTec.Desktop.Services;

/// <summary>
/// One column's settings for a run of <see cref="DuplicateFinder"/>, copied from the window's
/// ColumnConfiguration.
/// </summary>
public class ColumnConfig
{
    public string ColumnName { get; set; } = string.Empty;
    public bool IsSearchColumn { get; set; }
    public bool IsMatchOnly { get; set; }
    public bool IsOutput { get; set; } = true;
    /// <summary>A regex; when set, only records whose value matches it are compared.</summary>
    public string FilterPattern { get; set; } = string.Empty;
    /// <summary>"= 0", "= N", "&lt;&gt; N", "All" or "None", read by DuplicateFinder.CheckCharConstraint.</summary>
    public string CharsToMatch { get; set; } = "= 0";
    public bool UsePhoneticMatch { get; set; }
    public bool EquateSynonyms { get; set; }
    public bool EquateAddressAbbreviations { get; set; }
    public bool RemoveTitles { get; set; }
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
