/*
 * Turns configurable lists of honorifics, articles, custom words, nickname groups and address
 * abbreviation groups into case-insensitive whole-word regexes. The lists can be assigned
 * directly, or the two group lists loaded from comma-separated lines. Nothing is compiled until
 * Compile runs: the getters return null before then, and list changes made afterwards reach the
 * regexes only after the next Compile. Each group keeps its own regex paired with its replacement,
 * in list order.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace DalteTec.Core.Preprocessing
{
    /// <summary>
    /// Provides word lists for text preprocessing.
    /// </summary>
    public sealed class WordLists
    {
        /// <summary>
        /// Set only by Compile, so null before it. They also stay null afterwards when the source
        /// list is empty, as CustomWords is by default.
        /// </summary>
        private Regex? _honorificRegex;
        private Regex? _articleRegex;
        private Regex? _customWordRegex;
        /// <summary>
        /// One (regex, replacement) entry per non-empty group, in the order of Synonyms or
        /// AddressAbbreviations.
        /// </summary>
        private List<(Regex Pattern, string Replacement)>? _synonymRegexes;
        private List<(Regex Pattern, string Replacement)>? _addressAbbreviationRegexes;

        /// <summary>
        /// Gets or sets the honorifics list.
        /// </summary>
        public string[] Honorifics { get; set; } = DefaultHonorifics;

        /// <summary>
        /// Gets or sets the articles list.
        /// </summary>
        public string[] Articles { get; set; } = DefaultArticles;

        /// <summary>
        /// Gets or sets the custom words list.
        /// </summary>
        public string[] CustomWords { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Gets or sets the name synonyms.
        /// </summary>
        public List<(string[] Names, string Replacement)> Synonyms { get; set; } = DefaultSynonyms;

        /// <summary>
        /// Gets or sets the address abbreviations.
        /// </summary>
        public List<(string[] Abbreviations, string Replacement)> AddressAbbreviations { get; set; } = new();

        #region Default Data

        /// <summary>
        /// Default English honorifics.
        /// </summary>
        public static readonly string[] DefaultHonorifics = new[]
        {
            "Mr", "Mrs", "Ms", "Miss", "Dr", "Prof", "Rev", "Hon", "Sir",
            "Dame", "Lord", "Lady", "Capt", "Col", "Gen", "Lt", "Sgt", "Jr", "Sr",
            "Esq", "PhD", "MD", "DDS"
        };

        /// <summary>
        /// Default English articles.
        /// </summary>
        public static readonly string[] DefaultArticles = new[] { "a", "an", "the" };

        /// <summary>
        /// Default name synonyms (nicknames mapped to formal names).
        /// </summary>
        public static readonly List<(string[] Names, string Replacement)> DefaultSynonyms = new()
        {
            // Male names
            (new[] { "Bob", "Bobby", "Rob", "Robbie" }, "Robert"),
            (new[] { "Bill", "Billy", "Will", "Willie", "Willy" }, "William"),
            (new[] { "Dick", "Rick", "Ricky", "Rich", "Richie" }, "Richard"),
            (new[] { "Jim", "Jimmy", "Jimmie", "Jamie" }, "James"),
            (new[] { "Jack", "Jackie", "Johnny", "Jon" }, "John"),
            (new[] { "Mike", "Mikey", "Mickey" }, "Michael"),
            (new[] { "Tom", "Tommy", "Tommie" }, "Thomas"),
            (new[] { "Dave", "Davy", "Davey" }, "David"),
            (new[] { "Steve", "Stevie", "Stef" }, "Steven"),
            (new[] { "Chris", "Christie", "Christy" }, "Christopher"),
            (new[] { "Joe", "Joey" }, "Joseph"),
            (new[] { "Dan", "Danny", "Dannie" }, "Daniel"),
            (new[] { "Matt", "Matty" }, "Matthew"),
            (new[] { "Pat", "Patty", "Patsy" }, "Patrick"),
            (new[] { "Tony", "Tone" }, "Anthony"),
            (new[] { "Ed", "Eddie", "Eddy", "Ned", "Ted", "Teddy" }, "Edward"),
            (new[] { "Andy", "Drew" }, "Andrew"),
            (new[] { "Ben", "Benny", "Benjy" }, "Benjamin"),
            (new[] { "Nick", "Nicky" }, "Nicholas"),
            (new[] { "Pete", "Petey" }, "Peter"),
            (new[] { "Phil" }, "Philip"),
            (new[] { "Alex", "Al", "Alec", "Xander" }, "Alexander"),
            (new[] { "Sam", "Sammy" }, "Samuel"),

            // Female names
            (new[] { "Liz", "Lizzy", "Lizzie", "Beth", "Betsy", "Betty", "Eliza" }, "Elizabeth"),
            (new[] { "Kate", "Katie", "Kathy", "Kitty" }, "Katherine"),
            (new[] { "Jenny", "Jen", "Jenna" }, "Jennifer"),
            (new[] { "Sue", "Suzy", "Susie", "Suzie" }, "Susan"),
            (new[] { "Meg", "Maggie", "Peggy", "Marge", "Margie" }, "Margaret"),
            (new[] { "Debbie", "Deb", "Debby" }, "Deborah"),
            (new[] { "Barb", "Barbie", "Babs" }, "Barbara"),
            (new[] { "Cathy", "Cathi", "Cat" }, "Catherine"),
            (new[] { "Vicky", "Vicki", "Vikki" }, "Victoria"),
            (new[] { "Cindy", "Cindi" }, "Cynthia"),
            (new[] { "Sandy" }, "Sandra"),
            (new[] { "Pam", "Pammy" }, "Pamela"),
            (new[] { "Chris", "Chrissy", "Christy", "Tina" }, "Christina"),
            (new[] { "Mandy", "Manda" }, "Amanda"),
            (new[] { "Becky", "Becca" }, "Rebecca"),
            (new[] { "Steph", "Stephie", "Steffi" }, "Stephanie"),
            (new[] { "Mel", "Missy", "Lissa" }, "Melissa"),
            (new[] { "Di", "Ana", "Annie" }, "Diana")
        };

        #endregion

        /// <summary>
        /// Compiles the word lists into regexes for fast matching.
        /// </summary>
        public void Compile()
        {
            // Honorifics, Articles and Synonyms start out referring to the shared static defaults,
            // not copies. Editing their contents in place changes the defaults for every instance,
            // while assigning a new array or list, as the loaders do, does not.
            _honorificRegex = CreateWordBoundaryRegex(Honorifics);
            _articleRegex = CreateWordBoundaryRegex(Articles);
            // No custom regex exists when CustomWords is empty.
            _customWordRegex = CustomWords.Length > 0 ? CreateWordBoundaryRegex(CustomWords) : null;
            _synonymRegexes = CompileSynonymRegexes();
            // AddressAbbreviations starts empty, so this list is empty unless abbreviations are
            // assigned or loaded before Compile.
            _addressAbbreviationRegexes = CompileAddressAbbreviationRegexes();
        }

        /// <summary>
        /// Gets the honorific regex.
        /// </summary>
        public Regex? GetHonorificRegex() => _honorificRegex;

        /// <summary>
        /// Gets the article regex.
        /// </summary>
        public Regex? GetArticleRegex() => _articleRegex;

        /// <summary>
        /// Gets the custom word regex.
        /// </summary>
        public Regex? GetCustomWordRegex() => _customWordRegex;

        /// <summary>
        /// Gets the synonym regexes.
        /// </summary>
        public IReadOnlyList<(Regex Pattern, string Replacement)>? GetSynonymRegexes() => _synonymRegexes;

        /// <summary>
        /// Gets the address abbreviation regexes.
        /// </summary>
        public IReadOnlyList<(Regex Pattern, string Replacement)>? GetAddressAbbreviationRegexes() => _addressAbbreviationRegexes;

        private static Regex? CreateWordBoundaryRegex(string[] words)
        {
            // A null or empty list gives no regex rather than an empty pattern.
            if (words == null || words.Length == 0) return null;
            // Each word is escaped, wrapped in \b on both sides and joined with |. So {"Mr","Dr"}
            // becomes \bMr\b|\bDr\b, which matches "mr" or "DR" as whole words but not the "Dr"
            // inside "Drew". A following period, as in "Mr.", stays outside the match.
            return new Regex(string.Join("|", words.Select(w => @"\b" + Regex.Escape(w) + @"\b")), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        private List<(Regex, string)> CompileSynonymRegexes()
        {
            var result = new List<(Regex, string)>();
            // The default data lists "Chris" and "Christy" under both Christopher and Christina,
            // so both of those regexes match these names.
            foreach (var (names, replacement) in Synonyms)
            {
                // Groups with no names are skipped, because joining nothing would give an empty
                // pattern that matches at every position.
                if (names.Length == 0) continue;
                // Each alternative needs a word boundary after it, so \bBob\b does not match the
                // start of "Bobby"; "Bobby" is matched by its own alternative.
                var pattern = string.Join("|", names.Select(n => @"\b" + Regex.Escape(n) + @"\b"));
                var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                result.Add((regex, replacement));
            }
            return result;
        }

        /// <summary>
        /// Loads custom synonyms from file content.
        /// </summary>
        /// <param name="lines">Lines from the file.</param>
        public void LoadSynonymsFromLines(IEnumerable<string> lines)
        {
            var synonyms = new List<(string[] Names, string Replacement)>();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Blank items from doubled or trailing commas are dropped after trimming. So "Bob,
                // Bobby, Robert" yields three parts, and "Bob,,Robert" yields two.
                var parts = line.Split(',')
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToArray();

                // The last part becomes the replacement and the rest the names, so "Bob, Bobby,
                // Robert" gives ({"Bob","Bobby"}, "Robert"). Lines with fewer than two parts, such
                // as "Robert" or "Bob,,", are ignored.
                if (parts.Length >= 2)
                {
                    // Last item is the formal name
                    var replacement = parts[^1];
                    var names = parts[..^1];
                    synonyms.Add((names, replacement));
                }
            }

            // Replaces the whole synonym list, defaults included, rather than merging. Input with
            // no usable lines leaves the list empty. The regexes change only after Compile runs
            // again.
            Synonyms = synonyms;
        }

        /// <summary>
        /// Built the same way as CompileSynonymRegexes, from AddressAbbreviations: empty groups are
        /// skipped and the remaining groups keep their order.
        /// </summary>
        private List<(Regex, string)> CompileAddressAbbreviationRegexes()
        {
            var result = new List<(Regex, string)>();
            foreach (var (abbrs, replacement) in AddressAbbreviations)
            {
                if (abbrs.Length == 0) continue;
                var pattern = string.Join("|", abbrs.Select(a => @"\b" + Regex.Escape(a) + @"\b"));
                var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                result.Add((regex, replacement));
            }
            return result;
        }

        /// <summary>
        /// Loads custom address abbreviations from file content.
        /// </summary>
        /// <param name="lines">Lines from the file.</param>
        public void LoadAddressAbbreviationsFromLines(IEnumerable<string> lines)
        {
            var abbrList = new List<(string[] Abbreviations, string Replacement)>();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Parsed like LoadSynonymsFromLines: "St, Str, Street" becomes ({"St","Str"},
                // "Street"), and lines with fewer than two non-blank items are skipped.
                var parts = line.Split(',')
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToArray();

                if (parts.Length >= 2)
                {
                    // Last item is the formal form
                    var replacement = parts[^1];
                    var abbreviations = parts[..^1];
                    abbrList.Add((abbreviations, replacement));
                }
            }

            // Replaces any earlier abbreviations instead of adding to them. The regexes follow
            // only after the next Compile.
            AddressAbbreviations = abbrList;
        }
    }
}
