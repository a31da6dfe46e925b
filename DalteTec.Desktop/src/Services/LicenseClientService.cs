/*
 * Tracks whether the program runs licensed or on trial, using the DraviTra client for the server
 * side and a JSON licence file in the app-data directory for the stored key. Each server check
 * reloads that file, asks the server about the key and keeps the answer in _serverStatus.
 * GetLicenseStatus returns that answer when there is one and otherwise works the trial state out
 * from TrialStorageService. Activation writes the file and then runs the same check, and
 * deactivation deletes the file and clears the cached state, so the next query validates again.
 */
using System.IO;
using System.Text.Json;
using DalteTec.Desktop.Services.License;
using DraviTra.Client;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Licence and trial state over the DraviTra licence client. A licence counts only when the server
/// confirms the stored key; the stored details alone never make it valid.
/// </summary>
public class LicenseClientService : ILicenseClientService
{
    private const string ProductName = "SeltevanEcho";
    /// <summary>The trial length TrialStorageService names.</summary>
    private const int TrialDays = 14;

    private readonly IMessageService? _messageService;
    private readonly DraviTraClient _client;
    private readonly string _licenseFilePath;
    private readonly string _hardwareId;
    /// <summary>
    /// Refreshed on every server check; null when no licence file could be read.
    /// </summary>
    private LicenseDetails? _details;
    /// <summary>
    /// Null means no server verdict, either because the key was never checked or because the server
    /// named neither a valid nor an expired licence, so the trial rules apply.
    /// </summary>
    private LicenseStatus? _serverStatus;

    public LicenseClientService(IAppStateService appStateService, IMessageService messageService)
    {
        _messageService = messageService;
        _licenseFilePath = Path.Combine(appStateService.GetAppDataDirectory(), "license.json");

        // DRAVITRA_BASEURL, when set, points the client at another licence server: the client
        // reads it when BaseUrl is blank.
        var options = new DraviTraClientOptions
        {
            BaseUrl = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRAVITRA_BASEURL"))
                ? DraviTraCredentials.GetBaseUrl()
                : null,
            AccessToken = DraviTraCredentials.GetAccessToken()
        };
        _client = new DraviTraClient(options);
        // Computed once here and used for every trial lookup and every server call, so all of them
        // refer to the same machine.
        _hardwareId = _client.GenerateHardwareId();
    }

