// Stand-in for the program's built-in Google OAuth client credentials, the last fallback of
// MainWindow.GetGoogleOAuthCredentials (after the environment and the config file). Google's
// sign-in cannot be had here, so it holds no credentials: GoogleSheetsDataSource then reports that
// OAuth is not configured. Compiled into the desktop program by its project file.
namespace DalteTec.Desktop;

internal static class GoogleOAuthCredentials
{
    public static string GetClientId() => null!;

    public static string GetClientSecret() => null!;
}
