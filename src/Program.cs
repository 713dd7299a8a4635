/*
 * Starts the agent. --uninstall runs the uninstaller, and a process started from this version's
 * downloaded setup file runs the installer. Otherwise the agent keeps its data in the user's local
 * application data, runs the window and tray icon until Quit, and then disposes what it started.
 */
namespace WakeAgent;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Contains("--uninstall")) { Installer.Uninstall(); return; }
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";
        if (InstallerLaunch.IsSetupFile(Environment.ProcessPath, version)) { Installer.Install(); return; }
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WakeAgent");
        Directory.CreateDirectory(directory);
        var store = new AgentStore(directory);
        AgentEngine engine = null!;
        // The network is allowed while the selected adapter is still listed with the same id,
        // address and prefix.
        engine = new AgentEngine(store, new WindowsPowerActions(), () => engine.Adapter is { } selected
            && NetworkPolicy.Adapters().Any(a => a.Id == selected.Id && a.Address == selected.Address && a.PrefixLength == selected.PrefixLength));
        using (engine)
        using (var cloud = new CloudStatus(directory, engine))
        {
            engine.Cloud = cloud;
            cloud.Start();
            using var monitor = new WindowsActivityMonitor(store.Activity);
            Application.Run(new MainForm(engine));
        }
    }
}
