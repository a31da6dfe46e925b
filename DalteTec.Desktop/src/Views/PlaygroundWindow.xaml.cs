/*
 * Provides a window for trying matching settings on two sample values and seeing how they
 * normalize and score. The constructor reads a debug flag from the app state service when a
 * provider is given, hides the trigram diagnostics when that flag is off, builds one
 * TextPreprocessor from the configured word lists and selects the general preset. When Calculate
 * is clicked, the checkbox states become a ColumnOptions, both values are normalized with it,
 * split into trigrams, scored and checked against the chosen character constraint. The results are
 * then written to the labels. Two preset buttons overwrite the same checkboxes that feed those
 * options.
 */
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
        /// <summary>
        /// Built once in the constructor, so word lists are read when the window opens and reused
        /// for every calculation.
        /// </summary>
        private readonly TextPreprocessor _preprocessor;
        /// <summary>
        /// Fixed for the window's lifetime; decides which controls are hidden and how much score
        /// detail is shown.
        /// </summary>
        private readonly bool _debugMode;

        public PlaygroundWindow(IServiceProvider? serviceProvider = null)
        {
            InitializeComponent();

            // Check debug mode from app state
            _debugMode = false;
            // Without a provider, or without a registered state service, debug mode stays off.
            if (serviceProvider != null)
            {
                var appStateService = serviceProvider.GetService(typeof(Desktop.Services.IAppStateService))
                    as Desktop.Services.IAppStateService;
                if (appStateService != null)
                {
                    var appState = appStateService.GetStateAsync().Result;
                    _debugMode = appState?.DebugMode ?? false;
                }
            }

            // Hide debug-only sections when debug mode is off
            if (!_debugMode)
            {
                LblTotalTrigramsLabel.Visibility = Visibility.Collapsed;
                LblTotalTrigrams.Visibility = Visibility.Collapsed;
                LblMatchingTrigramsLabel.Visibility = Visibility.Collapsed;
                LblMatchingTrigrams.Visibility = Visibility.Collapsed;
                TrigramDetailsSection.Visibility = Visibility.Collapsed;
            }

            // Load word lists from config files
            var wordLists = Desktop.Services.DuplicateFinder.LoadWordLists(serviceProvider);
            // Created after the debug check, which does not depend on it; both values later go
            // through this same instance.
            _preprocessor = new TextPreprocessor(wordLists);

            // Apply general search defaults
            ApplyGeneralSearchDefaults();
        }

        /// <summary>
        /// Keeps the two numeric filters exclusive: checking this one clears the other, so digits
        /// and non-digits are never both stripped through the UI.
        /// </summary>
        private void OnRemoveNumericsChecked(object sender, RoutedEventArgs e)
        {
            if (ChkRemoveNumerics.IsChecked == true)
            {
                ChkRemoveNonNumerics.IsChecked = false;
            }
        }

        /// <summary>
        /// Mirror of the numeric handler above, clearing digit removal when non-digit removal is
        /// checked.
        /// </summary>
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
        /// Preset for names: equates synonyms, drops titles, articles and all blanks, and ignores
        /// word order and case.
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

        /// <summary>
        /// Preset for general text: only punctuation, repeated blanks and case are normalized, and
        /// word order matters.
        /// </summary>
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

        /// <summary>
        /// Recomputes everything from the current checkbox and text state on each click, so nothing
        /// carries over between runs.
        /// </summary>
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
            // Both sides use identical options, so scores compare like-for-like normalizations.
            var normalized2 = _preprocessor.Process(raw2, options);

            // Shows a placeholder when normalization leaves nothing, for example when only
            // punctuation was entered.
            LblNormalized1.Text = !string.IsNullOrEmpty(normalized1) ? normalized1 : "(empty)";
            LblNormalized2.Text = !string.IsNullOrEmpty(normalized2) ? normalized2 : "(empty)";

            // Compute trigrams
            var t1 = TrigramGenerator.GenerateList(normalized1, TrigramGenerator.DefaultNgramSize);
            var t2 = TrigramGenerator.GenerateList(normalized2, TrigramGenerator.DefaultNgramSize);

            var set1 = new HashSet<string>(t1, StringComparer.Ordinal);
            // Each entry of t2 found in t1's set is counted, so a trigram repeated in t2 counts
            // once per repeat.
            var matching = t2.Where(t => set1.Contains(t)).ToList();

            // Distinct-total estimate: with 4 trigrams in t1, 3 in t2 and 2 of those matching,
            // total is 4 + 3 - 2 = 5.
            int total = t1.Count + t2.Count - matching.Count;

            // Calculate score
            var triScore = SimilarityScorer.CalculateTrigramSimilarityWithDetails(normalized1, normalized2).score;
            var jwScore = SimilarityScorer.CalculateJaroWinklerSimilarity(normalized1, normalized2, 0.1);
            // The displayed score comes from this call; the two component scores above are only
            // used for the debug breakdown.
            var score = SimilarityScorer.CalculateBestSimilarity(normalized1, normalized2);

            // Show score with component breakdown for debugging
            if (_debugMode)
            {
                // Debug text lists the Jaro-Winkler and trigram parts when Jaro-Winkler is higher,
                // otherwise the score again with four decimals.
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
            var (constraintPassed, constraintMessage) = Desktop.Services.DuplicateFinder.CheckCharConstraint(normalized1, normalized2, selectedConstraint);
            LblCharConstraint.Text = constraintMessage;
            LblCharConstraint.Foreground = constraintPassed
                ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
                : (System.Windows.Media.Brush)FindResource("DangerBrush");

            // Update trigram display for debug mode
            TxtTrigrams1.Text = t1.Count > 0 ? string.Join(", ", t1.Select(t => $"[{t}]")) : "(no trigrams)";
            TxtTrigrams2.Text = t2.Count > 0 ? string.Join(", ", t2.Select(t => $"[{t}]")) : "(no trigrams)";
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
