/*
 * Declares what a licence client offers: activation, online validation in two forms, deactivation,
 * key generation, feature lookup, support tickets, offline code checks, and smart variants that
 * take either an activation key or an offline code in one argument.
 */
using System;
using System.Threading.Tasks;

namespace DraviTra.Client;

/// <summary>
/// The licence server's client: activation, validation (online and offline), deactivation,
/// hardware id and support tickets.
/// </summary>
public interface IDraviTraClient
{
    /// <summary>
    /// Returns an IDraviTraClient, so further calls can be chained after the server address is set.
    /// </summary>
    IDraviTraClient WithBaseUrl(string baseUrl);
    string GetVersion();
    string GenerateHardwareId();
    Task<ActivationResult> ActivateAsync(string activationKey, string email, string hardwareId, string productName, string? version = null);
    Task<ActivationResult> ActivateAsync(string activationKey, string email, string hardwareId, string? version = null);
    Task<bool> ValidateAsync(string activationKey, string hardwareId);
    /// <summary>
    /// This form returns status, expiry, features and the server's current and minimum versions
    /// along with the verdict. The two-argument overload returns only a bool.
    /// </summary>
    Task<(bool IsValid, string Status, DateTime? ExpirationDate, string[] Features, string? ServerVersion, string? MinimumRequiredVersion)> ValidateAsync(string hardwareId, string productName, string? activationKey = null, string? version = null);
    Task<string> GenerateActivationKeyAsync(string productName, string email, int? planId = null, int? validityDays = null);
    Task<bool> DeactivateAsync(string activationKey, string hardwareId, string productName);
    Task<string> GetLicensedFeaturesCsvAsync(string activationKey);
    Task SendSupportTicketAsync(string productName, string email, string subject, string message);
    /// <summary>
    /// Returns its result directly rather than a Task.
    /// </summary>
    OfflineValidationResult ValidateOffline(string offlineCode, string hardwareId);
    /// <summary>
    /// productName is optional here but required by DeactivateSmartAsync.
    /// </summary>
    Task<SmartValidationResult> ValidateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string? productName = null);
    Task<DeactivationResult> DeactivateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string productName);
}
