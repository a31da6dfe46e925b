/*
 * Builds two strings, a base address and an access token, by decoding fixed byte arrays as ASCII
 * and joining the pieces in a set order; each call rebuilds its string and keeps no state.
 */
namespace DalteTec.Desktop.Services;

internal static class DraviTraCredentials
{
    public static string GetBaseUrl()
    {
        var sb = new System.Text.StringBuilder();
        // Append order follows the field order; swapping segments changes the result.
        sb.Append(System.Text.Encoding.ASCII.GetString(_u1));
        sb.Append(System.Text.Encoding.ASCII.GetString(_u2));
        return sb.ToString();
    }

    public static string GetAccessToken()
    {
        var sb = new System.Text.StringBuilder();
        // Three segments, joined with no separators.
        sb.Append(System.Text.Encoding.ASCII.GetString(_t1));
        sb.Append(System.Text.Encoding.ASCII.GetString(_t2));
        sb.Append(System.Text.Encoding.ASCII.GetString(_t3));
        return sb.ToString();
    }

    private static readonly byte[] _u1 = [104, 116, 116, 112, 115, 58, 47, 47];
    private static readonly byte[] _u2 = [119, 119, 119, 46, 101, 120, 105, 115, 111, 110, 101, 46, 99, 111, 109];
    private static readonly byte[] _t1 = [89, 79, 85, 82, 95];
    private static readonly byte[] _t2 = [65, 67, 67, 69, 83, 83, 95];
    private static readonly byte[] _t3 = [84, 79, 75, 69, 78];
}
