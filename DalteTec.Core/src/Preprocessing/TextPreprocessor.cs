using System.Text.RegularExpressions;
using DalteTec.Core.Matching;

namespace DalteTec.Core.Preprocessing;

/// <summary>
/// Pure-regex and pure-function text normalizer. Applies a sequence of
/// transformations controlled by <see cref="ColumnOptions"/>.
/// No backing database or ADO.NET dependency.
/// </summary>
public sealed class TextPreprocessor
{
	// ---- Pre-compiled, RegexOptions.Compiled regexes ----

	private static readonly Regex PunctuationRegex =
		new( @"[^a-zA-Z0-9]", RegexOptions.Compiled );

	private static readonly Regex DigitsRegex =
		new( @"\d", RegexOptions.Compiled );

	private static readonly Regex NonDigitsRegex =
		new( @"\D", RegexOptions.Compiled );

	private static readonly Regex ConsecutiveSpacesRegex =
		new( @" +", RegexOptions.Compiled );

	private readonly WordLists _wordLists;

	/// <summary>
	/// Creates a TextPreprocessor backed by the given WordLists (for synonyms,
	/// honorifics, articles, custom words, and address abbreviations).
	/// </summary>
	public TextPreprocessor( WordLists wordLists )
	{
		_wordLists = wordLists ?? throw new ArgumentNullException( nameof( wordLists ) );
	}

	/// <summary>
	/// Creates a TextPreprocessor with default, compiled word lists.
	/// </summary>
	public TextPreprocessor() : this( CreateDefaultWordLists() )
	{
	}

	private static WordLists CreateDefaultWordLists()
	{
		var wordLists = new WordLists();
		wordLists.Compile();
		return wordLists;
	}

	// ------------------------------------------------------------------
	//  Public API
	// ------------------------------------------------------------------

	/// <summary>
	/// Applies all enabled transformations to the input value using the
	/// supplied <see cref="ColumnOptions"/>. The transformations are applied
	/// in a fixed, deterministic order.
	/// </summary>
	public string Process( string value, ColumnOptions options )
	{
		// Null becomes an empty string here, unlike SubstitutionEngine.Apply, which returns null
		// unchanged.
		if( string.IsNullOrEmpty( value ) )
			return string.Empty;

		var result = value;

		// Punctuation is turned into spaces first, so the word-list regexes below see separate
		// words, e.g. "Dr.Smith" becomes "Dr Smith".
		if( options.RemovePunctuation )
			result = RemovePunctuation( result );

		if( options.EquateAddressAbbreviations )
			result = ReplaceAddressAbbreviations( result );

		if( options.RemoveHonorifics )
			result = RemoveHonorifics( result );

		if( options.EquateSynonyms )
			result = ReplaceSynonyms( result );

		if( options.RemoveArticles )
			result = RemoveArticles( result );

		if( options.RemoveCustomWords )
			result = RemoveCustomWords( result );

		// RemoveDigits wins when both flags are set. Removed digits become spaces, which the
		// blank-collapsing step or RemoveAllBlanks later cleans up; removed non-digits leave nothing.
		if( options.RemoveDigits )
			result = RemoveDigits( result );
		else if( options.RemoveNonDigits )
			result = RemoveNonDigits( result );

		if( options.RemoveConsecutiveBlanks )
			result = RemoveConsecutiveBlanks( result );

		// Sorting runs after blanks are collapsed and before RemoveAllBlanks, so "Smith John"
		// becomes "John Smith" and then, if enabled, "JohnSmith".
		if( options.IgnoreWordOrder )
			result = SortWords( result );

		if( options.RemoveAllBlanks )
			result = RemoveAllBlanks( result );

		if( options.UsePhoneticSearch )
			result = ApplyPhoneticEncoding( result );

		// Upper-casing runs after phonetic encoding, so any lower-case output from the encoder is
		// upper-cased too.
		if( options.IgnoreCase )
			result = result.ToUpperInvariant();

		result = result.Trim();

		// Truncation comes last, after trimming, so the count applies to the final normalized
		// text: 4 on "JOHN SMITH" gives "JOHN", and -5 gives "SMITH".
		if( options.MatchingCharacters != 0 )
			result = ApplyMatchingCharacters( result, options.MatchingCharacters );

		return result;
	}

	/// <summary>
	/// Applies a keyed set of <see cref="ColumnOptions"/> to an aligned
	/// set of input fields, returning a new dictionary with the same keys.
	/// </summary>
	public Dictionary<string, string> ProcessFields(
		IReadOnlyDictionary<string, string> fields,
		IReadOnlyDictionary<string, ColumnOptions> columnOptions )
	{
		var result = new Dictionary<string, string>( fields.Count );
		foreach( var (key, value) in fields )
		{
			// Keys with no entry fall back to ColumnOptions.Default, which removes punctuation and
			// ignores case.
			var options = columnOptions.TryGetValue( key, out var custom )
				? custom
				: ColumnOptions.Default;
			result[ key ] = Process( value, options );
		}
		return result;
	}

