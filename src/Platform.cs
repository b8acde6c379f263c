using System.Text.RegularExpressions;

namespace IxveVia;

/// <summary>
/// Windows/macOS differences in one place: FM keeps documents, settings and folder
/// names in the same relative place everywhere, the roots differ — Mac uses
/// ~/Documents and ~/Library/Application Support, Windows My Documents and
/// Roaming AppData.
/// </summary>
internal static class Platform
{
    public static bool Mac => OperatingSystem.IsMacOS();

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string Documents => Mac
        ? Path.Combine(Home, "Documents")
        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public static string Syralin => Path.Combine(Documents, "Syralin");

    /// <summary>The settings root: Application Support on Mac, Roaming AppData on Windows.</summary>
    public static string AppData => Mac
        ? Path.Combine(Home, "Library", "Application Support")
        : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The FM user folder for the given version: under Application Support on Mac,
    /// under Documents on Windows.</summary>
    public static string FmUser(int version) => Path.Combine(Mac
        ? Path.Combine(Home, "Library", "Application Support")
        : Documents, "Sports Interactive", "Football Manager " + version);

    /// <summary>Where FM's preferences may live. Windows has a single place under
    /// LocalAppData; on Mac the folder's case varies, so both spellings are tried,
    /// followed by the user folder itself.</summary>
    public static IEnumerable<string> FmPreferenceRoots()
    {
        if (!Mac)
        {
            yield return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Sports Interactive",
                "Football Manager 27", "Preferences");
            yield break;
        }

        var user = FmUser(27);
        yield return Path.Combine(user, "Preferences");
        yield return Path.Combine(user, "preferences");
        yield return user;
    }

    /// <summary>A one-line description of the system and the folders in use, for support logs.</summary>
    public static string Describe()
    {
        var home = Home;
        // Home is checked for emptiness because string.Replace throws on an empty search value.
        // Every occurrence of home is replaced, not only a leading one; "C:\Users\a\Documents"
        // becomes "~\Documents".
        string Show(string path) => (Directory.Exists(path) ? "" : "MISSING ")
            + (home.Length > 0 ? path.Replace(home, "~") : path);
        var roots = FmPreferenceRoots().ToList();
        // The first root holding a "version *" folder wins, so the probing order of
        // FmPreferenceRoots decides which one gets reported.
        var seen = roots.FirstOrDefault(r => Directory.Exists(r) && Directory.GetDirectories(r, "version *").Length > 0);
        var preferences = seen != null ? Show(seen) : "none of " + string.Join(", ", roots.Select(Show));
        return $"System: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})"
             + $", documents {Show(Documents)}, settings {Show(AppData)}"
             + $", FM27 user folder {Show(FmUser(27))}, FM27 graphics {Show(Path.Combine(FmUser(27), "graphics"))}, FM27 skins {Show(Path.Combine(FmUser(27), "skins"))}"
             + $", FM preferences {preferences}"
             + $", machine id {(MachineId().Length > 0 ? "ok" : "EMPTY")}.";
    }

    /// <summary>A Windows-style path as it reads on the current system: on Mac the German
    /// documents folder name becomes "Documents" and backslashes become slashes.</summary>
    public static string Show(string windowsPath)
        => Mac ? windowsPath.Replace(@"Dokumente\", @"Documents\").Replace('\\', '/') : windowsPath;

    /// <summary>Open a page in the user's browser.</summary>
    public static void OpenUrl(string url)
    {
        if (Mac) System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("/usr/bin/open", $"\"{url.Replace("\"", "%22")}\"") { UseShellExecute = false });
        else System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>The machine's own identifier: the IOPlatformUUID on Mac, the registry's
    /// MachineGuid on Windows; empty when it can't be read.</summary>
    public static string MachineId()
    {
        try
        {
            if (Mac)
            {
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                        { RedirectStandardOutput = true, UseShellExecute = false };
                using var process = System.Diagnostics.Process.Start(psi);
                if (process == null) return "";
                string output = process.StandardOutput.ReadToEnd();
                // Standard output is read to the end before waiting, so a full pipe buffer cannot
                // block the child. The wait itself is capped at five seconds.
                process.WaitForExit(5000);
                var match = System.Text.RegularExpressions.Regex.Match(
                    output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                return match.Success ? match.Groups[1].Value : "";
            }

#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                return hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
                    ?.GetValue("MachineGuid") as string ?? "";
            }
#pragma warning restore CA1416
        }
        catch (Exception)
        {
        }
        // Any failure, or a system that is neither Mac nor Windows, yields an empty string.
        return "";
    }
}
