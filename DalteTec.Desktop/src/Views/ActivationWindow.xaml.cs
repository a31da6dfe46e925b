/*
 * Drives license activation in a window that first shows a loading panel, then switches to either
 * an activation form or a license details panel depending on the license service. Once the window
 * has loaded, it asks the service whether the license is valid and falls back to the form when
 * there is no service, the license is invalid or the check throws. Activation validates the
 * trimmed inputs locally before calling the service, and deactivation returns the window to the
 * form. The three panels are toggled together, so only one is visible at a time, and errors go to
 * a shared status label.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Window for license activation and management.
/// </summary>
public partial class ActivationWindow : Window
{
    /// <summary>
    /// Null when the provider has no ILicenseClientService registered; every handler checks for
    /// that and degrades to the form or an error instead of throwing.
    /// </summary>
    private readonly ILicenseClientService? _licenseService;

    public ActivationWindow(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _licenseService = serviceProvider.GetService(typeof(ILicenseClientService)) as ILicenseClientService;

        Loaded += ActivationWindow_Loaded;
    }

    /// <summary>
    /// async void is required by the event signature; CheckLicenseStatusAsync catches its own
    /// failures, so nothing escapes here.
    /// </summary>
    private async void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await CheckLicenseStatusAsync();
    }

    /// <summary>
    /// Checks the current license status and shows appropriate panel.
    /// </summary>
    private async Task CheckLicenseStatusAsync()
    {
        if (_licenseService == null)
        {
            ShowActivationForm();
            return;
        }

        try
        {
            // ShowLicenseInfoAsync runs inside this try, so if fetching details throws after the
            // info panel is shown, the catch swaps back to the activation form.
            var isValid = await _licenseService.IsLicenseValidAsync();

            if (isValid)
            {
                await ShowLicenseInfoAsync();
            }
            else
            {
                ShowActivationForm();
            }
        }
        catch
        {
            ShowActivationForm();
        }
    }

    /// <summary>
    /// Shows the activation form panel.
    /// </summary>
    private void ShowActivationForm()
    {
        // The three visibilities are set together so that exactly one panel shows, whichever panel
        // was visible before.
        LoadingPanel.Visibility = Visibility.Collapsed;
        ActivationFormPanel.Visibility = Visibility.Visible;
        LicenseInfoPanel.Visibility = Visibility.Collapsed;

        // Display hardware ID
        if (_licenseService != null)
        {
            // Refreshed on every call, so the box is filled again after deactivation as well as on
            // first load.
            HardwareIdTextBox.Text = _licenseService.GetHardwareId();
        }
    }

    /// <summary>
    /// Shows the license info panel.
    /// </summary>
    private async Task ShowLicenseInfoAsync()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ActivationFormPanel.Visibility = Visibility.Collapsed;
        LicenseInfoPanel.Visibility = Visibility.Visible;

        if (_licenseService != null)
        {
            // A null result leaves the labels at whatever they held before.
            var details = await _licenseService.GetLicenseDetailsAsync();
            if (details != null)
            {
                LicenseEmailLabel.Text = details.Email;
                // Formats with the full month name, a two-digit day and a four-digit year in the
                // current culture.
                LicenseExpirationLabel.Text = details.ExpirationDate.ToString("MMMM dd, yyyy");
                LicenseHardwareIdLabel.Text = details.TruncatedHardwareId;
            }
        }
    }

    /// <summary>
    /// Copy hardware ID to clipboard.
    /// </summary>
    private async void OnCopyHardwareId(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(HardwareIdTextBox.Text))
        {
            Clipboard.SetText(HardwareIdTextBox.Text);

            // Clicks from anything other than a Button still copy the ID but get no visual
            // feedback.
            if (sender is System.Windows.Controls.Button button)
            {
                var originalContent = button.Content;
                button.Content = "Copied!";
                // Disabling the button for the 1.5 second delay stops repeat clicks from stacking,
                // so originalContent can't be captured as "Copied!".
                button.IsEnabled = false;

                await Task.Delay(1500);

                button.Content = originalContent;
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Activates the license.
    /// </summary>
    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        if (_licenseService == null)
        {
            ShowError("License service not available.");
            return;
        }

        // Values are trimmed before validation and before they are sent, so surrounding spaces
        // never count as input or cause a mismatch.
        var activationKey = ActivationKeyTextBox.Text.Trim();
        var email = EmailTextBox.Text.Trim();
        var confirmEmail = ConfirmEmailTextBox.Text.Trim();

        // Validate inputs
        if (string.IsNullOrEmpty(activationKey))
        {
            ShowError("Please enter an activation key.");
            return;
        }

        if (string.IsNullOrEmpty(email))
        {
            ShowError("Please enter an email address.");
            return;
        }

        // Only the first failing check is reported, in the order key, email, email format,
        // confirmation.
        if (!EmailRegex.IsMatch(email))
        {
            ShowError("Please enter a valid email address.");
            return;
        }

        if (email != confirmEmail)
        {
            ShowError("Email addresses do not match.");
            return;
        }

        try
        {
            // Show activating state
            ActivateButton.IsEnabled = false;
            ActivatingLabel.Visibility = Visibility.Visible;
            // Hides any earlier error so a stale message doesn't show while the call runs.
            StatusLabel.Visibility = Visibility.Collapsed;

            var result = await _licenseService.ActivateLicenseAsync(activationKey, email);

            if (result.IsSuccess)
            {
                await ShowLicenseInfoAsync();
            }
            else
            {
                ShowError(result.ErrorMessage ?? "Activation failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Activation error: {ex.Message}");
        }
        finally
        {
            // Runs on success too; by then the info panel has replaced the form, so re-enabling
            // the hidden button is harmless.
            ActivateButton.IsEnabled = true;
            ActivatingLabel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Deactivates the license.
    /// </summary>
    private async void OnDeactivateClicked(object sender, RoutedEventArgs e)
    {
        if (_licenseService == null) return;

        var result = MessageBox.Show(
            "Are you sure you want to deactivate this license? You will need to reactivate to continue using EldeDor.",
            "Confirm Deactivation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // The confirmation dialog must return Yes before the service is called; No leaves
                // everything unchanged.
                var success = await _licenseService.DeactivateLicenseAsync();
                if (success)
                {
                    ShowActivationForm();
                    // ClearForm also hides the status label, so no old activation error shows on
                    // the fresh form.
                    ClearForm();
                }
                else
                {
                    MessageBox.Show("Failed to deactivate license. Please try again.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Deactivation error: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Cancels and closes the window.
    /// </summary>
    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Closes the window after viewing license info.
    /// </summary>
    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Shows an error message in the status label.
    /// </summary>
    private void ShowError(string message)
    {
        // FindResource throws if "DangerBrush" can't be found in the window's resource scope, so
        // that key must stay defined.
        StatusLabel.Foreground = FindResource("DangerBrush") as System.Windows.Media.Brush;
        StatusLabel.Text = message;
        StatusLabel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears the form inputs.
    /// </summary>
    private void ClearForm()
    {
        ActivationKeyTextBox.Clear();
        EmailTextBox.Clear();
        ConfirmEmailTextBox.Clear();
        StatusLabel.Visibility = Visibility.Collapsed;
    }

    private static readonly Regex EmailRegex = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled);
}
