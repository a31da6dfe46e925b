namespace DraviTra.Client;

/// <summary>
/// Settings of a <see cref="DraviTraClient"/>; the client keeps this object and writes the resolved
/// BaseUrl back into it.
/// </summary>
public class DraviTraClientOptions
{
    /// <summary>The licence server's https address; when blank, DRAVITRA_BASEURL is read.</summary>
    public string? BaseUrl { get; set; }
    public string? AccessToken { get; set; }
    /// <summary>Hosts the BaseUrl may name; null or empty allows any host.</summary>
    public string[]? AllowedBaseUrlHosts { get; set; }
    /// <summary>PEM public key that signs offline activation codes; without it none is valid.</summary>
    public string? OfflinePublicKey { get; set; }
    public string? HardwareIdOverride { get; set; }
}
