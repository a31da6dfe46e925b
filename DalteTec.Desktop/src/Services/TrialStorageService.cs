using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace DalteTec.Desktop.Services;

/// <summary>
/// Provides secure, obfuscated storage for trial period data with tamper resistance.
/// Uses multiple storage locations with DPAPI encryption.
/// </summary>
internal static class TrialStorageService
{
    private const string RegistryKeyPath = "Software\\dravitra.com\\exisecho";
    private const string RegistryValueName = "cfg";

    // Obfuscated fallback location in user profile
    private static readonly string FallbackDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Crypto", "RSA", "S-1-5-21");
    /// <summary>
    /// The name is derived from a fixed string, so every run and every user computes the same file
    /// name.
    /// </summary>
    private static readonly string FallbackFileName = GenerateObfuscatedFileName();

    /// <summary>
    /// Gets the stored trial expiration date, or null if not set.
    /// </summary>
    public static DateTime? GetTrialExpiration(string hardwareId)
    {
        // Registry data wins; the file is read only when the registry value is absent or cannot be
        // decrypted.
        var data = LoadTrialData();
        if (data == null)
            return null;

        // Validate hardware ID hasn't changed (prevents copying to different machine)
        var currentHash = HashHardwareId(hardwareId);
        // Data saved under another hardware ID reads as no expiration at all, the same as never
        // initialized.
        if (data.HardwareIdHash != currentHash)
        {
            // Hardware ID changed - treat as invalid data (possible tampering)
            return null;
        }

        return data.TrialExpirationDate;
    }

    /// <summary>
    /// Sets the trial expiration date based on a trial period.
    /// </summary>
    public static void SetTrialExpiration(string hardwareId, int trialDays)
    {
        // A stored record for the same hardware ID is never overwritten, so calling again does not
        // restart the trial.
        var existingData = LoadTrialData();

        // Only set if not already initialized for this hardware ID
        if (existingData != null && existingData.HardwareIdHash == HashHardwareId(hardwareId))
            return;

        // Dates are UTC midnight; with trialDays 14, a start of the 1st gives an expiration of the
        // 15th.
        var data = new TrialData
        {
            TrialStartDate = DateTime.UtcNow.Date,
            TrialExpirationDate = DateTime.UtcNow.Date.AddDays(trialDays),
            HardwareIdHash = HashHardwareId(hardwareId),
            TrialDays = trialDays
        };

        SaveTrialData(data);
    }

    /// <summary>
    /// Checks if trial storage is already initialized for this hardware ID.
    /// </summary>
    public static bool IsTrialInitialized(string hardwareId)
    {
        var data = LoadTrialData();
        if (data == null)
            return false;

        return data.HardwareIdHash == HashHardwareId(hardwareId);
    }

