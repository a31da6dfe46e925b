using DalteTec.Desktop.Services.License;

namespace DalteTec.Desktop.Services;

/// <summary>
/// The program's licence and trial state, kept with the licence server.
/// </summary>
public interface ILicenseClientService
{
    /// <summary>Starts the trial on first use and asks the server about the stored licence.</summary>
    Task InitializeAsync();
    Task<bool> IsLicenseValidAsync();
    Task<string?> GetLicenseEmailAsync();
    Task<DateTime?> GetLicenseExpirationDateAsync();
    Task<DateTime?> GetTrialExpirationDateAsync();
    Task<LicenseDetails?> GetLicenseDetailsAsync();
    Task<LicenseActivationResult> ActivateLicenseAsync(string activationKey, string email);
    Task<bool> DeactivateLicenseAsync();
    string GetHardwareId();
    LicenseStatus GetLicenseStatus();
    bool IsTrialMode();
    void SendTrialUsageStats(int recordCount, int groupCount, string sourceType);
    Task SendSupportTicketAsync(string email, string subject, string message);
}

public class LicenseActivationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}
