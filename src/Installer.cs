/*
 * Installs and removes the agent for the current Windows user only. Install copies the running
 * executable into the user's local Programs folder, adds Start menu shortcuts and an uninstall
 * entry, optionally adds sign-in start and a firewall rule, then launches the installed copy.
 * Uninstall undoes these steps and hands folder removal to a delayed PowerShell process. Both
 * methods report errors in a message box instead of throwing.
 */
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace WakeAgent;

static class Installer
{
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WakeAgent");
    static string Exe => Path.Combine(Folder, "WakeAgent.exe");
    static string Menu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Wake Agent");
    public static void Install()
    {
        try
        {
            var consent = MessageBox.Show("Install Wake Agent Internal Preview for this Windows user?\n\nThis unsigned test build runs while you are signed in. Power controls require local approval for each paired phone.", "Install Wake Agent", MessageBoxButtons.YesNo);
            if (consent != DialogResult.Yes) return;
            Directory.CreateDirectory(Folder);
            var source = Environment.ProcessPath!;
            // Skips the copy when already running from the install location. Copying over a
            // running installed copy fails and lands in the catch below.
            if (!string.Equals(source, Exe, StringComparison.OrdinalIgnoreCase)) File.Copy(source, Exe, true);
            Directory.CreateDirectory(Menu);
            Shortcut(Path.Combine(Menu, "Wake Agent.lnk"), "");
            Shortcut(Path.Combine(Menu, "Uninstall Wake Agent.lnk"), "--uninstall");
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SYDANO.WakeAgent")!;
            key.SetValue("DisplayName", "Wake Agent Internal Preview");
            key.SetValue("Publisher", "SYDANO Systems Pty Ltd");
            var version = typeof(Installer).Assembly.GetName().Version ?? throw new InvalidOperationException("Application version is unavailable.");
            key.SetValue("DisplayVersion", version.ToString(3));
            key.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
            key.SetValue("InstallLocation", Folder);
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            var startup = MessageBox.Show("Start Wake Agent automatically when you sign in?", "Wake Agent", MessageBoxButtons.YesNo);
            // Answering No removes any existing Run value, so reinstalling can turn sign-in start
            // off.
            if (startup == DialogResult.Yes)
            {
                using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
                run.SetValue("SYDANO.WakeAgent", "\"" + Exe + "\"");
            }
            else
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    run?.DeleteValue("SYDANO.WakeAgent", false);
            if (MessageBox.Show("Add a Windows Firewall rule for Wake Agent?\n\nOnly private networks and the local subnet are allowed. Windows will request administrator approval.", "Wake Agent networking", MessageBoxButtons.YesNo) == DialogResult.Yes)
                Firewall(true);
            // Launches the installed copy, not the one that ran the installer.
            Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Installation could not finish. If updating, quit Wake Agent from its tray menu first.\n\n" + ex.Message, "Wake Agent");
        }
    }
    static void Shortcut(string path, string arguments)
    {
        // Creates the WScript.Shell COM object by late binding. Both COM objects are released
        // explicitly rather than left to finalization.
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
        link.TargetPath = Exe;
        link.Arguments = arguments;
        link.WorkingDirectory = Folder;
        link.Save();
        System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
        System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
    }
    /// <summary>
    /// Builds a PowerShell single-quoted literal by doubling apostrophes, so it's becomes 'it''s'.
    /// </summary>
    static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
    static void Firewall(bool add)
    {
        // The user's SID in the rule name keeps each Windows user's rule separate.
        var name = "SYDANO Wake Agent " + WindowsIdentity.GetCurrent().User!.Value;
        // Any rule with this name is always removed first, so adding never duplicates it, and
        // removal is just this part.
        var command = "Get-NetFirewallRule -DisplayName " + Quote(name) + " -ErrorAction SilentlyContinue | Remove-NetFirewallRule;";
        if (add) command += $" New-NetFirewallRule -DisplayName {Quote(name)} -Direction Inbound -Action Allow -Program {Quote(Exe)} -Protocol TCP -LocalPort 49270,49271 -Profile Private,Domain -RemoteAddress LocalSubnet | Out-Null";
        // -EncodedCommand expects Base64 of UTF-16LE text, which avoids quoting the script on the
        // command line.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
        // The runas verb needs UseShellExecute. Declining the elevation prompt makes Process.Start
        // throw with ERROR_CANCELLED (1223); process then stays null, which counts as a failed
        // change below, and the caller's other steps still run.
        var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        Process? process = null;
        try { process = Process.Start(start); } catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { }
        using (process)
        {
            process?.WaitForExit();
            // A null process yields a null ExitCode, which also counts as failure here.
            if (process?.ExitCode != 0) MessageBox.Show("The firewall change did not complete." + (add ? " The app is installed; LAN pairing may be blocked." : ""), "Wake Agent");
        }
    }
    public static void Uninstall()
    {
        if (MessageBox.Show("Remove Wake Agent? Quit it from the tray first.\n\nSaved pairings will be retained in your user profile; basic Wake on your phone is unaffected.", "Uninstall Wake Agent", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            Firewall(false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SYDANO.WakeAgent", false);
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                run?.DeleteValue("SYDANO.WakeAgent", false);
            if (Directory.Exists(Menu)) Directory.Delete(Menu, true);
            var full = Path.GetFullPath(Folder);
            var expected = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WakeAgent"));
            // Confines the recursive forced delete below to the per-user folder computed here.
            if (!string.Equals(full, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unexpected installation path.");
            // Windows cannot delete the running executable; this minimal PowerShell helper waits briefly then removes the folder.
            var cleanup = "Start-Sleep -Seconds 3; Remove-Item -LiteralPath " + Quote(full) + " -Recurse -Force";
            // Runs without elevation or a window and is not awaited, so this process can exit
            // during the sleep.
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(cleanup))) { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex) { MessageBox.Show("Uninstall could not finish: " + ex.Message, "Wake Agent"); }
    }
}
