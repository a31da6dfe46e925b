/*
 * Exercises DraviTraClient against the licence server named by the DRAVITRA_BASEURL environment
 * variable, using a key that server refuses. Default options take their base URL from that
 * variable, as the WithBaseUrl test confirms. The tests cover activation, online and offline
 * validation, deactivation, hardware IDs, and the rule that base URLs must not be plain HTTP.
 */
using DraviTra.Client;

namespace DalteTec.Tests;

/// <summary>Runs against the licence-server stand-in that ./test.sh starts (DRAVITRA_BASEURL).</summary>
public class LicenseClientTests
{
    private static DraviTraClient NewClient() => new(new DraviTraClientOptions());

    [Fact]
    public async Task Activation_IsRefusedWithTheServersErrorCodeAndMessage()
    {
        var client = NewClient();
        // The hardware ID comes from the client itself. A refusal is returned with the server's
        // code and text instead of being thrown.
        var result = await client.ActivateAsync("ABCD-EFGH-IJKL", "user@example.com", client.GenerateHardwareId(), "SeltevanEcho", "1.0.0");

        Assert.False(result.Success);
        Assert.Equal("invalid_key", result.ErrorCode);
        Assert.Equal("Activation key is not valid.", result.ErrorMessage);
    }

    [Fact]
    public async Task SmartValidation_OfAKeyIsNotValidOnline()
    {
        var client = NewClient();
        var result = await client.ValidateSmartAsync("ABCD-EFGH-IJKL", client.GenerateHardwareId(), "SeltevanEcho");

        Assert.False(result.IsValid);
        Assert.False(result.WasOffline);
    }

    [Fact]
    public async Task SmartDeactivation_RefusedByServer_IsLocalOnly()
    {
        // A deactivation the server refuses still succeeds locally: ServerNotified is false and
        // the message says so.
        var result = await NewClient().DeactivateSmartAsync("ABCD-EFGH-IJKL", "hw", "SeltevanEcho");

        Assert.True(result.Success);
        Assert.False(result.ServerNotified);
        Assert.StartsWith("License deactivated locally", result.ErrorMessage);
    }

    [Fact]
    public async Task WithBaseUrl_AfterARequest_LeavesTheOptionsAsTheyWere()
    {
        var options = new DraviTraClientOptions();
        var client = new DraviTraClient(options);
        await client.ActivateAsync("ABCD-EFGH-IJKL", "user@example.com", "hw", "SeltevanEcho");

        // After a request has been made, the client refuses WithBaseUrl, and the options object
        // still holds the environment's base URL.
        Assert.Throws<InvalidOperationException>(() => client.WithBaseUrl("https://localhost:5443"));
        Assert.Equal(Environment.GetEnvironmentVariable("DRAVITRA_BASEURL"), options.BaseUrl);
    }

    [Fact]
    public void HardwareId_IsStableAndWellFormed()
    {
        var client = NewClient();
        var id = client.GenerateHardwareId();

        // The ID is 64 uppercase hex characters, and two clients on one machine produce the same
        // value.
        Assert.Matches("^[0-9A-F]{64}$", id);
        Assert.Equal(id, NewClient().GenerateHardwareId());
    }

    [Fact]
    public void Client_RejectsPlainHttpBaseUrl()
    {
        // Both the constructor and WithBaseUrl reject an http URL with ArgumentException.
        Assert.Throws<ArgumentException>(() => new DraviTraClient(new DraviTraClientOptions { BaseUrl = "http://127.0.0.1:5443" }));
        Assert.Throws<ArgumentException>(() => NewClient().WithBaseUrl("http://127.0.0.1:5443"));
    }

    [Fact]
    public async Task OfflineLengthCode_WithoutPublicKey_IsNotValid()
    {
        // This code is six groups of ten characters joined by hyphens. A code of that shape is
        // handled offline and, with default options, comes back invalid with status "invalid".
        var code = string.Join("-", Enumerable.Repeat("ABCDEFGHJK", 6));
        var result = await NewClient().ValidateSmartAsync(code, "hw");

        Assert.False(result.IsValid);
        Assert.True(result.WasOffline);
        Assert.Equal("invalid", result.Status);
    }
}
