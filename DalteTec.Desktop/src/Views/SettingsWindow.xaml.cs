/*
 * Backs a settings window that loads saved processing options into its controls, writes each later
 * edit straight back to the application state, shows build and machine details, and mirrors the
 * message service's log in a live list. Services come from the provider and any of them may be
 * missing, so each use is guarded against null. On load the options are filled in first, then the
 * info panel and the existing messages, and only then does _isInitializing become false. That flag
 * keeps the change handlers from saving while values are still being assigned. After that, each
 * handler re-reads the whole state, changes one field and saves it, and the non-duplicates output
 * option can only be turned on under a Licensed status.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views
{
    public partial class SettingsWindow : Window
    {
        private readonly ILicenseClientService _licenseService;
        private readonly IAppStateService _appStateService;
        private readonly IMessageService _messageService;
        /// <summary>
        /// Bound as the list's ItemsSource, so adding to it or clearing it updates the list on
        /// screen; it must only be changed on the UI thread, which is why OnMessageAdded goes
        /// through the dispatcher.
        /// </summary>
        private readonly ObservableCollection<AppMessage> _messages = new();
        /// <summary>
        /// Starts true so the change handlers ignore the events raised while InitializeSettingsTab
        /// assigns control values; it is cleared only at the end of SettingsWindow_Loaded.
        /// </summary>
        private bool _isInitializing = true;

        public SettingsWindow(IServiceProvider serviceProvider)
        {
            InitializeComponent();
            // GetService returns null for an unregistered service and the `as` cast turns a
            // mismatched type into null, so none of these lines throws and every later use checks
            // for null instead.
            _licenseService = serviceProvider.GetService(typeof(ILicenseClientService)) as ILicenseClientService;
            _appStateService = serviceProvider.GetService(typeof(IAppStateService)) as IAppStateService;
            _messageService = serviceProvider.GetService(typeof(IMessageService)) as IMessageService;
            MessagesListBox.ItemsSource = _messages;

            // Subscribe to new message events
            if (_messageService != null)
            {
                // The service's event holds a delegate to this window, so the handler is removed
                // again in SettingsWindow_Closed to stop it from calling into a closed window.
                _messageService.MessageAdded += OnMessageAdded;
            }

            Loaded += SettingsWindow_Loaded;
            Closed += SettingsWindow_Closed;
        }

        private void SettingsWindow_Closed(object sender, EventArgs e)
        {
            if (_messageService != null)
            {
                _messageService.MessageAdded -= OnMessageAdded;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the raising thread waits until the message has been
        /// added, the counts refreshed and the list scrolled.
        /// </summary>
        private void OnMessageAdded(object sender, AppMessage message)
        {
            // Marshal back to UI thread since this may be called from a background thread
            Dispatcher.Invoke(() =>
            {
                _messages.Add(message);
                UpdateMessageCounts();
                
                // Scroll to show new message
                if (_messages.Count > 0)
                {
                    // The index ^1 is the last item, which is the message that was just appended.
                    MessagesListBox.ScrollIntoView(_messages[^1]);
                }
            });
        }

        private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Awaited so that every settings control holds its loaded value before _isInitializing
            // is cleared; otherwise assigning those values would trigger saves.
            await InitializeSettingsTab();
            PopulateAboutTab();
            LoadExistingMessages();
            _isInitializing = false;
        }

        private void LoadExistingMessages()
        {
            if (_messageService == null) return;
            
            // Clearing first means messages that already arrived through OnMessageAdded are not
            // listed twice when the service's list also holds them.
            _messages.Clear();
            foreach (var msg in _messageService.GetMessages())
            {
                _messages.Add(msg);
            }
            UpdateMessageCounts();
        }

        private void UpdateMessageCounts()
        {
            if (_messageService == null) return;
            
            // The totals come from the service rather than from _messages, so the labels show
            // whatever the service reports.
            var (info, warning, error) = _messageService.GetMessageCounts();
            InfoCountLabel.Text = info.ToString();
            WarningCountLabel.Text = warning.ToString();
            ErrorCountLabel.Text = error.ToString();
        }

        private async Task InitializeSettingsTab()
        {
            // Populate thread count options (1-32)
            for (int i = 1; i <= 32; i++)
            {
                ThreadCountComboBox.Items.Add(i);
            }

            // Default thread count based on detected cores
            int recommendedDefault = Math.Max(Environment.ProcessorCount, 8);
            if (recommendedDefault > 32) recommendedDefault = 32;

            // Load current values from AppState
            int currentThreadCount = recommendedDefault;
            // These are the fallbacks used when there is no state service, no saved state, or a
            // saved value outside its allowed range.
            int currentReportEvery = 100;
            bool removeSubsetGroups = true;
            bool includeNonDuplicates = false;
            int limitRecords = 0;
            bool useTransitiveGrouping = true; // default ON

            if (_appStateService != null)
            {
                var state = await _appStateService.GetStateAsync();
                if (state != null)
                {
                    // Thread counts outside 1–32 are ignored so the selection always matches a
                    // combo entry, and report-every must be positive, while the limit and the
                    // three flags are copied unchecked.
                    if (state.ThreadCount > 0 && state.ThreadCount <= 32)
                        currentThreadCount = state.ThreadCount;
                    if (state.ReportEveryRecords > 0)
                        currentReportEvery = state.ReportEveryRecords;
                    limitRecords = state.LimitRecords;
                    removeSubsetGroups = state.RemoveSubsetGroups;
                    includeNonDuplicates = state.IncludeNonDuplicatesInOutput;
                    useTransitiveGrouping = state.UseTransitiveGrouping;
                }
            }

            // The combo entries are boxed ints, so assigning an int selects the entry that is
            // equal to it.
            ThreadCountComboBox.SelectedItem = currentThreadCount;
            ThreadCountHelpLabel.Text = $"(Detected {Environment.ProcessorCount} CPU cores)";
            ReportEveryTextBox.Text = currentReportEvery.ToString();
            LimitRecordsTextBox.Text = limitRecords.ToString();
            RemoveSubsetGroupsCheckBox.IsChecked = removeSubsetGroups;
            // Both radios are set explicitly so that exactly one of them starts checked.
            TransitiveGroupingRadio.IsChecked = useTransitiveGrouping;
            NonTransitiveGroupingRadio.IsChecked = !useTransitiveGrouping;

            // Handle "Include Non-Duplicates" - only enabled for licensed users
            bool isLicensed = _licenseService?.GetLicenseStatus() == LicenseStatus.Licensed;
            
            if (!isLicensed)
            {
                // Trial/Unlicensed: uncheck and disable the checkbox
                IncludeNonDuplicatesCheckBox.IsChecked = false;
                IncludeNonDuplicatesCheckBox.IsEnabled = false;
                NonDuplicatesPaidFeatureLabel.Visibility = Visibility.Visible;
                
                // Reset the setting if it was previously enabled
                if (includeNonDuplicates && _appStateService != null)
                {
                    // The state is read again so the save keeps every other field as stored, and a
                    // new AppState is used only when none exists.
                    var state = await _appStateService.GetStateAsync() ?? new AppState();
                    state.IncludeNonDuplicatesInOutput = false;
                    await _appStateService.SaveStateAsync(state);
                }
            }
            else
            {
                IncludeNonDuplicatesCheckBox.IsChecked = includeNonDuplicates;
            }
        }

        private async void OnThreadCountChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _appStateService == null) return;

            // The pattern match skips the save when nothing is selected.
            if (ThreadCountComboBox.SelectedItem is int threadCount)
            {
                var state = await _appStateService.GetStateAsync() ?? new AppState();
                state.ThreadCount = threadCount;
                await _appStateService.SaveStateAsync(state);
            }
        }

        private async void OnReportEveryChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || _appStateService == null) return;

            // Non-numeric, zero or negative text is not saved, so for "abc" or "0" the box shows
            // that text while the stored value stays as it was.
            if (int.TryParse(ReportEveryTextBox.Text, out int reportEvery) && reportEvery > 0)
            {
                var state = await _appStateService.GetStateAsync() ?? new AppState();
                state.ReportEveryRecords = reportEvery;
                await _appStateService.SaveStateAsync(state);
            }
        }

        private async void OnLimitRecordsChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || _appStateService == null) return;

            // Unlike report-every, zero is accepted here (>= 0).
            if (int.TryParse(LimitRecordsTextBox.Text, out int limitRecords) && limitRecords >= 0)
            {
                var state = await _appStateService.GetStateAsync() ?? new AppState();
                state.LimitRecords = limitRecords;
                await _appStateService.SaveStateAsync(state);
            }
        }

        private async void OnRemoveSubsetGroupsChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _appStateService == null) return;

            var state = await _appStateService.GetStateAsync() ?? new AppState();
            // IsChecked is a nullable bool; comparing with true stores false for both unchecked
            // and indeterminate.
            state.RemoveSubsetGroups = RemoveSubsetGroupsCheckBox.IsChecked == true;
            await _appStateService.SaveStateAsync(state);
        }

        private async void OnIncludeNonDuplicatesChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _appStateService == null) return;

            // Paid feature check
            bool isLicensed = _licenseService?.GetLicenseStatus() == LicenseStatus.Licensed;
            // This blocks only turning the option on without a license; turning it off still falls
            // through and is saved.
            if (!isLicensed && IncludeNonDuplicatesCheckBox.IsChecked == true)
            {
                // Revert the checkbox (shouldn't happen since it's disabled, but defensive)
                IncludeNonDuplicatesCheckBox.IsChecked = false;
                return;
            }

            var state = await _appStateService.GetStateAsync() ?? new AppState();
            state.IncludeNonDuplicatesInOutput = IncludeNonDuplicatesCheckBox.IsChecked == true;
            await _appStateService.SaveStateAsync(state);
        }

        private async void OnGroupingModeChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _appStateService == null) return;

            var state = await _appStateService.GetStateAsync() ?? new AppState();
            // The value is read from the transitive radio alone, so an event from either radio
            // saves the same result.
            state.UseTransitiveGrouping = TransitiveGroupingRadio.IsChecked == true;
            await _appStateService.SaveStateAsync(state);
        }

        private void PopulateAboutTab()
        {
            // Version
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                VersionLabel.Text = version != null ? $"Version {version.Major}.{version.Minor}.{version.Build}" : "Version 1.0.0";
            }
            catch
            {
                VersionLabel.Text = "Version 1.0.0";
            }

            // Platform info
            PlatformLabel.Text = $"{Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})";

            // Hardware ID (truncated for display)
            if (_licenseService != null)
            {
                var hardwareId = _licenseService.GetHardwareId();
                // An ID longer than 20 characters shows its first 10 and last 10 around "...": a
                // 32-character ID shows 23 characters, while 20 or fewer are shown whole.
                HardwareIdLabel.Text = hardwareId.Length > 20 
                    ? hardwareId[..10] + "..." + hardwareId[^10..] 
                    : hardwareId;
            }

            // Data directory
            if (_appStateService != null)
            {
                DataDirectoryLabel.Text = _appStateService.GetAppDataDirectory();
            }
        }

        private void OnClearMessagesClicked(object sender, RoutedEventArgs e)
        {
            // The labels are zeroed directly rather than re-read from the service, and the local
            // list is cleared even when there is no service.
            _messageService?.ClearMessages();
            _messages.Clear();
            InfoCountLabel.Text = "0";
            WarningCountLabel.Text = "0";
            ErrorCountLabel.Text = "0";
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            // Closing raises Closed, which unsubscribes from the message service.
            Close();
        }
    }
}
