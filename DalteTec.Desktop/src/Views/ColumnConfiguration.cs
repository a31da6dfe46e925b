/*
 * Holds the settings of one column and raises PropertyChanged on every set, so a bound view stays
 * in step. Search and Match-Only are tied together: turning Match-Only on also turns Search on,
 * and turning Search off clears Match-Only. Turning Search on from off overwrites the advanced
 * options with name, address or general defaults, chosen from ColumnName by the static helpers of
 * AdvancedOptionsWindow. RemoveNumerics and RemoveNonNumerics can never both be true. Weight is
 * clamped on every write, and Clone copies the settings into a new instance.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalteTec.Desktop.Views;

/// <summary>
/// ViewModel for individual column configuration.
/// </summary>
public class ColumnConfiguration : INotifyPropertyChanged
{
    private string _columnName = string.Empty;
    private bool _isSearchColumn;
    private bool _isOutput = true;
    private bool _isMatchOnly;
    private string _filterPattern = string.Empty;
    private bool _hasInvalidFilterPattern;
    /// <summary>
    /// Starts with the same "= 0" value that each of the three default helpers writes.
    /// </summary>
    private string _charsToMatch = "= 0";
    private bool _usePhoneticMatch;
    private bool _equateSynonyms;
    private bool _equateAddressAbbreviations;
    private bool _removeTitles;
    private bool _removePunctuation = true;
    private bool _removeArticles;
    private bool _removeCustom;
    private bool _removeBlanks;
    private bool _removeConsecutiveBlanks = true;
    private bool _removeNumerics;
    private bool _removeNonNumerics;
    private bool _caseSensitive;
    private bool _ignoreWordOrder;
    private double _weight = 1.0;

    public string ColumnName
    {
        get => _columnName;
        set { _columnName = value; OnPropertyChanged(); }
    }

    public bool IsSearchColumn
    {
        get => _isSearchColumn;
        set
        {
            // Captured before the assignment, so defaults are applied only on a false-to-true
            // change; setting true again keeps any options the user changed.
            var wasFalse = !_isSearchColumn;
            _isSearchColumn = value;
            OnPropertyChanged();

            // Smart defaults when checking "Search" on this column
            if (value && wasFalse)
            {
                ApplySmartDefaults();
            }

            // Uncheck "Match-Only" if unchecking "Search"
            if (!value)
            {
                // Goes through the property so the change is raised. IsMatchOnly set to false
                // never touches Search, so the two setters cannot call each other in a loop.
                IsMatchOnly = false;
            }
        }
    }

    /// <summary>
    /// Applies smart defaults based on column name and purpose.
    /// Delegates to AdvancedOptionsWindow's static helper methods.
    /// </summary>
    private void ApplySmartDefaults()
    {
        // The name test comes first and wins. For example, "billing_address" becomes "billing
        // address", which IsNameColumn rejects because it contains "address" and IsAddressColumn
        // accepts, so address defaults apply. "customer name" gets name defaults.
        if (AdvancedOptionsWindow.IsNameColumn(ColumnName))
        {
            AdvancedOptionsWindow.ApplyNameSearchDefaults(this);
        }
        else if (AdvancedOptionsWindow.IsAddressColumn(ColumnName))
        {
            AdvancedOptionsWindow.ApplyAddressSearchDefaults(this);
        }
        else
        {
            AdvancedOptionsWindow.ApplyGeneralSearchDefaults(this);
        }
    }


    public bool IsOutput
    {
        get => _isOutput;
        set { _isOutput = value; OnPropertyChanged(); }
    }

    public bool IsMatchOnly
    {
        get => _isMatchOnly;
        set
        {
            _isMatchOnly = value;
            OnPropertyChanged();

            // Check "Search" if checking "Match-Only"
            if (value && !IsSearchColumn)
            {
                // Setting Search here runs its setter, which applies the smart defaults if Search
                // was off. That setter does not set IsMatchOnly back to true, so the recursion
                // stops there.
                IsSearchColumn = true;
            }
        }
    }

    public string FilterPattern
    {
        get => _filterPattern;
        set { _filterPattern = value; OnPropertyChanged(); }
    }

    public bool HasInvalidFilterPattern
    {
        get => _hasInvalidFilterPattern;
        set { _hasInvalidFilterPattern = value; OnPropertyChanged(); }
    }

    // Advanced Options
    public string CharsToMatch
    {
        get => _charsToMatch;
        set { _charsToMatch = value; OnPropertyChanged(); }
    }

    public bool UsePhoneticMatch
    {
        get => _usePhoneticMatch;
        set { _usePhoneticMatch = value; OnPropertyChanged(); }
    }

    public bool EquateSynonyms
    {
        get => _equateSynonyms;
        set { _equateSynonyms = value; OnPropertyChanged(); }
    }

    public bool EquateAddressAbbreviations
    {
        get => _equateAddressAbbreviations;
        set { _equateAddressAbbreviations = value; OnPropertyChanged(); }
    }

    public bool RemoveTitles
    {
        get => _removeTitles;
        set { _removeTitles = value; OnPropertyChanged(); }
    }

    public bool RemovePunctuation
    {
        get => _removePunctuation;
        set { _removePunctuation = value; OnPropertyChanged(); }
    }

    public bool RemoveArticles
    {
        get => _removeArticles;
        set { _removeArticles = value; OnPropertyChanged(); }
    }

    public bool RemoveCustom
    {
        get => _removeCustom;
        set { _removeCustom = value; OnPropertyChanged(); }
    }

    public bool RemoveBlanks
    {
        get => _removeBlanks;
        set { _removeBlanks = value; OnPropertyChanged(); }
    }

    public bool RemoveConsecutiveBlanks
    {
        get => _removeConsecutiveBlanks;
        set { _removeConsecutiveBlanks = value; OnPropertyChanged(); }
    }

    public bool RemoveNumerics
    {
        get => _removeNumerics;
        // Clears the opposite flag through its field, not its setter, and raises its change by
        // name. This keeps the two flags exclusive without the setters bouncing between each
        // other.
        set { _removeNumerics = value; OnPropertyChanged(); if (value && _removeNonNumerics) { _removeNonNumerics = false; OnPropertyChanged(nameof(RemoveNonNumerics)); } }
    }

    public bool RemoveNonNumerics
    {
        get => _removeNonNumerics;
        set { _removeNonNumerics = value; OnPropertyChanged(); if (value && _removeNumerics) { _removeNumerics = false; OnPropertyChanged(nameof(RemoveNumerics)); } }
    }

    public bool CaseSensitive
    {
        get => _caseSensitive;
        set { _caseSensitive = value; OnPropertyChanged(); }
    }

    public bool IgnoreWordOrder
    {
        get => _ignoreWordOrder;
        set { _ignoreWordOrder = value; OnPropertyChanged(); }
    }

    public double Weight
    {
        get => _weight;
        // Clamped to the range 0.01 to 10. For example, 0 is stored as 0.01 and 25 is stored as
        // 10.0.
        set { _weight = Math.Max(0.01, Math.Min(10.0, value)); OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Creates a copy of this configuration.
    /// </summary>
    public ColumnConfiguration Clone()
    {
        // Initializer order matters. ColumnName is set before IsSearchColumn, so the smart
        // defaults that setter applies read the right name. The advanced options are assigned
        // afterwards and overwrite those defaults with the copied values. IsMatchOnly follows
        // IsSearchColumn, so it finds Search already on.
        return new ColumnConfiguration
        {
            ColumnName = ColumnName,
            IsSearchColumn = IsSearchColumn,
            IsOutput = IsOutput,
            IsMatchOnly = IsMatchOnly,
            FilterPattern = FilterPattern,
            CharsToMatch = CharsToMatch,
            UsePhoneticMatch = UsePhoneticMatch,
            EquateSynonyms = EquateSynonyms,
            EquateAddressAbbreviations = EquateAddressAbbreviations,
            RemoveTitles = RemoveTitles,
            RemovePunctuation = RemovePunctuation,
            RemoveArticles = RemoveArticles,
            RemoveCustom = RemoveCustom,
            RemoveBlanks = RemoveBlanks,
            RemoveConsecutiveBlanks = RemoveConsecutiveBlanks,
            RemoveNumerics = RemoveNumerics,
            RemoveNonNumerics = RemoveNonNumerics,
            CaseSensitive = CaseSensitive,
            IgnoreWordOrder = IgnoreWordOrder,
            Weight = Weight
        };
    }
}
