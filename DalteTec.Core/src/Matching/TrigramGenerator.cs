namespace DalteTec.Core.Matching;

/// <summary>
/// Utility class for generating n-grams from text.
/// </summary>
public static class TrigramGenerator {
    /// <summary>
    /// Default n-gram size.
    /// </summary>
    public const int DefaultNgramSize = 3;

    /// <summary>
    /// The front is padded with n-1 spaces and the end with one. Example: "AB" becomes "  AB " and
    /// gives "  A", " AB", "AB ".
    /// </summary>
    private static string Pad(string text, int ngramSize)
        => new string(' ', ngramSize - 1) + text + " ";

    /// <summary>
    /// Generates n-grams from text with space padding.
    /// </summary>
    public static HashSet<string> Generate(string text, int ngramSize = DefaultNgramSize) {
        var ngrams = new HashSet<string>(GenerateList(text, ngramSize), StringComparer.Ordinal);
        return ngrams;
    }

    /// <summary>
    /// Generates trigrams as a list (preserves order, without duplicates).
    /// </summary>
    public static List<string> GenerateList(string text, int ngramSize = DefaultNgramSize) {
        if (string.IsNullOrEmpty(text))
            return [];

        var paddedText = Pad(text, ngramSize);
        // The capacity equals the number of windows, which is the text length plus one for any
        // size.
        var ngrams = new List<string>(paddedText.Length - ngramSize + 1);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i <= paddedText.Length - ngramSize; i++) {
            var ngram = paddedText.Substring(i, ngramSize);
            // Only the first occurrence is kept, so order follows first appearance.
            if (seen.Add(ngram))
                ngrams.Add(ngram);
        }

        return ngrams;
    }

    /// <summary>
    /// Generates n-grams as a list (preserves order and duplicates for VB.NET compatibility).
    /// </summary>
    public static List<string> GenerateWithDuplicates(string text, int ngramSize = DefaultNgramSize) {
        if (string.IsNullOrEmpty(text))
            return new List<string>();

        var paddedText = Pad(text, ngramSize);
        var ngrams = new List<string>(paddedText.Length - ngramSize + 1);

        for (int i = 0; i <= paddedText.Length - ngramSize; i++) {
            ngrams.Add(paddedText.Substring(i, ngramSize));
        }

        return ngrams;
    }

    /// <summary>
    /// Calculates the Jaccard similarity between two n-gram sets.
    /// </summary>
    public static double CalculateJaccardSimilarity(HashSet<string> set1, HashSet<string> set2) {
        if (set1.Count == 0 && set2.Count == 0)
            return 1.0;

        if (set1.Count == 0 || set2.Count == 0)
            return 0.0;

        var intersection = set1.Intersect(set2).Count();
        var union = set1.Count + set2.Count - intersection;

        return union > 0 ? (double)intersection / union : 0.0;
    }

    /// <summary>
    /// Calculates the VB.NET-compatible trigram score.
    /// Returns 0 for identical strings, 33 for completely different.
    /// </summary>
    public static double CalculateVbScore(IReadOnlyList<string> trigrams1, IReadOnlyList<string> trigrams2) {
        if (trigrams1.Count == 0 && trigrams2.Count == 0)
            return 0.0;

        if (trigrams1.Count == 0 || trigrams2.Count == 0)
            return 33.0;

        var set1 = new HashSet<string>(trigrams1, StringComparer.Ordinal);
        // Every entry of the second list found in the first counts, duplicates included, so this
        // intersection can be more than a multiset overlap.
        int intersection = trigrams2.Count(t => set1.Contains(t));
        int union = trigrams1.Count + trigrams2.Count - intersection;

        // Example: 3 common out of a union of 6 gives 33 - 0.5 * 33 = 16.5.
        return union > 0 ? 33.0 - (double)intersection / union * 33.0 : 0.0;
    }

    /// <summary>
    /// Converts a VB trigram score to a 0-1 similarity percentage.
    /// </summary>
    public static double VbScoreToSimilarity(double vbScore)
        => Math.Max(0, Math.Min(1, (33.0 - vbScore) / 33.0));

    /// <summary>
    /// Converts a 0-1 similarity to VB.NET-compatible score (0-33).
    /// </summary>
    public static double SimilarityToVbScore(double similarity)
        => 33.0 - similarity * 33.0;
}
