/*
 * Starts the app in one of several modes, chosen from the command-line arguments. The translator
 * child, the self-test, the quit request and the update-apply mode each run and set their own exit
 * code. The normal launch takes the single-instance lock, builds an AppContainer and then listens
 * for messages from later copies. AppContainer creates every service in its constructor, with
 * later ones taking earlier ones as arguments. Start then wires the services up and schedules the
 * update checks, and Dispose tears them down when the app exits. AppNavigator opens the app's
 * windows and sets the process-wide IsQuitting flag, which is also set when the Windows session
 * ends.
 */
namespace Belvoto.Windows.App;

using System.IO;
using System.Windows;
using System.Windows.Threading;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.Coordinators;
using Belvoto.Core.ViewModels;

using Belvoto.Windows.Features.Pill;
using Belvoto.Windows.Features.Run;
using Belvoto.Windows.Features.Settings;
using Belvoto.Windows.Features.Tray;
using Belvoto.Windows.Services;
using Belvoto.Windows.Services.Translation;
using Belvoto.Windows.Features.Onboarding;
using Belvoto.Windows.Features.Updates;

using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Http;

public partial class App : Application
{
    /// <summary>
    /// The single-instance lock. It is set only on a normal launch that wins the lock, and OnExit
    /// releases it.
    /// </summary>
    private SingleInstance? _instance;
    /// <summary>
    /// This stays null in every mode that returns early and in a copy that finds another one
    /// running, so OnExit reaches it through a null check.
    /// </summary>
    private AppContainer? _container;
    private FileLog? _log;
    private ErrorReporter? _errors;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = AppPaths.Default();
        _log = new FileLog(paths.LogDirectory);
        // A fatal crash is written to this file in the data folder, so it can be sent on a later
        // launch.
        _errors = new ErrorReporter(Path.Combine(paths.Root, "pending-crash.json"), _log);
        // The handlers are installed before any mode is chosen, so errors in the translator child,
        // the self-test or the update-apply mode are logged too.
        InstallErrorHandlers(_log, _errors);
        _log.Info("app", $"Belvoto {typeof(App).Assembly.GetName().Version} starting; " +
            $"{Environment.OSVersion.VersionString}, {Environment.ProcessorCount} CPUs, data folder {paths.Root}, " +
            $"args [{string.Join(' ', e.Args)}]");
        // The translator child that LiveTranslationEngine starts serves its parent, which holds the
        // single-instance lock, until its input closes, and opens no window.
        if (e.Args.Contains("--translator"))
        {
            // The process exits with whatever code TranslatorHost.Run returns.
            Shutdown(TranslatorHost.Run(e.Args, _log));
            return;
        }
        // The self-test, the quit request and the update's apply mode return before the
        // single-instance lock is taken, so all three run even while another copy is open.
        if (e.Args.Contains("--selftest"))
        {
            // RunSelfTest is async void, so it returns to this point at its first await and calls
            // Shutdown itself once the test ends.
            RunSelfTest(paths, e.Args);
            return;
        }
        if (e.Args.Contains("--quit"))
        {
            Shutdown(QuitRunningBelvoto(_log));
            return;
        }
        // The unzipped update, started by LiveUpdateInstaller with the installed folder and the
        // id of the copy to wait for, replaces that folder and starts the new version from it.
        if (e.Args is [LiveUpdateInstaller.ApplyUpdateFlag, .. var applyArgs])
        {
            // This mode is chosen only when the apply flag is the very first argument, and the
            // other arguments are passed on. For example, three arguments starting with the flag
            // leave two in applyArgs.
            Shutdown(UpdateApplier.Run(applyArgs));
            return;
        }
        // Signing out or restarting counts as quitting.
        SessionEnding += (_, _) => AppNavigator.IsQuitting = true;

