/*
 * Checks LicenseClientService, built from fresh AppStateService and MessageService instances,
 * against the same refusing server. A first start is trial mode, and a refused activation keeps
 * that status and leaves nothing a new service accepts. Deactivation fails when nothing is stored,
 * and a support ticket is checked to arrive at the server.
 */
using DalteTec.Desktop.Services;

namespace DalteTec.Tests;

/// <summary>The desktop's licence service against the refusing licence-server stand-in.</summary>
[Collection("AppData")]
public class LicenseServiceTests
{
    private static LicenseClientService NewService() => new(new AppStateService(), new MessageService());

    [Fact]
    public async Task FreshStart_IsTrialModeAndNotLicensed()
    {
        var service = NewService();
        await service.InitializeAsync();

        Assert.False(await service.IsLicenseValidAsync());
        Assert.Equal(LicenseStatus.Trial, service.GetLicenseStatus());
        Assert.True(service.IsTrialMode());
        Assert.Null(await service.GetLicenseDetailsAsync());
        // The hardware ID has the same format as the client's.
        Assert.Matches("^[0-9A-F]{64}$", service.GetHardwareId());
    }

    [Fact]
    public async Task Activation_IsRefusedWithTheServersMessage_AndLeavesTheStatus()
    {
        var service = NewService();
        await service.InitializeAsync();

        var result = await service.ActivateLicenseAsync("ABCD-EFGH-IJKL", "user@example.com");

        Assert.False(result.IsSuccess);
        Assert.Equal("Activation key is not valid.", result.ErrorMessage);
        Assert.Equal(LicenseStatus.Trial, service.GetLicenseStatus());
        // A second service reading the shared app data still finds no valid licence.
        Assert.False(await NewService().IsLicenseValidAsync());
    }

    [Fact]
    public async Task Deactivation_WithNoLicenceStored_Fails()
    {
        Assert.False(await NewService().DeactivateLicenseAsync());
    }

    [Fact]
    public async Task SupportTicket_ReachesTheServer()
    {
        var subject = $"Ticket {Guid.NewGuid():N}";
        await NewService().SendSupportTicketAsync("user@example.com", subject, "The export is empty.");

        // The server's request log path comes from DALTE_TEST_LICENSE_LOG. The loop polls it up to
        // 50 times at 100 ms intervals, about five seconds, until the subject shows up.
        var log = DataAccessTests.Env("DALTE_TEST_LICENSE_LOG");
        for (var i = 0; i < 50 && !File.ReadAllText(log).Contains(subject); i++)
            await Task.Delay(100);
        Assert.Contains(subject, File.ReadAllText(log));
    }
}
