/*
 * Checks that the email, subject and message boxes are filled, then passes them to the licence
 * service and shows the outcome in a coloured status label. The service is looked up once, in the
 * constructor, and may be absent; then every send is refused. The send button stays disabled after
 * a success and is enabled again only when the send throws.
 */
using System;
using System.Windows;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Sends a support ticket to the licence server through the licence service.
/// </summary>
public partial class SupportWindow : Window
{
    private readonly ILicenseClientService? _licenseService;

    public SupportWindow(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        // GetService followed by an as cast leaves the field null when nothing is registered, and
        // OnSendClicked checks for that before each send.
        _licenseService = serviceProvider.GetService(typeof(ILicenseClientService)) as ILicenseClientService;
    }

    private async void OnSendClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailTextBox.Text) || string.IsNullOrWhiteSpace(SubjectTextBox.Text) ||
            string.IsNullOrWhiteSpace(MessageTextBox.Text))
        {
            ShowStatus("Please fill in the email, subject and message.", "DangerBrush");
            return;
        }
        if (_licenseService == null)
        {
            ShowStatus("The support service is not available.", "DangerBrush");
            return;
        }

        SendButton.IsEnabled = false;
        try
        {
            // The email and subject are trimmed, but the message is passed as typed.
            await _licenseService.SendSupportTicketAsync(EmailTextBox.Text.Trim(), SubjectTextBox.Text.Trim(), MessageTextBox.Text);
            ShowStatus("Your request has been sent.", "SuccessBrush");
        }
        catch (Exception ex)
        {
            ShowStatus($"The request could not be sent: {ex.Message}", "DangerBrush");
            SendButton.IsEnabled = true;
        }
    }

    private void ShowStatus(string text, string brushKey)
    {
        StatusLabel.Text = text;
        StatusLabel.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
    }
}
