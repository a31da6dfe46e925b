/*
 * Turns a word into two short phonetic keys, a primary and a secondary, by walking its upper-cased
 * letters from left to right. EncodeWithSecondary resets the instance fields and lets
 * SkipSilentStart handle the opening letters. It then calls ProcessCharacter repeatedly. Each rule
 * method reads the letters around _current through CharAt and StringAt, emits codes through
 * AddPhoneme, and moves _current past every letter it consumed. Because the cursor and both
 * buffers are fields, an instance holds one encoding at a time. The two keys differ only where a
 * soft G emits J for the primary and K for the secondary.
 */
using System.Text;

namespace DalteTec.Core.Matching
{
    /// <summary>
    /// Metaphone algorithm for phonetic string encoding.
    /// </summary>
    public sealed class Metaphone3Encoder
    {
        /// <summary>
        /// Per-call state: _word is the upper-cased input, _length its length, _current the index
        /// of the next unprocessed letter, and _maxLength the cap on each key. EncodeWithSecondary
        /// overwrites all of them at the start of every call.
        /// </summary>
        private string _word = "";
        private StringBuilder _primary = new();
        private StringBuilder _secondary = new();
        private int _length;
        private int _current;
        private int _maxLength;

        /// <summary>
        /// Read by IsVowel. CharAt returns '\0' for positions outside the word, and '\0' is not in
        /// this set, so those positions never count as vowels.
        /// </summary>
        private const string Vowels = "AEIOUY";
        private const string FrontVowels = "EIY";

        /// <summary>
        /// Encodes a string into its phonetic representation.
        /// </summary>
        public string Encode(string input, int maxLength = 8)
        {
            // The secondary key is discarded, and maxLength is passed through unchanged.
            return EncodeWithSecondary(input, maxLength).Primary;
        }

        /// <summary>
        /// Encodes a string, returning both primary and secondary encodings.
        /// </summary>
        public (string Primary, string Secondary) EncodeWithSecondary(string input, int maxLength = 8)
        {
            // Null, empty and whitespace-only input return two empty keys before any field is
            // touched.
            if (string.IsNullOrWhiteSpace(input))
                return (string.Empty, string.Empty);

            _maxLength = maxLength;
            // A negative maxLength makes the StringBuilder constructor throw. A maxLength of zero
            // gives two empty keys, because the loop never runs and AddPhoneme never appends.
            _primary = new StringBuilder(maxLength);
            _secondary = new StringBuilder(maxLength);
            // Upper-casing lets every rule compare against upper-case literals. Digits, spaces and
            // letters outside A–Z fall to the default branch of ProcessCharacter and are skipped.
            _word = input.ToUpperInvariant();
            _length = _word.Length;
            _current = 0;

            // Skip silent letters at start
            SkipSilentStart();

            // The loop continues while either key has room. A rule that appends two letters, such
            // as "KS" or "SK", to a key holding maxLength - 1 letters leaves it one over the cap:
            // with maxLength 8, seven letters plus "KS" gives nine.
            while (_current < _length && (_primary.Length < _maxLength || _secondary.Length < _maxLength))
            {
                ProcessCharacter();
            }

            return (_primary.ToString(), _secondary.ToString());
        }

        /// <summary>
        /// A leading KN, GN, PN, WR or PS starts the cursor at 1, dropping the first letter.
        /// "KNIGHT" yields N, a silent I, a silent GH (followed by T, not a vowel) and T, giving
        /// "NT". A leading X emits S and also starts the cursor at 1.
        /// </summary>
        private void SkipSilentStart()
        {
            if (_length > 1)
            {
                // Because _length > 1 here, this always takes exactly two letters.
                var start2 = _word.Substring(0, Math.Min(2, _length));
                if (start2 == "GN" || start2 == "KN" || start2 == "PN" ||
                    start2 == "WR" || start2 == "PS")
                    _current = 1;
            }

            if (_length > 0 && _word[0] == 'X')
            {
                AddPhoneme("S");
                _current = 1;
            }
        }

