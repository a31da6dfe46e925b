using System.Text.RegularExpressions;

namespace DalteTec.Core.Substitution;

/// <summary>
/// Applies a collection of <see cref="SubstitutionRule" /> instances to normalize text,
/// handling abbreviations, punctuation, street variants, etc.
/// </summary>
public sealed partial class SubstitutionEngine
{
	private readonly List<SubstitutionRule> _rules;

	/// <summary>
	/// Initializes a new instance with the built-in default rule set
	/// covering common English abbreviations and punctuation.
	/// </summary>
	public SubstitutionEngine()
	{
		_rules = GetDefaultRules();
	}

	/// <summary>
	/// Initializes a new instance with a custom rule set.
	/// </summary>
	/// <param name="customRules">Custom rules to use instead of defaults.</param>
	public SubstitutionEngine( IEnumerable<SubstitutionRule> customRules )
	{
		// The rules are copied into a fresh list, so later AddRule calls never change the caller's
		// collection.
		_rules = customRules.ToList();
	}

	/// <summary>
	/// Applies all substitution rules to the input text.
	/// </summary>
	/// <param name="text">The text to normalize.</param>
	/// <returns>The normalized text.</returns>
	public string Apply( string text )
	{
		// Null, empty and whitespace-only input comes back unchanged and is not trimmed.
		if( string.IsNullOrWhiteSpace( text ) )
			return text;

		var result = text;
		// Order matters: a later rule sees the output of every earlier one, so moving a rule
		// changes which pattern reaches a token first.
		foreach( var rule in _rules )
		{
			result = rule.Apply( result );
		}

		// Clean up multiple spaces resulting from replacements
		result = MultipleSpacesRegex().Replace( result, " " );
		// The expansions and symbol rules pad with spaces, and removed articles leave gaps, so
		// whitespace is collapsed and then trimmed at the ends.
		return result.Trim();
	}

	/// <summary>
	/// Adds a rule to the end of the substitution chain.
	/// </summary>
	public void AddRule( SubstitutionRule rule ) => _rules.Add( rule );

	/// <summary>
	/// Adds multiple rules to the end of the substitution chain.
	/// </summary>
	public void AddRules( IEnumerable<SubstitutionRule> rules )
	{
		_rules.AddRange( rules );
	}

	/// <summary>
	/// Clears all rules and optionally reloads defaults.
	/// </summary>
	/// <param name="loadDefaults">Whether to reload default rules after clearing.</param>
	public void Reset( bool loadDefaults = true )
	{
		// Clear followed by AddRange keeps the same list instance instead of replacing the field.
		_rules.Clear();
		if( loadDefaults )
			_rules.AddRange( GetDefaultRules() );
	}

