using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalteTec.Core.Matching;
using DalteTec.Core.Preprocessing;

namespace DalteTec.Desktop.Views
{
    public partial class PlaygroundWindow : Window
    {
        private readonly TextPreprocessor _preprocessor;
        private readonly bool _debugMode;

        /// <summary>
        /// The service provider is optional. Without it, debug mode stays off and the word lists
        /// load from the default data folder under local application data.
        /// </summary>
        public PlaygroundWindow(IServiceProvider? serviceProvider = null)
        {
            InitializeComponent();

            // Check debug mode from app state
            _debugMode = false;
            if (serviceProvider != null)
            {
                var appStateService = serviceProvider.GetService(typeof(Desktop.Services.IAppStateService))
                    as Desktop.Services.IAppStateService;
                if (appStateService != null)
                {
                    // A constructor cannot await, so the app state is read synchronously here. A
                    // missing state or a missing service leaves debug mode off.
                    var appState = appStateService.GetStateAsync().Result;
                    _debugMode = appState?.DebugMode ?? false;
                }
            }

            // Hide debug-only sections when debug mode is off
            if (!_debugMode)
            {
                // These labels are hidden, not removed, so OnCalculateScoreClicked can still write
                // to them without a null check.
                LblTotalTrigramsLabel.Visibility = Visibility.Collapsed;
                LblTotalTrigrams.Visibility = Visibility.Collapsed;
                LblMatchingTrigramsLabel.Visibility = Visibility.Collapsed;
                LblMatchingTrigrams.Visibility = Visibility.Collapsed;
                TrigramDetailsSection.Visibility = Visibility.Collapsed;
            }

            // Load word lists from config files
            var wordLists = LoadWordLists(serviceProvider);
            // The preprocessor is built once, so later edits to the word-list files only take
            // effect when the window is reopened.
            _preprocessor = new TextPreprocessor(wordLists);

            // Apply general search defaults
            ApplyGeneralSearchDefaults();
        }

        /// <summary>
        /// Any list whose file is missing keeps the default from WordLists. An exception stops
        /// loading at that step, skips Compile, and the partly filled lists are still returned.
        /// </summary>
        private WordLists LoadWordLists(IServiceProvider? serviceProvider)
        {
            var wordLists = new WordLists();

            // Get data directory path
            string dataDir;
            if (serviceProvider != null)
            {
                var appStateService = serviceProvider.GetService(typeof(Desktop.Services.IAppStateService))
                    as Desktop.Services.IAppStateService;
                // If the app state service is not registered, this falls back to the same folder
                // used when no provider is given.
                dataDir = appStateService != null
                    ? System.IO.Path.Combine(appStateService.GetAppDataDirectory(), "Data")
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Contoso,Inc", "DalteTec", "Data");
            }
            else
            {
                dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Contoso,Inc", "DalteTec", "Data");
            }

            try
            {
                // Load honorifics
                var honorificsPath = System.IO.Path.Combine(dataDir, "honorific.txt");
                if (System.IO.File.Exists(honorificsPath))
                {
                    var content = System.IO.File.ReadAllText(honorificsPath);
                    // The file is split on commas, entries are trimmed and empty ones dropped; for
                    // example " Mr, ,Dr " yields ["Mr", "Dr"].
                    wordLists.Honorifics = content.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }

                // Load articles
                var articlesPath = System.IO.Path.Combine(dataDir, "articles.txt");
                if (System.IO.File.Exists(articlesPath))
                {
                    var content = System.IO.File.ReadAllText(articlesPath);
                    wordLists.Articles = content.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }

                // Load custom words
                var customPath = System.IO.Path.Combine(dataDir, "custom.txt");
                if (System.IO.File.Exists(customPath))
                {
                    var content = System.IO.File.ReadAllText(customPath);
                    // A blank custom file leaves CustomWords at its default rather than setting it
                    // to an empty array.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        wordLists.CustomWords = content.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    }
                }

                // Load synonyms
                var synonymsPath = System.IO.Path.Combine(dataDir, "synonyms.txt");
                if (System.IO.File.Exists(synonymsPath))
                {
                    var lines = System.IO.File.ReadAllLines(synonymsPath);
                    // Synonyms and abbreviations are line-based, unlike the comma-separated word
                    // files above.
                    wordLists.LoadSynonymsFromLines(lines);
                }

                // Load address abbreviations
                var abbreviationsPath = System.IO.Path.Combine(dataDir, "address_abbreviations.txt");
                if (System.IO.File.Exists(abbreviationsPath))
                {
                    var lines = System.IO.File.ReadAllLines(abbreviationsPath);
                    wordLists.LoadAddressAbbreviationsFromLines(lines);
                }

                // Compile word lists
                wordLists.Compile();
            }
            catch
            {
                // Ignore errors loading word lists
            }

            return wordLists;
        }