        /// <summary>
        /// Every branch advances _current by at least one; otherwise the loop in
        /// EncodeWithSecondary would never end.
        /// </summary>
        private void ProcessCharacter()
        {
            switch (_word[_current])
            {
                case 'A' or 'E' or 'I' or 'O' or 'U' or 'Y':
                    ProcessVowel();
                    break;
                case 'B':
                    ProcessB();
                    break;
                case 'C':
                    ProcessC();
                    break;
                case 'D':
                    ProcessD();
                    break;
                case 'F':
                    ProcessF();
                    break;
                case 'G':
                    ProcessG();
                    break;
                case 'H':
                    ProcessH();
                    break;
                case 'J':
                    ProcessJ();
                    break;
                case 'K':
                    ProcessK();
                    break;
                case 'L':
                    ProcessL();
                    break;
                case 'M':
                    ProcessM();
                    break;
                case 'N':
                    ProcessN();
                    break;
                case 'P':
                    ProcessP();
                    break;
                case 'Q':
                    ProcessQ();
                    break;
                case 'R':
                    ProcessR();
                    break;
                case 'S':
                    ProcessS();
                    break;
                case 'T':
                    ProcessT();
                    break;
                case 'V':
                    ProcessV();
                    break;
                case 'W':
                    ProcessW();
                    break;
                case 'X':
                    ProcessX();
                    break;
                case 'Z':
                    ProcessZ();
                    break;
                default:
                    _current++;
                    break;
            }
        }

        /// <summary>
        /// Only a vowel at index 0 gives a code, always "A", and later vowels are silent. So "ANNA"
        /// and "ANN" both encode to "AN".
        /// </summary>
        private void ProcessVowel()
        {
            if (_current == 0)
                AddPhoneme("A");
            _current++;
        }

        private void ProcessB()
        {
            AddPhoneme("P");
            // A doubled letter is consumed in one step and gives one code; the single-letter rules
            // below repeat this pattern.
            _current += CharAt(_current + 1) == 'B' ? 2 : 1;
        }

        private void ProcessC()
        {
            // Various C rules
            if (StringAt(_current, 2, "CH"))
            {
                // Special case for CH
                if (_current > 0 && StringAt(_current - 1, 4, "OCHO", "UCHO"))
                {
                    // The four-letter window starts one letter before the C, so an O or U before
                    // "CHO" gives K.
                    AddPhoneme("K");
                    _current += 2;
                    return;
                }
                // At the start of the word, CHOR, CHAE, CHEM and CHOP give K instead of X.
                if (_current == 0 && StringAt(_current, 4, "CHOR", "CHAE", "CHEM", "CHOP"))
                {
                    AddPhoneme("K");
                    _current += 2;
                    return;
                }
                // Regular CH
                AddPhoneme("X");
                _current += 2;
                return;
            }

            if (CharAt(_current + 1) is 'E' or 'I' or 'Y')
            {
                // Soft C
                if (_current > 0 && CharAt(_current - 1) == 'S')
                {
                    _current++;
                    return;
                }
                AddPhoneme("S");
                _current++;
                return;
            }

            // CK gives one K and consumes both letters.
            if (CharAt(_current + 1) == 'K')
            {
                AddPhoneme("K");
                _current += 2;
                return;
            }

            AddPhoneme("K");
            _current += CharAt(_current + 1) == 'C' ? 2 : 1;
        }

        private void ProcessD()
        {
            if (StringAt(_current, 2, "DG") && CharAt(_current + 2) is 'E' or 'I' or 'Y')
            {
                AddPhoneme("J");
                _current += 3;
                return;
            }
            AddPhoneme("T");
            _current += CharAt(_current + 1) == 'D' ? 2 : 1;
        }

        private void ProcessF()
        {
            AddPhoneme("F");
            _current += CharAt(_current + 1) == 'F' ? 2 : 1;
        }