	/// <summary>
	/// Returns the built-in default rules covering common English terms.
	/// </summary>
	private static List<SubstitutionRule> GetDefaultRules()
	{
		const int capacity = 45;
		var list = new List<SubstitutionRule>( capacity );
		// Set the count so we can fill by index
		System.Runtime.InteropServices.CollectionsMarshal.SetCount( list, capacity );
		var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan( list );

		// Titles and honorifics
		span[ 0 ] = new SubstitutionRule( @"\bMr\.?\b", "mister" );
		// Mrs has to be matched before Ms, and both before the single-letter directionals below;
		// rules run in list order, each on the output of the one before.
		span[ 1 ] = new SubstitutionRule( @"\bMrs\.?\b", "missus" );
		span[ 2 ] = new SubstitutionRule( @"\bMs\.?\b", "miss" );
		// Dr also appears at index 26 as "drive". A Dr that follows a word, as in "12 Oak Dr", is
		// left to that rule; any other Dr is the title.
		span[ 3 ] = new SubstitutionRule( @"(?<!\w\s+)\bDr\.?\b", "doctor" );
		span[ 4 ] = new SubstitutionRule( @"\bProf\.?\b", "professor" );
		span[ 5 ] = new SubstitutionRule( @"\bJr\.?\b", "junior" );
		span[ 6 ] = new SubstitutionRule( @"\bSr\.?\b", "senior" );

		// Corporate suffixes
		span[ 7 ] = new SubstitutionRule( @"\bInc\.?\b", "incorporated" );
		span[ 8 ] = new SubstitutionRule( @"\bCorp\.?\b", "corporation" );
		span[ 9 ] = new SubstitutionRule( @"\bLtd\.?\b", "limited" );
		span[ 10 ] = new SubstitutionRule( @"\bLLC\.?\b", "limited liability company" );
		span[ 11 ] = new SubstitutionRule( @"\bLLP\.?\b", "limited liability partnership" );
		span[ 12 ] = new SubstitutionRule( @"\bCo\.?\b", "company" );
		// The dots are optional between letters, so "P.L.C." and "PLC" both become the same
		// phrase.
		span[ 13 ] = new SubstitutionRule( @"\bP\.?L\.?C\.?\b", "public limited company" );

		// Directionals
		span[ 14 ] = new SubstitutionRule( @"\bN\.?\b", "north" );
		// Single letters are matched case-insensitively, so a lone "s" or "e" anywhere in the
		// text, such as an initial, is expanded to a direction as well. The "s" after an
		// apostrophe, as in "John's", is not.
		span[ 15 ] = new SubstitutionRule( @"(?<!')\bS\.?\b", "south" );
		span[ 16 ] = new SubstitutionRule( @"\bE\.?\b", "east" );
		span[ 17 ] = new SubstitutionRule( @"\bW\.?\b", "west" );
		span[ 18 ] = new SubstitutionRule( @"\bNE\.?\b", "northeast" );
		span[ 19 ] = new SubstitutionRule( @"\bNW\.?\b", "northwest" );
		span[ 20 ] = new SubstitutionRule( @"\bSE\.?\b", "southeast" );
		span[ 21 ] = new SubstitutionRule( @"\bSW\.?\b", "southwest" );

		// Street types (common address words)
		span[ 22 ] = new SubstitutionRule( @"\bSt\.?\b", "street" );
		span[ 23 ] = new SubstitutionRule( @"\bAve\.?\b", "avenue" );
		span[ 24 ] = new SubstitutionRule( @"\bBlvd\.?\b", "boulevard" );
		span[ 25 ] = new SubstitutionRule( @"\bRd\.?\b", "road" );
		span[ 26 ] = new SubstitutionRule( @"\bDr\.?\b", "drive" );
		span[ 27 ] = new SubstitutionRule( @"\bLn\.?\b", "lane" );
		span[ 28 ] = new SubstitutionRule( @"\bCt\.?\b", "court" );
		span[ 29 ] = new SubstitutionRule( @"\bPl\.?\b", "place" );
		span[ 30 ] = new SubstitutionRule( @"\bPkwy\.?\b", "parkway" );
		span[ 31 ] = new SubstitutionRule( @"\bHwy\.?\b", "highway" );

		// Unit types
		span[ 32 ] = new SubstitutionRule( @"\bApt\.?\b", "apartment" );
		span[ 33 ] = new SubstitutionRule( @"\bSte\.?\b", "suite" );
		span[ 34 ] = new SubstitutionRule( @"\bBldg\.?\b", "building" );
		span[ 35 ] = new SubstitutionRule( @"\bFl\.?\b", "floor" );
		span[ 36 ] = new SubstitutionRule( @"\bDept\.?\b", "department" );

		// Article words (typically low value in fuzzy matching)
		span[ 37 ] = new SubstitutionRule( @"\bThe\b", "", true ); // Remove "The"
		// "A" is removed case-insensitively, so a standalone initial "a" or "A" is lost along with
		// the article.
		span[ 38 ] = new SubstitutionRule( @"\bA\b", "", true ); // Remove "A"
		span[ 39 ] = new SubstitutionRule( @"\bAn\b", "", true ); // Remove "An"

		// Punctuation removal
		span[ 40 ] = new SubstitutionRule( @"[.,;:!?'""()\[\]{}]", " ", false );

		// Hyphen/underscore to space
		span[ 41 ] = new SubstitutionRule( @"[-_/\\]", " ", false );

		// Ampersand to "and"
		span[ 42 ] = new SubstitutionRule( @"&", " and ", false );

		// At sign to "at"
		span[ 43 ] = new SubstitutionRule( @"@", " at ", false );

		// Number sign to "number"
		span[ 44 ] = new SubstitutionRule( @"#", " number ", false );

		return list;
	}

	/// <summary>
	/// Regex to collapse multiple spaces into one.
	/// </summary>
	[GeneratedRegex( @"\s+" )]
	private static partial Regex MultipleSpacesRegex();
}
