namespace DalteTec.Core.Preprocessing;

/// <summary>
/// Preprocessing options for a single join column. Controls how column
/// values are normalized before fuzzy comparison.
/// </summary>
public sealed class ColumnOptions
{
	/// <summary>
	/// Number of leading characters to use for comparison.
	/// Positive values keep the first N characters, negative values drop the first N.
	/// 0 means use the full value.
	/// </summary>
	public int MatchingCharacters { get; set; } = 0;

	/// <summary>
	/// Replace all words with international phonetic encodings before comparison.
	/// </summary>
	public bool UsePhoneticSearch { get; set; } = false;

	/// <summary>
	/// Replace common nicknames and diminutives with base forms (Bob=Robert, Bill=William).
	/// </summary>
	public bool EquateSynonyms { get; set; } = false;

	/// <summary>
	/// Replace common US address abbreviations (St=Street, Ave=Avenue, etc.).
	/// </summary>
	public bool EquateAddressAbbreviations { get; set; } = false;

	/// <summary>
	/// Remove salutations and honorifics (Mr, Mrs, Ms, Dr, Prof, etc.).
	/// </summary>
	public bool RemoveHonorifics { get; set; } = false;

	/// <summary>
	/// Remove commas, periods, and all non-alphanumeric characters.
	/// Replaced with spaces rather than deleted to prevent merging.
	/// </summary>
	public bool RemovePunctuation { get; set; } = false;

	/// <summary>
	/// Remove common English articles (The, A, An).
	/// </summary>
	public bool RemoveArticles { get; set; } = false;

	/// <summary>
	/// Remove all custom-defined words from a user-provided word list.
	/// </summary>
	public bool RemoveCustomWords { get; set; } = false;

	/// <summary>
	/// Remove all spaces from the value (useful for phone numbers).
	/// </summary>
	public bool RemoveAllBlanks { get; set; } = false;

	/// <summary>
	/// Remove all digit characters from the value.
	/// </summary>
	public bool RemoveDigits { get; set; } = false;

	/// <summary>
	/// Keep only digit characters, removing everything else.
	/// </summary>
	public bool RemoveNonDigits { get; set; } = false;

	/// <summary>
	/// Replace consecutive spaces with a single space.
	/// </summary>
	public bool RemoveConsecutiveBlanks { get; set; } = true;

	/// <summary>
	/// Convert value to upper case before comparison.
	/// Essential for case-insensitive matching.
	/// </summary>
	public bool IgnoreCase { get; set; } = true;

	/// <summary>
	/// Sort words alphabetically before comparison.
	/// Allows "Smith John" to match "John Smith".
	/// </summary>
	public bool IgnoreWordOrder { get; set; } = false;

	/// <summary>
	/// Per-column weight multiplier applied during scoring.
	/// Higher weight means this column contributes more to the final score.
	/// Default is 1.0 (normal weight).
	/// </summary>
	public double Weight { get; set; } = 1.0;

	/// <summary>
	/// Creates a shallow copy of these options.
	/// </summary>
	public ColumnOptions Clone() => (ColumnOptions) MemberwiseClone();

	/// <summary>
	/// Default column options with sensible defaults for general-purpose matching.
	/// </summary>
	public static ColumnOptions Default => new()
	{
		RemovePunctuation = true,
		RemoveConsecutiveBlanks = true,
		IgnoreCase = true
	};

	/// <summary>
	/// Preset for person name columns with honorific removal, synonym equation, and word reorder.
	/// </summary>
	public static ColumnOptions ForNames => new()
	{
		RemovePunctuation = true,
		RemoveHonorifics = true,
		EquateSynonyms = true,
		RemoveConsecutiveBlanks = true,
		IgnoreCase = true,
		IgnoreWordOrder = true
	};

	/// <summary>
	/// Preset for US street address columns with abbreviation equation and article removal.
	/// </summary>
	public static ColumnOptions ForAddresses => new()
	{
		RemovePunctuation = true,
		RemoveArticles = true,
		EquateAddressAbbreviations = true,
		RemoveConsecutiveBlanks = true,
		IgnoreCase = true
	};

	/// <summary>
	/// Preset for numeric ID columns (account numbers, zip codes, SSNs).
	/// Strips non-digits for pure number comparison.
	/// </summary>
	public static ColumnOptions ForNumericIds => new()
	{
		RemoveNonDigits = true,
		IgnoreCase = false
	};
}
