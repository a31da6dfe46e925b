/*
 * Lists four license states: licensed, trial, expired trial, expired license.
 */
using System.Text.Json.Serialization;

namespace DalteTec.Desktop.Services;

public enum LicenseStatus
{
    Licensed,
    Trial,
    TrialExpired,
    LicenseExpired
}