        private void OnRemoveNumericsChecked(object sender, RoutedEventArgs e)
        {
            // WPF raises Checked only when the box is ticked, so unticking one never touches the
            // other. The two options stay mutually exclusive.
            if (ChkRemoveNumerics.IsChecked == true)
            {
                ChkRemoveNonNumerics.IsChecked = false;
            }
        }

        private void OnRemoveNonNumericsChecked(object sender, RoutedEventArgs e)
        {
            if (ChkRemoveNonNumerics.IsChecked == true)
            {
                ChkRemoveNumerics.IsChecked = false;
            }
        }

        private void OnNameSearchDefaultsClicked(object sender, RoutedEventArgs e)
        {
            ApplyNameSearchDefaults();
        }

        private void OnGeneralSearchDefaultsClicked(object sender, RoutedEventArgs e)
        {
            ApplyGeneralSearchDefaults();
        }

        /// <summary>
        /// Name preset: turns on synonyms, title, article and all-blank removal, and word-order
        /// independence, which the general preset leaves off.
        /// </summary>
        private void ApplyNameSearchDefaults()
        {
            ChkEquateSynonyms.IsChecked = true;
            ChkEquateAddressAbbreviations.IsChecked = false;
            ChkRemoveTitles.IsChecked = true;
            ChkRemovePunctuation.IsChecked = true;
            ChkRemoveArticles.IsChecked = true;
            ChkRemoveCustom.IsChecked = false;
            ChkRemoveBlanks.IsChecked = true;
            ChkRemoveConsecutiveBlanks.IsChecked = true;
            ChkRemoveNumerics.IsChecked = false;
            ChkRemoveNonNumerics.IsChecked = false;
            ChkIgnoreCase.IsChecked = true;
            ChkUsePhonetic.IsChecked = false;
            ChkIgnoreWordOrder.IsChecked = true;
        }

        private void ApplyGeneralSearchDefaults()
        {
            ChkEquateSynonyms.IsChecked = false;
            ChkEquateAddressAbbreviations.IsChecked = false;
            ChkRemoveTitles.IsChecked = false;
            ChkRemovePunctuation.IsChecked = true;
            ChkRemoveArticles.IsChecked = false;
            ChkRemoveCustom.IsChecked = false;
            ChkRemoveBlanks.IsChecked = false;
            ChkRemoveConsecutiveBlanks.IsChecked = true;
            ChkRemoveNumerics.IsChecked = false;
            ChkRemoveNonNumerics.IsChecked = false;
            ChkIgnoreCase.IsChecked = true;
            ChkUsePhonetic.IsChecked = false;
            ChkIgnoreWordOrder.IsChecked = false;
        }

