using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Services;
using NorroLor.ViewModels;
using NorroLor.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace NorroLor;

/// <summary>
/// NorroLor - Multi-Line VoIP Softphone for Windows
///
/// Sleep/wake recovery, network change detection,
/// and comprehensive error handling.
/// </summary>
public partial class App : Application
{
    private readonly IHost _host;
    private Mutex? _singleInstanceMutex;
    private bool _isSecondInstance;
    // Persisted-token handoff (FileSystemWatcher + token file).
    private FileSystemWatcher? _pendingProvisionWatcher;
    // The same lock the activation box's code path holds: one consume at a time, link or code.
    private static readonly SemaphoreSlim _consumeLock = PendingProvisionToken.ConsumeLock;

    // True only once App.Services is fully wired — the end of OnStartup's
    // services.InitializeAsync() block. Before this flips, NO code may
    // resolve anything from App.Services (ProvisionConsumeService included).
    // Until then the token stays pending and is drained
    // once init completes — see the ordering comments in OnStartup.
    private volatile bool _appInitialized;

    // Lock guarding read/write of _networkRecoveryCts across event handlers
    // and the debounce task. Cheap; never contended in practice.
    private readonly object _recoveryLock = new();

    // Debounce token source. Network events (especially the multiple
    // NetworkAvailabilityChanged + NetworkAddressChanged + PowerModeChanged(Resume)
    // events that fire within ~4s of each other after a sleep) cancel any
    // pending recovery and schedule a fresh one. Only the final event in
    // a flurry actually triggers reconnection — avoids the multi-account
    // registration storm that otherwise hits the PBX rate limiter.
    private CancellationTokenSource? _networkRecoveryCts;
    // Process start time — used for crash-report uptime and the auto-restart guard.
    private static readonly DateTime _appStartTime = DateTime.UtcNow;

    // Cancels any in-flight network recovery and returns a fresh token for
    // the next debounced recovery attempt.
    private CancellationToken ResetNetworkRecoveryToken()
    {
        lock (_recoveryLock)
        {
            // Cancel comes before Dispose so a pending Task.Delay on the old token completes as
            // cancelled instead of waiting out its full delay.
            _networkRecoveryCts?.Cancel();
            _networkRecoveryCts?.Dispose();
            // Each call replaces the source, so only the token returned by the most recent call is
            // still live. Every earlier waiter sees OperationCanceledException.
            _networkRecoveryCts = new CancellationTokenSource();
            return _networkRecoveryCts.Token;
        }
    }

    public static IServiceProvider Services => ((App)Current)._host.Services;

    public static T GetService<T>() where T : class =>
        ((App)Current)._host.Services.GetService<T>()!;

