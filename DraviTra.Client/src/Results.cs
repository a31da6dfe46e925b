/*
 * Plain data holders with no logic. Three classes report the outcome of licence activation,
 * deactivation and offline validation, and OfflineKeyPayload is the shape that an offline
 * activation code's signed JSON reads into. Each property is an independent, settable value, so
 * none of them constrains another.
 */
using System;

namespace DraviTra.Client;

public class ActivationResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ServerVersion { get; set; }
    public string? MinimumRequiredVersion { get; set; }
    /// <summary>The server's response body on success.</summary>
    public string? LicenseData { get; set; }
}

public class DeactivationResult
{
    public bool Success { get; set; }
    public bool ServerNotified { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Repeats OfflineKeyPayload's product, email, feature and version fields. ExpirationDate is
/// nullable here, and three flags are added: IsValid, HardwareMismatch and IsExpired.
/// </summary>
public class OfflineValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public bool HardwareMismatch { get; set; }
    public bool IsExpired { get; set; }
    public string? ProductName { get; set; }
    public string? ProductId { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? Email { get; set; }
    public string[]? Features { get; set; }
    public string? Version { get; set; }
}

/// <summary>The signed JSON inside an offline activation code.</summary>
public class OfflineKeyPayload
{
    public string? HardwareId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductId { get; set; }
    /// <summary>Not nullable: a code without a date reads as DateTime.MinValue and so is expired.</summary>
    public DateTime ExpirationDate { get; set; }
    public string? Email { get; set; }
    public string[]? Features { get; set; }
    public string? Version { get; set; }
}