    /// <summary>
    /// Clears all trial storage locations.
    /// </summary>
    public static void ClearTrialData()
    {
        // Clear registry
        try
        {
            // A missing key yields null and the value delete tolerates a missing value, so
            // clearing twice is harmless.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            key?.DeleteValue(RegistryValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Registry access may fail due to permissions
        }

        // Clear fallback file
        try
        {
            // Each location is cleared in its own try block, so a registry failure still lets the
            // file be deleted.
            var filePath = Path.Combine(FallbackDirectory, FallbackFileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // File may be locked or inaccessible
        }
    }

    /// <summary>
    /// Loads trial data from available storage locations.
    /// </summary>
    private static TrialData? LoadTrialData()
    {
        // Try registry first
        var data = LoadFromRegistry();
        // A registry value that exists but fails to decrypt counts as absent, so the file fallback
        // is then tried.
        if (data != null)
            return data;

        // Try fallback file
        return LoadFromFile();
    }

    /// <summary>
    /// Saves trial data to all available storage locations.
    /// </summary>
    private static void SaveTrialData(TrialData data)
    {
        // Save to registry
        SaveToRegistry(data);

        // Save to fallback file as well (redundancy)
        SaveToFile(data);
    }

    /// <summary>
    /// Loads trial data from encrypted registry value.
    /// </summary>
    private static TrialData? LoadFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            if (key == null)
                return null;

            // A non-string or empty value counts as absent, not as an error.
            if (key.GetValue(RegistryValueName) is not string encryptedBase64 || string.IsNullOrEmpty(encryptedBase64))
                return null;

            return DecryptData(encryptedBase64);
        }
        catch
        {
            // Any failure reads as no data, so callers cannot tell missing data from unreadable
            // data.
            return null;
        }
    }

    /// <summary>
    /// Saves trial data to encrypted registry value.
    /// </summary>
    private static bool SaveToRegistry(TrialData data)
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so saving again overwrites the
            // single value.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            if (key == null)
                return false;

            var encryptedData = EncryptData(data);
            key.SetValue(RegistryValueName, encryptedData, RegistryValueKind.String);
            return true;
        }
        catch
        {
            // The result is ignored by SaveTrialData; a failed registry write still leaves the
            // file write to run.
            return false;
        }
    }

    /// <summary>
    /// Loads trial data from encrypted file fallback.
    /// </summary>
    private static TrialData? LoadFromFile()
    {
        try
        {
            // Both load and save rebuild the same path, so the fixed file name has to stay stable.
            var filePath = Path.Combine(FallbackDirectory, FallbackFileName);
            if (!File.Exists(filePath))
                return null;

            var encryptedBase64 = File.ReadAllText(filePath);
            return DecryptData(encryptedBase64);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves trial data to encrypted file fallback with hidden attributes.
    /// </summary>
    private static void SaveToFile(TrialData data)
    {
        try
        {
            // Create directory if it doesn't exist
            if (!Directory.Exists(FallbackDirectory))
            {
                // The hidden attribute is set only when this call creates the directory; an
                // existing directory is left as it is.
                Directory.CreateDirectory(FallbackDirectory);

                // Hide the directory
                var dirInfo = new DirectoryInfo(FallbackDirectory);
                dirInfo.Attributes |= FileAttributes.Hidden;
            }

            var filePath = Path.Combine(FallbackDirectory, FallbackFileName);
            var encryptedBase64 = EncryptData(data);

            // WriteAllText replaces any earlier content, so only the latest record is kept.
            File.WriteAllText(filePath, encryptedBase64);

            // Hide the file
            var fileInfo = new FileInfo(filePath);
            fileInfo.Attributes |= FileAttributes.Hidden;
        }
        catch
        {
            // Silently fail - redundancy measure, not critical
        }
    }

    /// <summary>
    /// Encrypts trial data using DPAPI.
    /// </summary>
    private static string EncryptData(TrialData data)
    {
        var json = JsonSerializer.Serialize(data);
        var bytes = Encoding.UTF8.GetBytes(json);
        // CurrentUser scope means another Windows user cannot decrypt the data; to them it reads
        // as no data.
        var encrypted = ProtectedData.Protect(bytes, GetEntropy(), DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Decrypts trial data using DPAPI.
    /// </summary>
    private static TrialData? DecryptData(string encryptedBase64)
    {
        try
        {
            var encrypted = Convert.FromBase64String(encryptedBase64);
            // The entropy must match what was passed to Protect, or Unprotect throws and this
            // returns null.
            var decrypted = ProtectedData.Unprotect(encrypted, GetEntropy(), DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            // Any exception from decoding, decryption or JSON parsing reads as null.
            return JsonSerializer.Deserialize<TrialData>(json);
        }
        catch
        {
            // Decryption failed - likely tampering or different user
            return null;
        }
    }

    /// <summary>
    /// Gets application-specific entropy for additional security.
    /// </summary>
    private static byte[] GetEntropy()
    {
        // Use app-specific entropy to make it harder to decrypt outside the app
        return Encoding.UTF8.GetBytes("SeltevanEcho.v1.0.SecureTrialStorage");
    }

    /// <summary>
    /// Hashes hardware ID with salt.
    /// </summary>
    private static string HashHardwareId(string hardwareId)
    {
        using var sha256 = SHA256.Create();
        // Only the hash is stored, so the ID is compared by hashing it again with the same suffix.
        var bytes = Encoding.UTF8.GetBytes(hardwareId + "SeltevanEcho.Salt");
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Generates a deterministic but obfuscated filename based on app identity.
    /// </summary>
    private static string GenerateObfuscatedFileName()
    {
        // Generate a hash-based filename that looks like a system crypto file
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes("SeltevanEcho.TrialStorage.Key");
        var hash = sha256.ComputeHash(bytes);
        // Convert to hex and take first 32 chars to look like a MachineKeyHash
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 32) + ".key";
    }

    /// <summary>
    /// Internal data structure for trial storage.
    /// </summary>
    private class TrialData
    {
        public DateTime TrialStartDate { get; set; }
        public DateTime TrialExpirationDate { get; set; }
        public string HardwareIdHash { get; set; } = string.Empty;
        public int TrialDays { get; set; }
    }
}