    public App()
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(ConfigureServices)
            .Build();
    }

    private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        // Core Services (Singleton)
        services.AddSingleton<LogService>();
        services.AddSingleton<EncryptionService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<FeatureGateService>();
        services.AddSingleton<SIPService>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<UsageStatsService>();
        services.AddSingleton<AMIService>();
        services.AddSingleton<IntegrationService>();
        services.AddSingleton<ContactsService>();
        services.AddSingleton<ProvisioningService>();
        services.AddSingleton<PresenceService>();
        services.AddSingleton<ProvisionConsumeService>();
        services.AddSingleton<LabelMappingService>();
        services.AddSingleton<SMSWapiService>();
        services.AddSingleton<CommandHookService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<FeedbackService>();
        services.AddSingleton<RingtoneService>();
        services.AddSingleton<TrayIconService>();
        services.AddSingleton<AppStateService>();

        // ViewModels
        services.AddSingleton<MainViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<CallPopupViewModel>();
        services.AddSingleton<MessagesViewModel>();
        services.AddSingleton<SubscriptionViewModel>();
        services.AddTransient<ActivationBoxViewModel>();

        // Window Managers
        services.AddSingleton<FloatingCallWindowManager>();

        // Windows
        services.AddSingleton<MainWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<ComposeMessageWindow>();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // --- Single-Instance Check (Mutex) ---
        _singleInstanceMutex = new Mutex(true, @"Global\NorroLor_SingleInstance_v2", out bool isNewInstance);

        // The mutex name starts with "Global\", so it is shared across all user sessions. At most
        // one instance runs per machine, not per session.
        if (!isNewInstance)
        {
            // Second instance — forward args to the first instance, exit immediately
            _isSecondInstance = true;
            SingleInstanceHelper.ActivateExistingInstance(e.Args);
            Shutdown();
            // base.OnStartup and _host.StartAsync are skipped, so _host.Services must not be used
            // on this path. OnExit checks _isSecondInstance for the same reason.
            return;     // Fast exit — no logging, no POST; file I/O only for a link the pipe lost
        }

        base.OnStartup(e);
        await _host.StartAsync();

        // --- System Events ---
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionEnding += OnSessionEnding;

        // --- Network Change Detection ---
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        // --- Unhandled Exception Logging ---
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // --- Existing startup logic ---
        var log = _host.Services.GetRequiredService<LogService>();
        // Crash triage: if the previous run (any version) died without
        // its clean-shutdown path deleting the sentinel (i.e. a NATIVE crash that
        // skips .NET unhandled-exception handlers — typically codec FFI), stash
        // its final app.log lines to CrashReports before this run's logging
        // rotates them away. Everything the previous run logged up to the point
        // of death is already on disk (write-through file appender).
        // It runs before log.Initialize(), so the newest log file is still the previous
        // session's; its own log lines go to the in-memory buffer only.
        try { DetectAndPreservePriorCrash(log); } catch (Exception ex) { log.Warning($"Crash-detect failed: {ex.Message}"); }
        // Failure to write the sentinel is ignored. The only effect is that a crash in this run
        // goes undetected next start.
        try { WriteSessionSentinel(); } catch { }
        log.Initialize();
        log.Info($"═══════════════════════════════════════════════════");
        log.Info($"NorroLor v{VersionHelper.AppVersion} starting on Windows");
        log.Info($"Machine ID: {MachineIdHelper.GetMachineId()}");
        log.Info($".NET Runtime: {Environment.Version}");
        log.Info($"OS: {Environment.OSVersion}");
        log.Info($"═══════════════════════════════════════════════════");

        // Apply theme
        ApplicationThemeManager.Apply(ApplicationTheme.Dark);

        // Show main window
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        mainWindow.Show();
        MainWindow = mainWindow;

        // Initialize floating call window manager
        _host.Services.GetRequiredService<FloatingCallWindowManager>();

        // Register URL protocol handler
        RegisterUrlProtocols(log);

        // Stash any provisioning URLs from cold-start before initializing the app. If SettingsService.Load()
        // later finds no accounts, the first-run wizard already knows about
        // the pending token because we wrote it before the wizard ran.
        StashProvisionUrlsIfAny(e.Args, log);

        // Start named pipe listener for second-instance messages
        SingleInstanceHelper.PipeListenerLog = msg => log.Info(msg);
        SingleInstanceHelper.ArgsReceived += (args) =>
        {
            log.Info($"[Pipe] ArgsReceived event fired with {args.Length} arg(s): [{RedactProvisionToken(string.Join(" || ", args))}]");
            // Pipe arguments arrive on the listener thread. They are queued to the dispatcher
            // because HandleCommandLineUrls touches windows and SIP state.
            Dispatcher.BeginInvoke(() => HandleCommandLineUrls(args));
        };
        SingleInstanceHelper.StartPipeListener();

        // This logs after the pipe listener starts, so arguments from a second instance may
        // already have been handled by this point.
        log.Info($"[Startup] First-instance e.Args ({e.Args.Length}): [{RedactProvisionToken(string.Join(" || ", e.Args))}]");

        // Initialize services (loads accounts, settings, connects to PBX)
        var appState = _host.Services.GetRequiredService<AppStateService>();
        await appState.InitializeAsync();

        // Mark init complete BEFORE the pending-token
        // drain below resolves ProvisionConsumeService. Until this
        // flag is set, the token stays on disk; HandleProvisionUrl will also
        // defer its consume kickoff to this moment when init is still in flight.
        _appInitialized = true;
        log.Info("[Provision] App init complete — URL/pending-token consume is now safe to run.");

        // Persisted-token handoff.
        // 1. Start FileSystemWatcher so any future writes to %APPDATA%\NorroLor\
        //    pending_provision.token (e.g. second-instance URL handoff) trigger consume
        //    asynchronously — survives the Shell IPC quirk where the pipe send
        //    fails with "Unable to read data from the transport connection".
        StartPendingProvisionWatcher(log);

        // 2. If we were cold-started with a norrolor:// URL, the token stash
        //    has already been written above. Fire the consume now that
        //    services are up. No need to restart — the token file persists.
        HandleCommandLineUrls(e.Args);

        // 3. Defensive: if the token file was left over from a prior crash
        //    while we were in first-run (no accounts), drain it now that
        //    AppStateService.Accounts is populated.
        if (PendingProvisionToken.Exists())
        {
            log.Info("[Provision] pending_provision.token found at startup — kicking off consume");
            _ = Task.Run(() => ConsumePendingTokenAsync("startup"));
        }

        log.Info("Application startup complete. ");
    }

    // Persisted-token consume path.
    // Serialized via _consumeLock so repeated writes (URL-handoff + watcher)
    // don't fire overlapping consume requests.
    private async Task ConsumePendingTokenAsync(string trigger)
    {
        LogService? log = null;
        // If the host is already disposed (for example during shutdown), resolving fails and
        // nothing is consumed. The token file stays for the next start.
        try { log = _host.Services.GetRequiredService<LogService>(); } catch { return; }

        // The wait is bounded at 30s. If it times out, this trigger is dropped and the token file
        // stays on disk for the next trigger or the next start.
        var acquired = await _consumeLock.WaitAsync(TimeSpan.FromSeconds(30));
        if (!acquired)
        {
            log.Warning($"[Provision] ConsumePendingTokenAsync({trigger}) — could not acquire lock within 30s, another consume is running. Skipping.");
            return;
        }

        try
        {
            // The file is read only after the lock is held. A trigger queued behind a consume that
            // already deleted the file sees null and exits.
            var pending = PendingProvisionToken.TryRead();
            if (pending is null)
            {
                log.Info($"[Provision] ConsumePendingTokenAsync({trigger}) — no pending file (already drained?). Nothing to do.");
                return;
            }

            // Existing-install reconfiguration needs explicit consent here.
            // The persisted-token path (cold start, FileSystemWatcher,
            // pipe-send failure) must not silently overwrite a working account.
            // If any account already exists, confirm before consuming.
            var settings = _host.Services.GetService<SettingsService>();
            // Consent is asked only when at least one account exists. A fresh install with no
            // accounts consumes without a prompt.
            if (settings is not null && settings.Accounts.Count > 0)
            {
                // This blocks the worker on the UI thread until the user answers. _consumeLock
                // stays held for the whole prompt, so other triggers wait up to 30s and then skip.
                bool ok = Dispatcher.Invoke(() =>
                    MessageBox.Show(
                        "A provisioning link is trying to reconfigure NorroLor. " +
                        "This will replace your current account and license.\n\n" +
                        "Apply it?",
                        "NorroLor — Provisioning",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.Yes);
                if (!ok)
                {
                    log.Warning("[Provision] User declined the provisioning reconfiguration — discarding pending token.");
                    // Declining deletes the token, so the same link does not prompt again on the
                    // next start or the next watcher event.
                    PendingProvisionToken.Delete();
                    return;
                }
            }

            // Only the first 8 characters of the token and request id are logged. Math.Min keeps
            // the slice valid for values shorter than 8.
            log.Info($"[Provision] Consuming pending token (trigger={trigger}, token prefix={pending.Token[..Math.Min(8, pending.Token.Length)]}…, request_id prefix={pending.RequestId[..Math.Min(8, pending.RequestId.Length)]}…)");

            ProvisionConsumeService consumer;
            try
            {
                consumer = _host.Services.GetRequiredService<ProvisionConsumeService>();
            }
            catch (Exception ex)
            {
                log.Error($"[Provision] Could not resolve ProvisionConsumeService from DI: {ex}");
                return;
            }

            ConsumeResult result;
            try
            {
                result = await consumer.ConsumeAsync(pending.Token, pending.RequestId);
            }
            catch (Exception ex)
            {
                log.Error($"[Provision] Unhandled exception in ConsumeAsync: {ex}");
                return;
            }

            log.Info($"[Provision] Consume result: outcome={result.Outcome}, " +
                     $"message={result.Message ?? "(none)"}, " +
                     $"extension={result.Extension ?? "(none)"}, " +
                     $"tier={result.LicenseTierName ?? "(none)"}");

            // Fire-and-forget: show the result on the UI thread without
            // blocking this worker.
            Dispatcher.BeginInvoke(new Action(() => ShowConsumeResultUI(result)));
        }
        catch (Exception ex)
        {
            log?.Error($"[Provision] ConsumePendingTokenAsync({trigger}) crashed: {ex}");
        }
        finally
        {
            _consumeLock.Release();
        }
    }

    // Renders the consume result. Called on the UI thread via
    // Dispatcher.BeginInvoke.
    private void ShowConsumeResultUI(ConsumeResult result)
    {
        // Resolve owner once per-call so we can target the MessageBox at
        // the visible MainWindow even after it's restored from tray.
        var owner = MainWindow;

        void Show(string text, string title, MessageBoxImage img)
        {
            // An owned box needs a visible owner. Otherwise DefaultDesktopOnly shows it on the
            // default desktop with no owner.
            if (owner is not null && owner.IsVisible)
            {
                MessageBox.Show(owner, text, title, MessageBoxButton.OK, img);
            }
            else
            {
                MessageBox.Show(text, title, MessageBoxButton.OK, img,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        switch (result.Outcome)
        {
            case ConsumeOutcome.Success:
                Show(
                    $"Configured successfully.\n\nExtension: {result.Extension ?? "?"}\nLicense: {result.LicenseTierName ?? "?"}",
                    "NorroLor — Provisioned",
                    MessageBoxImage.Information);
                break;

            // These token outcomes will not succeed on retry, so the pending file is deleted. The
            // transient group below keeps it for the next start.
            case ConsumeOutcome.TokenExpired:
            case ConsumeOutcome.TokenAlreadyUsed:
            case ConsumeOutcome.TokenInvalid:
                PendingProvisionToken.Delete();
                Show(
                    result.Message ?? "Provisioning link could not be used.",
                    "NorroLor — Provisioning",
                    MessageBoxImage.Warning);
                break;

            // The pending file is kept on purpose. The startup drain retries it next launch, which
            // matches the text shown.
            case ConsumeOutcome.RateLimited:
            case ConsumeOutcome.NetworkError:
            case ConsumeOutcome.ServerError:
                Show(
                    (result.Message ?? "Could not contact the provisioning server.") +
                    "\n\nThe app will retry the next time it starts.",
                    "NorroLor — Provisioning",
                    MessageBoxImage.Warning);
                break;

            // Retrying a rejected request gives the same answer, so the token is removed like an
            // invalid one.
            case ConsumeOutcome.BadRequest:
            case ConsumeOutcome.JwtRejected:
                PendingProvisionToken.Delete();
                Show(
                    result.Message ?? "Provisioning failed.",
                    "NorroLor — Provisioning",
                    MessageBoxImage.Error);
                break;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // If we're the second instance that exited early, skip all shutdown logic
        if (_isSecondInstance)
        {
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
            return;
        }

        var log = _host.Services.GetRequiredService<LogService>();
        log.Info("Application shutting down...");

        // Mark this process as having shut down CLEANLY so the next start
        // doesn't flag it as an unclean/crashed session (delete FIRST — even a
        // hung/crashing shutdown below must not leave a stale sentinel).
        DeleteSessionSentinel();

        // Unsubscribe from system events
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

        // Cancel any in-flight network recovery so it doesn't fire after we've
        // started tearing down the SIP list.
        lock (_recoveryLock)
        {
            _networkRecoveryCts?.Cancel();
            _networkRecoveryCts?.Dispose();
            _networkRecoveryCts = null;
        }

        // Graceful shutdown (preserves connection state)
        try
        {
            var appState = _host.Services.GetRequiredService<AppStateService>();
            Task.Run(() => appState.ShutdownAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            log.Error($"Error during shutdown: {ex.Message}");
        }

        log.Info("Goodbye.");
        // Nothing may log after this call. The lines below use no LogService.
        log.Shutdown();

        SingleInstanceHelper.StopPipeListener();

        Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
        _host.Dispose();

        // The mutex is released only after the host stops. A new instance launched during teardown
        // still sees the mutex taken and forwards its arguments instead.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();

        base.OnExit(e);
    }

    // App Exit
    private void OnApplicationExit(object sender, ExitEventArgs e)
    {
    }

    // POWER MODE CHANGE (Sleep/Wake Recovery)
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Resolve the services once here, before dispatching.
        var log = _host.Services.GetRequiredService<LogService>();
        // Services are resolved on the SystemEvents thread. Only the reconnection work is
        // marshalled to the UI thread with Dispatcher.InvokeAsync.
        var appState = _host.Services.GetRequiredService<AppStateService>();

        switch (e.Mode)
        {
            case PowerModes.Resume:
                // CRITICAL: After sleep, TCP connections are dead.
                // WAIT 4s for the NIC / Wi-Fi adapter stack to
                // actually come up before touching SIP.
                log.Info(" System waking up — scheduling recovery in 4s...");
                // Debounced: other events that fire at almost the
                // same instant (NetworkAvailabilityChanged, NetworkAddressChanged)
                // cancel this and schedule their own recovery. Without this
                // we'd run multiple recovery attempts in parallel, which
                // hit the PBX rate limiter with concurrent re-registrations.
                var wakeToken = ResetNetworkRecoveryToken();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Delay and cancellation share one token. A later network event calls
                        // ResetNetworkRecoveryToken, which cancels this delay, so only the last
                        // event in a burst reaches PerformFullReconnectionAsync.
                        await Task.Delay(TimeSpan.FromSeconds(4), wakeToken);
                        await Dispatcher.InvokeAsync(async () =>
                            await appState.PerformFullReconnectionAsync("system wake"));
                    }
                    catch (OperationCanceledException)
                    {
                        /* superseded by a later event — fine */
                    }
                });
                break;

            case PowerModes.Suspend:
                log.Info(" System entering sleep — pausing all connections...");
                // Suspend does not touch the debounce token. A pending network reconnection can
                // still fire if its delay ends before the machine sleeps.
                _ = Dispatcher.InvokeAsync(async () =>
                    await appState.PauseForSleepAsync());
                break;
        }
    }

    // NETWORK AVAILABILITY CHANGE
    // When network goes down, SIP/WebSocket connections break silently.
    // When it comes back, they stay dead. This handler fixes that.
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        var log = _host.Services.GetRequiredService<LogService>();

        if (e.IsAvailable)
        {
            // Network restored — debounced re-registration.
            //
            // WHY THE DELAY: within ~1 second of network availability being
            // restored, two OS events fire in rapid succession:
            //   NetworkChange.NetworkAvailabilityChanged
            //   NetworkChange.NetworkAddressChanged
            //
            // Both handlers schedule PerformFullReconnectionAsync, which
            // disposes all SIP sockets and creates new ones. Running both
            // at once would race.
            //
            // The shared CTS gets cancelled by the second event before this
            // delay completes, so only the LAST event in the burst actually
            // triggers reconnection. 2 seconds gives Windows enough time to
            // emit both events.
            log.Info(" Network available — scheduling re-registration in 2s...");
            var token = ResetNetworkRecoveryToken();
            var appState = _host.Services.GetRequiredService<AppStateService>();
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                    // Reconnection runs on the UI thread. Only the 2s wait happens on the thread
                    // pool.
                    await Dispatcher.InvokeAsync(async () =>
                        await appState.PerformFullReconnectionAsync("network change"));
                }
                catch (OperationCanceledException)
                {
                    // Superseded by another network event — this is normal
                    // during a Windows power-down/up cycle.
                }
            });
        }
        else
        {
            // Network lost — cancel any pending recovery and mark sockets as dead.
            lock (_recoveryLock) { _networkRecoveryCts?.Cancel(); }
            log.Warning(" Network lost — pausing SIP operations...");
            var appState = _host.Services.GetRequiredService<AppStateService>();
            _ = Dispatcher.InvokeAsync(async () =>
                await appState.HandleNetworkLossAsync());
        }
    }

    // NETWORK ADDRESS CHANGE (IP change - common on Wi-Fi/VPN)
    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Same debounce as availability changes — address-changed often fires
        // 1-2s AFTER availability-changed during a network switch (e.g. Wi-Fi
        // → Ethernet, or new VPN tunnel up).
        if (!NetworkInterface.GetIsNetworkAvailable()) return;

        var log = _host.Services.GetRequiredService<LogService>();
        var token = ResetNetworkRecoveryToken();
        var appState = _host.Services.GetRequiredService<AppStateService>();
        log.Info(" Network address changed — scheduling IP-change recovery in 2s...");
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                await Dispatcher.InvokeAsync(async () => await appState.PerformFullReconnectionAsync("address change"));
            }
            catch (OperationCanceledException) { /* superseded */ }
            catch (Exception ex) { log.Error($" Network address change recovery failed: {ex.GetType().Name}: {ex.Message}"); }
        });
    }

    // SESSION ENDING (User Logout / Shutdown)
    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        var log = _host.Services.GetRequiredService<LogService>();
        log.Warning($" Session ending (reason: {e.Reason}) — emergency cleanup...");

        // Force synchronous cleanup before Windows kills us
        var appState = _host.Services.GetRequiredService<AppStateService>();
        // EmergencyShutdown is synchronous because Windows may end the process right after this
        // event returns.
        appState.EmergencyShutdown();
    }

    // PROCESS EXIT (Last Resort)
    private void OnProcessExit(object? sender, EventArgs e)
    {
        var log = _host.Services.GetRequiredService<LogService>();
        log.Warning(" Process exit signal — emergency cleanup...");

        var appState = _host.Services.GetRequiredService<AppStateService>();
        // This can also run after a normal OnExit, when the host is already disposed. Resolving
        // from the host here would then throw.
        appState.EmergencyShutdown();
    }

    // UNHANDLED EXCEPTIONS
    // WPF UI thread exceptions
    private void OnDispatcherUnhandledException(object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        var log = _host.Services.GetRequiredService<LogService>();
        log.Error($" Unhandled UI exception: {e.Exception}");

        WriteCrashReport("UI_Exception", e.Exception.ToString());

        // Prevent crash on UI thread — show error but keep running
        e.Handled = true;

        MessageBox.Show(
            $"An unexpected error occurred:\n{e.Exception.Message}\n\n" +
            "The application will continue running.",
            "NorroLor — Error",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    // Background thread exceptions (SIP, AMI, HTTP)
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            var log = _host.Services.GetRequiredService<LogService>();
            log.Error($" Unobserved task exception: {e.Exception}");
            WriteCrashReport("UnobservedTask", e.Exception?.ToString() ?? "unknown");
        }
        catch { }

        // Mark as observed to prevent process termination
        e.SetObserved();
    }

    // Unclean-shutdown / native-crash triage.
    // A native (codec FFI) crash kills the process BEFORE .NET's unhandled-
    // exception handlers fire, so no crash report is written. The write-through
    // per-session app.log still holds everything up to the moment of death.
    // We drop a sentinel on startup and delete it on clean exit; if the next
    // start finds a sentinel, the prior run was unclean — we copy its last
    // app.log lines into CrashReports so users can attach them to bug reports.
    private static string SessionSentinelPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorroLor", "session.lock");

    private static string CrashReportsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "NorroLor", "CrashReports");

    private static void WriteSessionSentinel()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionSentinelPath)!);
        File.WriteAllText(SessionSentinelPath,
            $"pid={Environment.ProcessId} started={DateTime.UtcNow:O} version={VersionHelper.AppVersion}");
    }

    private static void DeleteSessionSentinel()
    {
        try { if (File.Exists(SessionSentinelPath)) File.Delete(SessionSentinelPath); }
        catch { }
    }

    private void DetectAndPreservePriorCrash(LogService log)
    {
        if (!File.Exists(SessionSentinelPath)) return; // clean previous shutdown

        string priorMeta = "";
        try { priorMeta = File.ReadAllText(SessionSentinelPath); } catch { }

        log.Warning($" Previous session ended UNEXPECTEDLY (no clean shutdown) — likely a native crash. Sentinel: {priorMeta}");

        try
        {
            // Most recent previous-session app.log (rotation keeps several).
            var logDir = new DirectoryInfo(log.LogDirectoryPath);
            // This takes the newest *.log by write time. It runs before this run writes to a log
            // file, so the newest file is still the previous session's. This relies on
            // LogService.Initialize not having created the new file yet.
            var newest = logDir.GetFiles("*.log")
                               .OrderByDescending(f => f.LastWriteTimeUtc)
                               .FirstOrDefault();
            if (newest is null) return;

            // The last 200 lines are kept. A 50-line file is copied whole because Math.Max clamps
            // the start index to 0.
            var tail = ReadLogTail(newest.FullName, 200);

            Directory.CreateDirectory(CrashReportsDir);
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss");
            var dest = Path.Combine(CrashReportsDir, $"crash-unclean-{stamp}.log");
            var body =
                "NorroLor — Unclean Shutdown / Native Crash\n" +
                "================================================\n" +
                $"Detected at: {DateTime.UtcNow:O}\n" +
                $"Version: {VersionHelper.AppVersion}\n" +
                $"OS: {Environment.OSVersion}\n" +
                $"Prior session: {priorMeta}\n" +
                $"\nLast log lines of the crashed session ({newest.Name}):\n" +
                "------------------------------------------------\n" +
                tail;
            File.WriteAllText(dest, body);
            log.Info($"Preserved prior-session crash context → CrashReports/crash-unclean-{stamp}.log (attached to your next bug report)");
        }
        catch (Exception ex) { log.Warning($"Could not preserve prior crash log: {ex.Message}"); }
    }

    private static string ReadLogTail(string path, int lines)
    {
        try
        {
            // FileShare.ReadWrite lets the tail be read while the logger still has the file open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            // Splitting on '\n' leaves any '\r' on each line. A trailing newline produces an empty
            // last element, and TrimEnd strips it from the joined text.
            var all = sr.ReadToEnd().Split('\n');
            int start = Math.Max(0, all.Length - lines);
            return string.Join("\n", all[start..]).TrimEnd();
        }
        catch { return "(could not read prior log)"; }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var log = _host.Services.GetRequiredService<LogService>();
        log.Error($" Unhandled background exception: {e.ExceptionObject}");

        WriteCrashReport("Background_Exception",
            e.ExceptionObject?.ToString() ?? "unknown");

        // If the runtime is terminating, emergency cleanup
        if (e.IsTerminating)
        {
            log.Error("Runtime is terminating — performing emergency shutdown...");
            var appState = _host.Services.GetRequiredService<AppStateService>();
            appState.EmergencyShutdown();

            // Auto-restart: a crashed process that stays dead makes
            // SIP absence look like missed calls, so bring it back.
            // Guard: only a run that survived >10s is restarted — never a
            // startup crash (avoid a restart loop).
            var uptime = (DateTime.UtcNow - _appStartTime).TotalSeconds;
            // The uptime guard stops a crash during startup from relaunching in a loop. A crash at
            // 8s stays down, while one at 12s restarts.
            if (uptime > 10)
            {
                log.Error($" Auto-restarting after crash (uptime: {uptime:F1}s)");
                try
                {
                    var exe = Environment.ProcessPath
                              ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                    try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
                    _singleInstanceMutex?.Dispose();
                    if (!string.IsNullOrEmpty(exe))
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
                }
                catch { /* process is terminating — best effort */ }
            }
        }
    }

    private static void WriteCrashReport(string type, string details)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "NorroLor", "CrashReports");
            Directory.CreateDirectory(dir);

            var uptime = (DateTime.UtcNow - _appStartTime).TotalSeconds;
            // Report names are second-resolution UTC timestamps. Two crashes in the same second
            // write to the same file, and the later one replaces the earlier.
            var file = Path.Combine(dir,
                $"crash-{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}.log");

            File.WriteAllText(file,
                $"NorroLor Crash Report\n" +
                $"==========================\n" +
                $"Timestamp: {DateTime.UtcNow:O}\n" +
                $"Type: {type}\n" +
                $"Uptime: {uptime:F1}s\n" +
                $"Version: {VersionHelper.AppVersion}\n" +
                $"OS: {Environment.OSVersion}\n" +
                $".NET: {Environment.Version}\n\n" +
                $"Details:\n{details}");
        }
        catch { }
    }

    // COMMAND LINE / URL SCHEME HANDLING
    private void HandleCommandLineUrls(string[] args)
    {
        // An empty argument list returns before any service is resolved, so a plain launch does
        // nothing here.
        if (args.Length == 0) return;
        var log = _host.Services.GetRequiredService<LogService>();

        foreach (var arg in args)
        {
            // norrolor://provision?token=<JWT> — one-click customer enrollment
            if (arg.StartsWith("norrolor://", StringComparison.OrdinalIgnoreCase))
            {
                // norrolor://provision?token=<JWT> — claims
                // a provisioning token. Always shows a visible
                // result MessageBox so the user can tell what happened.
                HandleProvisionUrl(arg, log);
            }
            // alsatia:// — CLI API for scripting
            else if (arg.StartsWith("alsatia:", StringComparison.OrdinalIgnoreCase))
            {
                HandleAlsatiaCommand(arg, log);
            }
            // Phone number dialing URLs (tel:, sip:)
            else if (arg.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
                     arg.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
                     arg.StartsWith("callto:", StringComparison.OrdinalIgnoreCase))
            {
                // Extract phone number and dial
                log.Info($" URL Scheme received: {arg}");
                var number = ParsePhoneFromUrl(arg);
                if (!string.IsNullOrEmpty(number))
                {
                    log.Info($" Click-to-call dialing: {number}");
                    var sipService = _host.Services.GetRequiredService<SIPService>();
                    // The returned task is discarded, so a failure in MakeCall is not seen here.
                    _ = sipService.MakeCall(number);
                }
                else
                {
                    log.Warning($" No valid phone number in URL");
                }
            }
        }
    }

    /// <summary>
    /// Parse phone number from tel:, sip: or callto: URL.
    /// Anything from '@' on is dropped; only digits, '+', '*' and '#' are kept.
    /// </summary>
    internal static string ParsePhoneFromUrl(string url)
    {
        var number = url;
        if (number.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            number = number["tel:".Length..];
        else if (number.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            number = number["sip:".Length..];
        else if (number.StartsWith("callto:", StringComparison.OrdinalIgnoreCase))
            number = number["callto:".Length..];

        // Anything from the first '@' on is cut off. Example: "sip:+1 555-0100@host" becomes "+1
        // 555-0100" and then "+15550100" after filtering.
        var at = number.IndexOf('@');
        if (at >= 0)
            number = number[..at];

        // Only digits, '+', '*' and '#' survive. Separators like spaces, dashes and parentheses
        // are dropped, and an input with no digits gives an empty string.
        return new string(number.Where(c =>
            char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
    }

    // ---- Persisted-token handoff wiring ----

    /// <summary>
    /// Start a FileSystemWatcher on %APPDATA%\NorroLor\ filtered to
    /// pending_provision.token. Any Created/Changed event triggers the
    /// consume path asynchronously, bypassing the Shell IPC pipe that
    /// fails with "Unable to read data from the transport connection"
    /// on some Windows boxes.
    /// </summary>
    private void StartPendingProvisionWatcher(LogService log)
    {
        try
        {
            var dir = Path.GetDirectoryName(PendingProvisionToken.Path)!;
            Directory.CreateDirectory(dir);
            _pendingProvisionWatcher = new FileSystemWatcher(dir, "pending_provision.token")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true,
            };
            FileSystemEventHandler handler = (sender, e) =>
            {
                log.Info($"[Provision] FileSystemWatcher: {e.ChangeType} — {e.Name}");
                // The consume path runs in the background, but the window
                // may have been hidden to the tray. Bring the main window up
                // so the provisioning MessageBoxes have a visible owner
                // regardless of how we got here.
                RestoreMainWindowFromTray(log);
                // The trigger name includes the change type, so log lines show which event started
                // each consume.
                _ = Task.Run(() => ConsumePendingTokenAsync($"FileSystemWatcher.{e.ChangeType}"));
            };
            _pendingProvisionWatcher.Created += handler;
            _pendingProvisionWatcher.Changed += handler;
            log.Info("[Provision] FileSystemWatcher started on " + dir);
        }
        catch (Exception ex)
        {
            log.Warning("[Provision] Could not start FileSystemWatcher: " + ex.Message);
        }
    }

    /// <summary>
    /// For cold-start launches with a norrolor:// URL: parse the
    /// token out and persist it BEFORE services initialize. That way the
    /// first-run wizard (which decides whether to show based on accounts
    /// being empty) already knows about the pending token and can defer
    /// its own UI so the user doesn't lose their one-time link.
    /// </summary>
    private static void StashProvisionUrlsIfAny(string[] args, LogService log)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith("norrolor://", StringComparison.OrdinalIgnoreCase)) continue;
            log.Info("[Provision] Cold-start URL detected: " + RedactProvisionToken(arg));
            var token = ExtractTokenFromProvisionUrl(arg, log);
            if (token is not null)
            {
                log.Info("[Provision] Cold-start: stashing token (prefix=" + token[..Math.Min(8, token.Length)] + "…) to " + PendingProvisionToken.Path);
                // Each valid link rewrites the same file, so with several provisioning arguments
                // only the last token is kept.
                PendingProvisionToken.Write(token);
            }
        }
    }

    /// <summary>
    /// Masks the value of any token= query parameter so provisioning
    /// tokens never reach the log.
    /// </summary>
    private static string RedactProvisionToken(string text) =>
        Regex.Replace(text, @"(token=)[^&\s""]*", "$1…", RegexOptions.IgnoreCase);

    /// <summary>
    /// Extract token=... from a norrolor://provision?... URL. Logs
    /// specifically why the parse failed so the diagnostic trail tells
    /// us which leg of the handoff went missing.
    /// </summary>
    private static string? ExtractTokenFromProvisionUrl(string url, LogService log)
    {
        try
        {
            var uri = new Uri(url);
            if (!string.Equals(uri.Host, "provision", StringComparison.OrdinalIgnoreCase))
            {
                log.Warning($"[Provision] Unknown norrolor host: '{uri.Host}' — expected 'provision' (URL: {RedactProvisionToken(url)})");
                return null;
            }
            var query = uri.Query.TrimStart('?');
            foreach (var kv in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = kv.IndexOf('=');
                // A pair with no '=' or an empty key is skipped. The key comparison is
                // case-sensitive, so "Token=" does not match.
                if (eq <= 0) continue;
                var key = Uri.UnescapeDataString(kv[..eq]);
                // The value is unescaped after the split on '&' and '=', so encoded "%26" or "%3D"
                // inside the token survive as literal characters.
                var val = Uri.UnescapeDataString(kv[(eq + 1)..]);
                if (string.Equals(key, "token", StringComparison.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        log.Warning("[Provision] URL has empty token value: " + url);
                        return null;
                    }
                    // The first "token" parameter wins, and later duplicates are ignored.
                    return val;
                }
            }
            log.Warning("[Provision] URL had no 'token' query param: " + url);
            return null;
        }
        catch (Exception ex)
        {
            log.Warning($"[Provision] Could not parse URL '{RedactProvisionToken(url)}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Handoff from OS URL-protocol activation.
    /// 1. Parse the token out of the norrolor:// URL
    /// 2. Write it to %APPDATA%\NorroLor\pending_provision.token
    ///    so it's durable across any IPC quirks
    /// 3. Attempt the consume immediately if the app is fully initialized.
    /// 4. Otherwise the pending file remains on disk and is drained by the
    ///    post-init path in OnStartup.
    /// </summary>
    private void HandleProvisionUrl(string url, LogService log)
    {
        log.Info("[Provision] URL handler invoked: " + RedactProvisionToken(url));

        var token = ExtractTokenFromProvisionUrl(url, log);
        if (token is null) return;

        // Step 1: persist the token in case this call goes into a void.
        log.Info($"[Provision] Writing pending_provision.token (prefix={token[..Math.Min(8, token.Length)]}…)");
        // The token is persisted before the window or init checks. If the consume below never
        // runs, the file is still drained at the next start or watcher event.
        PendingProvisionToken.Write(token);

        // Bring the main window to the
        // foreground first so the result MessageBox has a visible owner.
        RestoreMainWindowFromTray(log);

        // If services aren't up yet (cold
        // launch, protocol handler firing before
        // AppStateService.InitializeAsync in OnStartup), the ProvisionConsumeService DI
        // graph is not resolvable yet. Skip the in-line consume; the
        // post-init drain in OnStartup will pick it up once the
        // host is fully built.
        if (!_appInitialized)
        {
            log.Info("[Provision] App not yet fully initialized — deferring consume to post-init drain.");
            return;
        }

        // App IS running — kick off consume on a worker thread so we
        // don't block the WPF UI thread on the HTTP call.
        log.Info("[Provision] App initialized — kicking off consume immediately.");
        _ = Task.Run(() => ConsumePendingTokenAsync("URL handoff"));
    }

    /// <summary>
    /// Bring the main window out of the tray and activate it. Needed so the
    /// provisioning result MessageBox lands on a visible window.
    /// Idempotent: safe to call when the window is already visible.
    /// </summary>
    private void RestoreMainWindowFromTray(LogService log)
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                // MainWindow is set only after mainWindow.Show in OnStartup, so a call before that
                // point just logs and returns.
                if (MainWindow is null)
                {
                    log.Warning("[Provision] RestoreMainWindowFromTray — MainWindow is null");
                    return;
                }
                MainWindow.Show();
                if (MainWindow.WindowState == WindowState.Minimized)
                    MainWindow.WindowState = WindowState.Normal;
                MainWindow.Activate();
                // Toggling Topmost on and off raises the window above others without keeping it
                // pinned there.
                MainWindow.Topmost = true;   // brief flash to the front
                MainWindow.Topmost = false; // then settle back
                MainWindow.Focus();
                log.Info("[Provision] Main window restored from tray.");
            });
        }
        catch (Exception ex)
        {
            log.Warning("[Provision] RestoreMainWindowFromTray failed (non-fatal): " + ex.Message);
        }
    }

    // =========================================================================
    // alsatia:// CLI — Command-line API for power users / scripting
    //
    // Usage:
    //   alsatia://call/<number>         — dial a number
    //   alsatia://answer                — answer incoming call
    //   alsatia://hangupall             — hang up all calls
    //   alsatia://transfer/<number>     — blind transfer current call
    //   alsatia://mute                  — mute current call
    //   alsatia://unmute                — unmute current call
    //   alsatia://minimize              — hide the main window
    //
    // These can be called from browser extensions, CTI integrations,
    // scheduled scripts, AutoHotkey, batch files, etc.
    // =========================================================================
    private void HandleAlsatiaCommand(string url, LogService log)
    {
        var featureGateService = _host.Services.GetRequiredService<FeatureGateService>();
        // Both the tier gate and the user setting must allow it. Either one being off ignores
        // every alsatia command, including minimize.
        if (!featureGateService.CanUseCommandLineAPI)
        {
            log.Warning("[CLI API] Feature not available in current tier");
            return;
        }

        if (!_host.Services.GetRequiredService<SettingsService>().UiSettings.AllowCommandApi)
        {
            log.Warning("[CLI API] Ignored — URL/command control is disabled (enable it in Settings).");
            return;
        }

        var path = url["alsatia:".Length..].TrimStart('/');
        var parts = path.Split('/', 2);
        // Only the command is lower-cased. The argument keeps its case and is filtered per
        // command.
        var command = parts[0].ToLowerInvariant();
        var rest = parts.Length > 1 ? parts[1] : "";

        log.Info($" [CLI API] Command: {command}, Arg: {rest}");

        var sipService = _host.Services.GetRequiredService<SIPService>();

        switch (command)
        {
            case "call":
                var number = new string(rest.Where(c =>
                    char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
                if (!string.IsNullOrEmpty(number))
                {
                    // The returned task is not awaited here.
                    sipService.MakeCall(number);
                    log.Info($" [CLI API] Call initiated to {number}");
                }
                break;

            case "answer":
                // Only the first ringing call in ActiveCalls is answered when several are ringing.
                // Incoming calls start as Incoming; the tray answers both states too.
                var ringingCall = sipService.ActiveCalls.FirstOrDefault(c => c.State is Models.CallState.Ringing or Models.CallState.Incoming);
                if (ringingCall != null)
                {
                    sipService.AnswerCall(ringingCall);
                    log.Info(" [CLI API] Answered call");
                }
                break;

            case "hangupall":
                // Hang up ALL active calls (user expectation: "end call" ends everything)
                sipService.HangupAll();
                log.Info(" [CLI API] All calls hung up");
                break;

            case "transfer":
                var transferNum = new string(rest.Where(c =>
                    char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
                if (!string.IsNullOrEmpty(transferNum))
                {
                    sipService.BlindTransfer(transferNum);
                    log.Info($" [CLI API] Transfer to {transferNum}");
                }
                break;

            case "mute":
                var muteCall = sipService.ActiveCalls.FirstOrDefault(c => c.State == Models.CallState.Connected);
                // ToggleMute flips the state, so the IsMuted check keeps mute and unmute from
                // acting as toggles. Repeating "mute" on a muted call does nothing.
                if (muteCall != null && !muteCall.IsMuted)
                {
                    sipService.ToggleMute();
                    log.Info(" [CLI API] Muted");
                }
                break;

            case "unmute":
                var unmuteCall = sipService.ActiveCalls.FirstOrDefault(c => c.State == Models.CallState.Connected);
                if (unmuteCall != null && unmuteCall.IsMuted)
                {
                    sipService.ToggleMute();
                    log.Info(" [CLI API] Unmuted");
                }
                break;

            case "minimize":
                var mw = _host.Services.GetRequiredService<MainWindow>();
                // The window is only hidden, not closed. RestoreMainWindowFromTray can bring it
                // back later.
                mw.Hide();
                log.Info(" [CLI API] Minimized");
                break;

            default:
                log.Warning($" [CLI API] Unknown command: {command}");
                break;
        }
    }

    // ========================================================================
    // SetAsDefault routing
    // ========================================================================

    // Launch path: (re-)claim unless the user opted out.
    private void RegisterUrlProtocols(LogService log)
    {
        bool claim = true;
        // If settings cannot be resolved, claim stays true. Only an explicit false opts out of the
        // call schemes.
        try { claim = _host.Services.GetRequiredService<SettingsService>().UiSettings.SetAsDefaultCallApp; }
        catch { /* settings not loaded → claim by default */ }
        RegisterUrlProtocolsCore(claim, log);
    }

    /// <summary>
    /// Explicit one-click claim of the call schemes. Logging is
    /// best-effort: if no LogService can be resolved, the claim
    /// proceeds unlogged.
    /// </summary>
    public static void ReclaimDefaultCallAppNow()
    {
        // A null Current or a non-App host returns without registering anything.
        if (Current is not App app)
            return;
        LogService? log = null;
        try { log = app._host.Services.GetService<LogService>(); }
        catch { /* host not built yet — claim proceeds unlogged */ }
        app.RegisterUrlProtocolsCore(claimCallSchemes: true, log);
    }

    private void RegisterUrlProtocolsCore(bool claimCallSchemes, LogService? log)
    {
        try
        {
            // Environment.ProcessPath uses Win32 QueryFullProcessImageName
            // which returns the loaded executable's path; MainModule is
            // only the fallback.
            var exePath = Environment.ProcessPath
                          ?? Process.GetCurrentProcess().MainModule?.FileName;
            // With no resolvable executable path, nothing is registered, not even the custom
            // schemes.
            if (string.IsNullOrEmpty(exePath)) return;

            // "%1" is quoted so a link with spaces reaches the process as a single argument.
            // HandleCommandLineUrls then checks each argument by its scheme prefix.
            var command = $"\"{exePath}\" \"%1\"";

            // Custom schemes — always claimed (they have no competing handlers)
            string[] customSchemes = { "alsatia", "norrolor" };
            // The custom schemes are registered before the opt-out check, so alsatia and norrolor
            // links keep working even with SetAsDefaultCallApp off.
            foreach (var scheme in customSchemes)
                RegisterSchemeClass(scheme, command, log);

            if (!claimCallSchemes)
            {
                log?.Info(" SetAsDefaultCallApp OFF — not claiming tel/sip/callto");
                return;
            }

            // System call schemes — still written here (users who flip the
            // Windows toggle on rely on them), but Windows 10/11's UserChoice
            // hash protection silently drops programmatic writes while a
            // competing UserChoice exists. Recovery is the Capabilities keys
            // below.
            string[] systemSchemes = { "tel", "sip", "callto" };
            foreach (var scheme in systemSchemes)
            {
                RegisterSchemeClass(scheme, command, log);
                // A foreign UserChoice is only logged and never overwritten. Windows hash-protects
                // that value, so the scheme keeps opening the other handler until the user picks
                // this app from Default apps.
                if (HasForeignUserChoice(scheme, out var incumbent))
                    log?.Warning($" {scheme}: a protected UserChoice points at '{incumbent}' — " +
                                 $"Windows keeps routing there until set from Default apps");
            }

            // Capabilities + RegisteredApplications — the sanctioned path the
            // Windows "Default apps" page uses.
            RegisterCapabilities(systemSchemes, exePath, command, log);
        }
        catch (Exception ex)
        {
            log?.Warning($" URL protocol registration failed: {ex.Message}");
        }
    }

    /// <summary>Write HKCU Software\Classes\&lt;scheme&gt; protocol handler.</summary>
    private void RegisterSchemeClass(string scheme, string command, LogService? log)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                $@"Software\Classes\{scheme}");
            if (key == null) return;

            // Don't overwrite if already registered to us
            using var existing = key.OpenSubKey(@"shell\open\command");
            var existingCmd = existing?.GetValue("")?.ToString();
            // Matching on "NorroLor" anywhere in the stored command counts any command mentioning
            // the app as already ours, so that key is left untouched. Every other handler is
            // overwritten with this executable.
            if (existingCmd != null && existingCmd.Contains("NorroLor", StringComparison.OrdinalIgnoreCase))
                return;

            key.SetValue("", $"URL:{scheme} Protocol");
            // The empty "URL Protocol" value is what marks this class as a URL scheme handler
            // rather than a file type.
            key.SetValue("URL Protocol", "");

            using var cmdKey = key.CreateSubKey(@"shell\open\command");
            cmdKey?.SetValue("", command);
            log?.Info($" Registered {scheme}: protocol handler");
        }
        catch (Exception ex)
        {
            log?.Warning($" Could not register {scheme}: handler: {ex.Message}");
        }
    }

    /// <summary>
    /// Capabilities + RegisteredApplications — the sanctioned way to
    /// appear in the Windows "Default apps" page.
    /// We never write UserChoice (hash-protected) — the user makes the
    /// sanctioned choice from the settings page.
    /// </summary>
    private void RegisterCapabilities(string[] schemes, string exePath, string command, LogService? log)
    {
        try
        {
            foreach (var scheme in schemes)
            {
                // Each scheme gets its own ProgId, "NorroLor.tel" for example. URLAssociations below
                // maps each scheme to it, and HasForeignUserChoice recognises these ProgIds by
                // their prefix.
                var progId = $"NorroLor.{scheme}";
                using (var pk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
                {
                    pk?.SetValue("", $"NorroLor {scheme} link");
                    using var icon = pk?.CreateSubKey("DefaultIcon");
                    icon?.SetValue("", $"\"{exePath}\",0");
                    using var cmd = pk?.CreateSubKey(@"shell\open\command");
                    cmd?.SetValue("", command);
                }
            }

            using (var ck = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                       @"Software\NorroLor\Capabilities"))
            {
                ck?.SetValue("ApplicationName", "NorroLor");
                ck?.SetValue("ApplicationDescription", "VoIP softphone — opens tel, callto and sip links");
                using var assoc = ck?.CreateSubKey("URLAssociations");
                foreach (var scheme in schemes)
                    assoc?.SetValue(scheme, $"NorroLor.{scheme}");
            }

            using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                       @"Software\RegisteredApplications"))
            {
                // This value must be the same path written above, or Default apps cannot find the
                // capabilities.
                rk?.SetValue("NorroLor", @"Software\NorroLor\Capabilities");
            }

            log?.Info(" Registered app capabilities for Windows Default apps");
        }
        catch (Exception ex)
        {
            log?.Warning($" Capabilities registration failed: {ex.Message}");
        }
    }

    /// <summary>
    /// True when a FOREIGN ProgId already holds the scheme's UserChoice.
    /// A foreign hash-protected choice silently beats our HKCU ProgIds, so we
    /// can't overwrite it — the user has to pick us from Default apps.
    /// </summary>
    private bool HasForeignUserChoice(string scheme, out string foreignProgId)
    {
        foreignProgId = "";
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\CurrentVersion\Shell\Associations\UrlAssociations\{scheme}\UserChoice");
            var progId = key?.GetValue("ProgId")?.ToString();
            if (string.IsNullOrEmpty(progId)) return false;
            // ProgIds starting with "NorroLor" are the ones RegisterCapabilities writes
            // ("NorroLor.tel" and so on), so a choice pointing at them counts as ours rather than
            // foreign.
            if (progId.StartsWith("NorroLor", StringComparison.OrdinalIgnoreCase)) return false;

            foreignProgId = progId;
            return true;
        }
        catch
        {
            // A registry read failure counts as no foreign choice, so registration proceeds with
            // no warning.
            return false;
        }
    }

    /// <summary>
    /// Open Windows Settings → Apps → Default apps, focused on ours.
    /// The default handler for links cannot be set programmatically
    /// since Windows 10.
    /// </summary>
    public static void OpenDefaultAppsSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "ms-settings:defaultapps?registeredAppUser=NorroLor",
                UseShellExecute = true
            });
        }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true });
            }
            catch { /* no settings app — nothing more to do */ }
        }
    }
}
