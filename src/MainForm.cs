/*
 * Builds the agent's window and tray icon, with three pages that a side navigation column switches
 * between, and keeps them in step with the engine through a one-second timer. StartSelected and
 * Stop are the only places that create or dispose the server. The changing flag keeps them from
 * overlapping with each other and with Tick's network work. Each tick refreshes the cloud text and
 * stops the server when its network vanishes. It also asks the recovery object for a network to
 * restart on, surfaces a pending pairing request, expires invitations and redraws the phone list
 * when it changes. Closing the window only hides it; the tray's quit item is the real exit.
 */
using System.Text;
using System.Text.Json;
namespace WakeAgent;

public sealed class MainForm : Form
{
    private readonly AgentEngine engine;
    private readonly Func<IReadOnlyList<AdapterInfo>> networkAdapters;
    /// <summary>
    /// The internal constructor takes the adapter source, the server factory and both ports as
    /// arguments; the public one fills them with fixed values.
    /// </summary>
    private readonly Func<AgentEngine, AgentServer> createServer;
    private readonly int controlPort; private readonly int pairPort;
    /// <summary>
    /// Starts as a no-op because the nav buttons are built before the real page switcher is
    /// assigned; their lambdas read this field at click time, so they use the later value.
    /// </summary>
    private Action<string> showPage = _ => { };
    private AgentServer? server;
    private readonly ComboBox adapters = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 560 };
    /// <summary>
    /// Parallel to adapters.Items: combo entry i describes adapterOptions[i]. RefreshAdapters and
    /// Tick always rebuild both together so the index stays valid.
    /// </summary>
    private AdapterInfo[] adapterOptions = Array.Empty<AdapterInfo>();
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly PictureBox qr = new() { Size = new Size(240, 240), SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
    private readonly TextBox invitation = new() { ReadOnly = true, Multiline = true, Width = 560, Height = 65, Visible = false };
    private readonly Label pending = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly Label pairHelp = new() { AutoSize = true, MaximumSize = new Size(540, 0) };
    private readonly FlowLayoutPanel approval = new() { Width = 570, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
    private readonly FlowLayoutPanel networkSetup = new() { Width = 570, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly FlowLayoutPanel pairedPhones = new() { Width = 570, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private Button pairButton = null!;
    private Button copyInvitation = null!;
    private Button cancelPairing = null!;
    private Button showInvitation = null!;
    private Button pauseButton = null!;
    /// <summary>
    /// Remembers which pending request already raised the window, so Tick brings the window forward
    /// once per request rather than every second.
    /// </summary>
    private string? pendingFingerprint;
    /// <summary>
    /// True until the first start attempt or a manual pause. While true, RefreshAdapters writes
    /// startup status text and Tick keeps trying the automatic start.
    /// </summary>
    private bool startupPending = true;
    private readonly CheckedListBox pairActions = new() { Width = 300, Height = 100, CheckOnClick = true };
    private readonly ListBox clients = new() { Width = 560, Height = 130, DisplayMember = nameof(ClientRecord.Name) };
    private readonly CheckedListBox clientActions = new() { Width = 300, Height = 100, CheckOnClick = true };
    private readonly Label activity = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly Label cloudStatus = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "Wake", Visible = true };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// JSON of the client list last drawn; Tick compares against it so the list box is rebuilt only
    /// when something changed.
    /// </summary>
    private string clientSnapshot = "";
    /// <summary>
    /// exiting lets FormClosing through; changing blocks re-entry into StartSelected and makes Tick
    /// skip network work; ticking stops async ticks from overlapping, because the timer keeps
    /// firing while a tick awaits.
    /// </summary>
    private bool exiting;
    private bool changing;
    private bool ticking;
    private readonly ListenerRecovery recovery = new();
    /// <summary>
    /// Non-null exactly while an invitation is on screen, so it doubles as the pairing-in-progress
    /// flag. Expiry itself is judged from engine.PairingExpires in Tick.
    /// </summary>
    private DateTimeOffset? inviteUntil;
    public MainForm(AgentEngine engine) : this(engine, NetworkPolicy.Adapters, e => new AgentServer(e, false), 49270, 49271) { }
    internal MainForm(AgentEngine engine, Func<IReadOnlyList<AdapterInfo>> networkAdapters, Func<AgentEngine, AgentServer> createServer, int controlPort, int pairPort)
    {
        this.engine = engine; this.networkAdapters = networkAdapters; this.createServer = createServer;
        this.controlPort = controlPort; this.pairPort = pairPort;
        // The icon comes from an embedded resource; when it is absent the form keeps its default
        // icon and the tray keeps SystemIcons.Application.
        using (var icon = typeof(MainForm).Assembly.GetManifestResourceStream("WakeAgent.Wake.ico"))
            if (icon != null) { Icon = new Icon(icon); tray.Icon = Icon; }
        Text = "Wake"; Size = new Size(920, 760); MinimumSize = new Size(860, 650); AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.FromArgb(250, 251, 253); ForeColor = Color.FromArgb(28, 37, 50); Font = new Font("Segoe UI", 10);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(shell);
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 28, 12, 16), BackColor = Color.FromArgb(240, 243, 248) }; shell.Controls.Add(nav, 0, 0);
        nav.Controls.Add(new WakeBrandPanel { Width = 145, Height = 58 });
        var content = new Panel { Dock = DockStyle.Fill }; shell.Controls.Add(content, 1, 0);
        var pages = new Dictionary<string, FlowLayoutPanel>();
        // Every page panel fills the same content area, so only visibility decides which one
        // shows; each page also gets a nav button.
        foreach (var name in new[] { "Overview", "Phones", "Settings" })
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
            pages[name] = panel; content.Controls.Add(panel);
            var button = Button(name, () => showPage(name));
            button.BackColor = Color.FromArgb(231, 237, 248);
            button.ForeColor = Color.FromArgb(28, 76, 145);
            button.Width = 140; button.Height = 44; button.Margin = new Padding(0, 4, 0, 4); nav.Controls.Add(button);
        }
        // Hides every other page, brings the chosen one forward and scrolls it back to the top.
        showPage = name => { foreach (var page in pages) page.Value.Visible = page.Key == name; pages[name].BringToFront(); pages[name].AutoScrollPosition = Point.Empty; };
        FlowLayoutPanel flow = pages["Overview"];
        // Add and Title append to whatever flow currently refers to. Reassigning flow to Settings
        // and then Phones below redirects all later Add calls, so statement order decides which
        // page a control lands on.
        void Add(Control c) { c.Margin = new Padding(0, 0, 0, 14); flow.Controls.Add(c); }
        void Title(string t) => Add(new Label { Text = t, Font = new Font("Segoe UI", 22, FontStyle.Bold), AutoSize = true });
        Title("Your computer");
        Add(new Label { Text = Environment.MachineName, Font = new Font(Font, FontStyle.Bold), AutoSize = true });
        Add(status);
        networkSetup.Controls.Add(new Label { Text = "Choose the home or work network this phone will use.", AutoSize = true });
        networkSetup.Controls.Add(adapters);
        var networkButtons = new FlowLayoutPanel { Width = 570, AutoSize = true };
        networkButtons.Controls.Add(AsyncButton("Connect", StartSelected));
        networkButtons.Controls.Add(Button("Check again", RefreshAdapters));
        networkSetup.Controls.Add(networkButtons);
        Add(networkSetup);
        Add(AsyncButton("Pair a phone", OpenPairing));
        // Stop() runs with manual true here, so pausing also pauses recovery and ends the startup
        // retries.
        pauseButton = AsyncButton("Pause connections", () => Stop());
        Add(pauseButton);
        // The box reflects engine.Cloud at construction. When Cloud is null it starts unchecked
        // and toggling it does nothing.
        var cloudToggle = new CheckBox { Text = "Share encrypted status and history with paired phones", AutoSize = true, Checked = engine.Cloud?.Enabled == true };
        cloudToggle.CheckedChanged += (_, _) => engine.Cloud?.SetEnabled(cloudToggle.Checked);
        Add(cloudToggle);
        Add(cloudStatus);
        Add(new Label { Text = "Power requests", Font = new Font(Font, FontStyle.Bold), AutoSize = true });
        Add(activity);
        // Cancels every command whose state is pending, passing null as the first argument.
        Add(Button("Cancel pending action", () => { foreach (var c in engine.Commands.Where(c => c.State == "pending")) engine.Cancel(null, c.Id); }));
        Add(new Label { Text = "Only phones you approve can access this computer.\nRuns while signed in. Closing keeps Wake in the tray.", AutoSize = true, MaximumSize = new Size(540, 0) });
        flow = pages["Settings"]; Title("Settings");
        Add(new Label { Text = "Cloud beta setup", Font = new Font(Font, FontStyle.Bold), AutoSize = true });
        var betaCode = new TextBox { Width = 540, PlaceholderText = "Paste your beta invitation code", UseSystemPasswordChar = true };
        Add(betaCode);
        // Errors thrown here, including a missing Cloud, reach the user as a message box through
        // the Button wrapper. The pasted code is cleared only after it was saved.
        Add(Button("Use invitation", () => { if (engine.Cloud == null) throw new InvalidOperationException("Cloud is unavailable."); engine.Cloud.SetInvitation(betaCode.Text); betaCode.Clear(); MessageBox.Show("Invitation saved. Enable sharing on Overview to register this PC.", "Wake"); }));
        // The file is written only when the user confirms the save dialog; a null recovery text
        // throws and is shown as a message.
        Add(Button("Save cloud recovery key", () => { var info = engine.Cloud?.RecoveryInformation(); if (info == null) throw new InvalidOperationException("Cloud is unavailable."); using var dialog = new SaveFileDialog { FileName = "Wake-cloud-recovery.txt", Filter = "Text file|*.txt", OverwritePrompt = true }; if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, info); }));
        Add(new Label { Text = "Keep the recovery key private, away from this PC. It can remove cloud access if a device is lost. Local pairing and power permissions are managed in Phones.", AutoSize = true, MaximumSize = new Size(540, 0) });
        Add(Button("Change network", () => { showPage("Overview"); RefreshAdapters(); networkSetup.Visible = true; }));
        Add(new Label { Text = "Wake connects automatically to your saved network, or the only available private network on first setup. It never changes your Windows network profile or Wake-on-LAN settings.", AutoSize = true, MaximumSize = new Size(540, 0) });
        flow = pages["Phones"]; Title("Your phones");
        Add(pairHelp);
        pairButton = AsyncButton("Pair a phone", OpenPairing);
        Add(pairButton);
        Add(qr);
        showInvitation = Button("Use an invitation link instead", () => invitation.Visible = !invitation.Visible);
        Add(showInvitation);
        Add(invitation);
        // Copies only while an invitation is active, so the clipboard is never set from the
        // cleared text box.
        copyInvitation = Button("Copy invitation link", () => { if (inviteUntil.HasValue) Clipboard.SetText(invitation.Text); });
        Add(copyInvitation);
        Add(pending);
        approval.Controls.Add(new Label { Text = "Allow this phone to use these controls on your local network:", AutoSize = true });
        // Both checklists are filled from Wire.Actions, so an item's text is the action name that
        // Selected returns.
        pairActions.Items.AddRange(Wire.Actions);
        approval.Controls.Add(pairActions);
        approval.Controls.Add(new Label { Text = "All local controls are selected. Untick any you do not want this phone to use, or untick all for view-only access. Select Approve phone to grant access.", AutoSize = true, MaximumSize = new Size(540, 0) });
        var approvalButtons = new FlowLayoutPanel { Width = 570, Height = 48 };
        // Passes the ticked actions; with nothing ticked an empty array is sent. Tick hides the
        // approval panel once the new phone appears in the client list.
        approvalButtons.Controls.Add(Button("Approve phone", () => engine.DecidePair(true, Selected(pairActions))));
        approvalButtons.Controls.Add(Button("Reject phone", () => { engine.ClearInvitation(); HideInvitation(); pending.Text = "Phone was not paired."; }));
        approval.Controls.Add(approvalButtons);
        Add(approval);
        cancelPairing = Button("Cancel pairing", () => { engine.ClearInvitation(); HideInvitation(); pending.Text = "Pairing cancelled."; });
        Add(cancelPairing);
        Add(pairedPhones);
        Row(new Label { Text = "Paired phones", Font = new Font(Font, FontStyle.Bold), AutoSize = true });
        // A local function may be called above its declaration; Row adds to the paired-phones
        // panel rather than the current page.
        void Row(Control control) { control.Margin = new Padding(0, 0, 0, 14); pairedPhones.Controls.Add(control); }
        Row(clients);
        var clientPermissions = new FlowLayoutPanel { Width = 570, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
        clientPermissions.Controls.Add(new Label { Text = "Controls allowed for the selected phone", AutoSize = true });
        clientActions.Items.AddRange(Wire.Actions);
        clientPermissions.Controls.Add(clientActions);
        // Filling the list and recording its snapshot here means the first tick rebuilds it only
        // if the clients have already changed.
        clients.Items.AddRange(engine.Clients);
        clientSnapshot = JsonSerializer.Serialize(engine.Clients, Wire.Json);
        // Shows the permission panel only when a phone is selected. Each action is ticked when
        // that phone's Actions contains it; with no selection everything is unticked.
        clients.SelectedIndexChanged += (_, _) => { var c = clients.SelectedItem as ClientRecord; clientPermissions.Visible = c != null; for (int i = 0; i < clientActions.Items.Count; i++) clientActions.SetItemChecked(i, c?.Actions.Contains((string)clientActions.Items[i]) == true); };
        var clientButtons = new FlowLayoutPanel { Width = 570, Height = 48 };
        // The saved actions reach the list on a later tick, when the changed client snapshot
        // triggers a redraw.
        clientButtons.Controls.Add(Button("Save permissions", () => { if (clients.SelectedItem is ClientRecord c) engine.UpdateActions(c.Id, Selected(clientActions)); }));
        clientButtons.Controls.Add(Button("Revoke phone", () => { if (clients.SelectedItem is ClientRecord c && MessageBox.Show("Revoke " + c.Name + "? Basic Wake remains available.", "Wake", MessageBoxButtons.YesNo) == DialogResult.Yes) engine.Revoke(c.Id); }));
        clientPermissions.Controls.Add(clientButtons);
        Row(clientPermissions);
        HideInvitation(); showPage("Overview");
        // Quit sets exiting before Close so FormClosing does not turn it into a hide. Stop runs as
        // a manual stop, so recovery is paused and the server is disposed first.
        var menu = new ContextMenuStrip(); menu.Items.Add("Open Wake", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); }); menu.Items.Add("Quit Wake Agent", null, async (_, _) => { exiting = true; await Stop(); Close(); });
        this.tray.ContextMenuStrip = menu;
        this.tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        // Only a user close becomes a hide; other close reasons proceed normally.
        FormClosing += (_, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // Any tick failure is shown in the status line and hands the restart to recovery. ticking
        // is reset in finally so later ticks still run.
        timer.Tick += async (_, _) => { if (ticking) return; ticking = true; try { await Tick(); } catch (Exception ex) { status.Text = "Network recovery failed: " + ex.Message; recovery.RetryAfter(DateTimeOffset.UtcNow); } finally { ticking = false; } };
        // Adapters must be loaded before TryAutoStart, because it chooses from adapterOptions.
        Shown += async (_, _) => { RefreshAdapters(); timer.Start(); await TryAutoStart(); };
    }
    private static string[] Selected(CheckedListBox list) => list.CheckedItems.Cast<string>().ToArray();
    /// <summary>
    /// Wraps a synchronous handler so anything it throws becomes a message box; handlers throw on
    /// purpose to report errors.
    /// </summary>
    private Button Button(string text, Action action) { var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(0, 40), Padding = new Padding(12, 5, 12, 5), BackColor = Color.FromArgb(20, 104, 232), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; button.FlatAppearance.BorderSize = 0; button.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Wake"); } }; return button; }
    /// <summary>
    /// Disables the button while the task runs to stop double clicks, and re-enables it in finally
    /// even when the task fails.
    /// </summary>
    private Button AsyncButton(string text, Func<Task> action) { var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(0, 40), Padding = new Padding(12, 5, 12, 5), BackColor = Color.FromArgb(20, 104, 232), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; button.FlatAppearance.BorderSize = 0; button.Click += async (_, _) => { button.Enabled = false; try { await action(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Wake"); } finally { button.Enabled = true; } }; return button; }
    private void RefreshAdapters()
    {
        // Captures the current choice before the list is replaced. It is kept only when an adapter
        // with the same Id and Address is still present; otherwise AdapterStartup.Choose decides,
        // or nothing is selected.
        var selected = adapters.SelectedIndex >= 0 ? adapterOptions[adapters.SelectedIndex] : null;
        adapterOptions = networkAdapters().ToArray();
        adapters.Items.Clear();
        foreach (var adapter in adapterOptions) adapters.Items.Add(adapter.Name + " · " + adapter.Address);
        var automaticChoice = AdapterStartup.Choose(adapterOptions, engine.SavedAdapterId);
        var retained = Array.FindIndex(adapterOptions, a => selected is not null && a.Id == selected.Id && a.Address == selected.Address);
        adapters.SelectedIndex = retained >= 0 ? retained : automaticChoice == null ? -1 : Array.IndexOf(adapterOptions, automaticChoice);
        // The network picker shows only while no server runs, and the pause button only while one
        // does.
        networkSetup.Visible = server == null; pauseButton.Visible = server != null;
        // Startup text is written only before the first start attempt. The four cases are: no
        // adapters, an automatic choice exists, a saved id with no usable choice, and no saved id
        // at all.
        if (server == null && startupPending) status.Text = adapterOptions.Length == 0 ? "Waiting for a private home or work network. Wake will connect when it is available." : automaticChoice != null ? "Connecting to your private network…" : engine.SavedAdapterId != null ? "Your saved network is unavailable or has multiple addresses. Choose a network below to connect." : "Choose your home or work network below. Wake could not identify one physical network to use automatically.";
    }
    private async Task TryAutoStart()
    {
        if (!startupPending || changing || server != null) return;
        var automaticChoice = AdapterStartup.Choose(adapterOptions, engine.SavedAdapterId);
        if (automaticChoice is null) return;
        // StartSelected reads the combo index, so the automatic choice must be selected in the
        // combo first.
        adapters.SelectedIndex = Array.IndexOf(adapterOptions, automaticChoice);
        await StartSelected();
    }
    private async Task OpenPairing()
    {
        // An invitation is already showing, so only the page changes and no new invite is issued.
        if (inviteUntil.HasValue) { showPage("Phones"); return; }
        // Without a server, one automatic start is tried; if that fails too, the user is sent to
        // the network picker instead of pairing.
        if (server is null) { RefreshAdapters(); if (startupPending) await TryAutoStart(); if (server is null) { showPage("Overview"); networkSetup.Visible = true; return; } }
        showPage("Phones"); BeginPair();
    }
    private async Task StartSelected()
    {
        if (changing || adapters.SelectedIndex < 0) return;
        changing = true;
        // Cleared before the attempt, so even a failed start leaves later retries to recovery
        // rather than to the startup path.
        startupPending = false;
        try
        {
            var adapter = adapterOptions[adapters.SelectedIndex];
            // Order matters. Recovery learns the requested adapter, the old server is stopped
            // without pausing recovery, and the engine is pointed at the adapter and enabled. Only
            // then is a new server created and started.
            recovery.Request(adapter);
            await Stop(false);
            engine.SelectAdapter(adapter);
            engine.SetEnabled(true);
            server = createServer(engine);
            await server.Start(adapter, controlPort, pairPort);
            status.Text = "Ready to pair · " + adapter.Name + " · " + adapter.Address;
            networkSetup.Visible = false;
            pauseButton.Visible = true;
        }
        catch (Exception ex) { await Stop(false); recovery.RetryAfter(DateTimeOffset.UtcNow); status.Text = "Could not start; retrying on this private network: " + ex.Message; }
        finally { changing = false; }
    }
    private async Task Stop(bool manual = true)
    {
        // A human pause or clean exit should never surprise the user by
        // restarting later. Unexpected loss can automatically recover.
        if (manual) { recovery.Pause(); startupPending = false; }
        // These run even when no server exists, so a stop always disables the engine and clears
        // any invitation.
        engine.SetEnabled(false); HideInvitation();
        // The field is cleared before disposal is awaited, so Tick and OpenPairing see no server
        // during the await.
        if (server != null) { var current = server; server = null; await current.DisposeAsync(); }
        // Callers such as Tick and the start failure path overwrite this text right afterwards
        // with their own message.
        status.Text = "Connections paused. Choose Connect to resume. Basic Wake still works.";
        networkSetup.Visible = true; pauseButton.Visible = false;
    }
    private void BeginPair()
    {
        if (server == null) return;
        var invite = engine.Invite();
        // The invite's ExpiresAt is read as Unix seconds.
        inviteUntil = DateTimeOffset.FromUnixTimeSeconds(invite.ExpiresAt);
        var inviteJson = JsonSerializer.Serialize(invite, Wire.Json);
        // Base64url without padding: standard Base64 with '=' trimmed, '+' made '-' and '/' made
        // '_'. For example the single byte "a" gives "YQ==", which becomes "YQ".
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(inviteJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        invitation.Text = "wake://agent/pair?invite=" + encoded;
        using var generator = new QRCoder.QRCodeGenerator();
        // The QR code encodes the full link with error correction level M; GetGraphic(6) renders
        // PNG bytes at six pixels per module.
        using var data = generator.CreateQrCode(invitation.Text, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var code = new QRCoder.PngByteQRCode(data);
        using var stream = new MemoryStream(code.GetGraphic(6));
        using var image = Image.FromStream(stream);
        // The image is copied into a new Bitmap because Image.FromStream needs its stream for the
        // image's lifetime and that stream is disposed at the end of the method. The previous
        // image is disposed before it is replaced.
        qr.Image?.Dispose(); qr.Image = new Bitmap(image); qr.Visible = true; invitation.Visible = false;
        pairHelp.Text = "1. Connect your phone to the same Wi-Fi/network as this PC.\n2. Scan this code with your phone camera and open Wake.\n3. Confirm on the phone, then approve it here.\nIf your camera cannot open Wake, use the invitation link instead.";
        pending.Text = "Waiting for your phone… This code expires in two minutes.";
        pairButton.Visible = false; showInvitation.Visible = copyInvitation.Visible = cancelPairing.Visible = true; pairedPhones.Visible = false;
        // Every action is ticked again for each new pairing, matching the help text on the
        // approval panel.
        for (int i = 0; i < pairActions.Items.Count; i++) pairActions.SetItemChecked(i, true);
    }
    private void HideInvitation()
    {
        qr.Visible = invitation.Visible = approval.Visible = false; invitation.Clear();
        // Clearing pendingFingerprint lets a later pairing request raise the window again.
        inviteUntil = null; pendingFingerprint = null;
        pairButton.Visible = true; showInvitation.Visible = copyInvitation.Visible = cancelPairing.Visible = false; pairedPhones.Visible = true;
        pairHelp.Text = "Pair once to view this PC and use the controls you approve. Have your phone connected to the same home or work network, then choose Pair a phone.";
    }
    private async Task Tick()
    {
        // Updated before the changing check, so cloud status refreshes even while a start is in
        // progress.
        cloudStatus.Text = engine.Cloud?.Message ?? "Cloud unavailable";
        if (changing) return;
        var available = networkAdapters().ToArray();
        // During startup the list is rebuilt only when SequenceEqual finds it differs from the
        // shown one, which keeps the user's selection from being reset every second.
        if (startupPending && server == null) { if (!available.SequenceEqual(adapterOptions)) RefreshAdapters(); await TryAutoStart(); }
        if (server != null)
        {
            var active = engine.Adapter;
            // The active network counts as present only when an adapter matches its Id, Address
            // and PrefixLength; a changed address or prefix stops the server.
            if (active != null && !available.Any(n => n.Id == active.Id && n.Address == active.Address && n.PrefixLength == active.PrefixLength))
            {
                // A non-manual stop leaves recovery unpaused, so Candidate can bring this network
                // back on later ticks.
                await Stop(false);
                recovery.RetryAfter(DateTimeOffset.UtcNow);
                status.Text = "Waiting for the selected private network to return…";
            }
        }
        if (server == null)
        {
            var returning = recovery.Candidate(available, DateTimeOffset.UtcNow);
            if (returning != null)
            {
                adapterOptions = available;
                adapters.Items.Clear();
                foreach (var adapter in available) adapters.Items.Add(adapter.Name + " · " + adapter.Address);
                // When no adapter matches, the index is -1 and StartSelected returns without doing
                // anything.
                adapters.SelectedIndex = Array.FindIndex(available, n => n.Id == returning.Id && n.Address == returning.Address);
                await StartSelected();
            }
        }
        var posted = engine.Pending;
        if (posted != null)
        {
            // The window is raised and the Phones page shown only the first time a given
            // fingerprint appears.
            if (pendingFingerprint != posted.Fingerprint) { Show(); WindowState = FormWindowState.Normal; Activate(); showPage("Phones"); pendingFingerprint = posted.Fingerprint; }
            // Redrawn on every tick while the request is pending, which replaces the QR code and
            // link with the approval panel.
            qr.Visible = invitation.Visible = showInvitation.Visible = copyInvitation.Visible = false; approval.Visible = true; pairHelp.Text = "Approve your phone"; pending.Text = posted.Name + " wants to connect to this PC.\nOnly approve if you just started pairing. Key: " + posted.Fingerprint;
        }
        else if (inviteUntil.HasValue && DateTimeOffset.UtcNow >= engine.PairingExpires) { engine.ClearInvitation(); HideInvitation(); pending.Text = "Invitation expired. Create a new one to pair."; }
        var clients = engine.Clients;
        var snapshot = JsonSerializer.Serialize(clients, Wire.Json);
        if (snapshot != clientSnapshot)
        {
            // The previous ids are captured before the list is cleared, so a newly added phone can
            // be detected below.
            var previousIds = this.clients.Items.Cast<ClientRecord>().Select(c => c.Id).ToHashSet();
            var selected = (this.clients.SelectedItem as ClientRecord)?.Id;
            this.clients.Items.Clear(); foreach (var client in clients) this.clients.Items.Add(client);
            clientSnapshot = snapshot;
            // The selection is restored by Id, or cleared when that phone is gone. Setting
            // SelectedIndex fires SelectedIndexChanged, which resyncs the permission ticks.
            this.clients.SelectedIndex = Array.FindIndex(clients, c => c.Id == selected);
            // A new id while an invitation is active and nothing is pending means the approved
            // phone has finished pairing.
            if (inviteUntil.HasValue && engine.Pending == null && clients.Any(c => !previousIds.Contains(c.Id)))
            {
                HideInvitation();
                pending.Text = "Phone paired. Its allowed controls are ready.";
            }
        }
        // Shows at most five commands. Pending ones show whole seconds left, truncated and floored
        // at zero: 12.7 s left shows "12s", and an overdue action shows "0s".
        activity.Text = string.Join(Environment.NewLine, engine.Commands.Take(5).Select(c => c.Action + ": " + c.State + (c.State == "pending" ? $" · {Math.Max(0,(int)((c.DueAt-DateTimeOffset.UtcNow).TotalSeconds))}s — cancel below" : "")));
    }
    /// <summary>
    /// Blocks on server disposal because Dispose is synchronous; disposing the tray icon removes it
    /// from the notification area.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); tray.Dispose(); qr.Image?.Dispose(); (server?.DisposeAsync().AsTask() ?? Task.CompletedTask).GetAwaiter().GetResult(); } base.Dispose(disposing); }
}
