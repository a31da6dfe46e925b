/*
 * Tests the matching core through its public entry points: DuplicateDetector on a small fixed list
 * of names, then the similarity scorers, phonetic encoders, text preprocessor and substitution
 * engine one at a time. Each detection test goes through Detect, which keys records by Id and
 * exposes only a Name column, so any column options must name "Name". Exact outputs are pinned
 * where they are known, such as Soundex codes, edit distances and preprocessed strings. Elsewhere
 * only the relative order of scores is checked.
 */
using DalteTec.Core.Detection;
using DalteTec.Core.Matching;
using DalteTec.Core.Preprocessing;
using DalteTec.Core.Substitution;

namespace DalteTec.Tests;

public class CoreTests
{
    /// <summary>
    /// Two close spellings and one unrelated name. The tests expect exactly the John/Jon pair at
    /// thresholds 0.5 and 0.6.
    /// </summary>
    private static readonly (string Id, string Name)[] People =
    {
        ("1", "John Smith"),
        ("2", "Jon Smith"),
        ("3", "Margaret Thornbury"),
    };

    private static MatchResultSet Detect(DetectionOptions options, IReadOnlyList<(string Id, string Name)> records) =>
        new DuplicateDetector(options).DetectDuplicates(records, r => r.Id,
            r => new Dictionary<string, string> { ["Name"] = r.Name });

    [Fact]
    public void DetectDuplicates_FindsNearDuplicateAndLeavesUnrelatedRecordOut()
    {
        // Assert.Single fails if Margaret Thornbury pairs with either Smith, and the pair must be
        // reported with record 1 first.
        var result = Detect(new DetectionOptions { Threshold = 0.6, MatchingColumns = { "Name" } }, People);

        var match = Assert.Single(result.Results);
        Assert.Equal(("1", "2"), (match.Record1Id, match.Record2Id));
        Assert.InRange(match.Score, 0.6, 1.0);
    }

    [Fact]
    public void DetectDuplicates_ThresholdAboveThePairsScoreDropsIt()
    {
        var low = Detect(new DetectionOptions { Threshold = 0.5 }, People);
        var score = Assert.Single(low.Results).Score;

        // If the pair scored 0.71, the threshold here is 0.72, and the pair must disappear. This
        // shows the cut-off follows the option rather than a fixed value.
        Assert.Empty(Detect(new DetectionOptions { Threshold = score + 0.01 }, People).Results);
    }

    [Fact]
    public void DetectDuplicates_PerColumnOptionsApplyToTheirColumn()
    {
        var records = new[] { ("1", "Bob Jones"), ("2", "Robert Jones") };
        // At 0.99 the two names do not match as written. The second run must pair them only
        // because EquateSynonyms is set on the Name column.
        var plain = Detect(new DetectionOptions { Threshold = 0.99 }, records);
        var withSynonyms = Detect(new DetectionOptions
        {
            Threshold = 0.99,
            ColumnOptions = { ["Name"] = new ColumnOptions { EquateSynonyms = true } }
        }, records);

        Assert.Empty(plain.Results);
        Assert.Single(withSynonyms.Results);
    }

    [Fact]
    public void DetectDuplicates_IndexedPathFindsTheSamePairs()
    {
        // Forty filler names (for example i = 3 gives "Unique03x Person8") plus the three people
        // make 43 records. The two runs differ only in TrigramIndexThreshold, 1000 being above
        // that count and 10 below it.
        var records = Enumerable.Range(0, 40).Select(i => ($"r{i}", $"Unique{i:D2}x Person{i * 7 % 13}"))
            .Concat(People).ToList();
        var full = Detect(new DetectionOptions { Threshold = 0.6, TrigramIndexThreshold = 1000 }, records);
        var indexed = Detect(new DetectionOptions { Threshold = 0.6, TrigramIndexThreshold = 10 }, records);

        // The pairs are sorted before comparing, so the order in which the detector reports them
        // does not matter.
        var pairs = (MatchResultSet set) => set.Results.Select(r => (r.Record1Id, r.Record2Id)).OrderBy(p => p).ToList();
        Assert.Contains(("1", "2"), pairs(indexed));
        Assert.Equal(pairs(full), pairs(indexed));
    }

