/*
 * Starts the app and keeps it running until exit. It may first relaunch itself elevated, then
 * takes a single-instance mutex, builds the monitoring engine and the extra protections, and
 * starts a loopback-only ASP.NET Core dashboard. It then runs a tray, a window or a headless wait,
 * and tears everything down in a fixed order. The license client's Changed event controls the
 * engine: it starts the core engine, adds packet capture at tier rank 2 or more, or tears the
 * engine down and exits when the license is locked. A 15-second guard timer keeps the tier-gated
 * protections in line with the license and the settings. Main's local functions share its locals
 * under engineGate, and the static fields carry state between Main, BuildWeb and AutoGame.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using WeldaDor.App;
using WeldaDor.Monitoring;
using WeldaDor.Licensing;
namespace WeldaDor;
static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so the anonymous
    /// objects below serialize with the names the dashboard script reads. Every JSON response and
    /// hub message in this class uses this one instance.
    /// </summary>
    static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared refusal bodies for tier-gated endpoints. Both set needPro to true and differ only in
    /// the message and the need field ("pro" or "plus"). They go out as normal JSON rather than an
    /// error status, so the dashboard reads the body to decide what to offer. Inside BuildWeb they
    /// are called as Program.Pro() and Program.Plus() because local functions with the same names
    /// hide them there.
    /// </summary>
    static IResult Pro() => Results.Json(new { error = "This needs Chroma Guard Pro.", needPro = true, need = "pro" }, WebJson);
    static IResult Plus() => Results.Json(new { error = "This needs Chroma Guard Plus.", needPro = true, need = "plus" }, WebJson);
    /// <summary>
    /// Seconds between a Locked license status and the app exiting. LicenseView also reports this
    /// value as closesIn, so the countdown the dashboard shows matches the delay in the Changed
    /// handler.
    /// </summary>
    const int LockedCloseSeconds = 20;

    // Bufferbloat test stage text while it's running, so the dashboard can show what's
    // happening and doesn't look frozen.
    static string? SpeedStage;

    // Free mode, as picked on this PC (persisted in settings).
    static bool FreeChosen;

    /// <summary>
    /// WinForms needs an STA thread for the tray, MainWindow and the MessageBox calls made from
    /// Main.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Runs before anything reads or creates the new data folder, so the rename can still
        // happen while that folder doesn't exist yet.
        MoveOldDataFolder();
        bool isAdmin = Environment.IsPrivilegedProcess;
        // When the process isn't elevated, it relaunches itself through a UAC prompt and this copy
        // exits with 0. Passing "--no-elevate", or a relaunch that is declined or not possible,
        // falls through to an unelevated run. In that run StartCoreEngine later shows limited data
        // only.
        if (!isAdmin && !args.Contains("--no-elevate") && RelaunchElevated(args)) return 0;

#pragma warning disable CA2000 // disposed in finally below
        // The mutex is requested with initial ownership, and ownsMutex comes back false when
        // another process already holds it. Headless runs skip the already-running check, so a
        // second headless copy can start beside a running app.
        var mutex = new Mutex(true, "WeldaDor.SingleInstance", out bool ownsMutex);
#pragma warning restore CA2000
        try
        {
        if (!ownsMutex && !args.Contains("--headless"))
        {
            MessageBox.Show("Chroma Guard is already running.", "Chroma Guard",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        int port = int.TryParse(ArgValue(args, "--port"), out int p) ? p : defaultPort;
        string url = $"http://127.0.0.1:{port}/";
        string logsRoot = ArgValue(args, "--logs") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ChromaGuard", "logs");
        // Browser-plus-tray mode is forced when the WebView check fails, so the dashboard can
        // still be reached either way.
        bool useBrowser = args.Contains("--browser") || !MainWindow.WebViewAvailable();

        // Drop .net\ChromaGuard\<version>\ extraction folders from older builds.
        CleanOldExtractions();

        // The session log is created before anything that writes to it. DeleteOldSessions receives
        // the new session's folder along with the root it clears.
        using var log = new SessionLog(logsRoot);
        SessionLog.DeleteOldSessions(logsRoot, log.Folder);
        var alerts = new AlertLog();
        // Every alert raised anywhere is also written to the session log as an event.
        alerts.Raised += log.Event;
        var settings = new SettingsStore();
        using var geo = new GeoLookup(settings);

        // ---- Network engine ---- build once, start lazily when the license is known.
        using var catalog = new ProcessCatalog();
        using var latency = new LatencyProbe();
        var hub = new Hub();
        // The monitor is built before any capture source exists. StartCoreEngine and
        // StartProDetection attach sources later, once the license state is known.
        var monitor = new TrafficMonitor(catalog, latency, log, hub, alerts) { Settings = settings };
        monitor.Lan = new LanDevices(alerts, monitor.Hosts);
        // "--license-server" overrides the server the client talks to; without the flag ArgValue
        // passes null.
        using var license = new LicenseClient(ArgValue(args, "--license-server"));
        bool headless = args.Contains("--headless");
        // These stay null until the engine starts. Because they are locals captured by the local
        // functions below, StartCoreEngine, StartProDetection, TeardownEngine and the shutdown
        // code all see the same instances.
        EtwCapture? connections = null;
        PacketAnalyzer? analyzer = null;
        NdisCapture? packets = null;
        var engineGate = new object();
        // engineStarted and proStarted are read and changed under engineGate. StartEngine can be
        // reached from the license Changed event, from the /license/free endpoint through
        // StartFree, and from Main itself.
        bool engineStarted = false, proStarted = false;

        // Free mode becomes the persisted choice the moment it's picked, so the next
        // launch still knows it and doesn't interrupt with the setup window again.
        FreeChosen = settings.Current.FreeMode;
        // Runs when /api/license/free is posted. It stores FreeMode before starting the engine
        // without Pro, then pushes a fresh license card to every stream subscriber so the
        // dashboard can leave the setup view.
        void StartFree()
        {
            settings.Update(s => { s.FreeMode = true; });
            FreeChosen = true;
            StartEngine(pro: false);
            hub.Publish(JsonSerializer.Serialize(
                new { type = "license", data = LicenseView(license.Status, license) }, WebJson));
        }

        // ---- Protection + system health ----
        var protection = new Protection();
        var scanner = new Scanner();
        var health = new PcHealth();
        // The health object is published through PcHealth.Shared and also handed to Extras below,
        // so both paths reach the same instance.
        PcHealth.Shared = health;

        // ---- Extra protection (folder watch, game mode, boost) ----
        var extras = new Extras(
            Watch: new FolderWatch(alerts),
            Game: new GameMode(),
            Boost: new PriorityBoost { On = settings.Current.GameBoost },
            Replays: new LagReplays(monitor),
            CamMic: new CamMicWatch(alerts) { Enabled = settings.Current.CamMicAlerts },
            Clipboard: new ClipboardGuard(alerts),
            Tripwire: new RansomTripwire(alerts),
            Loss: new PacketLoss(latency, alerts),
            Health: health,
            Updater: new Updater(license.Version),
            Exit: new AppExit());
        // Each Changed event becomes a typed hub message that /api/stream delivers as Server-Sent
        // Events. The watch, clipboard and tripwire events all send the same "watch" message with
        // data true, which carries no state and only signals the page to fetch again.
        scanner.Changed += () => hub.Publish(JsonSerializer.Serialize(
            new { type = "scanner", data = new { state = scanner.State, stage = scanner.Stage,
                filesChecked = scanner.FilesChecked, mode = scanner.Mode } }, WebJson));
        protection.Changed += () => hub.Publish(JsonSerializer.Serialize(
            new { type = "protection", data = protection.ScanView() }, WebJson));
        extras.Watch.Changed += () => hub.Publish(JsonSerializer.Serialize(new { type = "watch", data = true }, WebJson));
        extras.CamMic.Changed += () => hub.Publish(JsonSerializer.Serialize(new { type = "devices", data = true }, WebJson));
        extras.Clipboard.Changed += () => hub.Publish(JsonSerializer.Serialize(new { type = "watch", data = true }, WebJson));
        extras.Tripwire.Changed += () => hub.Publish(JsonSerializer.Serialize(new { type = "watch", data = true }, WebJson));
        extras.Updater.Changed += () => hub.Publish(JsonSerializer.Serialize(new { type = "update", data = extras.Updater.View() }, WebJson));
        // A phone alert goes out only when the PhoneAlerts setting is on, the tier rank is 2 or
        // more, and the toast title mentions a threat, STOP, ransomware, camera or microphone.
        // "threat" and "ransomware" are matched ignoring case; "STOP", "camera" and "microphone"
        // are matched case-sensitively. The send isn't awaited.
        Scanner.Toast += (title, text) =>
        {
            if (!settings.Current.PhoneAlerts || license.TierRank < 2) return;
            if (title.Contains("threat", StringComparison.OrdinalIgnoreCase)
                || title.Contains("STOP") || title.Contains("ransomware", StringComparison.OrdinalIgnoreCase)
                || title.Contains("camera") || title.Contains("microphone"))
                license.NotifyAsync(title, text);
        };

        // The web app is built here but only started further down, after the engine functions and
        // the guard timer exist.
        var web = BuildWeb(url, monitor, hub, log, settings, license, headless,
            startFree: StartFree, protection: protection, scanner: scanner, extras: extras);
        // The first tick fires after 20 seconds and then every 15 seconds on a thread-pool thread.
        // GuardTick is a local function declared further down, which C# allows to be referenced
        // here.
        var guard = new System.Threading.Timer(GuardTick, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(15));

        // ---- Lifetime: tied to the license check, not the management window ---------
        void StartEngine(bool pro)
        {
            // StartEngine can be called any number of times. The core engine starts only on the
            // first call and Pro detection at most once. Example: a first call with pro false
            // starts the core and sets the capture note; a later call with pro true skips the core
            // and starts Pro detection; a third call with pro true starts nothing.
            bool firstStart;
            // Only the decisions are made under the lock, and the starting happens after it is
            // released. A concurrent second caller therefore sees the flags already set and skips
            // what the first caller is starting.
            lock (engineGate)
            {
                firstStart = !engineStarted;
                engineStarted = true;
                if (pro && proStarted) pro = false;   // nothing new for Pro to add
                else if (pro) proStarted = true;
            }
            if (firstStart) StartCoreEngine();
            if (pro) { StartProDetection(); return; }
            // No Pro yet: say what a key would unlock.
            if (firstStart && !proStarted && isAdmin)
                monitor.CaptureNote = "Who's in your game, locations and LAN devices need a Chroma Guard key. Activate one to unlock them.";
        }

        // Without admin rights no ETW capture is created, and both notes tell the user why. The
        // monitor still starts, told by the flag whether a connection source exists. The lag
        // hotkey is registered in both cases.
        void StartCoreEngine()
        {
            // Needs the driver-free engine built on Windows' own network trace (Admin).
            if (isAdmin)
            {
                connections = new EtwCapture(monitor, catalog, port.ToString());
                // If tracing fails to start, its error goes into the mode note and connections
                // goes back to null, so monitor.Start receives false and TeardownEngine has
                // nothing to dispose.
                if (!connections.Start())
                { monitor.ModeNote = "Couldn't start Windows network tracing (" + connections.Error + "). Showing limited data."; connections = null; }
            }
            else
            {
                monitor.ModeNote = "Not running as administrator, so per-app traffic and packet capture are off. Restart Chroma Guard and click Yes on the Windows prompt.";
                monitor.CaptureNote = "Packet capture needs administrator rights. Restart Chroma Guard and click Yes on the Windows prompt.";
            }
            latency.Start();
            monitor.Start(connections is not null);

            // When StartHotkey returns false, Hotkey stays unset and HotkeyError explains why. The
            // dashboard's Mark lag button still works because POST /api/mark calls MarkLag
            // directly.
            if (Native.StartHotkey('L', () => { monitor.MarkLag("hotkey"); Sound.Mark(); }))
            { monitor.Hotkey = "Ctrl+Alt+L"; }
            else { monitor.HotkeyError = "Couldn't claim Ctrl+Alt+L — another app may already use it. The Mark lag button still works."; }
        }

        // Packet capture needs admin rights, so unelevated calls return before the capture note is
        // cleared. The analyzer and the NDIS source point at each other, and only a source that
        // started is attached as monitor.Packets. A failed start disposes the analyzer and nulls
        // both, so shutdown skips them.
        void StartProDetection()
        {
            if (!isAdmin) return;
            monitor.CaptureNote = null;
            analyzer = new PacketAnalyzer(monitor, catalog, monitor.Lan, alerts, log, settings, geo);
            packets = new NdisCapture(analyzer, port.ToString());
            analyzer.Source = packets;
            if (packets.Start())
            {
                monitor.Packets = analyzer;
            }
            else
            {
                monitor.CaptureNote = "Packet capture couldn't start (" + packets.Error + ").";
                analyzer.Dispose(); analyzer = null; packets = null;
            }
        }

        // Runs when the license becomes Locked and again at shutdown, so a locked session calls it
        // twice. The null-conditional calls cover sources that were never created. The analyzer
        // isn't disposed here; Main disposes it after the final teardown.
        void TeardownEngine()
        {
            monitor.Dispose();
            packets?.Dispose();
            connections?.Dispose();
        }

        // Guard loop: keeps the tier-gated protections in line with the license and the
        // settings, follows games, and runs the scheduled deep scan.
        void GuardTick(object? state)
        {
            // Rank 1 gates the folder watch, clipboard guard, tripwire and scheduled scans, and
            // rank 2 gates the boost. A lost rank stops or disarms these on the next tick even
            // while the setting stays on. Camera and microphone alerts follow the setting alone.
            bool rank1 = license.TierRank >= 1;
            bool rank2 = license.TierRank >= 2;
            if (rank1 && settings.Current.WatchFolders) extras.Watch.Start(); else extras.Watch.Stop();
            extras.CamMic.Enabled = settings.Current.CamMicAlerts;
            extras.Clipboard.Enabled = rank1 && settings.Current.ClipboardGuard;
            // Arm is called on every tick while the tripwire should be on, but Disarm runs only
            // when the tripwire is actually armed.
            if (rank1 && settings.Current.RansomTripwire) extras.Tripwire.Arm();
            else if (extras.Tripwire.Armed) extras.Tripwire.Disarm();
            // The packet-loss check ticks every 15 seconds at any tier.
            extras.Loss.Tick();
            AutoGame(monitor, extras, settings);
            extras.Boost.On = rank2 && settings.Current.GameBoost;
            // The boost gets the monitor's current game pid on every tick, which may be null. It
            // runs after AutoGame, so a game detected on this tick is already set.
            extras.Boost.Tick(monitor.GamePid);
            // Any schedule other than "daily" or "weekly", such as "off", gives null, and no
            // scheduled scan runs.
            TimeSpan? every = settings.Current.ScanSchedule switch
            {
                "daily" => TimeSpan.FromDays(1),
                "weekly" => TimeSpan.FromDays(7),
                _ => null,
            };
            // A deep scan starts only when all of these hold: rank 1, a schedule set, more than
            // the interval since LastScheduledScan (epoch ms), over 3 minutes since the monitor
            // started, and no scan running. Example: weekly, last scan 8 days ago, app up 5
            // minutes, so a scan starts. The time is saved before Start, so the next tick 15
            // seconds later doesn't begin another.
            if (rank1 && every is TimeSpan due
                && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - settings.Current.LastScheduledScan > due.TotalMilliseconds
                && (DateTime.Now - monitor.Started).TotalMinutes > 3 && scanner.State != "running")
            {
                settings.Update(s => s.LastScheduledScan = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                scanner.Start("deep");
            }
        }

        // StartAsync blocks until the server is listening. An IOException, such as a port already
        // in use, shows a message box and returns 1, and the finally below still releases the
        // mutex.
        try { web.StartAsync().GetAwaiter().GetResult(); }
        catch (IOException ex)
        {
            MessageBox.Show($"Couldn't start the dashboard on port {port}:\n{ex.Message}",
                "Chroma Guard", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // By default, exit stops the web host, which is what ends a headless run. With a UI, a
        // hidden Control is created on this thread so its handle belongs to the UI thread.
        // BeginInvoke from any thread then runs Application.Exit there, which ends Application.Run
        // below.
        Action exit = web.Lifetime.StopApplication;
        if (!headless)
        {
            var ui = new Control();
            ui.CreateControl();
            exit = () => ui.BeginInvoke(Application.Exit);   // exit the UI message loop, not just the hidden web host
        }

        // These are set only after exit is decided. The install endpoint reads extras.Exit.Run
        // when it is called, so it picks up this action rather than the no-op default.
        extras.Exit.Run = exit;
        extras.Updater.Exit = exit;
        extras.Updater.Idle = () => true;
        // Auto-install reads the setting each time it is asked, so toggling autoupdate takes
        // effect without a restart.
        extras.Updater.AutoInstall = () => settings.Current.AutoUpdate;

        // ---- License gate ----
        license.Changed += status =>
        {
            // Every license change first pushes the new card to the dashboard. Active starts the
            // engine, with Pro detection at rank 2 or more. Unlicensed starts the free engine only
            // when Free was chosen. Locked tears the engine down and exits after
            // LockedCloseSeconds. Any other state only updates the card.
            hub.Publish(JsonSerializer.Serialize(new { type = "license", data = LicenseView(status, license) }, WebJson));
            if (status.State == LicenseState.Active)
                StartEngine(license.TierRank >= 2);
            else if (status.State == LicenseState.Unlicensed && FreeChosen)
                StartEngine(pro: false);
            else if (status.State == LicenseState.Locked)
            {
                TeardownEngine();
                // The delay isn't awaited, and exit runs on a thread-pool continuation. That is
                // why the UI exit action goes through BeginInvoke.
                Task.Delay(TimeSpan.FromSeconds(LockedCloseSeconds))
                    .ContinueWith(_ => exit());
            }
        };

        // Not awaited: Main goes on to open the UI while the check runs, and the Changed handler
        // starts the engine once a result arrives.
        license.StartAsync();
        // They picked Free Mode before and weren't signed up: open the tools anyway
        // (Free tier), so the setup window doesn't show up on every launch.
        if (FreeChosen && license.Status.State == LicenseState.Unlicensed)
            StartEngine(pro: false);

        // A headless run blocks until the host begins stopping, through /api/quit or exit.
        // Otherwise Application.Run blocks until Application.Exit: the tray gets the URL and log
        // folder, and the window gets the URL and the monitor.
        if (headless)
        {
            web.Lifetime.ApplicationStopping.WaitHandle.WaitOne();
        }
        else if (useBrowser)
        {
            Application.Run(new TrayContext(url, log.Folder));
        }
        else
        {
            Application.Run(new MainWindow(url, monitor));
        }

        // ---- Shutdown order matters on a PC doing packet capture. ----
        guard.Dispose();
        // These are disposed after the guard timer, which would otherwise restart the folder watch
        // and re-arm the tripwire on every tick.
        extras.Watch.Dispose();
        extras.CamMic.Dispose();
        extras.Clipboard.Dispose();
        extras.Tripwire.Dispose();
        extras.Health.Dispose();
        extras.Updater.Dispose();

        // Put back everything the app changed: game mode priority, boost throttling.
        extras.Boost.Restore();
        // The game-mode restore is waited on for up to 20 seconds; after that, shutdown goes on
        // without it.
        extras.Game.RestoreAsync().Wait(TimeSpan.FromSeconds(20));
        TeardownEngine();                      // stop capture threads first

        // Keep the session in history, but only once it ran for at least 20 seconds:
        // a launch-and-close isn't a session.
        if (engineStarted && (DateTime.Now - monitor.Started).TotalSeconds >= 20)
            try { GameHistory.Add(monitor.BuildHistoryRecord()); }
            catch (Exception e) { log.Error($"[history] {e}"); }

        // The analyzer is disposed only after TeardownEngine has stopped the packet source that
        // feeds it.
        analyzer?.Dispose();
        // The host gets up to 3 seconds to stop. Open event streams end through the
        // ApplicationStopping token linked in /api/stream.
        web.StopAsync().Wait(TimeSpan.FromSeconds(3));
        // Leave a short session summary next to the logs when they're kept.
        bool keep = log.Keep;                  // read before Dispose
        // The summary is written while the log is still open, and only for kept sessions.
        if (keep) log.WriteText("summary.txt", monitor.BuildSummary());
        log.Dispose();
        // An unkept session folder is deleted only after Dispose has closed its files.
        if (!keep) log.DeleteSession();
        return 0;
        }
        finally
        {
            // Runs on every return after the mutex was created, including the already-running exit
            // and a failed web start.
            mutex.Dispose();
        }
    }

    // Drops old versions' extraction folders: every .net\ChromaGuard\<version>\ except
    // the one this build runs from.
    static void CleanOldExtractions()
    {
        // BaseDirectory ends with a separator. Trimming it makes Parent return the folder above
        // the running one, not the running folder itself.
        var current = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('\\'));
        var extractionsRoot = current.Parent;     // ...\.net\ChromaGuard
        // Deletion happens only when the running folder sits directly under the two parent names
        // checked here. Example: running from ...\.net\ChromaGuard\b\ deletes
        // ...\.net\ChromaGuard\a\ and keeps b. A build run from any other place leaves its sibling
        // folders alone.
        if (extractionsRoot != null && extractionsRoot.Name.Equals("ChromaGuard", StringComparison.OrdinalIgnoreCase)
            && string.Equals(extractionsRoot.Parent?.Name, ".net", StringComparison.OrdinalIgnoreCase))
            foreach (var dir in extractionsRoot.GetDirectories())
                if (!dir.FullName.Equals(current.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    // Folders that are locked or denied are skipped quietly, and the next launch
                    // tries them again.
                    try { dir.Delete(true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
    }

    /// <summary>
    /// Dashboard port used when "--port" is missing or not a number.
    /// </summary>
    const int defaultPort = 5199;
    /// <summary>
    /// State kept by AutoGame between guard ticks: the pid it picked up, and whether it switched
    /// game mode on itself. The second lets it switch off only what it turned on.
    /// </summary>
    static int? _autoGamePid;
    static bool _autoGameModeOn;

    // Picks up a game launched after the app started without anyone pressing Mark lag,
    // checked on the guard loop: a known game with a window comes in (switching game mode
    // on if the setting's on, so boost + priority follow it too), one that's gone goes
    // out (and the mode this logic switched on gets switched back off).
    static void AutoGame(TrafficMonitor monitor, Extras extras, SettingsStore settings)
    {
        // Any failure while listing or reading processes is swallowed, so a bad tick never stops
        // the guard loop.
        try
        {
            // A tracked pid that is still running ends the check for this tick. A pid that has
            // exited, or can't be opened, clears tracking and turns off game mode if this code
            // turned it on. The search for a new game then continues in the same tick.
            if (_autoGamePid is int running)
            {
                bool alive; try { using var pr = System.Diagnostics.Process.GetProcessById(running); alive = !pr.HasExited; }
                            catch { alive = false; }
                if (alive) return;
                _autoGamePid = null;
                if (_autoGameModeOn) { _autoGameModeOn = false; extras.Game.SetAsync(false); }
            }
            // An empty game library skips the walk over every process.
            if (GameLibrary.All().Count == 0) return;
            foreach (var proc in System.Diagnostics.Process.GetProcesses())
            {
                using (proc)
                {
                    try
                    {
                        // Reading MainModule can throw for some processes; the inner catch skips
                        // those and moves on.
                        var path = proc.MainModule?.FileName;
                        if (path is null) continue;
                        var game = GameLibrary.Owner(path);
                        // Only a process that belongs to a library game and has a main window
                        // counts, so a known game's windowless processes are skipped.
                        if (game is null || proc.MainWindowHandle == IntPtr.Zero) continue;
                        // The first match wins. The monitor's game is set only when none is
                        // already set, so a game chosen another way stays. Game mode is switched
                        // on only when AutoGameMode is on and game mode is currently off, and that
                        // is then remembered as switched on here.
                        _autoGamePid = proc.Id;
                        if (monitor.GamePid is null) monitor.SetGame(proc.Id);
                        if (settings.Current.AutoGameMode && !extras.Game.On)
                        {
                            _autoGameModeOn = true;
                            extras.Game.SetAsync(true);
                        }
                        Report.LogEvent("autogame", game.Name);
                        return;
                    }
                    catch { continue; }              // process died between the list and the read
                }
            }
        }
        catch { }
    }

    // Everything the extra-protection additions need, created once before the web app is
    // built.
    sealed record Extras(FolderWatch Watch, GameMode Game, PriorityBoost Boost, LagReplays Replays, CamMicWatch CamMic, ClipboardGuard Clipboard, RansomTripwire Tripwire, PacketLoss Loss, PcHealth Health, Updater Updater, AppExit Exit);
    /// <summary>
    /// Mutable holder, so code built before the exit action exists can call Run later; until Main
    /// assigns it, Run does nothing.
    /// </summary>
    sealed class AppExit { public Action Run { get; set; } = () => { }; }
    /// <summary>
    /// JSON bodies that minimal APIs bind for the POST endpoints; handlers turn missing strings
    /// into "" with ??.
    /// </summary>
    sealed record IspRequest(double Down, double Up);
    sealed record BuyRequest(string? Tier, string? Period);
    sealed record LookRequest(string? Theme, string? Accent, string? Language);
    sealed record ChecklistRequest(string? Id, bool Done);
    sealed record ActivateRequest(string? Key);
    sealed record ScanRequest(string? Path);
    sealed record TextRequest(string? Value);
    sealed record StartupRequest(string? Where, string? Name, bool Enabled);
    sealed record BlockRequest(string? Path, bool Block);


    // License card data for the dashboard.
    static object LicenseView(LicenseStatus s, LicenseClient client)
    {
        // free is true only for an unlicensed state with Free already chosen. state is the enum
        // name in lower case.
        bool free = s.State == LicenseState.Unlicensed && FreeChosen;
        string state = s.State.ToString().ToLowerInvariant();   // one path for every state
        string? reason = s.Reason;
        string message = s.Message;
        bool offline = s.Offline;
        string? who = s.License?.DiscordName;
        long? expiresAt = s.License?.ExpiresAt;
        string? keyHint = s.License?.KeyHint;
        // The real tier, or "pro" when the license has none, is reported only while Active and not
        // tampered; in every other case it is "free".
        string? tier = s.State == LicenseState.Active && !Integrity.Tampered
            ? (s.License?.Tier ?? "pro") : "free";
        string? tampered = Integrity.Reason;
        // seats falls back to 1 without a license, and closesIn is set only for Locked, matching
        // the exit delay.
        int seats = s.License?.Seats ?? 1;
        int? closesIn = s.State == LicenseState.Locked ? LockedCloseSeconds : null;
        return new { free, state, reason, message, offline, who, expiresAt, keyHint, tier, tampered, seats, closesIn, server = client.Server };
    }

    /// <summary>
    /// Builds the dashboard host: embedded static files, unguarded GET views, one SSE stream and a
    /// header-guarded group of POST controls. Handlers share state with Main through the objects
    /// passed in and the static fields.
    /// </summary>
    static WebApplication BuildWeb(string url, TrafficMonitor monitor, Hub hub, SessionLog log,
                                   SettingsStore settings, LicenseClient license, bool headless,
                                   Action startFree, Protection protection, Scanner scanner,
                                   Extras extras)
    {
        // Content root is set to the app folder, so the host doesn't depend on the working
        // directory the app was started from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls(url);
        // We only ever bind loopback, so only loopback host names are accepted (keeps
        // DNS-rebinding pages out).
        builder.Configuration["AllowedHosts"] = "localhost;127.0.0.1";
        // With logging providers cleared, the host writes nothing to a console or any other log.
        builder.Logging.ClearProviders();

        var app = builder.Build();

        // Embedded dashboard: always the copy compiled in when the app was built, so a
        // swapped or leftover file can't change what's showing.
        var fileProvider = new ManifestEmbeddedFileProvider(typeof(Program).Assembly, "wwwroot");
        // UseDefaultFiles has to come before UseStaticFiles: it rewrites "/" to the index file,
        // which static files then serve, both from the embedded provider.
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".md"] = "text/markdown; charset=utf-8";    // built-in: text/plain
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = fileProvider,
            ContentTypeProvider = types,
            OnPrepareResponse = ctx => { ctx.Context.Response.Headers.CacheControl = "no-cache"; },
        });

        app.MapGet("/api/history", () => Results.Content(monitor.HistoryJson(), "application/json"));
        app.MapGet("/api/game-history", () => Results.Content(GameHistory.LoadJson(), "application/json"));
        // These local checks hide the static Pro/Plus helpers and are both false when
        // Integrity.Tampered is set. Pro() needs rank 1 and Plus() rank 2. Failing Pro() returns
        // the "plus" refusal body, and failing Plus() returns the "pro" body.
        bool Pro() => license.TierRank >= 1 && !Integrity.Tampered;
        bool Plus() => license.TierRank >= 2 && !Integrity.Tampered;
        app.MapGet("/api/protection", async () => Results.Json(await protection.StatusAsync(), WebJson));
        // Scanner progress for the Protection tab (the same data rides the live stream).
        app.MapGet("/api/scanner", () => Results.Json(scanner.View(), WebJson));
        app.MapGet("/api/protection/checks", async () => Results.Json(await SecurityChecks.RunAllAsync(), WebJson));
        app.MapGet("/api/protection/startup", () => Results.Json(protection.StartupItems(), WebJson));
        // GETs here are mapped on the app directly, outside the guarded group, so they need no
        // custom header.
        app.MapGet("/api/protection/browsers", () => !Pro() ? Program.Plus() : Results.Json(BrowserCheck.Scan(), WebJson));
        app.MapGet("/api/protection/watch", () => Results.Json(new
        {
            watching = extras.Watch.Running,   // actual state, for the toggle-back-off check
            on = settings.Current.WatchFolders,
            schedule = settings.Current.ScanSchedule,   // "off"|"daily"|"weekly"
            last = settings.Current.LastScheduledScan,  // epoch ms; last completed scheduled deep scan
            caught = extras.Watch.Caught.ToList(),
        }, WebJson));

        // Tools tab: live state for the three protections.
        app.MapGet("/api/tools/state", () => Results.Json(new
        {
            cammic = new { on = settings.Current.CamMicAlerts, current = extras.CamMic.Current, recent = extras.CamMic.Recent.Take(10).ToList() },
            guard = new { clipboard = settings.Current.ClipboardGuard, clipboardOn = extras.Clipboard.Enabled, caught = extras.Clipboard.Caught.ToList() },
            tripwire = new { on = settings.Current.RansomTripwire, armed = extras.Tripwire.Armed, trips = extras.Tripwire.Trips.ToList() },
            phone = settings.Current.PhoneAlerts,
            autoUpdate = settings.Current.AutoUpdate,
            speedStage = SpeedStage,
        }, WebJson));
        // Speed-test history for the Tools tab.
        app.MapGet("/api/tools/speed/history", () => Results.Json(SpeedTest.History(), WebJson));
        app.MapGet("/api/tools/blocked", () => !Plus() ? Program.Pro() : Results.Json(AppBlocker.List(), WebJson));
        app.MapGet("/api/tools/replays", () => !Plus() ? Program.Pro() : Results.Json(extras.Replays.List(), WebJson));
        app.MapGet("/api/report/weekly", () => Results.Json(Report.Weekly(), WebJson));
        app.MapGet("/api/report/isp", () => Results.Json(Report.Isp(settings.Current.IspPlanDown, settings.Current.IspPlanUp), WebJson));
        app.MapGet("/api/guard/live", () => Results.Json(new
        {
            users = new { on = settings.Current.CamMicAlerts, current = extras.CamMic.Current, recent = extras.CamMic.Recent.Take(10).ToList() },
            clipboard = new { on = settings.Current.ClipboardGuard, active = extras.Clipboard.Enabled, caught = extras.Clipboard.Caught.ToList() },
            tripwire = new { on = settings.Current.RansomTripwire, armed = extras.Tripwire.Armed, trips = extras.Tripwire.Trips.ToList() },
            phone = settings.Current.PhoneAlerts,
            autoUpdate = settings.Current.AutoUpdate,
        }, WebJson));
        app.MapGet("/api/tools/loss", () => Results.Json(extras.Loss.View(), WebJson));
        app.MapGet("/api/tools/health", () => Results.Json(extras.Health.View(monitor.GamePid), WebJson));
        app.MapGet("/api/tools/status", async () => Results.Json(await ServiceStatus.CheckAsync(), WebJson));
        // Detected games + auto-detect switch (Protection tab).
        app.MapGet("/api/tools/games", () => Results.Json(new
        {
            games = GameLibrary.All(),
            autoGame = settings.Current.AutoGameMode,
        }, WebJson));
        app.MapGet("/api/update/notes", async () => Results.Text(await Updater.PatchNotesAsync(), "text/markdown; charset=utf-8"));
        app.MapGet("/api/update", () => Results.Json(
            new { info = extras.Updater.View(), auto = settings.Current.AutoUpdate }, WebJson));
        app.MapGet("/api/look", () => Results.Json(new
        {
            theme = settings.Current.Theme, accent = settings.Current.Accent, language = settings.Current.Language,
        }, WebJson));
        app.MapGet("/api/accounts/checklist", () => Results.Json(settings.Current.AccountChecks, WebJson));
        app.MapGet("/api/protection/processes", () => !Pro() ? Program.Plus() : Results.Json(protection.SuspiciousProcesses(), WebJson));
        app.MapGet("/api/license", () => Results.Json(LicenseView(license.Status, license), WebJson));
        // Unlike the other responses, this one is serialized without WebJson. Refresh makes sizes
        // current for files still being written.
        app.MapGet("/api/logs", () => Results.Json(new
        {
            folder = log.Folder,
            keep = log.Keep,
            cap = PcapWriter.CapBytes,
            files = log.Files().OrderBy(f => f.Name).Select(f => { f.Refresh(); return new { name = f.Name, bytes = f.Length }; }),
        }));

        // Live event stream (Server-Sent Events).
        app.MapGet("/api/stream", async context =>
        {
            // Server-Sent Events need this content type, and no-cache keeps a proxy or the browser
            // from buffering the stream.
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            // The loop ends when the client disconnects or the app begins stopping, whichever
            // comes first.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(
                context.RequestAborted, app.Lifetime.ApplicationStopping);
            // Each connection gets its own subscription, and the finally removes it on every exit
            // path, including cancellation.
            var (id, reader) = hub.Subscribe();
            try
            {
                await foreach (var msg in reader.ReadAllAsync(stop.Token))
                {
                    // Each message is framed as "data: <json>" with a blank line after it. The
                    // flush sends it at once rather than when a buffer fills.
                    await context.Response.WriteAsync($"data: {msg}\n\n", stop.Token);
                    await context.Response.Body.FlushAsync(stop.Token);
                }
            }
            catch (OperationCanceledException) { }
            finally { hub.Unsubscribe(id); }
        });

        // Dashboard controls need a custom header, which a browser tab can't send
        // cross-site (Host is pinned to loopback above).
        var guarded = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers["X-Chroma"] == "1"
                ? await next(ctx)
                : Results.StatusCode(StatusCodes.Status403Forbidden));
        // Every endpoint mapped on guarded passes the filter first: a request without X-Chroma set
        // exactly to "1" gets 403 before any handler runs.
        guarded.MapPost("/game/{pid:int}", (int pid) => { monitor.SetGame(pid); return Results.NoContent(); });
        guarded.MapPost("/game/clear", () => { monitor.ClearGame(); return Results.NoContent(); });
        guarded.MapPost("/game/auto", () => { monitor.AutoDetectGame(); return Results.NoContent(); });
        // Any mode other than "deep" runs a quick scan, so "/scanner/start/full" starts quick.
        // Only a deep scan needs Pro().
        guarded.MapPost("/scanner/start/{mode}", (string mode) => mode != "deep" || Pro()
            ? Results.Json(new { error = scanner.Start(mode == "deep" ? "deep" : "quick") }, WebJson) : Program.Plus());
        guarded.MapPost("/scanner/quarantine", (ScanRequest body) => Results.Json(new { error = scanner.Quarantine(body.Path ?? "") }, WebJson));
        guarded.MapPost("/scanner/restore/{id}", (string id) => Results.Json(new { error = scanner.Restore(id) }, WebJson));
        guarded.MapPost("/scanner/delete/{id}", (string id) => Results.Json(new { error = scanner.DeleteForever(id) }, WebJson));
        guarded.MapPost("/mark", () => { monitor.MarkLag("dashboard"); return Results.NoContent(); });
        guarded.MapPost("/protection/startup", (StartupRequest b) => Results.Json(new { error = StartupControl.Set(b.Where ?? "", b.Name ?? "", b.Enabled) }, WebJson));
        // The watch toggle saves the setting and starts or stops the watch at once, instead of
        // waiting for the next guard tick.
        guarded.MapPost("/protection/watch/{on:bool}", (bool on) =>
        {
            if (!Pro()) return Program.Plus();
            settings.Update(s => s.WatchFolders = on);
            if (on) extras.Watch.Start(); else extras.Watch.Stop();
            return Results.NoContent();
        });
        guarded.MapPost("/protection/schedule/{when}", (string when) =>
        {
            if (!Pro()) return Program.Plus();
            // Only the three schedule values are stored; anything else gets 400 and settings stay
            // unchanged.
            if (when is not ("off" or "daily" or "weekly")) return Results.BadRequest();
            settings.Update(s => s.ScanSchedule = when);
            return Results.NoContent();
        });
        guarded.MapPost("/breach/email", async (TextRequest b) => Results.Json(await BreachCheck.EmailAsync(b.Value ?? ""), WebJson));
        guarded.MapPost("/breach/password", async (TextRequest b) => Pro() ? Results.Json(await BreachCheck.PasswordAsync(b.Value ?? ""), WebJson) : Program.Plus());
        void BroadcastGame() => hub.Publish(JsonSerializer.Serialize(new { type = "game", data = true }, WebJson));
        guarded.MapPost("/tools/gamemode/{on:bool}", async (bool on) => { var r = await extras.Game.SetAsync(on); BroadcastGame(); return Results.Json(r, WebJson); });
        guarded.MapPost("/tools/speed", async () => Results.Json(await SpeedTest.RunAsync(BroadcastGame), WebJson));
        guarded.MapPost("/tools/dns", async () => Results.Json(await DnsBench.RunAsync(), WebJson)); // free
        guarded.MapPost("/tools/route", async (TextRequest b) => !Plus() ? Program.Pro() : Results.Json(await RouteTrace.RunAsync(b.Value ?? ""), WebJson));
        guarded.MapPost("/tools/regions", async () => !Plus() ? Program.Pro() : Results.Json(await RegionPing.RunAsync(), WebJson));
        guarded.MapPost("/tools/wifi", async () => !Plus() ? Program.Pro() : Results.Json(await WifiScan.RunAsync(), WebJson));
        guarded.MapPost("/tools/block", async (BlockRequest b) => !Plus() ? Program.Pro() : Results.Json(new { error = await AppBlocker.SetAsync(b.Path ?? "", b.Block) }, WebJson));
        guarded.MapPost("/cammic/stop", (TextRequest b) => Results.Json(new { error = CamMicWatch.Stop(b.Value ?? "") }, WebJson));
        guarded.MapPost("/links/check", async (TextRequest b) => Results.Json(await ScamLinks.CheckAsync(b.Value ?? ""), WebJson));
        guarded.MapPost("/mods/scan", (TextRequest b) => !Pro() ? Program.Plus() : Results.Json(ModScanner.Scan(b.Value ?? ""), WebJson));
        // Tier rules: "phone" needs Plus(), and every name except "cammic" and "autoupdate" needs
        // Pro(). An unknown name that passes the tier check gets 404. Example:
        // "/guard/tripwire/true" at rank 1 saves the setting and arms the tripwire right away.
        guarded.MapPost("/guard/{name}/{on:bool}", (string name, bool on) =>
        {
            if (name == "phone" && !Plus()) return Program.Pro();
            if (name is not ("cammic" or "autoupdate") && !Pro()) return Program.Plus();
            Action<AppSettings>? set = name switch
            {
                "cammic" => s => s.CamMicAlerts = on,
                "clipboard" => s => s.ClipboardGuard = on,
                "tripwire" => s => s.RansomTripwire = on,
                "phone" => s => s.PhoneAlerts = on,
                "autoupdate" => s => s.AutoUpdate = on,
                _ => null,
            };
            if (set is null) return Results.NotFound();
            settings.Update(set);
            // The changes are applied here as well as saved, so they take effect without waiting
            // for the next guard tick.
            if (name == "tripwire" && !on) extras.Tripwire.Disarm();
            if (name == "tripwire" && on) extras.Tripwire.Arm();
            if (name == "clipboard") extras.Clipboard.Enabled = on;
            if (name == "cammic") extras.CamMic.Enabled = on;
            return Results.NoContent();
        });
        guarded.MapPost("/guard/phone/test", async () => !Plus() ? Program.Pro() : Results.Json(new { error =
            await license.NotifyAsync("Chroma Guard test alert", "Phone alerts are working. You'll get a DM like this when Chroma Guard finds a threat.") }, WebJson));
        // Each stage text goes into SpeedStage and sends a "game" ping, so the dashboard fetches
        // /api/tools/state, which carries speedStage. Nothing here resets it after the run.
        guarded.MapPost("/tools/bloat", async () => Results.Json(
            await Bufferbloat.RunAsync(s => { SpeedStage = s; BroadcastGame(); }), WebJson)); // free
        guarded.MapPost("/tools/isp", (IspRequest b) =>
        {
            // Negative plan speeds are clamped to 0 before being stored.
            settings.Update(s => { s.IspPlanDown = Math.Max(0, b.Down); s.IspPlanUp = Math.Max(0, b.Up); });
            return Results.NoContent();
        });
        guarded.MapPost("/tools/autogame/{on:bool}", (bool on) =>
        { settings.Update(s => s.AutoGameMode = on); return Results.NoContent(); });
        guarded.MapPost("/buy", async (BuyRequest b) =>
        {
            var (link, err) = await license.CheckoutAsync(b.Tier ?? "", b.Period ?? "");
            // Only an absolute http or https link is opened through the shell, and anything else
            // is dropped. opened reports whether a link came back, not whether it was opened.
            if (link != null && Uri.TryCreate(link, UriKind.Absolute, out var checkout)
                && (checkout.Scheme == Uri.UriSchemeHttps || checkout.Scheme == Uri.UriSchemeHttp))
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            return Results.Json(new { error = err, opened = link != null }, WebJson);
        });
        guarded.MapPost("/update/check", async () => { await extras.Updater.CheckAsync(); return Results.Json(extras.Updater.View(), WebJson); });
        // The lambda reads extras.Exit.Run when InstallAsync calls it, so it uses the action Main
        // assigned at startup.
        guarded.MapPost("/update/install", async () => Results.Json(new { error =
            await extras.Updater.InstallAsync(() => extras.Exit.Run()) }, WebJson));
        guarded.MapPost("/look", (LookRequest b) =>
        {
            settings.Update(s =>
            {
                // Values outside these lists are ignored quietly, and the response is 204 either
                // way.
                if (b.Theme is "dark" or "light") s.Theme = b.Theme;
                if (b.Accent is "chroma" or "purple" or "orange" or "blue" or "pink" or "red" or "green") s.Accent = b.Accent;
                if (b.Language is "en" or "es" or "pt" or "fr" or "de") s.Language = b.Language;
            });
            return Results.NoContent();
        });
        // Account-protection checklist (Tools tab): the client sends the whole changed
        // item; the length cap stops a page bug from writing junk into settings.json.
        guarded.MapPost("/accounts/checklist", (ChecklistRequest b) =>
        {
            // Empty ids and ids over 40 characters get 400 before settings are touched.
            if (string.IsNullOrEmpty(b.Id) || b.Id.Length > 40) return Results.BadRequest();
            settings.Update(s =>
            {
                // Remove followed by a conditional Add keeps at most one entry per id; Done false
                // just removes it.
                s.AccountChecks.Remove(b.Id);
                if (b.Done) s.AccountChecks.Add(b.Id);
            });
            return Results.NoContent();
        });
        guarded.MapPost("/tools/boost/{on:bool}", (bool on) =>
        {
            if (!Plus()) return Program.Pro();
            // Saved and applied at once with the current game pid, instead of waiting for the next
            // tick.
            settings.Update(s => s.GameBoost = on);
            extras.Boost.On = on;
            extras.Boost.Tick(monitor.GamePid);
            return Results.NoContent();
        });
        // Free is a cut-down version, not a trial: count it as once picked, so it's
        // remembered. Signing up later still unlocks everything.
        guarded.MapPost("/license/free", () =>
        {
            // Runs StartFree from Main, which saves the choice and starts the engine, then returns
            // the updated license card.
            startFree();
            return Results.Json(LicenseView(license.Status, license), WebJson);
        });
        guarded.MapPost("/license/activate", async (ActivateRequest body) =>
            Results.Json(LicenseView(await license.ActivateAsync(body.Key ?? ""), license), WebJson));
        // Keep is read at shutdown to decide whether the session folder survives.
        guarded.MapPost("/logs/keep/{on:bool}", (bool on) => { log.Keep = on; return Results.NoContent(); });
        guarded.MapPost("/settings/{name}/{on:bool}", (string name, bool on) =>
        {
            // These three settings have no tier check; unknown names get 404.
            Action<AppSettings>? set = name switch
            {
                "geo" => s => s.GeoLookup = on,
                "alertPeers" => s => s.AlertNewPeers = on,
                "beepPeers" => s => s.BeepNewPeers = on,
                _ => null,
            };
            if (set is null) return Results.NotFound();
            settings.Update(set);
            return Results.NoContent();
        });
        guarded.MapPost("/open-logs", () =>
        {
            // ArgumentList passes the folder as a single argument, so spaces in the path need no
            // quoting.
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { log.Folder } });
            return Results.NoContent();
        });

        // /api/quit exists only in headless runs and, being in the guarded group, still needs the
        // X-Chroma header.
        if (headless)
        {
            // Lets a test harness shut the app down cleanly.
            guarded.MapPost("/quit", () => { app.Lifetime.StopApplication(); return Results.NoContent(); });
        }

        return app;
    }

    /// <summary>
    /// Moves the old data folder to the new name once, at startup.
    /// </summary>
    static void MoveOldDataFolder()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var old = Path.Combine(localAppData, "WeldaDor");
        var fresh = Path.Combine(localAppData, "ChromaGuard");
        try
        {
            // The move happens only when the old folder exists and the new one doesn't, so
            // existing data is never overwritten. IO and access errors are ignored so startup goes
            // on.
            if (Directory.Exists(old) && !Directory.Exists(fresh))
                Directory.Move(old, fresh);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static bool RelaunchElevated(string[] args)
    {
        // A relaunch happens only when running as the named executable. Any other host returns
        // false, and the current process continues unelevated.
        var exe = Environment.ProcessPath;
        if (exe is null || !Path.GetFileName(exe).Equals("ChromaGuard.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // The "runas" verb raises the UAC prompt. Each argument is wrapped in quotes, so
            // "--port 6000" is passed as "--port" "6000".
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(' ', args.Select(a => "\"" + a + "\"")),
                WorkingDirectory = Environment.CurrentDirectory,
            });
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }     // user declined the UAC prompt
    }

    /// <summary>
    /// Returns the value after a flag's first exact match.
    /// </summary>
    static string? ArgValue(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Null when the flag is missing or is the last argument. Example: {"--port"} gives null,
        // and {"--port","6000"} gives "6000".
        return i >= 0 && i < args.Length - 1 ? args[i + 1] : null;
    }
}
