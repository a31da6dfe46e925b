/*
 * Implements a license client that talks to an HTTPS licensing server and can also check signed
 * offline codes locally. Every server call builds its request through CreateRequestAsync, which
 * serializes the payload to JSON and adds the access token from the options. The request then goes
 * out on the single HttpClient, whose base address the constructor and WithBaseUrl validate and
 * set. Hardware ids come from an override, then a per-user cache (a DPAPI-protected registry value
 * on Windows, a plain file elsewhere), then a fresh computation that is cached when it has the
 * expected shape. Offline codes are Base32-decoded, split into a length-prefixed JSON payload and
 * an RSA signature, verified against the configured public key, and then checked for hardware
 * match and expiry. ValidateSmartAsync and DeactivateSmartAsync choose between the online and
 * offline paths and turn HTTP failures into result objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DraviTra.Client
{
    public partial class DraviTraClient : IDraviTraClient
    {
        /// <summary>
        /// Shared by every request; its BaseAddress is the validated HTTPS base URL, so the
        /// relative API paths used in CreateRequestAsync resolve against it.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// The constructor's environment fallback and WithBaseUrl both write BaseUrl into this
        /// options object, and CreateRequestAsync reads AccessToken from it on every call.
        /// </summary>
        private DraviTraClientOptions _options;

        // Cache for hardware id (registry on Windows, file on others).
        // Registry format: <base64(DPAPI-encrypted 64-char hex hardware-id)>.
        // Legacy plaintext format is still accepted on read and will be upgraded on the next successful write.
        private const string CacheRegistrySubKey = @"Software\DraviTra\Client";
        /// <summary>
        /// Holds the DPAPI-protected id as base64 text; whenever it is non-empty it is read first
        /// and the legacy value is not consulted.
        /// </summary>
        private const string CacheRegistryValueNameEncrypted = "HardwareIdEncrypted";
        /// <summary>
        /// Plaintext value, read only when the encrypted value is missing or empty, and deleted
        /// once an encrypted copy has been written.
        /// </summary>
        private const string CacheRegistryValueNameLegacy = "HardwareId";
        private const string CacheFileFolderName = "DraviTra";
        /// <summary>
        /// Combined by GetCacheFilePath under the per-user data folder, giving a path of the form
        /// &lt;LocalAppData&gt;/DraviTra/hardware-id.
        /// </summary>
        private const string CacheFileName = "hardware-id";
        /// <summary>
        /// Exactly 64 uppercase hex characters; lowercase hex fails, so a cached id in lowercase is
        /// ignored and recomputed. BytesToHex produces uppercase output that matches this shape.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex HardwareIdShape =
            new System.Text.RegularExpressions.Regex("^[0-9A-F]{64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Alphabet of 32 symbols that leaves out I, L, O and U; a symbol's position is its 5-bit
        /// value, so '0' is 0 and 'Z' is 31.
        /// </summary>
        private const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// ValidateSmartAsync treats input of at least this many characters, after dashes and
        /// spaces are removed, as an offline code.
        /// </summary>
        private const int OfflineKeyMinLength = 50;

        /// <summary>
        /// Resolves the base URL from the options or the DRAVITRA_BASEURL environment variable,
        /// validates it and points the HttpClient at it; a missing or invalid URL throws
        /// ArgumentException.
        /// </summary>
        public DraviTraClient(DraviTraClientOptions options, HttpClient? httpClient = null)
        {
            // _options must be assigned before ValidateBaseUrl runs, because that check reads
            // AllowedBaseUrlHosts from it.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            
            // If BaseUrl not set in options, try to read from environment variable
            if (string.IsNullOrWhiteSpace(_options.BaseUrl))
            {
                var envBaseUrl = Environment.GetEnvironmentVariable("DRAVITRA_BASEURL");
                if (!string.IsNullOrWhiteSpace(envBaseUrl))
                {
                    _options.BaseUrl = envBaseUrl;
                }
            }
            
            // Validation runs after the environment fallback, so a URL taken from the environment
            // must also be https and pass the host list.
            ValidateBaseUrl(_options.BaseUrl);
            // A supplied HttpClient is used as given, and its BaseAddress is overwritten on the
            // next line.
            _http = httpClient ?? new HttpClient();
            // Ensure BaseAddress set to HTTPS base
            _http.BaseAddress = new Uri(_options.BaseUrl);
        }

        /// <summary>
        /// Returns the same instance so that calls can be chained.
        /// </summary>
        public IDraviTraClient WithBaseUrl(string baseUrl)
        {
            // The URL is validated before anything changes, so a rejected URL leaves the client
            // unchanged. The HttpClient refuses a new base address once it has sent a request, so
            // that is set before the options.
            ValidateBaseUrl(baseUrl);
            _http.BaseAddress = new Uri(baseUrl);
            _options.BaseUrl = baseUrl;
            return this;
        }

        public string GetVersion()
        {
            var assembly = typeof(DraviTraClient).Assembly;
            var version = assembly.GetName().Version;
            return version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>
        /// Resolves the id in three tiers: a non-blank options override is returned as is without a
        /// shape check, then a cached value of the right shape, then a newly computed id.
        /// </summary>
        public string GenerateHardwareId()
        {
            // Highest priority: explicit override
            if (!string.IsNullOrWhiteSpace(_options.HardwareIdOverride))
                return _options.HardwareIdOverride!;

            // Cached value first, then a freshly computed one.
            var cached = TryReadCachedHardwareId();
            // A cached value that fails the shape check, such as a lowercase or truncated id, is
            // skipped; the recomputed id below then overwrites it in the cache.
            if (!string.IsNullOrEmpty(cached) && HardwareIdShape.IsMatch(cached))
                return cached;

            var computed = ComputeHardwareIdCore();
            // Only a well-shaped id is cached, so a computed value of any other shape is still
            // returned but is recomputed on every call.
            if (HardwareIdShape.IsMatch(computed))
                TryWriteCachedHardwareId(computed);
            return computed;
        }

        /// <summary>
        /// Returns null on any exception, so a broken registry key or an unreadable file makes
        /// GenerateHardwareId fall through to computing the id.
        /// </summary>
        private static string? TryReadCachedHardwareId()
        {
            try
            {
                // The write path uses the same platform test, so reads and writes always meet the
                // same store.
                if (OperatingSystem.IsWindows())
                    return TryReadFromRegistry();
                return TryReadFromFile();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Write errors are swallowed; the computed id is still returned to the caller, and only
        /// the cache entry is missing.
        /// </summary>
        private static void TryWriteCachedHardwareId(string value)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                    TryWriteToRegistry(value);
                else
                    TryWriteToFile(value);
            }
            catch
            {
                // ignore cache write failures
            }
        }

        /// <summary>
        /// Reads the cached id from HKCU, preferring the encrypted value and migrating a plaintext
        /// legacy value to the encrypted form.
        /// </summary>
        private static string? TryReadFromRegistry()
        {
            // Opened writable because the legacy branch below may write the encrypted value and
            // delete the plaintext one; a missing subkey yields null.
            using var key = Registry.CurrentUser.OpenSubKey(CacheRegistrySubKey, writable: true);
            if (key == null) return null;

            // Preferred: encrypted value
            var encryptedB64 = key.GetValue(CacheRegistryValueNameEncrypted) as string;
            // When an encrypted value is present but cannot be decoded or decrypted (bad base64,
            // or data protected by another user), the method returns null and does not fall back
            // to the legacy value.
            if (!string.IsNullOrEmpty(encryptedB64))
            {
                try
                {
                    var encrypted = Convert.FromBase64String(encryptedB64);
                    // CurrentUser scope ties decryption to the Windows account that protected the
                    // value; no extra entropy is passed, matching the Protect calls in this file.
                    var plainBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plainBytes);
                }
                catch
                {
                    return null;
                }
            }

            // Legacy fallback: plaintext value. Upgrade in place silently.
            var legacy = key.GetValue(CacheRegistryValueNameLegacy) as string;
            if (!string.IsNullOrEmpty(legacy))
            {
                try
                {
                    // The legacy text is encrypted unchanged; its shape is not checked here but
                    // later by GenerateHardwareId.
                    var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(legacy), null, DataProtectionScope.CurrentUser);
                    key.SetValue(CacheRegistryValueNameEncrypted, Convert.ToBase64String(protectedBytes), RegistryValueKind.String);
                    key.DeleteValue(CacheRegistryValueNameLegacy, throwOnMissingValue: false);
                }
                catch
                {
                    // best-effort upgrade only
                }
            }

            // The legacy value is returned whether or not the upgrade succeeded; the result is
            // null when neither value exists.
            return legacy;
        }

        /// <summary>
        /// Always stores the encrypted form and removes any plaintext value; DPAPI or registry
        /// errors propagate to TryWriteCachedHardwareId, which ignores them.
        /// </summary>
        private static void TryWriteToRegistry(string value)
        {
            // CreateSubKey opens the subkey, or creates it when it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(CacheRegistrySubKey, writable: true);
            if (key == null) return;
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            key.SetValue(CacheRegistryValueNameEncrypted, Convert.ToBase64String(protectedBytes), RegistryValueKind.String);
            // Removing the legacy value after the encrypted write means later reads find the
            // encrypted value and never fall back to the plaintext one.
            try { key.DeleteValue(CacheRegistryValueNameLegacy, throwOnMissingValue: false); } catch { /* ignore */ }
        }

        /// <summary>
        /// Reads the cache file and trims surrounding whitespace such as a trailing newline; a
        /// missing or blank file gives null.
        /// </summary>
        private static string? TryReadFromFile()
        {
            var path = GetCacheFilePath();
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Creates the cache folder when needed and replaces the whole file content with the id,
        /// without a trailing newline.
        /// </summary>
        private static void TryWriteToFile(string value)
        {
            var path = GetCacheFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, value);
        }

        /// <summary>
        /// Uses the local application data folder, or the user profile when that folder path comes
        /// back empty, so the cache is kept per user.
        /// </summary>
        private static string GetCacheFilePath()
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(baseDir, CacheFileFolderName, CacheFileName);
        }

        /// <summary>
        /// Appends the trimmed text of a file to the builder when the file exists and is not blank;
        /// missing files, blank files and read errors add nothing.
        /// </summary>
        private static void AppendFileIfExists(StringBuilder sb, string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(text))
                        sb.Append(text.Trim());
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// True when the runtime reports the Windows NT platform family.
        /// </summary>
        private static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        /// <summary>
        /// Converts bytes to uppercase hex, two characters per byte, so 32 bytes give the 64
        /// characters that HardwareIdShape expects. For example, 0x3F becomes '3' then 'F'.
        /// </summary>
        private static string BytesToHex(ReadOnlySpan<byte> bytes)
        {
            var result = new char[bytes.Length * 2];
            int index = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                var b = bytes[i];
                result[index++] = GetHex(b >> 4);
                result[index++] = GetHex(b & 0x0F);
            }
            return new string(result);
        }

        /// <summary>
        /// Maps a nibble to a hex digit: 7 gives '7', and 11 gives 'A' + 1 = 'B'. Values outside 0
        /// to 15 are not checked.
        /// </summary>
        private static char GetHex(int val)
        {
            return (char)(val < 10 ? ('0' + val) : ('A' + (val - 10)));
        }

        /// <summary>
        /// Posts the activation and turns the response into an ActivationResult; HTTP error
        /// statuses become Success = false results rather than exceptions, but failures inside
        /// SendAsync itself still throw.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string activationKey, string email, string hardwareId, string productName, string? version = null)
        {
            // A null version is serialized as a JSON null rather than being left out.
            var payload = new { activationKey, email, hardwareId, productName, version };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/license/activate", payload);
            var res = await _http.SendAsync(request);
            var content = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                try
                {
                    using var doc = JsonDocument.Parse(content);
                    var root = doc.RootElement;
                    var errorCode = root.TryGetProperty("error", out var err) ? err.GetString() : null;
                    // When the error body has no message property, the raw body becomes the
                    // message.
                    var msg = root.TryGetProperty("message", out var m) ? m.GetString() : content;
                    var serverVersion = root.TryGetProperty("serverVersion", out var sv) ? sv.GetString() : null;
                    var minVersion = root.TryGetProperty("minimumRequiredVersion", out var rv) ? rv.GetString() : null;
                    return new ActivationResult 
                    { 
                        Success = false, 
                        ErrorCode = errorCode,
                        ErrorMessage = msg,
                        ServerVersion = serverVersion,
                        MinimumRequiredVersion = minVersion
                    };
                }
                catch
                {
                    // Reached when the error body is not JSON, is not an object, or has a
                    // non-string field in one of the read properties; the message then reads like
                    // "403 Forbidden: <body>".
                    return new ActivationResult { Success = false, ErrorMessage = $"{(int)res.StatusCode} {res.ReasonPhrase}: {content}" };
                }
            }

            // Parse license data and version information
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                
                var serverVersion = root.TryGetProperty("serverVersion", out var sv) ? sv.GetString() : null;
                var minVersion = root.TryGetProperty("minimumRequiredVersion", out var rv) ? rv.GetString() : null;
                
                // LicenseData keeps the entire raw response body, not only the version fields
                // parsed above.
                return new ActivationResult 
                { 
                    Success = true,
                    ServerVersion = serverVersion,
                    MinimumRequiredVersion = minVersion,
                    LicenseData = content
                };
            }
            catch
            {
                // A success status with a non-JSON body still counts as success, just without the
                // version fields.
                return new ActivationResult { Success = true, LicenseData = content };
            }
        }

        /// <summary>
        /// Overload that looks up the product name for the key on the server before activating; the
        /// lookup needs an access token that is allowed to list the tenant's licenses.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string activationKey, string email, string hardwareId, string? version = null)
        {
            var productName = await TryResolveProductNameForKeyAsync(activationKey);
            // Null or blank covers every lookup failure: an HTTP error, a body that is not an
            // array, a parse error, or no matching key.
            if (string.IsNullOrWhiteSpace(productName))
            {
                return new ActivationResult
                {
                    Success = false,
                    ErrorCode = "product_not_found",
                    ErrorMessage = "Activation key not found in this tenant (or you lack access). Check tenant/token."
                };
            }

            return await ActivateAsync(activationKey, email, hardwareId, productName, version);
        }

        /// <summary>
        /// Fetches the license list and returns the productName of the first entry whose
        /// activationKey matches, ignoring case and surrounding whitespace.
        /// </summary>
        private async Task<string?> TryResolveProductNameForKeyAsync(string activationKey)
        {
            // Requires an authenticated (API token) request. It returns all products in the tenant and their keys.
            var request = await CreateRequestAsync(HttpMethod.Get, "/api/license", payload: new { });
            request.Content = null; // CreateRequestAsync always sets JSON content; GET should not send it.

            var res = await _http.SendAsync(request);
            if (!res.IsSuccessStatusCode)
                return null;

            var json = await res.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    return null;

                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    var key = item.TryGetProperty("activationKey", out var k) ? k.GetString() : null;
                    if (string.IsNullOrWhiteSpace(key))
                        continue;
                    // For example, a stored key " ab12-cd34 " matches the argument "AB12-CD34".
                    // Dashes are compared as they are, so a key written without them does not
                    // match.
                    if (string.Equals(key.Trim(), activationKey.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // An entry that matches but has no productName ends the search with null,
                        // and later entries are not tried.
                        return item.TryGetProperty("productName", out var n) ? n.GetString() : null;
                    }
                }
            }
            catch
            {
                // Ignore parsing error, treat as not found.
            }

            return null;
        }

        /// <summary>
        /// Returns only the isValid flag, and a missing flag reads as false; a non-success status
        /// throws HttpRequestException carrying the status and the body.
        /// </summary>
        public async Task<bool> ValidateAsync(string activationKey, string hardwareId)
        {
            var payload = new { activationKey, hardwareId };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/license/validate", payload);
            var res = await _http.SendAsync(request);
            var content = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                // Throw meaningful exception for network/server errors, consistent with other async API methods
                throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase}: {content}");
            }
            
            // Parse ValidationResponse with status information
            using var doc = JsonDocument.Parse(content);
            // GetBoolean throws when isValid is present but is not a JSON boolean, and that
            // exception is not caught here.
            return doc.RootElement.TryGetProperty("isValid", out var isValidProp) && isValidProp.GetBoolean();
        }

        /// <summary>
        /// Fuller validation that returns status, expiry, features and version info; non-success
        /// statuses throw HttpRequestException, which ValidateSmartAsync relies on for its offline
        /// fallback.
        /// </summary>
        public async Task<(bool IsValid, string Status, DateTime? ExpirationDate, string[] Features, string? ServerVersion, string? MinimumRequiredVersion)> ValidateAsync(string hardwareId, string productName, string? activationKey = null, string? version = null)
        {
            // A null activationKey is sent as an empty string, so the field is always present in
            // the request.
            var payload = new { activationKey = activationKey ?? string.Empty, hardwareId, productName, version };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/license/validate", payload);
            var res = await _http.SendAsync(request);
            var content = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase}: {content}");
            }

            // Parse ValidationResponse with status information
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            bool isValid = root.TryGetProperty("isValid", out var isValidProp) && isValidProp.GetBoolean();
            // When the server sends no status, one is derived: "licensed" if valid, otherwise
            // "invalid". A status sent as JSON null becomes an empty string.
            string status = root.TryGetProperty("status", out var statusProp) ? statusProp.GetString() ?? string.Empty : (isValid ? "licensed" : "invalid");
            
            // Parse expiration date
            DateTime? expirationDate = null;
            if (root.TryGetProperty("expirationDate", out var expProp) && expProp.ValueKind == JsonValueKind.String)
            {
                // Parsed with the current culture; an unparseable string leaves the expiry null
                // instead of failing the call.
                if (DateTime.TryParse(expProp.GetString(), out var exp))
                    expirationDate = exp;
            }
            
            // Parse features
            string[] features = Array.Empty<string>();
            if (root.TryGetProperty("features", out var featProp) && featProp.ValueKind == JsonValueKind.Array)
            {
                // Null entries become empty strings, so the array keeps its length; an entry that
                // is not a string makes GetString throw.
                features = featProp.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToArray();
            }
            
            // Parse version information
            var serverVersion = root.TryGetProperty("serverVersion", out var sv) ? sv.GetString() : null;
            var minVersion = root.TryGetProperty("minimumRequiredVersion", out var rv) ? rv.GetString() : null;
            
            return (isValid, status, expirationDate, features, serverVersion, minVersion);
        }

        // ============================================================================
        // Activation Key Generation (server-side)
        // ============================================================================

        public async Task<string> GenerateActivationKeyAsync(string productName, string email, int? planId = null, int? validityDays = null)
        {
            var payload = new { productName, email, planId, validityDays };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/activationkey/generate", payload);
            var response = await _http.SendAsync(request);
            // Throws HttpRequestException for any non-success status; on success the raw body is
            // returned without parsing.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Returns true on any success status and throws with the status and body otherwise, so
        /// false is never returned.
        /// </summary>
        public async Task<bool> DeactivateAsync(string activationKey, string hardwareId, string productName)
        {
            var payload = new { activationKey, hardwareId, productName };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/license/deactivate", payload);
            var res = await _http.SendAsync(request);
            var content = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase}: {content}");
            }
            return true;
        }

        /// <summary>
        /// Returns the server's comma-separated feature string, or an empty string when the field
        /// is missing or null; error statuses throw.
        /// </summary>
        public async Task<string> GetLicensedFeaturesCsvAsync(string activationKey)
        {
            var payload = new { activationKey };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/license/features/csv", payload);
            var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("features", out var f) ? f.GetString() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Nothing is read from the response except the status, and an unsuccessful status throws.
        /// </summary>
        public async Task SendSupportTicketAsync(string productName, string email, string subject, string message)
        {
            var payload = new { productName, email, subject, message };
            var request = await CreateRequestAsync(HttpMethod.Post, "/api/support/ticket", payload);
            var res = await _http.SendAsync(request);
            res.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Builds every outgoing request. The path is resolved relative to the HttpClient's
        /// BaseAddress, the payload always becomes a UTF-8 JSON body, and the token is read from
        /// the options on each call, so later changes to AccessToken take effect.
        /// </summary>
        private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path, object? payload)
        {
            // A null payload serializes to the JSON text null, so a body is still attached.
            var json = JsonSerializer.Serialize(payload);

            var req = new HttpRequestMessage(method, path)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            // The token goes in the Authorization header with the custom "DraviTraApi" scheme.
            // Without a token, requests are sent unauthenticated.
            if (!string.IsNullOrWhiteSpace(_options.AccessToken))
            {
                // Set the "Authorization" header on the request
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("DraviTraApi", _options.AccessToken);
            }

            await Task.CompletedTask;
            return req;
        }

        /// <summary>
        /// Rejects blank, relative and non-HTTPS URLs; when AllowedBaseUrlHosts has entries, the
        /// host must equal one of them, ignoring case.
        /// </summary>
        private void ValidateBaseUrl(string? baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("BaseUrl is required");
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
                throw new ArgumentException("BaseUrl must be an absolute URL");
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("BaseUrl must use https");
            // A null or empty allow list permits any host. Matching is exact, so an entry does not
            // admit its subdomains, and the port is never compared.
            if (_options.AllowedBaseUrlHosts != null && _options.AllowedBaseUrlHosts.Length > 0 &&
                !Array.Exists(_options.AllowedBaseUrlHosts, h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("BaseUrl host not allowed");
            }
        }

        // ============================================================================
        // Offline Validation & Deactivation Methods
        // ============================================================================

        public OfflineValidationResult ValidateOffline(string offlineCode, string hardwareId)
        {
            // Checks run in a fixed order: configuration and inputs first, then signature,
            // hardware binding and expiry. The first failure decides the result, and exceptions
            // are returned as invalid results rather than thrown.
            if (string.IsNullOrWhiteSpace(_options.OfflinePublicKey))
            {
                return new OfflineValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Offline validation not configured. Set OfflinePublicKey in options."
                };
            }

            if (string.IsNullOrWhiteSpace(offlineCode))
            {
                return new OfflineValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Offline code is required"
                };
            }

            if (string.IsNullOrWhiteSpace(hardwareId))
            {
                return new OfflineValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Hardware ID is required"
                };
            }

            try
            {
                // Parse the offline activation code
                var (isValid, payload) = ParseOfflineActivationCode(_options.OfflinePublicKey, offlineCode);
                
                // The payload is null when the signed JSON is the literal null; that case is
                // reported the same way as a bad signature.
                if (!isValid || payload == null)
                {
                    return new OfflineValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "Invalid or tampered offline activation code"
                    };
                }

                // Verify hardware ID matches (case-insensitive comparison)
                if (!string.Equals(payload.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase))
                {
                    // Hardware binding is checked before expiry, so an expired code for another
                    // machine reports a mismatch rather than expiry. This result carries only the
                    // product name and the expiry date.
                    return new OfflineValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "Hardware ID mismatch. This code is bound to a different machine.",
                        HardwareMismatch = true,
                        ProductName = payload.ProductName,
                        ExpirationDate = payload.ExpirationDate
                    };
                }

                // Check expiration
                var now = DateTime.UtcNow;
                // Compared against the current UTC time; only a strictly earlier date fails, so a
                // code that expires exactly now still passes.
                if (payload.ExpirationDate < now)
                {
                    return new OfflineValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "License has expired",
                        IsExpired = true,
                        ProductName = payload.ProductName,
                        ProductId = payload.ProductId,
                        ExpirationDate = payload.ExpirationDate,
                        Email = payload.Email,
                        Features = payload.Features,
                        Version = payload.Version
                    };
                }

                // Valid!
                return new OfflineValidationResult
                {
                    IsValid = true,
                    ProductName = payload.ProductName,
                    ProductId = payload.ProductId,
                    ExpirationDate = payload.ExpirationDate,
                    Email = payload.Email,
                    Features = payload.Features,
                    Version = payload.Version
                };
            }
            catch (Exception ex)
            {
                // Any remaining exception becomes an invalid result that carries the exception
                // message.
                return new OfflineValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Error validating offline code: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Chooses offline or online validation by input length, and falls back to offline
        /// validation on HTTP failures when a public key is configured.
        /// </summary>
        public async Task<SmartValidationResult> ValidateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string? productName = null)
        {
            // Determine if it's an offline code or activation key
            // Offline codes are typically 50+ characters
            var normalized = activationKeyOrOfflineCode?.Replace("-", "").Replace(" ", "") ?? string.Empty;
            // For example, a 29-character key with four dashes normalizes to 25 characters and
            // goes online, while a 60-character code counts as offline. Null input normalizes to
            // empty and also goes online.
            var isOfflineCode = normalized.Length >= OfflineKeyMinLength;

            // Offline codes are validated locally
            if (isOfflineCode)
            {
                // The original text, dashes and spaces included, is passed on, because
                // ParseOfflineActivationCode strips them itself.
                var offlineResult = ValidateOffline(activationKeyOrOfflineCode, hardwareId);
                
                if (offlineResult.IsValid)
                {
                    // Optionally do online sync to update server
                    try
                    {
                        // The task is not awaited and its result is discarded, so the returned
                        // result never depends on the server. The offline code is sent as the
                        // activationKey.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await ValidateAsync(activationKeyOrOfflineCode, hardwareId);
                            }
                            catch
                            {
                                // Ignore online validation errors - we already validated offline
                            }
                        });
                    }
                    catch
                    {
                        // Ignore background validation errors
                    }
                }

                // Status is "licensed", "expired" for a code that failed only on expiry, or
                // "invalid" for every other failure.
                return new SmartValidationResult
                {
                    IsValid = offlineResult.IsValid,
                    Status = offlineResult.IsValid ? "licensed" : (offlineResult.IsExpired ? "expired" : "invalid"),
                    ExpirationDate = offlineResult.ExpirationDate,
                    Features = offlineResult.Features,
                    WasOffline = true,
                    ErrorMessage = offlineResult.ErrorMessage,
                    ProductName = offlineResult.ProductName
                };
            }

            // Try online validation
            try
            {
                // A missing product name is sent to the server as an empty string.
                var resolvedProduct = productName ?? string.Empty;
                var (isValid, status, expirationDate, features, serverVersion, minimumRequiredVersion) = 
                    await ValidateAsync(hardwareId, resolvedProduct, activationKeyOrOfflineCode);
                
                // ProductName echoes the argument, which may be null, rather than a value from the
                // server.
                return new SmartValidationResult
                {
                    IsValid = isValid,
                    Status = status,
                    ExpirationDate = expirationDate,
                    Features = features,
                    WasOffline = false,
                    ProductName = productName,
                    ServerVersion = serverVersion,
                    MinimumRequiredVersion = minimumRequiredVersion
                };
            }
            catch (HttpRequestException)
            {
                // Network error - fall back to offline if available
                if (!string.IsNullOrWhiteSpace(_options.OfflinePublicKey))
                {
                    // Error statuses land here too, because ValidateAsync throws
                    // HttpRequestException for them, so a server error response also leads to this
                    // offline check. Expired codes get "invalid" on this path, unlike the offline
                    // branch above.
                    var offlineResult = ValidateOffline(activationKeyOrOfflineCode, hardwareId);
                    return new SmartValidationResult
                    {
                        IsValid = offlineResult.IsValid,
                        Status = offlineResult.IsValid ? "licensed" : "invalid",
                        ExpirationDate = offlineResult.ExpirationDate,
                        Features = offlineResult.Features,
                        WasOffline = true,
                        ErrorMessage = offlineResult.IsValid ? null : "Server unreachable and offline validation failed",
                        ProductName = offlineResult.ProductName
                    };
                }

                // Status "offline" appears only here, when the request failed and no public key is
                // set. Exceptions other than HttpRequestException, such as JSON parse errors,
                // propagate to the caller.
                return new SmartValidationResult
                {
                    IsValid = false,
                    Status = "offline",
                    WasOffline = true,
                    ErrorMessage = "Server unreachable and no offline validation available"
                };
            }
        }

        /// <summary>
        /// Wraps DeactivateAsync. Success reports ServerNotified = true; an HttpRequestException,
        /// from a network failure or an error status, still reports Success = true with
        /// ServerNotified = false; any other exception reports failure.
        /// </summary>
        public async Task<DeactivationResult> DeactivateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string productName)
        {
            try
            {
                await DeactivateAsync(activationKeyOrOfflineCode, hardwareId, productName);
                return new DeactivationResult
                {
                    Success = true,
                    ServerNotified = true
                };
            }
            catch (HttpRequestException)
            {
                // Network error - deactivate locally
                return new DeactivationResult
                {
                    Success = true,
                    ServerNotified = false,
                    ErrorMessage = "License deactivated locally. Server will be notified when connection is restored."
                };
            }
            catch (Exception ex)
            {
                // Covers other failures, for example a canceled or timed-out request, and returns
                // the exception's message.
                return new DeactivationResult
                {
                    Success = false,
                    ServerNotified = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // ============================================================================
        // Private Helper Methods for Offline Validation
        // ============================================================================

        private (bool isValid, OfflineKeyPayload? payload) ParseOfflineActivationCode(string publicKeyPem, string offlineCode)
        {
            // After Base32 decoding, the code is laid out as a 2-byte payload length in the
            // machine's byte order (BitConverter), then the UTF-8 JSON payload, then the RSA
            // signature filling the rest. Any exception yields (false, null).
            try
            {
                // Dashes and spaces are removed and letters are uppercased, because the decoder
                // only knows the uppercase symbols.
                var bytes = FromBase32(offlineCode.Replace("-", "").Replace(" ", "").ToUpperInvariant());
                // Four bytes is the floor: two for the length, at least one payload byte and at
                // least one signature byte.
                if (bytes.Length < 4)
                    return (false, null);

                // Read as an unsigned 16-bit value, so the length field can describe payloads of
                // up to 65535 bytes.
                int payloadLen = BitConverter.ToUInt16(bytes, 0);
                // Requires at least one signature byte after the payload. For example, 300 decoded
                // bytes with a length field of 44 give a 44-byte payload at offset 2 and a
                // 254-byte signature.
                if (bytes.Length < 2 + payloadLen + 1)
                    return (false, null);

                var payloadBytes = new byte[payloadLen];
                Buffer.BlockCopy(bytes, 2, payloadBytes, 0, payloadLen);

                int signatureLen = bytes.Length - 2 - payloadLen;
                var signatureBytes = new byte[signatureLen];
                Buffer.BlockCopy(bytes, 2 + payloadLen, signatureBytes, 0, signatureLen);

                // The signature is checked over the raw payload bytes before any JSON parsing, so
                // the JSON is read only after it verifies.
                if (!VerifyRsaSignature(publicKeyPem, payloadBytes, signatureBytes))
                    return (false, null);

                var json = Encoding.UTF8.GetString(payloadBytes);
                // CamelCase naming maps JSON names such as hardwareId onto the OfflineKeyPayload
                // properties.
                var payload = JsonSerializer.Deserialize<OfflineKeyPayload>(json, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                return (true, payload);
            }
            catch
            {
                return (false, null);
            }
        }

        /// <summary>
        /// Verifies an RSA PKCS#1 v1.5 signature over the SHA-256 hash of the data, using a PEM
        /// public key; malformed PEM throws, and the caller turns that into an invalid code.
        /// </summary>
        private static bool VerifyRsaSignature(string publicKeyPem, byte[] data, byte[] signature)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Decodes Base32 text five bits per symbol and emits a byte each time eight bits have been
        /// collected; fewer than eight leftover bits at the end are dropped.
        /// </summary>
        private static byte[] FromBase32(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return Array.Empty<byte>();
            }

            // Build lookup table
            var decodeTable = new int[256];
            // -1 marks characters outside the alphabet, which the loop skips, so lowercase letters
            // and punctuation are silently ignored.
            for (int i = 0; i < 256; i++) decodeTable[i] = -1;
            for (int i = 0; i < Base32Alphabet.Length; i++)
            {
                decodeTable[Base32Alphabet[i]] = i;
            }

            var result = new List<byte>();
            int buffer = 0;
            int bitsInBuffer = 0;

            foreach (char c in encoded)
            {
                // A character with a code above 255 falls outside the table and throws
                // IndexOutOfRangeException, which ParseOfflineActivationCode catches.
                int value = decodeTable[c];
                if (value < 0) continue;

                // Older bits shift out of the top of the int without harm, because only the lowest
                // bitsInBuffer plus 5 bits are ever read.
                buffer = (buffer << 5) | value;
                bitsInBuffer += 5;

                if (bitsInBuffer >= 8)
                {
                    bitsInBuffer -= 8;
                    // Takes the top eight of the buffered bits, and the byte cast drops anything
                    // above them. For example, "ZZ" gives 31 then 31, so the buffer is 1023 with
                    // 10 bits, and 1023 >> 2 = 255 yields 0xFF, with 2 bits left unused.
                    result.Add((byte)(buffer >> bitsInBuffer));
                }
            }

            return result.ToArray();
        }
    }
}