        private void ProcessG()
        {
            if (CharAt(_current + 1) == 'H')
            {
                if (_current + 2 < _length && IsVowel(_current + 2))
                {
                    // GH followed by a vowel
                    if (_current == 0)
                    {
                        AddPhoneme("K");
                        _current += 2;
                        return;
                    }
                    // After A, O or U, a GH before a vowel is silent. Elsewhere, as at the start
                    // of the word, it gives K.
                    if (_current > 0 && CharAt(_current - 1) is 'A' or 'O' or 'U')
                    {
                        _current += 2;
                        return;
                    }
                    AddPhoneme("K");
                    _current += 2;
                    return;
                }
                _current += 2; // Silent GH
                return;
            }

            // In GN the G is dropped and the N is left for ProcessN.
            if (CharAt(_current + 1) == 'N')
            {
                _current++;
                return;
            }

            if (CharAt(_current + 1) is 'E' or 'I' or 'Y')
            {
                // GET, GEA, GIR and GIV keep a hard K in both keys. The three-letter window must
                // fit inside the word, so a G two letters from the end never matches here.
                if (StringAt(_current, 3, "GET", "GEA", "GIR", "GIV"))
                {
                    AddPhoneme("K");
                    _current++;
                    return;
                }
                // "GEORGE" takes this branch for both G's, since "GEO" is not listed and the final
                // window runs past the end. Its primary key is "JRJ" and its secondary "KRK".
                AddPhoneme("J", "K");
                // Only the G is consumed, so the following vowel is handled by ProcessVowel.
                _current++;
                return;
            }

            AddPhoneme("K");
            _current += CharAt(_current + 1) == 'G' ? 2 : 1;
        }

        private void ProcessH()
        {
            // H gives a code only when a vowel follows and H is first or follows a non-vowel. So
            // "HAT" gives "HT", while in "AHA" the H is silent and the result is "A".
            if ((_current + 1 < _length && IsVowel(_current + 1)) && 
                (_current == 0 || !IsVowel(_current - 1)))
            {
                AddPhoneme("H");
            }
            _current++;
        }

        private void ProcessJ()
        {
            // JOSE at the cursor, or a word starting with "SAN " (space included), turns J into H.
            // Only the J is consumed.
            if (StringAt(_current, 4, "JOSE") || StringAt(0, 4, "SAN "))
            {
                AddPhoneme("H");
                _current++;
                return;
            }
            AddPhoneme("J");
            _current += CharAt(_current + 1) == 'J' ? 2 : 1;
        }

        private void ProcessK()
        {
            AddPhoneme("K");
            _current += CharAt(_current + 1) == 'K' ? 2 : 1;
        }

        private void ProcessL()
        {
            AddPhoneme("L");
            _current += CharAt(_current + 1) == 'L' ? 2 : 1;
        }

        private void ProcessM()
        {
            AddPhoneme("M");
            _current += CharAt(_current + 1) == 'M' ? 2 : 1;
        }

        private void ProcessN()
        {
            AddPhoneme("N");
            _current += CharAt(_current + 1) == 'N' ? 2 : 1;
        }

        private void ProcessP()
        {
            // PH gives a single F for both letters.
            if (CharAt(_current + 1) == 'H')
            {
                AddPhoneme("F");
                _current += 2;
                return;
            }
            AddPhoneme("P");
            // PB and PP both give a single P and consume two letters.
            _current += CharAt(_current + 1) is 'B' or 'P' ? 2 : 1;
        }

        private void ProcessQ()
        {
            AddPhoneme("K");
            _current += CharAt(_current + 1) == 'Q' ? 2 : 1;
        }

        private void ProcessR()
        {
            AddPhoneme("R");
            _current += CharAt(_current + 1) == 'R' ? 2 : 1;
        }

        private void ProcessS()
        {
            if (StringAt(_current, 2, "SH"))
            {
                AddPhoneme("X");
                _current += 2;
                return;
            }
            if (StringAt(_current, 3, "SIO", "SIA"))
            {
                AddPhoneme("X");
                _current += 3;
                return;
            }
            if (StringAt(_current, 2, "SC") && CharAt(_current + 2) is 'E' or 'I' or 'Y')
            {
                AddPhoneme("S");
                _current++;
                return;
            }
            if (StringAt(_current, 3, "SCH"))
            {
                // Both letters of "SK" are appended in one call.
                AddPhoneme("SK");
                _current += 3;
                return;
            }
            AddPhoneme("S");
            // SS and SZ give a single S.
            _current += CharAt(_current + 1) is 'S' or 'Z' ? 2 : 1;
        }

        private void ProcessT()
        {
            if (StringAt(_current, 2, "TH"))
            {
                // TH is coded as the digit "0".
                AddPhoneme("0");
                _current += 2;
                return;
            }
            if (StringAt(_current, 4, "TION", "TIAL", "TIEN"))
            {
                AddPhoneme("X");
                // Only three letters are consumed, leaving the N or L for its own rule. So
                // "NATION" gives N, X, N: "NXN".
                _current += 3;
                return;
            }
            if (StringAt(_current, 3, "TCH"))
            {
                // In TCH the T is dropped, and ProcessC then codes the CH as X.
                _current++;
                return;
            }
            AddPhoneme("T");
            _current += CharAt(_current + 1) is 'D' or 'T' ? 2 : 1;
        }

