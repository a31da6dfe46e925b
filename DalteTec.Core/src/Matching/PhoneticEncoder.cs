/*
 * Turns a word into short sound-based codes so that differently spelled words can be compared for
 * equality. Soundex keeps the first letter and maps later consonants to digit groups through
 * GetSoundexCode, then pads or cuts the result to four characters. Metaphone moves a cursor over
 * the uppercased word with a switch over letters; each step writes a consonant sound and consumes
 * one to three letters. SoundsSimilar ties the two together: it compares Soundex codes first and
 * computes Metaphone codes only when those differ. Every method is static and keeps no state
 * between calls.
 */
using System.Text;

namespace DalteTec.Core.Matching;

/// <summary>
/// Provides phonetic encoding algorithms for matching words by how they sound.
/// </summary>
public static class PhoneticEncoder {
    /// <summary>
    /// Generates the Soundex code for a word.
    /// </summary>
    public static string Soundex(string text) {
        // Null, empty and whitespace-only input all give an empty code, so two such inputs compare
        // equal in SoundsSimilar.
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Non-letters are dropped after uppercasing, so "O'Brien" is coded from OBRIEN. Input with
        // no letters at all yields an empty code rather than a padded one.
        var upper = new string(text.ToUpperInvariant().Where(char.IsLetter).ToArray());
        if (upper.Length == 0)
            return string.Empty;

        var result = new StringBuilder();
        result.Append(upper[0]);

        // The first letter is written as a letter, but its digit is still remembered, so a
        // following letter with the same digit is skipped: "Pfister" keeps P, drops F (also 1),
        // and gives P236.
        var lastCode = GetSoundexCode(upper[0]);

        // The loop ends as soon as four characters are held, so later letters are never examined.
        for (int i = 1; i < upper.Length && result.Length < 4; i++) {
            var code = GetSoundexCode(upper[i]);

            // A '0' code is never written, but it still becomes lastCode. A repeated digit
            // separated by one of these letters is therefore written again: "Ashcraft" gives A226,
            // because the H between S and C resets lastCode.
            if (code != '0' && code != lastCode)
                result.Append(code);

            lastCode = code;
        }

        // Short codes are padded with '0', so "Lee" gives L000, while "Robert" fills all four
        // places as R163.
        while (result.Length < 4)
            result.Append('0');

        return result.ToString();
    }

    /// <summary>
    /// Vowels, H, W, Y and any letter outside the listed groups, accented letters included, map to
    /// '0'.
    /// </summary>
    private static char GetSoundexCode(char c) {
        return c switch {
            'B' or 'F' or 'P' or 'V' => '1',
            'C' or 'G' or 'J' or 'K' or 'Q' or 'S' or 'X' or 'Z' => '2',
            'D' or 'T' => '3',
            'L' => '4',
            'M' or 'N' => '5',
            'R' => '6',
            _ => '0'
        };
    }