        private void OnCalculateScoreClicked(object sender, RoutedEventArgs e)
        {
            var raw1 = TxtValue1.Text ?? "";
            var raw2 = TxtValue2.Text ?? "";

            // Build column options from checkboxes
            var options = new ColumnOptions
            {
                EquateSynonyms = ChkEquateSynonyms.IsChecked ?? false,
                EquateAddressAbbreviations = ChkEquateAddressAbbreviations.IsChecked ?? false,
                RemoveHonorifics = ChkRemoveTitles.IsChecked ?? false,
                RemovePunctuation = ChkRemovePunctuation.IsChecked ?? false,
                RemoveArticles = ChkRemoveArticles.IsChecked ?? false,
                RemoveCustomWords = ChkRemoveCustom.IsChecked ?? false,
                RemoveAllBlanks = ChkRemoveBlanks.IsChecked ?? false,
                RemoveConsecutiveBlanks = ChkRemoveConsecutiveBlanks.IsChecked ?? false,
                RemoveDigits = ChkRemoveNumerics.IsChecked ?? false,
                RemoveNonDigits = ChkRemoveNonNumerics.IsChecked ?? false,
                IgnoreCase = ChkIgnoreCase.IsChecked ?? false,
                UsePhoneticSearch = ChkUsePhonetic.IsChecked ?? false,
                IgnoreWordOrder = ChkIgnoreWordOrder.IsChecked ?? false
            };

            // Apply preprocessing
            var normalized1 = _preprocessor.Process(raw1, options);
            var normalized2 = _preprocessor.Process(raw2, options);

            // "(empty)" is for display only; scoring and trigrams use the real empty string.
            LblNormalized1.Text = !string.IsNullOrEmpty(normalized1) ? normalized1 : "(empty)";
            LblNormalized2.Text = !string.IsNullOrEmpty(normalized2) ? normalized2 : "(empty)";

            // Compute trigrams
            var t1 = TrigramGenerator.GenerateList(normalized1, 3);
            var t2 = TrigramGenerator.GenerateList(normalized2, 3);

            var set1 = new HashSet<string>(t1, StringComparer.Ordinal);
            // Every entry in t2 that also occurs in t1 is counted, so duplicates in t2 count once
            // each. For example, with 5 trigrams in t1, 4 in t2 and 2 shared, total is 5 + 4 − 2 =
            // 7.
            var matching = t2.Where(t => set1.Contains(t)).ToList();

            int total = t1.Count + t2.Count - matching.Count;

            // Calculate score
            var triScore = SimilarityScorer.CalculateTrigramSimilarityWithDetails(normalized1, normalized2).Item1;
            var jwScore = SimilarityScorer.CalculateJaroWinklerSimilarity(normalized1, normalized2, 0.1);
            var score = SimilarityScorer.CalculateBestSimilarity(normalized1, normalized2);

            // Show score with component breakdown for debugging
            if (_debugMode)
            {
                // The JW/Tri breakdown appears only when Jaro-Winkler beats the trigram score.
                // Otherwise the score is shown as a raw four-decimal fraction next to the
                // percentage.
                LblScore.Text = jwScore > triScore
                    ? $"{score:P1} (JW: {jwScore:F2}, Tri: {triScore:F2})"
                    : $"{score:P1} ({score:F4})";
            }
            else
            {
                LblScore.Text = $"{score:P1}";
            }

            LblTotalTrigrams.Text = total.ToString();
            LblMatchingTrigrams.Text = matching.Count.ToString();

            // Character constraint check
            var selectedConstraint = (CmbCharsToMatch.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "= 0";
            var (constraintPassed, constraintMessage) = CheckCharConstraint(normalized1, normalized2, selectedConstraint);
            LblCharConstraint.Text = constraintMessage;
            LblCharConstraint.Foreground = constraintPassed
                ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
                : (System.Windows.Media.Brush)FindResource("DangerBrush");

            // Update trigram display for debug mode
            TxtTrigrams1.Text = t1.Count > 0 ? string.Join(", ", t1.Select(t => $"[{t}]")) : "(no trigrams)";
            TxtTrigrams2.Text = t2.Count > 0 ? string.Join(", ", t2.Select(t => $"[{t}]")) : "(no trigrams)";
        }

        /// <summary>
        /// Returns whether the leading-character rule holds plus a message for display. Both
        /// arguments must be non-null.
        /// </summary>
        private (bool passed, string message) CheckCharConstraint(string val1, string val2, string constraint)
        {
            // Upper-casing lets the "All" and "None" combo items match the checks below.
            constraint = constraint.Trim().ToUpperInvariant();

            // "= 0" is caught here because the generic "=" branch only accepts n greater than 0.
            if (constraint == "= 0" || constraint == "=0")
            {
                return (true, "No constraint (= 0)");
            }

            if (constraint == "ALL")
            {
                var passed = val1 == val2;
                return (passed, passed ? "PASS: Values match exactly" : "FAIL: Values do not match exactly");
            }

            if (constraint == "NONE")
            {
                return (true, "PASS: No matching required");
            }

            // Parse "= N" (first N chars must match)
            if (constraint.StartsWith("="))
            {
                var numPart = constraint.Substring(1).Trim();
                if (int.TryParse(numPart, out int n) && n > 0)
                {
                    // A value shorter than n is compared whole. With n = 3, "ab" against "abc"
                    // compares "ab" with "abc" and fails.
                    var sub1 = val1.Length >= n ? val1.Substring(0, n) : val1;
                    var sub2 = val2.Length >= n ? val2.Substring(0, n) : val2;
                    var passed = sub1 == sub2;
                    return (passed, passed
                        ? $"PASS: First {n} chars match [{sub1}] = [{sub2}]"
                        : $"FAIL: First {n} chars differ [{sub1}] != [{sub2}]");
                }
            }

            // Parse "<> N" (first N chars must differ)
            if (constraint.StartsWith("<>"))
            {
                var numPart = constraint.Substring(2).Trim();
                if (int.TryParse(numPart, out int n) && n > 0)
                {
                    var sub1 = val1.Length >= n ? val1.Substring(0, n) : val1;
                    var sub2 = val2.Length >= n ? val2.Substring(0, n) : val2;
                    var passed = sub1 != sub2;
                    return (passed, passed
                        ? $"PASS: First {n} chars differ [{sub1}] != [{sub2}]"
                        : $"FAIL: First {n} chars match [{sub1}] = [{sub2}]");
                }
            }

            // Text that does not parse passes, so an unrecognized rule never blocks a match.
            return (true, "Unknown constraint: " + constraint);
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