        // This returns null when another copy already holds the lock.
        _instance = SingleInstance.TryAcquire();
        if (_instance is null)
        {
            // The second copy exits with code 0 whether or not the first copy answered; the answer
            // only changes the log line.
            var handed = SingleInstance.SignalFirstInstance(_log, SingleInstance.ShowSettingsMessage);
            _log.Info("app", "already running; asked it to open Settings (" + (handed ? "done" : "no answer") + "); exiting");
            Shutdown(0);
            return;
        }
        try
        {
            // The two diagnostic switches are read straight from the arguments and go into the
            // capture and OCR setup.
            _container = new AppContainer(paths, _log, e.Args.Contains("--save-captures"), e.Args.Contains("--show-ocr-boxes"));
            _container.Start();
            // Analytics is attached only after Start succeeds; if construction or Start throws,
            // the catch below runs before this line.
            _errors.Attach(_container.Analytics);
            // When this variable is "1", a background thread throws 1.5 s after launch. An
            // unhandled exception on a non-UI thread ends the process, so it exercises the
            // terminating branch of the AppDomain handler.
            if (Environment.GetEnvironmentVariable("BELVOTO_CRASH_TEST") == "1")
            {
                var crash = new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(1500);
                    throw new InvalidOperationException("crash test: Guten Tag");
                }) { IsBackground = true };
                crash.Start();
            }
        }
        catch (Exception ex)
        {
            // Any failure while building or starting the container is fatal and exits with code 1.
            // The lock taken above is still released by OnExit.
            _log.Error("app", "Belvoto could not start", ex);
            MessageBox.Show(
                $"Belvoto could not start.\n\n{ex.Message}\n\nThe details are in {paths.LogDirectory}.",
                "Belvoto", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // Listening starts only once the container exists. Each callback is queued onto the UI
        // dispatcher with BeginInvoke, so Settings and Quit run on the UI thread, and the null
        // checks cover a container that was never built.
        _instance.Listen(
            showSettings: () => Dispatcher.BeginInvoke(new Action(() => _container?.Navigator.ShowSettings())),
            quit: () => Dispatcher.BeginInvoke(new Action(() => _container?.Navigator.Quit())),
            log: _log);
        _log.Info("app", "ready");
    }

    // Setup stops the running app before updating, and `--quit` from a stray shortcut should not
    // leave a second copy running: ask the single instance to exit and wait for it to go.
    private static int QuitRunningBelvoto(IAppLog log)
    {
        // If the lock can be taken right away, no other copy is running, and the waiting step is
        // skipped.
        var instance = SingleInstance.TryAcquire();
        if (instance is null)
        {
            log.Info("setup", "asked to quit the running Belvoto (setup)");
            SingleInstance.SignalFirstInstance(log, SingleInstance.QuitMessage);
            // The loop polls every 250 ms for up to 15 s, about 60 tries, until the exiting copy
            // gives up the lock.
            var deadline = Environment.TickCount64 + 15_000;
            while (instance is null && Environment.TickCount64 < deadline)
            {
                Thread.Sleep(250);
                instance = SingleInstance.TryAcquire();
            }
        }
        if (instance is null)
        {
            log.Warn("setup", "the running Belvoto did not quit within 15 s");
            return 1;
        }
        // This process only needed the lock to prove that no copy runs, so it releases it at once
        // and returns 0; a timeout returns 1.
        instance.Dispose();
        Thread.Sleep(500);
        log.Info("setup", "no Belvoto is running");
        return 0;
    }

    // Belvoto.exe --selftest [--include-images] [--no-open]
    //
    // Exercises the whole chain without a screen, writes a report, shows it in Explorer
    // and exits with the number of failures.
    private async void RunSelfTest(AppPaths paths, string[] args)
    {
        // Both branches below assign the code, so Shutdown always gets a value.
        int code;
        try
        {
            var includeImages = args.Contains("--include-images");
            // The number of failures becomes the exit code; for example, 3 failing checks give
            // exit code 3.
            var (report, failures) = await new SelfTest(paths, _log!, includeImages).RunAsync();
            code = failures;
            // Explorer is skipped with --no-open, or when GITHUB_ACTIONS is "true".
            if (!args.Contains("--no-open") && Environment.GetEnvironmentVariable("GITHUB_ACTIONS") != "true")
                Process.Start("explorer.exe", $"/select,\"{report}\"");
        }
        catch (Exception ex)
        {
            _log?.Error("selftest", "the self-test could not run", ex);
            // Exit code 2 is used when the self-test throws instead of reporting.
            code = 2;
        }
        // The continuation after the await runs on the UI dispatcher, so Shutdown is called from
        // the UI thread.
        Shutdown(code);
    }

    /// <summary>
    /// The container is disposed before the lock is released, so a copy that takes the lock next
    /// finds the old services already torn down.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _log?.Info("app", $"exiting ({e.ApplicationExitCode})");
        _container?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    // An error on the UI thread is logged, reported and shown, and the app keeps running. An
    // unobserved task error is logged, reported and marked observed. Any other unhandled error is
    // logged, and saved as a crash report when it ends the process.
    private void InstallErrorHandlers(IAppLog log, ErrorReporter errors)
    {
        // Setting Handled keeps the dispatcher loop alive; the message box is shown only after
        // logging and reporting.
        DispatcherUnhandledException += (_, args) =>
        {
            log.Error("crash", "unhandled error on the UI thread; kept running", args.Exception);
            errors.Report(args.Exception, "Unhandled on the UI thread");
            args.Handled = true;
            MessageBox.Show(
                "Belvoto hit a problem and kept running.\n\n" + args.Exception.Message + "\n\nThe details are in the log folder.",
                "Belvoto", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            log.Error("crash", "unobserved task error", args.Exception);
            errors.Report(args.Exception, "Unobserved background task");
            args.SetObserved(); // observed: log it, do not tear the process down on the finalizer thread
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            log.Error("crash", $"unhandled error (terminating: {args.IsTerminating})", args.ExceptionObject as Exception);
            // A thrown non-Exception object is only logged. When the process is ending, SaveFatal
            // writes the crash file instead of reporting, to be sent on a later launch.
            if (args.ExceptionObject is not Exception ex) return;
            if (args.IsTerminating) errors.SaveFatal(ex, "Crash: an unhandled error ended Belvoto");
            else errors.Report(ex, "Unhandled error");
        };
    }

}

/// <summary>
/// The constructor assigns services in dependency order. Lambdas read properties when they are
/// called, not when they are built, so the Settings factory can use Updates, which is assigned
/// later in the constructor.
/// </summary>
internal sealed class AppContainer : IDisposable
{
    /// <summary>
    /// This holds at most one update window; it is reset to null when that window closes.
    /// </summary>
    private Features.Updates.UpdateWindow? _updateWindow;
    public AppContainer(AppPaths paths, IAppLog log, bool saveCaptures = false, bool showOcrBoxes = false)
    {
        Paths = paths; Log = log;
        // The settings store comes first because MakeAnalytics and most later services load or
        // save settings through it.
        SettingsStore = new JsonSettingsStore(paths.SettingsFile, log);
        Hotkeys = new LiveHotkeyService(log);
        Registrar = new ShortcutRegistrar(Hotkeys, log);
        Monitors = new LiveMonitorService(log);
        WindowList = new LiveWindowListService(log);
        Foreground = new Features.Run.ForegroundMemory(log);
        Presenter = new RunWindowPresenter(Monitors, log, Foreground);
        // Captures are saved under the data folder only with --save-captures; otherwise the path
        // is null.
        Capture = new LiveScreenCaptureService(log, saveCaptures ? Path.Combine(paths.Root, "captures") : null);
        Ocr = new LiveOcrService(log);
        // One HttpClient is shared by the model downloads, analytics and update checks, with a
        // 10-minute timeout for large downloads.
        Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Belvoto-Windows");
        // The manifest is read from the install folder, while downloaded models go under the data
        // folder.
        Models = new ModelStore(ModelManifest.Load(Path.Combine(AppContext.BaseDirectory, "translation", "manifest.json")),
            Path.Combine(paths.Root, "models"), Http, log);
        LanguagePacks = new ModelLanguagePacks(Models);
        var dll = Environment.GetEnvironmentVariable("BELVOTO_BERGAMOT_DLL");
        // The translator child is this same executable started with --translator, which OnStartup
        // routes to TranslatorHost. A non-empty BELVOTO_BERGAMOT_DLL adds --dll and its value.
        Translator = new LiveTranslationEngine(Models, log, Environment.ProcessPath!,
            string.IsNullOrEmpty(dll) ? ["--translator"] : ["--translator", "--dll", dll]);
        Detector = new LinguaLanguageDetector(log);
        // MakeAnalytics is an instance method that loads and may save settings, so it must run
        // after SettingsStore is set.
        Analytics = MakeAnalytics(Http, log);
        History = new InMemoryTranslationHistory();
        Pill = new PillViewModel(History, SettingsStore, LanguagePacks, Analytics);
        PillWindow = new PillWindow(Pill, Monitors, log);
        LoginItems = new LiveLoginItemService(log, exePath: Environment.ProcessPath ?? "");
        Coordinator = new CaptureCoordinator(Hotkeys, log, Presenter, Monitors, WindowList,
            SettingsStore, Capture, Ocr, Translator, Detector, LanguagePacks,
            new WpfTextMeasurer(), new WpfClipboardService(log),
            showOcrBoxes, Pill, History, Analytics);
        // A new SettingsViewModel is made each time a Settings window is created. Updates is read
        // only then, after it has been assigned.
        Navigator = new AppNavigator(() => new SettingsViewModel(SettingsStore, Registrar, LanguagePacks, LoginItems, Analytics, Updates), log)
        {
            OpenRecentTranslations = () => Pill.OpenHistory(Belvoto.Core.Logic.Geometry.MonitorAt(
                Monitors.PointerPosition(), Monitors.Monitors())?.Device),
        };
        // Opening the welcome window from the menu passes true, so it starts at the first page;
        // the automatic first-run window passes false.
        Navigator.OpenWelcome = () => ShowOnboarding(true);
        // The installer quits through Navigator.Quit, so IsQuitting is set before shutdown.
        UpdateInstaller = new LiveUpdateInstaller(paths, log, quit: () => Navigator.Quit());
        Updates = new UpdaterViewModel(MakeUpdateService(Http, log), UpdateInstaller, SettingsStore, log);
        Updates.ShowRequested += ShowUpdateWindow;
        TrayMenu = new TrayMenuViewModel(Coordinator, Registrar, Navigator, Updates);
        Tray = new TrayIcon(TrayMenu, log);
    }
    public AppPaths Paths { get; }
    public IAppLog Log { get; }
    public JsonSettingsStore SettingsStore { get; }
    public LiveHotkeyService Hotkeys { get; }
    public ShortcutRegistrar Registrar { get; }
    public LiveMonitorService Monitors { get; }
    public LiveWindowListService WindowList { get; }
    public ForegroundMemory Foreground { get; }
    public RunWindowPresenter Presenter { get; }
    public LiveScreenCaptureService Capture { get; }
    public LiveOcrService Ocr { get; }
    public HttpClient Http { get; }
    public ModelStore Models { get; }
    public ModelLanguagePacks LanguagePacks { get; }
    public LiveTranslationEngine Translator { get; }
    public LinguaLanguageDetector Detector { get; }
    public InMemoryTranslationHistory History { get; }
    public PostHogAnalyticsService Analytics { get; }
    public LiveUpdateInstaller UpdateInstaller { get; }
    public UpdaterViewModel Updates { get; }
    /// <summary>
    /// This returns the first metadata entry with the given key, and treats an empty value the same
    /// as a missing one.
    /// </summary>
    private static string? BuiltIn(string key) => typeof(AppContainer).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v ? v : null;

    // Where update builds are announced and the key that checks the downloads, built in as assembly
    // metadata (Belvoto*). When neither is built in, environment variables can supply them, and a
    // version to pretend to be, so a debug copy can be aimed at a local feed.
    private static UpdateService MakeUpdateService(HttpClient http, IAppLog log)
    {
        // The version is reduced to three parts, for example 1.4.2, or "0.0.0" when the assembly
        // has none.
        var currentVersion = typeof(AppContainer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var url = BuiltIn("BelvotoUpdateFeedUrl");
        var key = BuiltIn("BelvotoUpdatePublicKey");
        // The environment variables are read only when neither value is built in. If only one is
        // built in, the other stays null.
        if (url is null && key is null)
        {
            url = Environment.GetEnvironmentVariable("BELVOTO_UPDATE_FEED");
            key = Environment.GetEnvironmentVariable("BELVOTO_UPDATE_KEY");
            if (Environment.GetEnvironmentVariable("BELVOTO_UPDATE_VERSION") is { Length: > 0 } pretend)
                currentVersion = pretend;
        }
        // A bare key is wrapped in PEM header and footer lines, a key that already contains
        // "BEGIN" is used as it is, and an empty key gives null.
        var pem = string.IsNullOrEmpty(key) ? null
            : key.Contains("BEGIN", StringComparison.Ordinal) ? key : $"-----BEGIN PUBLIC KEY-----\n{key}\n-----END PUBLIC KEY-----";
        var service = new UpdateService(http, log, url, pem, currentVersion);
        log.Info("update", service.IsConfigured ? $"updates on: {url} (this is {currentVersion})" : "updates off: no feed built in");
        return service;
    }
    /// <summary>
    /// An open update window is reused: it is restored if minimized and brought to the front.
    /// </summary>
    private void ShowUpdateWindow()
    {
        if (_updateWindow is null)
        {
            _updateWindow = new UpdateWindow(Updates);
            _updateWindow.Closed += (_, _) => _updateWindow = null;
            _updateWindow.Show();
            Log.Info("update", "update window opened");
        }
        if (_updateWindow.WindowState == WindowState.Minimized) _updateWindow.WindowState = WindowState.Normal;
        _updateWindow.Activate();
    }
    // Once shortly after launch, then hourly while the app runs.
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(1) };
    private void StartUpdateChecks()
    {
        Updates.ShowPreviousFailure();
        // The first check waits 30 s by default. A numeric BELVOTO_UPDATE_FIRST_CHECK_SECONDS
        // overrides it, so "5" waits 5 s, while a missing or non-numeric value keeps 30.
        if (!int.TryParse(Environment.GetEnvironmentVariable("BELVOTO_UPDATE_FIRST_CHECK_SECONDS"), out var first)) first = 30;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(first) };
        // This timer fires once, because it stops itself on its first tick.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            switch (Updates.State)
            {
                // A package waiting to be launched, or one whose launch failed, is kept.
                case UpdaterViewModel.Phase.Available or UpdaterViewModel.Phase.Failed: break;
                default:
                    // In every other phase, leftovers from earlier update downloads are cleared
                    // before checking.
                    UpdateInstaller.CleanUp();
                    break;
            }
            await Updates.CheckInBackgroundAsync();
            // Hourly checks are scheduled only after the first check has finished.
            _updateTimer.Start();
        };
        _updateTimer.Tick += async (_, _) => await Updates.CheckInBackgroundAsync();
        timer.Start();
    }

    // The project token is built in as assembly metadata; BELVOTO_POSTHOG_TOKEN overrides it for debugging.
    private PostHogAnalyticsService MakeAnalytics(HttpClient http, IAppLog log)
    {
        // This install's identifier is made once and kept in the settings file.
        var builtIn = BuiltIn("BelvotoPostHogToken");
        var debug = Environment.GetEnvironmentVariable("BELVOTO_POSTHOG_TOKEN");
        // A non-empty debug token wins; with neither token set, null is passed on.
        var token = debug is { Length: > 0 } ? debug : builtIn;
        var host = Environment.GetEnvironmentVariable("BELVOTO_POSTHOG_HOST");
        // With no host override, the EU PostHog endpoint is used.
        host = host is { Length: > 0 } ? host : "https://eu.i.posthog.com";
        var flushEnv = Environment.GetEnvironmentVariable("BELVOTO_POSTHOG_FLUSH_SECONDS");
        // The flush interval is null when the variable is missing or not a number; otherwise it is
        // that many seconds.
        TimeSpan? flushInterval = int.TryParse(flushEnv, out var flushSeconds) ? TimeSpan.FromSeconds(flushSeconds) : null;
        var settings = SettingsStore.Load();
        // The generated id is saved right away, so every later launch reuses the same identifier.
        if (settings.AnalyticsId is null)
        {
            settings = settings with { AnalyticsId = Guid.NewGuid().ToString() };
            SettingsStore.Save(settings);
        }
        var version = typeof(AppContainer).Assembly.GetName().Version?.ToString(3) ?? "0";
        var properties = new Dictionary<string, object?>
        {
            ["$os_name"] = "Windows",
            ["$os_version"] = Environment.OSVersion.Version.ToString(3),
            ["$app_version"] = version,
            ["$lib"] = "belvoto-windows",
            ["$lib_version"] = version,
        };
        // The user's SharesUsageStatistics choice is passed in with the token and the id.
        return new PostHogAnalyticsService(token, settings.AnalyticsId, settings.SharesUsageStatistics,
            http, log, properties, host, flushInterval);
    }
    public PillViewModel Pill { get; }
    public PillWindow PillWindow { get; }
    public LiveLoginItemService LoginItems { get; }
    public CaptureCoordinator Coordinator { get; }
    public AppNavigator Navigator { get; }
    public TrayMenuViewModel TrayMenu { get; }
    public TrayIcon Tray { get; }
    public void Start()
    {
        // RenderCapability.Tier keeps the rendering tier in its high word, so shifting right by 16
        // gives 0, 1 or 2.
        Log.Info("app", $"overlay font: {WpfTextMeasurer.ResolvedFace()}; animations " +
            $"{(SystemParameters.ClientAreaAnimation ? "on" : "off")}; render tier " +
            $"{System.Windows.Media.RenderCapability.Tier >> 16}");
        // The shortcuts saved in settings are registered before the coordinator starts listening
        // for them.
        Registrar.Apply(SettingsStore.Load());
        Coordinator.Start();
        Tray.Show();
        RecordLaunch();
        StartUpdateChecks();
        SetupRegistration.RefreshVersion(new LiveSetupUninstallEntry(), LiveUpdateInstaller.AppFolder,
            typeof(AppContainer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0", Log);
        // Onboarding opens last, and only until the settings record that it was completed.
        if (!SettingsStore.Load().HasCompletedOnboarding) ShowOnboarding(fromStart: false);
    }
    /// <summary>Records each launch, flagging the first one of this installation.</summary>
    private void RecordLaunch()
    {
        // Nothing is recorded while analytics is not sending, and the first-launch flag then stays
        // unset. The first launch that does send still reports FirstLaunch as true.
        if (!Analytics.IsSending) return;
        var settings = SettingsStore.Load();
        Analytics.Capture(new Belvoto.Core.Models.AnalyticsEvent.AppLaunched(FirstLaunch: !settings.HasRecordedFirstLaunch));
        // Once set, the flag makes every later launch report FirstLaunch as false.
        if (!settings.HasRecordedFirstLaunch)
            SettingsStore.Save(settings with { HasRecordedFirstLaunch = true });
    }
    /// <summary>
    /// This holds at most one onboarding window; it is reset to null when that window closes.
    /// </summary>
    private OnboardingWindow? _onboarding;
    private void ShowOnboarding(bool fromStart)
    {
        // When the window is already open, asking to start over rewinds it to the first page
        // instead of opening a second window.
        if (_onboarding is OnboardingWindow open)
        {
            if (fromStart) open.ViewModel.ShowFromStart();
            open.Activate();
            return;
        }
        // The window variable is declared before the view model, so the close callback can capture
        // it; the callback reads it after it is assigned below.
        OnboardingWindow? window = null;
        var vm = new OnboardingViewModel(SettingsStore,
            Registrar.Working(ShortcutAction.TranslateRegion)?.ToString(),
            Registrar.Working(ShortcutAction.TranslateWindow)?.ToString(),
            LanguagePacks, LoginItems, () => window?.CloseByAction(), Analytics, fromStart);
        window = new OnboardingWindow(vm, Log);
        // The welcome window hears of each finished translation for as long as it is open.
        void TestFinished() => vm.TranslationFinished();
        Coordinator.Translated += TestFinished;
        // Unsubscribing on close stops the coordinator from calling into a closed window's view
        // model.
        window.Closed += (_, _) => { Coordinator.Translated -= TestFinished; _onboarding = null; };
        _onboarding = window;
        window.Show();
        Log.Info("app", $"onboarding shown at page {vm.CurrentPage}");
    }
    public void Dispose()
    {
        // The update timer stops first, so no check starts during teardown.
        _updateTimer.Stop();
        Tray.Dispose();
        Hotkeys.Dispose();
        Monitors.Dispose();
        Foreground.Dispose();
        Ocr.Dispose();
        Translator.Dispose();
        // Queued analytics get up to two seconds to go out.
        try { Task.Run(() => Analytics.FlushAsync()).Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        Analytics.Dispose();
        Http.Dispose();
    }
}

/// <summary>Opens Settings, recent translations and the welcome window, and quits the app.
/// A closed Settings window is forgotten.</summary>
internal sealed class AppNavigator(Func<SettingsViewModel> makeSettings, IAppLog log) : IAppNavigator
{
    /// <summary>
    /// This flag is static and shared across the process; it is set by Quit and when the Windows
    /// session ends.
    /// </summary>
    public static bool IsQuitting { get; set; }
    private SettingsWindow? _settings;

    public void ShowSettings()
    {
        if (_settings is null)
        {
            // A fresh view model comes from makeSettings each time the window is created, not when
            // an open window is reused.
            _settings = new SettingsWindow(makeSettings());
            _settings.Closed += (_, _) => _settings = null;
            _settings.Show();
            log.Info("navigator", "settings opened");
        }
        if (_settings.WindowState == WindowState.Minimized) _settings.WindowState = WindowState.Normal;
        _settings.Activate();
    }

    public Action? OpenRecentTranslations { get; set; }
    public void ShowRecentTranslations()
    {
        log.Info("navigator", "recent translations");
        OpenRecentTranslations?.Invoke();
    }

    public Action? OpenWelcome { get; set; }
    public void ShowWelcome()
    {
        log.Info("navigator", "show welcome");
        OpenWelcome?.Invoke();
    }
    public void Quit()
    {
        IsQuitting = true;
        log.Info("navigator", "quit");
        // The app exits with code 0, and App.OnExit then disposes the container and releases the
        // lock.
        Application.Current.Shutdown(0);
    }
}