	// ------------------------------------------------------------------
	//  Transformation methods
	// ------------------------------------------------------------------

	/// <summary>
	/// Trims the value based on matching characters setting.
	/// Positive values keep the first N characters, negative values drop the first N.
	/// </summary>
	private static string ApplyMatchingCharacters( string value, int count )
	{
		if( count > 0 )
		{
			// Keep first N characters
			return value.Length > count ? value[..count] : value;
		}
		else
		{
			// Drop first N characters
			var keep = Math.Abs( count );
			// If the value is not longer than the drop count, the result is empty; dropping 3 from
			// "ABC" gives "".
			return value.Length > keep ? value[keep..] : string.Empty;
		}
	}

	/// <summary>
	/// Replaces all non-alphanumeric characters with spaces.
	/// </summary>
	public static string RemovePunctuation( string value )
		=> PunctuationRegex.Replace( value, " " );

	/// <summary>
	/// Removes all digit characters.
	/// </summary>
	public static string RemoveDigits( string value )
		=> DigitsRegex.Replace( value, " " );

	/// <summary>
	/// Keeps only digit characters, removing all others.
	/// </summary>
	public static string RemoveNonDigits( string value )
		=> NonDigitsRegex.Replace( value, "" );

	/// <summary>
	/// Collapses consecutive spaces into a single space.
	/// </summary>
	public static string RemoveConsecutiveBlanks( string value )
		=> ConsecutiveSpacesRegex.Replace( value, " " );

	/// <summary>
	/// Removes every whitespace character from the value.
	/// </summary>
	public static string RemoveAllBlanks( string value )
		=> new string( value.Where( c => !char.IsWhiteSpace( c ) ).ToArray() );

	private string RemoveHonorifics( string value )
	{
		var regex = _wordLists.GetHonorificRegex();
		// A null regex means there is no honorific list, and the value passes through unchanged.
		return regex == null ? value : regex.Replace( value, " " );
	}

	private string RemoveArticles( string value )
	{
		var regex = _wordLists.GetArticleRegex();
		return regex == null ? value : regex.Replace( value, " " );
	}

	private string RemoveCustomWords( string value )
	{
		var regex = _wordLists.GetCustomWordRegex();
		return regex == null ? value : regex.Replace( value, " " );
	}

	private string ReplaceSynonyms( string value )
	{
		var replacements = _wordLists.GetSynonymRegexes();
		if( replacements == null )
			return value;

		var result = value;
		// Synonym replacements are applied one after another, so an earlier replacement's output
		// can be matched again by a later pattern.
		foreach( var (regex, replacement) in replacements )
		{
			result = regex.Replace( result, replacement );
		}
		return result;
	}

	private string ReplaceAddressAbbreviations( string value )
	{
		var replacements = _wordLists.GetAddressAbbreviationRegexes();
		if( replacements == null )
			return value;

		var result = value;
		foreach( var (regex, replacement) in replacements )
		{
			result = regex.Replace( result, replacement );
		}
		return result;
	}

	private static string SortWords( string value )
	{
		if( string.IsNullOrWhiteSpace( value ) )
			return value;

		var words = value.Split( ' ', StringSplitOptions.RemoveEmptyEntries );
		if( words.Length <= 1 )
			return value;

		// Because the comparison ignores case, sorting before upper-casing still orders "apple"
		// and "Banana" the same way they will compare after IgnoreCase.
		Array.Sort( words, StringComparer.OrdinalIgnoreCase );
		return string.Join( " ", words );
	}

	/// <summary>
	/// Applies international phonetic encoding to each word in the value.
	/// </summary>
	private static string ApplyPhoneticEncoding( string value )
	{
		if( string.IsNullOrWhiteSpace( value ) )
			return value;

		var words = value.Split( ' ', StringSplitOptions.RemoveEmptyEntries );
		// A new encoder is created on each call, so no encoder state is shared between calls.
		var encoder = new Metaphone3Encoder();
		var encoded = new List<string>( words.Length );
		foreach( var word in words )
		{
			var phonetic = encoder.Encode( word, 8 );
			// Where the encoder returns nothing, the original word is kept so the word is not lost
			// from the comparison.
			encoded.Add( string.IsNullOrEmpty( phonetic ) ? word : phonetic );
		}
		return string.Join( " ", encoded );
	}
}