    /// <summary>
    /// Generates the Metaphone code for a word.
    /// </summary>
    public static string Metaphone(string text) {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // The word is not filtered, so digits, spaces and punctuation reach the default case and
        // are skipped.
        var word = text.ToUpperInvariant();
        var result = new StringBuilder();

        int n = word.Length;
        int i = 0;

        if (n > 1 && StartsWithSilent(word))
            i = 1;
        // The first letter coded, which for "AE" is the E.
        int first = i;

        // The length is checked before each letter, and X appends two characters at once, so a
        // finished code can hold seven characters.
        while (i < n && result.Length < 6) {
            char c = word[i];

            switch (c) {
                case 'A' or 'E' or 'I' or 'O' or 'U':
                    // A vowel is written, always as 'A', only when it is the first letter coded,
                    // so a leading AE yields A from its E.
                    if (i == first)
                        result.Append('A');
                    i++;
                    break;

                case 'B':
                    result.Append('P');
                    // A doubled letter consumes both positions and writes one code; most consonant
                    // cases below follow this pattern.
                    i += (i + 1 < n && word[i + 1] == 'B') ? 2 : 1;
                    break;

                case 'C':
                    // CH gives X, C before I, E or Y gives S, and any other C gives K.
                    if (i + 1 < n && word[i + 1] == 'H') {
                        result.Append('X');
                        i += 2;
                    }
                    else if (i + 1 < n && "IEY".Contains(word[i + 1])) {
                        result.Append('S');
                        i++;
                    }
                    else {
                        result.Append('K');
                        i++;
                    }
                    break;

                case 'D':
                    // DG before I, E or Y is coded J and all three letters are consumed, so "EDGE"
                    // codes as AJ.
                    if (i + 2 < n && word[i + 1] == 'G' && "IEY".Contains(word[i + 2])) {
                        result.Append('J');
                        i += 3;
                    }
                    else {
                        result.Append('T');
                        i += (i + 1 < n && word[i + 1] == 'D') ? 2 : 1;
                    }
                    break;

                case 'F':
                    result.Append('F');
                    i += (i + 1 < n && word[i + 1] == 'F') ? 2 : 1;
                    break;

                case 'G':
                    // GH is silent and both letters are skipped; G before I, E or Y becomes J.
                    if (i + 1 < n && word[i + 1] == 'H') {
                        i += 2;
                    }
                    else if (i + 1 < n && "IEY".Contains(word[i + 1])) {
                        result.Append('J');
                        i++;
                    }
                    else {
                        result.Append('K');
                        i += (i + 1 < n && word[i + 1] == 'G') ? 2 : 1;
                    }
                    break;

                case 'H':
                    // H before a consonant is silent. Otherwise H is written only at the start of
                    // the word or after a consonant, so "JOHN" gives JN.
                    if (i + 1 < n && !"AEIOU".Contains(word[i + 1])) {
                        i++;
                    }
                    else if (i == 0 || !"AEIOU".Contains(word[i - 1])) {
                        result.Append('H');
                        i++;
                    }
                    else {
                        i++;
                    }
                    break;

                case 'J':
                    result.Append('J');
                    i += (i + 1 < n && word[i + 1] == 'J') ? 2 : 1;
                    break;

                case 'K':
                    result.Append('K');
                    i += (i + 1 < n && word[i + 1] == 'K') ? 2 : 1;
                    break;

                case 'L':
                    result.Append('L');
                    i += (i + 1 < n && word[i + 1] == 'L') ? 2 : 1;
                    break;

                case 'M':
                    result.Append('M');
                    i += (i + 1 < n && word[i + 1] == 'M') ? 2 : 1;
                    break;

                case 'N':
                    result.Append('N');
                    i += (i + 1 < n && word[i + 1] == 'N') ? 2 : 1;
                    break;

                case 'P':
                    // PH becomes F with both letters consumed; PP consumes two and writes one P.
                    result.Append(i + 1 < n && word[i + 1] == 'H' ? 'F' : 'P');
                    i += (i + 1 < n && word[i + 1] is 'H') ? 2 : (i + 1 < n && word[i + 1] == 'P') ? 2 : 1;
                    break;

                case 'Q':
                    result.Append('K');
                    i += (i + 1 < n && word[i + 1] == 'Q') ? 2 : 1;
                    break;

                case 'R':
                    result.Append('R');
                    i += (i + 1 < n && word[i + 1] == 'R') ? 2 : 1;
                    break;

                case 'S':
                    if (i + 1 < n && word[i + 1] == 'H') {
                        result.Append('X');
                        i += 2;
                    }
                    else {
                        result.Append('S');
                        i += (i + 1 < n && word[i + 1] == 'S') ? 2 : 1;
                    }
                    break;

                case 'T':
                    if (i + 1 < n && word[i + 1] == 'H') {
                        // TH is written as the digit '0', not the letter O: "THOMAS" gives 0MS.
                        result.Append('0');
                        i += 2;
                    }
                    else {
                        result.Append('T');
                        i += (i + 1 < n && word[i + 1] == 'T') ? 2 : 1;
                    }
                    break;

                case 'V':
                    result.Append('F');
                    i += (i + 1 < n && word[i + 1] == 'V') ? 2 : 1;
                    break;

                case 'W':
                    // W, and Y below, are kept only directly before a vowel; in every other
                    // position they are dropped.
                    if (i + 1 < n && "AEIOU".Contains(word[i + 1]))
                        result.Append('W');
                    i++;
                    break;

                case 'X':
                    result.Append("KS");
                    i++;
                    break;

                case 'Y':
                    if (i + 1 < n && "AEIOU".Contains(word[i + 1]))
                        result.Append('Y');
                    i++;
                    break;

                case 'Z':
                    result.Append('S');
                    i += (i + 1 < n && word[i + 1] == 'Z') ? 2 : 1;
                    break;

                // Letters with no case here and every non-letter advance the cursor without
                // writing anything.
                default:
                    i++;
                    break;
            }
        }

        return result.ToString();
    }

    private static bool StartsWithSilent(string word) {
        if (word.Length < 2)
            return false;

        var first = word.Substring(0, 2);
        return first is "KN" or "GN" or "PN" or "AE" or "WR";
    }

    /// <summary>
    /// Checks if two words sound similar using Soundex and Metaphone.
    /// </summary>
    public static bool SoundsSimilar(string text1, string text2) {
        // Metaphone runs only when the Soundex codes differ. Two inputs without letters, such as
        // "123" and "456", both get empty Soundex codes and count as similar.
        var s1 = Soundex(text1);
        var s2 = Soundex(text2);

        if (s1 == s2)
            return true;

        var m1 = Metaphone(text1);
        var m2 = Metaphone(text2);

        return m1 == m2;
    }
}
