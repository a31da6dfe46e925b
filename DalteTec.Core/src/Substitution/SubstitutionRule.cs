using System.Text.RegularExpressions;

namespace DalteTec.Core.Substitution;

/// <summary>
/// Defines a text substitution rule using regex patterns.
/// </summary>
public sealed class SubstitutionRule
{
	private readonly Regex _pattern;
	private readonly string _replacement;

	/// <summary>
	/// Initializes a new substitution rule.
	/// </summary>
	/// <param name="pattern">The regex pattern to match.</param>
	/// <param name="replacement">The replacement string.</param>
	/// <param name="ignoreCase">Whether matching is case-insensitive.</param>
	public SubstitutionRule( string pattern, string replacement, bool ignoreCase = true )
	{
		// Compiled is set for every rule, so each new rule pays a compilation cost when it is
		// constructed.
		var options = RegexOptions.Compiled;
		if( ignoreCase )
			options |= RegexOptions.IgnoreCase;

		// An invalid pattern throws here, when the rule is built, rather than later in Apply.
		_pattern = new Regex( pattern, options );
		_replacement = replacement;
	}

	/// <summary>
	/// Applies this substitution rule to the input text.
	/// </summary>
	/// <param name="text">The input text.</param>
	/// <returns>The text with substitutions applied.</returns>
	public string Apply( string text ) => _pattern.Replace( text, _replacement );
}