    private static string Version =>
        typeof(LicenseClientService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public async Task InitializeAsync()
    {
        // Runs before the server check, so GetLicenseStatus has a trial record to fall back on
        // when the check gives no verdict.
        TrialStorageService.SetTrialExpiration(_hardwareId, TrialDays);
        await ValidateStoredLicenseAsync();
    }

    public async Task<bool> IsLicenseValidAsync()
    {
        // Only the first query pays for a server round trip; later ones reuse the cached verdict
        // until ValidateStoredLicenseAsync or DeactivateLicenseAsync resets it.
        if (_serverStatus == null)
            await ValidateStoredLicenseAsync();
        return GetLicenseStatus() == LicenseStatus.Licensed;
    }

    public async Task<string?> GetLicenseEmailAsync() =>
        (await GetLicenseDetailsAsync())?.Email;

    public async Task<DateTime?> GetLicenseExpirationDateAsync()
    {
        var details = await GetLicenseDetailsAsync();
        // A default ExpirationDate means activation and validation supplied no date, so null is
        // reported instead of the minimum DateTime.
        return details == null || details.ExpirationDate == default ? null : details.ExpirationDate;
    }

    public Task<DateTime?> GetTrialExpirationDateAsync() =>
        Task.FromResult(TrialStorageService.GetTrialExpiration(_hardwareId));

    /// <summary>
    /// Details are returned only while the server confirms the licence, so a stored file that the
    /// server rejects yields null here.
    /// </summary>
    public async Task<LicenseDetails?> GetLicenseDetailsAsync() =>
        await IsLicenseValidAsync() ? _details : null;

    public async Task<LicenseActivationResult> ActivateLicenseAsync(string activationKey, string email)
    {
        var result = await _client.ActivateAsync(activationKey, email, _hardwareId, ProductName, Version);
        if (!result.Success)
            return new LicenseActivationResult { ErrorMessage = result.ErrorMessage };

        var details = new LicenseDetails
        {
            ActivationKey = activationKey,
            Email = email,
            HardwareId = _hardwareId,
            ActivationDate = DateTime.Now,
            ExpirationDate = ReadExpirationDate(result.LicenseData) ?? default
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
        await File.WriteAllTextAsync(_licenseFilePath, JsonSerializer.Serialize(details));

        // The file is written before this call because the check reloads the details from disk;
        // success therefore depends on the server confirming the key just saved.
        await ValidateStoredLicenseAsync();
        return GetLicenseStatus() == LicenseStatus.Licensed
            ? new LicenseActivationResult { IsSuccess = true }
            : new LicenseActivationResult { ErrorMessage = "The licence server did not confirm the activation." };
    }

    public async Task<bool> DeactivateLicenseAsync()
    {
        var details = LoadDetails();
        if (details == null)
            return false;

        var result = await _client.DeactivateSmartAsync(details.ActivationKey, _hardwareId, ProductName);
        if (!result.Success)
            return false;
        // A successful deactivation can still carry a message, which is shown as a warning while
        // the local licence is removed anyway.
        if (!string.IsNullOrEmpty(result.ErrorMessage))
            _messageService?.AddWarning(result.ErrorMessage);

        File.Delete(_licenseFilePath);
        _details = null;
        // With the file gone, the next validity query finds no details and the trial status takes
        // over.
        _serverStatus = null;
        return true;
    }

    public string GetHardwareId() => _hardwareId;

    public LicenseStatus GetLicenseStatus()
    {
        if (_serverStatus is { } status)
            return status;
        var trialExpiration = TrialStorageService.GetTrialExpiration(_hardwareId);
        // The comparison is by calendar day, so a trial that ends today already counts as expired;
        // with no stored trial date the status is Trial.
        return trialExpiration.HasValue && trialExpiration.Value.Date <= DateTime.Today
            ? LicenseStatus.TrialExpired
            : LicenseStatus.Trial;
    }

    public bool IsTrialMode() => GetLicenseStatus() != LicenseStatus.Licensed;

    public void SendTrialUsageStats(int recordCount, int groupCount, string sourceType)
    {
        // Only posts an info message, and only while the status is anything other than Licensed.
        if (IsTrialMode())
            _messageService?.AddInfo($"Trial run: {recordCount} records, {groupCount} duplicate groups, source {sourceType}");
    }

    public Task SendSupportTicketAsync(string email, string subject, string message) =>
        _client.SendSupportTicketAsync(ProductName, email, subject, message);

    /// <summary>
    /// Asks the server about the stored key: Licensed or LicenseExpired when it says so; otherwise
    /// the trial status applies.
    /// </summary>
    private async Task ValidateStoredLicenseAsync()
    {
        // Resetting first means a failed call or an unrecognised answer leaves the trial status in
        // force, not a verdict from an earlier check.
        _serverStatus = null;
        _details = LoadDetails();
        if (_details == null)
            return;

        try
        {
            var result = await _client.ValidateSmartAsync(_details.ActivationKey, _hardwareId, ProductName);
            if (result.IsValid)
            {
                // A date from the server replaces the one stored at activation, but only in
                // memory; the file is not rewritten.
                if (result.ExpirationDate is { } expiration)
                    _details.ExpirationDate = expiration;
                _serverStatus = LicenseStatus.Licensed;
            }
            else if (result.Status == "expired")
            {
                _serverStatus = LicenseStatus.LicenseExpired;
            }
        }
        catch (Exception ex)
        {
            // A network or server error is reported as a warning and not rethrown, so startup
            // continues in trial mode.
            _messageService?.AddWarning($"License check failed: {ex.Message}");
        }
    }

    private LicenseDetails? LoadDetails()
    {
        try
        {
            return File.Exists(_licenseFilePath)
                ? JsonSerializer.Deserialize<LicenseDetails>(File.ReadAllText(_licenseFilePath))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // An unreadable or malformed file is treated the same as a missing one: no stored
            // licence.
            return null;
        }
    }

    private static DateTime? ReadExpirationDate(string? licenseData)
    {
        try
        {
            // A null licence payload becomes "", which JsonDocument.Parse rejects with a
            // JsonException, so the method returns null.
            using var doc = JsonDocument.Parse(licenseData ?? "");
            return doc.RootElement.TryGetProperty("expirationDate", out var value) && value.TryGetDateTime(out var date)
                ? date
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
