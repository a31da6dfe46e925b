/*
 * Scores how alike two strings are, mostly as values where 1 means identical, and also gives raw
 * edit distances. The trigram scores pad each string through TrigramGenerator and compare the
 * trigrams as multisets in MultisetOverlap, so a repeated trigram must be matched copy for copy.
 * CalculateBestSimilarity is the combined entry point: it takes the larger of the trigram score
 * and a secondary score. The secondary score is a Damerau-Levenshtein similarity for two digit
 * strings, Jaro-Winkler for strings of comparable length, and 0 otherwise. Every method is static
 * and keeps no state between calls.
 */
namespace DalteTec.Core.Matching;

/// <summary>
/// Provides similarity scoring algorithms for fuzzy matching.
/// </summary>
public static class SimilarityScorer {
    /// <summary>
    /// VB.NET-compatible trigram similarity, robust to duplicate n-grams.
    /// </summary>
    public static double CalculateTrigramSimilarity(string text1, string text2) {
        // Two null or empty strings count as identical (1.0), while one empty side against a
        // non-empty one scores 0.
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return 1.0;

        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0.0;

        // Repeats are kept in these lists. "abc" is padded to "  abc " and gives four trigrams: "
        // a", " ab", "abc", "bc ".
        var trigrams1 = TrigramGenerator.GenerateWithDuplicates(text1);
        var trigrams2 = TrigramGenerator.GenerateWithDuplicates(text2);

        // "abc" against "abd": each has four trigrams and two are shared, so the union is 4+4-2=6
        // and the score is 2/6 ≈ 0.333.
        var (hits, unionCount) = MultisetOverlap(trigrams1, trigrams2);
        return unionCount == 0 ? 0.0 : (double)hits / unionCount;
    }

    /// <summary>
    /// Computes trigram similarity from pre-computed trigram lists.
    /// </summary>
    public static double CalculateTrigramSimilarity(
        IReadOnlyList<string> trigrams1,
        IReadOnlyList<string> trigrams2) {
        // Passing GenerateWithDuplicates output for both strings gives the same score as the
        // string overload, since an empty string yields an empty list.
        if (trigrams1.Count == 0 && trigrams2.Count == 0)
            return 1.0;

        if (trigrams1.Count == 0 || trigrams2.Count == 0)
            return 0.0;

        var (hits, unionCount) = MultisetOverlap(trigrams1, trigrams2);
        return unionCount == 0 ? 0.0 : (double)hits / unionCount;
    }

