/*
 * Settable data holder for the outcome of one validation check; nullable members stay null unless
 * assigned.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviTra.Client;

public class SmartValidationResult
{
    public bool IsValid { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Status { get; set; } = "";
    public DateTime? ExpirationDate { get; set; }
    public string[]? Features { get; set; }
    public bool WasOffline { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ProductName { get; set; }
    public string? ServerVersion { get; set; }
    public string? MinimumRequiredVersion { get; set; }
}
