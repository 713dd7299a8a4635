/*
 * Decides whether a path names this version's setup file, ignoring the extension and letter case.
 */
using System.Text.RegularExpressions;
namespace WakeAgent;
public static class InstallerLaunch
{
    /// <summary>
    /// The version is matched literally, and only a trailing " (n)" is allowed, so
    /// "Wake-Agent-Setup-1.2-win-x64 (3).exe" matches.
    /// </summary>
    public static bool IsSetupFile(string? path, string version) => path != null && Regex.IsMatch(Path.GetFileNameWithoutExtension(path), "^" + Regex.Escape("Wake-Agent-Setup-" + version + "-win-x64") + @"(?: \(\d+\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
