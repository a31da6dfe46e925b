/*
 * Holds a license's key, email, hardware identifier and dates, and derives short display forms
 * that keep only the ends of the key and identifier.
 */
using System.Security.Cryptography;

namespace DalteTec.Desktop.Services.License;

public class LicenseDetails
{
    public string ActivationKey { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public DateTime ActivationDate { get; set; }
    public DateTime ExpirationDate { get; set; }

    public string MaskedActivationKey
    {
        get
        {
            // Keys of eight characters or fewer come back whole; ABCDEFGHIJKL gives ABCD...IJKL.
            if (ActivationKey.Length <= 8) return ActivationKey;
            return ActivationKey.Substring(0, 4) + "..." + ActivationKey.Substring(ActivationKey.Length - 4);
        }
    }

    public string TruncatedHardwareId
    {
        get
        {
            // Same rule with eight characters per end, past 16.
            if (HardwareId.Length <= 16) return HardwareId;
            return HardwareId.Substring(0, 8) + "..." + HardwareId.Substring(HardwareId.Length - 8);
        }
    }
}
