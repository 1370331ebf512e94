using System.Text;

namespace Setup.Platform.Services;

/// <summary>Turns an instance title into the part of a service name that every platform accepts.</summary>
public static class ServiceNameHelper
{
    /// <summary>
    /// Letters, digits, '-', '_' and '.' are kept; each run of anything else becomes one '_', and
    /// '_' is trimmed from both ends. "My App (test)" becomes "My_App_test"; "!!!" becomes "".
    /// </summary>
    public static string SanitizeWindowsServiceName(string title)
    {
        var sb = new StringBuilder();
        var inRun = false;
        foreach (var ch in title ?? string.Empty)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.')
            {
                sb.Append(ch);
                inRun = false;
            }
            else if (!inRun)
            {
                sb.Append('_');
                inRun = true;
            }
        }
        return sb.ToString().Trim('_');
    }
}