    /// <summary>
    /// Computes trigram similarity and returns the diagnostics used by word matching.
    /// </summary>
    public static (double score, int unionCount, int hits) CalculateTrigramSimilarityWithDetails(
        string text1,
        string text2) {
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return (1.0, 0, 0);

        // When one side is empty, unionCount is the other side's trigram count from GenerateList,
        // which drops repeated trigrams; the path below counts repeats.
        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2)) {
            int trigramCount = string.IsNullOrEmpty(text1)
                ? TrigramGenerator.GenerateList(text2).Count
                : TrigramGenerator.GenerateList(text1).Count;
            return (0.0, trigramCount, 0);
        }

        var trigrams1 = TrigramGenerator.GenerateWithDuplicates(text1);
        var trigrams2 = TrigramGenerator.GenerateWithDuplicates(text2);

        var (hits, unionCount) = MultisetOverlap(trigrams1, trigrams2);
        return (
            unionCount == 0 ? 0.0 : (double)hits / unionCount,
            unionCount,
            hits);
    }

    /// <summary>
    /// Every trigram of b uses up one remaining copy of an equal trigram in a, so hits never exceed
    /// either list's count of that trigram. "aaaa" (five trigrams, "aaa" twice) against "aaa"
    /// (four) gives 4 hits, a union of 5 and a score of 0.8.
    /// </summary>
    private static (int hits, int unionCount) MultisetOverlap(
        IReadOnlyList<string> a,
        IReadOnlyList<string> b) {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var trigram in a) {
            counts[trigram] = counts.TryGetValue(trigram, out var count) ? count + 1 : 1;
        }

        int hits = 0;
        foreach (var trigram in b) {
            if (counts.TryGetValue(trigram, out var count) && count > 0) {
                hits++;
                counts[trigram] = count - 1;
            }
        }

        int unionCount = a.Count + b.Count - hits;
        return (hits, unionCount);
    }

    /// <summary>
    /// Calculates the Jaccard index (intersection over union) for two sets.
    /// </summary>
    public static double CalculateJaccardIndex<T>(ISet<T> set1, ISet<T> set2) {
        // Two empty sets count as identical. One empty set against a non-empty one scores 0,
        // because the union is then positive and the intersection is 0.
        if (set1.Count == 0 && set2.Count == 0)
            return 1.0;

        var intersection = set1.Intersect(set2).Count();
        var union = set1.Count + set2.Count - intersection;

        return union > 0 ? (double)intersection / union : 0.0;
    }

    /// <summary>
    /// Calculates the Dice coefficient for two strings.
    /// </summary>
    public static double CalculateDiceCoefficient(string text1, string text2) {
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return 1.0;

        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0.0;

        // Dice works on distinct trigram sets, so repeats count once. "abc" against "abd" gives
        // 2*2/(4+4) = 0.5.
        var trigrams1 = TrigramGenerator.Generate(text1);
        var trigrams2 = TrigramGenerator.Generate(text2);

        var intersection = trigrams1.Intersect(trigrams2).Count();
        var total = trigrams1.Count + trigrams2.Count;

        return total > 0 ? 2.0 * intersection / total : 0.0;
    }

    /// <summary>
    /// Calculates the Levenshtein distance between two strings.
    /// </summary>
    public static int CalculateLevenshteinDistance(string text1, string text2) {
        // With an empty or null side the distance is the other side's length, or 0 when both are
        // empty.
        if (string.IsNullOrEmpty(text1))
            return text2?.Length ?? 0;

        if (string.IsNullOrEmpty(text2))
            return text1.Length;

        // Swapping makes text1 the shorter string, so both rows need only its length plus one
        // cells.
        if (text1.Length > text2.Length) {
            var temp = text2;
            text2 = text1;
            text1 = temp;
        }

        var m = text1.Length;
        var n = text2.Length;

        var previousRow = new int[m + 1];
        var currentRow = new int[m + 1];

        for (int j = 0; j <= m; j++)
            previousRow[j] = j;

        for (int i = 1; i <= n; i++) {
            currentRow[0] = i;

            for (int j = 1; j <= m; j++) {
                var cost = text1[j - 1] == text2[i - 1] ? 0 : 1;

                // Each cell takes the cheapest of deletion, insertion, and substitution or match,
                // each costing 1 except a match.
                currentRow[j] = Math.Min(
                    Math.Min(previousRow[j] + 1, currentRow[j - 1] + 1),
                    previousRow[j - 1] + cost);
            }

            (previousRow, currentRow) = (currentRow, previousRow);
        }

        // After the final swap previousRow holds the last row; "kitten" against "sitting" gives 3.
        return previousRow[m];
    }

    /// <summary>
    /// Calculates the Damerau-Levenshtein distance (includes transpositions).
    /// </summary>
    public static int CalculateDamerauLevenshteinDistance(string text1, string text2) {
        if (string.IsNullOrEmpty(text1))
            return text2?.Length ?? 0;

        if (string.IsNullOrEmpty(text2))
            return text1.Length;

        int m = text1.Length;
        int n = text2.Length;

        // No swap is done here; the three rows are sized by text2 so a transposition can look two
        // rows back.
        var prevPrev = new int[n + 1];
        var prev = new int[n + 1];
        var current = new int[n + 1];

        for (int j = 0; j <= n; j++)
            prev[j] = j;

        for (int i = 1; i <= m; i++) {
            current[0] = i;

            for (int j = 1; j <= n; j++) {
                var cost = text1[i - 1] == text2[j - 1] ? 0 : 1;

                current[j] = Math.Min(
                    Math.Min(prev[j] + 1, current[j - 1] + 1),
                    prev[j - 1] + cost);

                // Swapping two adjacent characters counts as one edit: "ab" against "ba" gives 1,
                // where CalculateLevenshteinDistance gives 2.
                if (i > 1 && j > 1 &&
                    text1[i - 1] == text2[j - 2] &&
                    text1[i - 2] == text2[j - 1]) {
                    current[j] = Math.Min(current[j], prevPrev[j - 2] + 1);
                }
            }

            (prevPrev, prev, current) = (prev, current, prevPrev);
        }

        // The rotation leaves the last computed row in prev.
        return prev[n];
    }

    /// <summary>
    /// Calculates a normalized similarity based on Damerau-Levenshtein distance.
    /// </summary>
    public static double CalculateDamerauLevenshteinSimilarity(string text1, string text2) {
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return 1.0;

        var maxLength = Math.Max(text1?.Length ?? 0, text2?.Length ?? 0);
        if (maxLength == 0)
            return 1.0;

        var distance = CalculateDamerauLevenshteinDistance(text1, text2);
        // The distance is scaled by the longer length: "ab" against "ba" gives 1 - 1/2 = 0.5.
        return 1.0 - (double)distance / maxLength;
    }

    /// <summary>
    /// Calculates a normalized similarity based on Levenshtein distance.
    /// </summary>
    public static double CalculateLevenshteinSimilarity(string text1, string text2) {
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return 1.0;

        var maxLength = Math.Max(text1?.Length ?? 0, text2?.Length ?? 0);
        if (maxLength == 0)
            return 1.0;

        var distance = CalculateLevenshteinDistance(text1, text2);
        // "kitten" against "sitting" gives 1 - 3/7 ≈ 0.571.
        return 1.0 - (double)distance / maxLength;
    }

    /// <summary>
    /// Calculates the Jaro similarity between two strings.
    /// </summary>
    public static double CalculateJaroSimilarity(string text1, string text2) {
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return 1.0;

        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0.0;

        // This equality check and every character comparison below are case-sensitive.
        if (text1 == text2)
            return 1.0;

        int len1 = text1.Length;
        int len2 = text2.Length;

        // The window is half the longer length minus one, with integer division. Two six-letter
        // words get 2; when both strings are at most three characters long the window is 0, so
        // only same-position characters match.
        int matchWindow = Math.Max(len1, len2) / 2 - 1;
        if (matchWindow < 0)
            matchWindow = 0;

        var matches1 = new bool[len1];
        var matches2 = new bool[len2];

        int matches = 0;
        int transpositions = 0;

        // Each character of text1 claims the first unclaimed equal character of text2 inside its
        // window, and a claimed character is never reused.
        for (int i = 0; i < len1; i++) {
            int start = Math.Max(0, i - matchWindow);
            int end = Math.Min(i + matchWindow + 1, len2);

            for (int j = start; j < end; j++) {
                if (matches2[j] || text1[i] != text2[j])
                    continue;

                matches1[i] = true;
                matches2[j] = true;
                matches++;
                break;
            }
        }

        if (matches == 0)
            return 0.0;

        // Matched characters of both strings are paired in order, and every pair that differs
        // counts as one transposition; half of that count is used.
        int k = 0;
        for (int i = 0; i < len1; i++) {
            if (!matches1[i])
                continue;

            while (!matches2[k])
                k++;

            if (text1[i] != text2[k])
                transpositions++;

            k++;
        }

        // "MARTHA" against "MARHTA": 6 matches and 2 differing pairs give (1 + 1 + 5/6) / 3 ≈
        // 0.944.
        return ((double)matches / len1 +
                (double)matches / len2 +
                (matches - transpositions / 2.0) / matches) / 3.0;
    }

    /// <summary>
    /// Calculates the Jaro-Winkler similarity between two strings.
    /// </summary>
    public static double CalculateJaroWinklerSimilarity(string text1, string text2, double prefixScale = 0.1) {
        var jaro = CalculateJaroSimilarity(text1, text2);
        // The prefix boost applies only when the Jaro score is at least 0.7.
        if (jaro < 0.7 || string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return jaro;

        int prefixLength = 0;
        // At most four leading characters are compared, case-insensitively, although the Jaro
        // score itself is case-sensitive.
        int maxPrefix = Math.Min(4, Math.Min(text1.Length, text2.Length));

        for (int i = 0; i < maxPrefix; i++) {
            if (char.ToUpperInvariant(text1[i]) != char.ToUpperInvariant(text2[i]))
                break;
            prefixLength++;
        }

        // "MARTHA" and "MARHTA" share the prefix MAR (3), so 0.944 + 3 * 0.1 * 0.056 ≈ 0.961.
        return jaro + prefixLength * prefixScale * (1.0 - jaro);
    }

    /// <summary>
    /// Returns the highest score across exact trigram, numeric, and Jaro-Winkler strategies.
    /// </summary>
    public static double CalculateBestSimilarity(string text1, string text2) {
        var trigramScore = CalculateTrigramSimilarity(text1, text2);
        var secondaryScore = CalculateSecondaryScore(text1, text2);

        return Math.Max(trigramScore, secondaryScore);
    }

    /// <summary>
    /// Returns the highest score using pre-computed trigrams and text for non-trigram strategies.
    /// </summary>
    public static double CalculateBestSimilarity(
        string text1,
        string text2,
        IReadOnlyList<string> trigrams1,
        IReadOnlyList<string> trigrams2) {
        var trigramScore = CalculateTrigramSimilarity(trigrams1, trigrams2);
        var secondaryScore = CalculateSecondaryScore(text1, text2);

        return Math.Max(trigramScore, secondaryScore);
    }

    private static double CalculateSecondaryScore(string? text1, string? text2) {
        // Two numeric strings skip Jaro-Winkler and the length check: "1234" against "1243" scores
        // 1 - 1/4 = 0.75.
        if (IsNumeric(text1) && IsNumeric(text2))
            return CalculateDamerauLevenshteinSimilarity(text1!, text2!);

        int len1 = text1?.Length ?? 0;
        int len2 = text2?.Length ?? 0;
        // When the shorter string is under half the length of the longer one the secondary score
        // is 0. "abc" against "abcdefg" is 3/7 ≈ 0.43, so only the trigram score counts.
        int maxLength = Math.Max(len1, len2);

        // Skip Jaro-Winkler only when text lengths are too far apart.
        if (maxLength > 0 && (double)Math.Min(len1, len2) / maxLength < JaroWinklerMinLengthRatio)
            return 0.0;

        // Also reached when both strings are null or empty, where the Jaro score returns 1.0.
        return CalculateJaroWinklerSimilarity(text1!, text2!);
    }

    /// <summary>
    /// Any letter rules a string out, and at least one digit is needed; other characters are
    /// allowed, so "12-34" and "$5.00" both count as numeric.
    /// </summary>
    private static bool IsNumeric(string? text) {
        if (string.IsNullOrEmpty(text))
            return false;

        bool hasDigit = false;
        foreach (char c in text) {
            if (char.IsLetter(c))
                return false;
            if (char.IsDigit(c))
                hasDigit = true;
        }

        return hasDigit;
    }

    /// <summary>
    /// Shortest-to-longest length ratio below which CalculateSecondaryScore returns 0 instead of a
    /// Jaro-Winkler score.
    /// </summary>
    private const double JaroWinklerMinLengthRatio = 0.5;

    /// <summary>
    /// Combines multiple similarity scores using weighted average.
    /// </summary>
    public static double CombineScores(params (double score, double weight)[] scoredWeights) {
        // The result is a weighted mean: (0.8, 2) and (0.5, 1) give (1.6 + 0.5) / 3 = 0.7. No
        // pairs, or a total weight of zero, gives 0.
        if (scoredWeights.Length == 0)
            return 0.0;

        double totalWeight = 0;
        double weightedSum = 0;

        foreach (var (score, weight) in scoredWeights) {
            weightedSum += score * weight;
            totalWeight += weight;
        }

        return totalWeight > 0 ? weightedSum / totalWeight : 0.0;
    }
}