    [Fact]
    public void SimilarityScorers_RankCloseStringsAboveDistantOnes()
    {
        Assert.Equal(1.0, SimilarityScorer.CalculateTrigramSimilarity("Smith", "Smith"));
        Assert.True(SimilarityScorer.CalculateTrigramSimilarity("Smith", "Smyth") >
                    SimilarityScorer.CalculateTrigramSimilarity("Smith", "Jones"));
        // kitten to sitting takes two substitutions and one insertion, giving 3. The swap ab to ba
        // costs 1 under Damerau-Levenshtein, where plain Levenshtein counts 2.
        Assert.Equal(3, SimilarityScorer.CalculateLevenshteinDistance("kitten", "sitting"));
        Assert.Equal(1, SimilarityScorer.CalculateDamerauLevenshteinDistance("ab", "ba"));
        Assert.True(SimilarityScorer.CalculateJaroWinklerSimilarity("Martha", "Marhta") > 0.95);
    }

    [Fact]
    public void PhoneticEncoders_GiveSoundAlikesTheSameCode()
    {
        // Robert keeps R, drops the vowels, and codes b as 1, r as 6 and t as 3, giving R163.
        // Rupert codes p as 1, like b, so it gets the same code.
        Assert.Equal("R163", PhoneticEncoder.Soundex("Robert"));
        Assert.Equal(PhoneticEncoder.Soundex("Robert"), PhoneticEncoder.Soundex("Rupert"));
        Assert.True(PhoneticEncoder.SoundsSimilar("Smith", "Smyth"));
        Assert.Equal(Metaphone3Encoder.EncodeString("Catherine"), Metaphone3Encoder.EncodeString("Kathryn"));
        Assert.NotEqual(Metaphone3Encoder.EncodeString("Smith"), Metaphone3Encoder.EncodeString("Jones"));
    }

    [Fact]
    public void TextPreprocessor_AppliesWordListsAndCleanup()
    {
        var lists = new WordLists();
        lists.LoadSynonymsFromLines(new[] { "Bob, Rob, Robert" });
        lists.LoadAddressAbbreviationsFromLines(new[] { "St, Str, Street" });
        lists.Compile();
        var preprocessor = new TextPreprocessor(lists);

        var options = new ColumnOptions
        {
            RemoveHonorifics = true, EquateSynonyms = true, RemovePunctuation = true,
            RemoveArticles = true, EquateAddressAbbreviations = true
        };
        // Expected trace: Mr. is removed, Bob becomes Robert through the synonym line, punctuation
        // is stripped, "the" is dropped but "of" is kept, St becomes Street, and the text is
        // upper-cased.
        Assert.Equal("ROBERT OF MAIN STREET", preprocessor.Process("Mr. Bob, of the Main St.", options));
        Assert.Equal("JOHN SMITH", preprocessor.Process("Smith  John", new ColumnOptions { IgnoreWordOrder = true }));
        // A negative MatchingCharacters keeps the last five characters, and "John Smith" ends in
        // "Smith".
        Assert.Equal("SMITH", preprocessor.Process("John Smith", new ColumnOptions { MatchingCharacters = -5 }));
        // ForNumericIds reduces the phone number to its ten digits.
        Assert.Equal("5551234567", preprocessor.Process("(555) 123-4567", ColumnOptions.ForNumericIds));
    }

    [Fact]
    public void SubstitutionEngine_ExpandsAbbreviationsInOrder()
    {
        var engine = new SubstitutionEngine();
        // The default rules must read "Dr." before a name as doctor and after a street name as
        // drive, and must turn the apostrophe in "John's" into a space.
        Assert.Equal("doctor Jones", engine.Apply("Dr. Jones"));
        Assert.Equal("12 Oak street", engine.Apply("12 Oak St"));
        Assert.Equal("12 Oak drive", engine.Apply("12 Oak Dr."));
        Assert.Equal("John s car", engine.Apply("John's car"));

        var custom = new SubstitutionEngine(new[] { new SubstitutionRule(@"\bAcme\b", "ACME Corporation") });
        Assert.Equal("ACME Corporation", custom.Apply("Acme"));
    }
}