        private void ProcessV()
        {
            AddPhoneme("F");
            _current += CharAt(_current + 1) == 'V' ? 2 : 1;
        }

        private void ProcessW()
        {
            if (CharAt(_current + 1) == 'H')
            {
                // WH emits "A" and consumes both letters.
                AddPhoneme("A");
                _current += 2;
                return;
            }
            // Otherwise W emits "A" only before a vowel. It is silent before a consonant or at the
            // end of the word.
            if (_current + 1 < _length && IsVowel(_current + 1))
                AddPhoneme("A");
            _current++;
        }

        private void ProcessX()
        {
            // Only a non-initial X reaches here, since a leading X is consumed by SkipSilentStart.
            AddPhoneme("KS");
            _current++;
        }

        private void ProcessZ()
        {
            if (CharAt(_current + 1) == 'H')
            {
                // ZH gives J, and ZZ below gives one S.
                AddPhoneme("J");
                _current += 2;
                return;
            }
            AddPhoneme("S");
            _current += CharAt(_current + 1) == 'Z' ? 2 : 1;
        }

        private void AddPhoneme(string primary, string? secondary = null)
        {
            // Each key is checked against the cap separately. With no secondary given, the primary
            // text goes to both keys.
            if (_primary.Length < _maxLength)
                _primary.Append(primary);
            if (_secondary.Length < _maxLength)
                _secondary.Append(secondary ?? primary);
        }

        private char CharAt(int index)
        {
            // Rules can peek before or after the cursor without their own bounds checks, because
            // any index outside the word yields '\0'.
            if (index < 0 || index >= _length) return '\0';
            return _word[index];
        }

        private bool IsVowel(int index)
        {
            var c = CharAt(index);
            return Vowels.Contains(c);
        }

        private bool StringAt(int start, int length, params string[] strings)
        {
            // A window starting before 0 or running past the end never matches. The comparison is
            // exact and case-sensitive against the upper-cased word, so patterns must be upper
            // case.
            if (start < 0 || start + length > _length)
                return false;
            var substring = _word.Substring(start, length);
            foreach (var s in strings)
            {
                if (s == substring)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Encodes a string and returns its phonetic representation.
        /// </summary>
        public static string EncodeString(string input, int maxLength = 8)
        {
            // A new instance per call, so no state carries over between inputs.
            var encoder = new Metaphone3Encoder();
            return encoder.Encode(input, maxLength);
        }

        /// <summary>
        /// Checks if two strings sound similar using Metaphone.
        /// </summary>
        public static bool SoundsSimilar(string text1, string text2)
        {
            // One encoder serves both inputs; this works because EncodeWithSecondary resets every
            // field at the start of each call.
            var encoder = new Metaphone3Encoder();
            var (p1, s1) = encoder.EncodeWithSecondary(text1);
            var (p2, s2) = encoder.EncodeWithSecondary(text2);
            // A match on any of the four cross comparisons counts. So "GEORGE" (JRJ/KRK) matches
            // "KIRK" (KRK) through its secondary key. Inputs that produce no codes, such as blank
            // or digit-only text, all give empty keys and match one another.
            return p1 == p2 || p1 == s2 || s1 == p2 || s1 == s2;
        }

        /// <summary>
        /// Calculates phonetic similarity using Metaphone.
        /// </summary>
        public static double CalculateSimilarity(string text1, string text2)
        {
            // Two null-or-empty inputs count as identical, and one alone scores 0. Whitespace-only
            // text passes these checks and encodes to an empty key.
            if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
                return 1.0;
            if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
                return 0.0;

            var encoder = new Metaphone3Encoder();
            // Only primary keys, capped at the default length of 8, are compared.
            var primary1 = encoder.Encode(text1);
            var primary2 = encoder.Encode(text2);

            if (primary1 == primary2)
                return 1.0;

            // Use Levenshtein on phonetic encoding
            return SimilarityScorer.CalculateLevenshteinSimilarity(primary1, primary2);
        }
    }
}
