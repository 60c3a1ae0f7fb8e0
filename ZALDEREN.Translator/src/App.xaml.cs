/*
 * Runs the translator as a single-instance tray app. A launch with `--apply-update` only runs the
 * update runner and exits. Any other launch claims a per-user mutex, loads preferences, builds the
 * API client, registers the global shortcut and tray menu, and starts background update
 * maintenance. The hotkey and tray commands run on the WPF dispatcher and lead into BeginCapture,
 * which checks setup, sign-in and account access before hiding windows, grabbing the screen and
 * passing the chosen area to a ResultWindow. The flags selecting, installingUpdate and
 * maintainingUpdate, together with manualUpdateWindow, are shared by the capture and update paths
 * so neither starts while the other is in progress.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ZALDEREN.Translator.Updates;
using ZALDEREN.Translator.Design;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace ZALDEREN.Translator;

public partial class App : Application
{
    /// <summary>
    /// Holds defaults until OnStartup loads the saved preferences; ApplyPreferences replaces it
    /// only after a successful save.
    /// </summary>
    public Preferences Preferences { get; private set; } = new();
    /// <summary>
    /// Assigned in OnStartup, which shuts down if construction fails; rebuilt by ApplyPreferences
    /// when the service settings change.
    /// </summary>
    public ApiClient Api { get; private set; } = null!;
    private Mutex? instance;
    private Forms.NotifyIcon? tray;
    private HotkeyService? hotkey;
    private MainWindow? main;
    private ResultWindow? result;
    private bool selecting;
    /// <summary>
    /// The shortcut currently registered with the hotkey service, used to skip re-registration and
    /// to roll back on a failed save; stays null if the first registration failed.
    /// </summary>
    private string? registeredShortcut;
    private BackgroundUpdates? updates;
    /// <summary>
    /// Cancelled in OnExit so update checks and handoff preparation in flight stop.
    /// </summary>
    private readonly CancellationTokenSource updateLifetime = new();
    private System.Windows.Threading.DispatcherTimer? updateTimer;
    /// <summary>
    /// Starts at the default value, so the first MaintainUpdates call always checks.
    /// </summary>
    private DateTimeOffset lastUpdateCheck;
    /// <summary>
    /// maintainingUpdate stops overlapping timer ticks; installingUpdate blocks captures and
    /// further maintenance while an install is prepared or committed.
    /// </summary>
    private bool maintainingUpdate, installingUpdate;
    /// <summary>
    /// Non-null while the manual update dialog is open; capture and background maintenance defer to
    /// it.
    /// </summary>
    private UpdateWindow? manualUpdateWindow;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? className, string title);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Exactly two arguments with `--apply-update` first: the process only runs the update
        // runner and exits with its code, without taking the mutex or showing UI.
        if (e.Args.Length == 2 && e.Args[0] == "--apply-update")
        {
            Environment.Exit(UpdateRunner.Run(UpdateProduct.Customer, e.Args[1]));
            return;
        }
        base.OnStartup(e);
        // The `Local\` name scopes the mutex to the user's session; first is false when another
        // instance already owns it.
        instance = new Mutex(true, @"Local\ZALDEREN.ScreenTranslator.User", out var first);
        if (!first)
        {
            // A second instance brings the first forward by its window title and then exits, so
            // this title must match the main window's.
            var window = FindWindow(null, "ZALDEREN Screen Translator");
            if (window != nint.Zero) { ShowWindow(window, 9); SetForegroundWindow(window); }
            Shutdown();
            return;
        }
        Preferences = SettingsStore.Load();
        try
        {
            // Failing to build the client is fatal: the message is shown and the app shuts down.
            Api = new ApiClient(SettingsStore.Service(Preferences));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ZALDEREN Screen Translator");
            Shutdown();
            return;
        }
        hotkey = new HotkeyService();
        // Presses are ignored while the main window is editing the shortcut, so trying a new key
        // there does not start a capture.
        hotkey.Pressed += () => { if (main?.EditingShortcut != true) BeginCapture(); };

        main = new MainWindow();
        MainWindow = main;
        // A registration failure does not stop startup; registeredShortcut stays null and the user
        // is told to pick another shortcut.
        try { hotkey.Register(Preferences.Shortcut); registeredShortcut = Preferences.Shortcut; }
        catch (Exception ex) { main.SetMessage(ex.Message + " Change the shortcut in Preferences."); }

        var menu = new Forms.ContextMenuStrip();
        // Menu callbacks come from WinForms, so Dispatcher.Invoke runs each one on the WPF thread.
        menu.Items.Add("Translate selected area", null, (_, _) => Dispatcher.Invoke(BeginCapture));
        menu.Items.Add("Open Screen Translator", null, (_, _) => Dispatcher.Invoke(() => ShowMain()));
        menu.Items.Add("Account & plan", null, (_, _) => Dispatcher.Invoke(() => ShowMain(account: true)));
        menu.Items.Add("Check for updates", null, (_, _) => Dispatcher.Invoke(CheckForUpdates));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(ExitApp));
        tray = new Forms.NotifyIcon
        {
            Text = "ZALDEREN Screen Translator",
            Icon = CreateIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(() => ShowMain());
        // The window stays hidden only when started with `--background` and setup is complete.
        if (!Array.Exists(e.Args, a => a == "--background") || !Preferences.SetupComplete) main.Show();
        InitializeUpdates();
    }

    public void ShowMain(bool account = false)
    {
        main?.Show();
        if (main is not null) { main.WindowState = WindowState.Normal; main.Activate(); if (account) main.OpenAccountPage(); }
    }

    public void ApplyPreferences(Preferences preferences)
    {
        // The new shortcut is registered before saving, so a registration error throws before
        // anything is written; if saving fails, the old shortcut is re-registered and the error
        // rethrown, leaving Preferences unchanged.
        var newService = SettingsStore.Service(preferences);
        if (registeredShortcut != preferences.Shortcut) hotkey!.Register(preferences.Shortcut);
        try
        {
            SettingsStore.Save(preferences);
        }
        catch
        {
            if (registeredShortcut is not null && registeredShortcut != preferences.Shortcut) hotkey!.Register(registeredShortcut);
            throw;
        }
        registeredShortcut = preferences.Shortcut;
        // The old service is read from Preferences before it is replaced, and the client is only
        // rebuilt when the two differ.
        var oldService = SettingsStore.Service(Preferences);
        bool startupChanged = Preferences.LaunchAtLogin != preferences.LaunchAtLogin;
        Preferences = preferences;
        if (oldService != newService) { Api.Dispose(); Api = new ApiClient(newService); }
        if (startupChanged)
        {
            // The Run entry is written only when LaunchAtLogin toggles; it starts the app with
            // `--background`, and DeleteValue with false ignores a missing entry.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            if (preferences.LaunchAtLogin) key.SetValue("ZALDEREN Screen Translator", $"\"{Environment.ProcessPath}\" --background");
            else key.DeleteValue("ZALDEREN Screen Translator", false);
        }
    }

    public async void BeginCapture()
    {
        if (manualUpdateWindow is not null)
        {
            manualUpdateWindow.Activate();
            return;
        }
        // selecting blocks a second capture while one is in progress, including during the account
        // await.
        if (selecting || installingUpdate) return;
        if (!Preferences.SetupComplete)
        {
            ShowMain();
            main?.SetMessage("Choose your target language and shortcut to get started.");
            return;
        }
        if (!Api.SignedIn)
        {
            ShowMain(account: true);
            main?.SetMessage("Create an account for your 30-day trial, or sign in to start translating.");
            return;
        }
        // Set before the first await and cleared in finally on every path, including the early
        // returns.
        selecting = true;
        var mainWasVisible = main?.IsVisible == true;
        try
        {
            var account = await Api.Account();
            main?.PresentAccount(account);
            if (!account.Allowed)
            {
                ShowMain(account: true);
                main?.SetMessage(ZALDEREN.Translator.MainWindow.AccessMessage(account));
                return;
            }
            // The result and main windows are removed before the screenshot; the 180 ms delay
            // gives them time to disappear so they are not captured.
            result?.Close();
            main?.Hide();
            await Task.Delay(180);
            var capture = ScreenCapture.Take();
            var captureWindow = new CaptureWindow(capture, Preferences.Magnifier);
            captureWindow.ShowDialog();
            // A null Selection means the user cancelled; the main window comes back only if it was
            // visible before.
            if (captureWindow.Selection is null) { if (mainWasVisible) ShowMain(); return; }
            result = new ResultWindow();
            result.Show();
            result.Activate();
            result.Translate(Api, captureWindow.Selection, Preferences);
        }
        catch (Exception ex)
        {
            // The account page opens only if the failure left the user signed out;
            // ServiceException messages are shown as they are, and other errors are prefixed.
            ShowMain(account: !Api.SignedIn);
            main?.SetMessage(ex is ServiceException ? ex.Message : "Capture failed: " + ex.Message);
        }
        finally { selecting = false; }
    }

    private void ExitApp()
    {
        result?.Close();
        if (main is not null)
        {
            // Exiting is set before Close so the main window sees the flag while it closes.
            main.Exiting = true;
            main.Close();
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The timer is stopped and the lifetime cancelled before the update service is disposed.
        updateTimer?.Stop();
        updateLifetime.Cancel();
        updates?.Dispose();
        tray?.Dispose();
        hotkey?.Dispose();
        Api?.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }

    private static Icon CreateIcon()
    {
        // Loads the 32×32 image from the Design assembly's icon; the clone outlives the disposed
        // stream and source icon.
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/ZALDEREN.Translator.Design;component/Assets/Translator.ico"))!;
        using var source = resource.Stream;
        using var icon = new Icon(source, 32, 32);
        return (Icon)icon.Clone();
    }

    private void InitializeUpdates()
    {
        // Only installed copies get background updates; otherwise updates stays null and
        // CheckForUpdates shows an install message.
        if (!UpdateProduct.Customer.IsInstalled) return;
        var version = Assembly.GetExecutingAssembly().GetName().Version!;
        // Trimmed to Major.Minor.Build, so the revision plays no part.
        updates = new BackgroundUpdates(UpdateProduct.Customer, new Version(version.Major, version.Minor, version.Build));
        // BeginInvoke moves status text onto the UI thread.
        updates.Changed += text => Dispatcher.BeginInvoke(() => main?.SetUpdateStatus(text));
        updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        updateTimer.Tick += async (_, _) => await MaintainUpdates();
        updateTimer.Start();
        // Runs once straight away instead of waiting for the first 15-second tick.
        _ = MaintainUpdates();
    }

    /// <summary>
    /// Counts the app as busy when a capture is running, a result is visible, the main window owns
    /// windows, or a modal loop is active; a missing main window counts as blocking.
    /// </summary>
    private bool CanInstallUpdate() => UpdateCatalog.CanInstall(updates?.ReadyFile is not null, UpdateProduct.Customer.IsInstalled,
        selecting || result?.IsVisible == true || main?.OwnedWindows.Count > 0 || System.Windows.Interop.ComponentDispatcher.IsThreadModal,
        main?.BlocksAutomaticUpdate ?? true, main?.IsActive ?? false, WindowsIdle.Duration());

    private async Task MaintainUpdates()
    {
        if (updates is null || maintainingUpdate || installingUpdate || manualUpdateWindow is not null || updateLifetime.IsCancellationRequested) return;
        maintainingUpdate = true;
        try
        {
            // Although the timer ticks every 15 seconds, the network check runs at most once an
            // hour.
            if (DateTimeOffset.UtcNow - lastUpdateCheck >= TimeSpan.FromHours(1))
            {
                lastUpdateCheck = DateTimeOffset.UtcNow;
                await updates.CheckAsync(updateLifetime.Token);
            }
            if (DateTimeOffset.UtcNow >= updates.RetryInstallAfter && CanInstallUpdate())
            {
                // Set before awaiting the handoff so captures are refused while it is prepared.
                installingUpdate = true;
                var handoff = await updates.PrepareHandoffAsync(updateLifetime.Token);
                // Conditions are checked again after the await, since the user may have started
                // something meanwhile; if install is no longer allowed, the handoff is not
                // committed and the flags reset in finally.
                if (CanInstallUpdate()) { updates.Commit(handoff); ExitApp(); }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException or Win32Exception or UnauthorizedAccessException)
        {
            main?.SetUpdateStatus("Update postponed. We'll try again when the app is idle.");
        }
        finally { installingUpdate = false; maintainingUpdate = false; }
    }

    public void CheckForUpdates()
    {
        if (manualUpdateWindow is not null) { manualUpdateWindow.Activate(); return; }
        ShowMain();
        if (updates is null)
        {
            MessageBox.Show(main, "Install Screen Translator to enable signed app updates.", "Screen Translator updates",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var version = Assembly.GetExecutingAssembly().GetName().Version!;
        // The manual rule only blocks a result window while it is translating, and tolerates one
        // owned window, because the update window itself is owned by main.
        manualUpdateWindow = new UpdateWindow(updates, version.ToString(3), () => UpdateCatalog.CanInstallManually(
            updates.ReadyFile is not null, UpdateProduct.Customer.IsInstalled,
            selecting || result?.IsTranslating == true || (main?.OwnedWindows.Count ?? 0) > 1, main?.BlocksAutomaticUpdate ?? true)) { Owner = main };
        // A true result means the user chose to install; finally clears the dialog reference and
        // restarts the hourly check interval.
        try { if (manualUpdateWindow.ShowDialog() == true) { installingUpdate = true; ExitApp(); } }
        finally { manualUpdateWindow = null; lastUpdateCheck = DateTimeOffset.UtcNow; }
    }
}
