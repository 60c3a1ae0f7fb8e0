/*
 * Hosts the app's main settings and account window, which moves between setup, translate, settings
 * and account pages, all held as panels in one window. Button handlers read and write the shared
 * `App` controller's preferences and call its API client. The results are cached in `account` and
 * `verification`. `UpdateAccount` and `UpdateVerificationButtons` then redraw the account view
 * from those two fields. Three flags stop overlapping account, recovery and billing actions.
 * `BlocksAutomaticUpdate` reports whether that work is in progress, or whether the user has
 * unsaved or partly typed input.
 */
namespace ZALDEREN.Translator;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public partial class MainWindow : Window
{
 private App Controller => (App)Application.Current;
 public bool Exiting { get; set; }
 /// <summary>
 /// True while keyboard focus is in either of the two shortcut boxes, the one on the setup page or
 /// the one on the settings page.
 /// </summary>
 public bool EditingShortcut => Keyboard.FocusedElement == SetupShortcut || Keyboard.FocusedElement == ShortcutBox;
 public bool BlocksAutomaticUpdate
 {
  get
  {
   var preferences = Controller.Preferences;
   return accountActionRunning || recoveryOpen || billingActionRunning || VerificationCodeBox.Text.Length > 0 || !preferences.SetupComplete || EditingShortcut || PasswordBox.Password.Length > 0 ||
    TargetLanguage.SelectedValue as string != preferences.TargetLanguage || ShortcutBox.Text != preferences.Shortcut || ModelBox.SelectedItem as string != preferences.Model ||
    MagnifierCheck.IsChecked != preferences.Magnifier || AutoCopyCheck.IsChecked != preferences.CopyAutomatically || StartupCheck.IsChecked != preferences.LaunchAtLogin ||
    ServiceAddress.Text.TrimEnd('/') != SettingsStore.Service(preferences).AbsoluteUri.TrimEnd('/');
  }
 }
 public void SetUpdateStatus(string text) => UpdateStatusText.Text = text;
 private void CheckForUpdates(object sender, RoutedEventArgs e) => Controller.CheckForUpdates();
 Account? account;
 CodeChallenge? verification;
 /// <summary>
 /// Ticks once a second only to refresh the resend countdown label.
 /// </summary>
 readonly System.Windows.Threading.DispatcherTimer verificationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
 bool accountActionRunning, recoveryOpen, billingActionRunning;
 /// <summary>
 /// Environment.TickCount64 deadline in milliseconds; 0 means no cooldown.
 /// </summary>
 long resendUntil;
 public MainWindow()
 {
  InitializeComponent();
  SetupLanguage.ItemsSource = TargetLanguage.ItemsSource = ZALDEREN.Translator.Language.All; LoadPreferences();
  UpdateAccount(); Navigate(Controller.Preferences.SetupComplete ? AccountPage : SetupPage);
  // Closing is cancelled and the window hidden unless Exiting was set first, so the same instance
  // is shown again later.
  Closing += (_, e) => { if (!Exiting) { e.Cancel = true; Hide(); } };
  Loaded += async (_, _) => { if (Controller.Api.SignedIn) await Refresh(); };
  // The timer only stops on Closed, which is reached only when Exiting allowed the close.
  verificationTimer.Tick += (_, _) => UpdateVerificationButtons(); verificationTimer.Start(); Closed += (_, _) => verificationTimer.Stop();
 }
 void LoadPreferences()
 {
  var preferences = Controller.Preferences; SetupLanguage.SelectedValue = TargetLanguage.SelectedValue = preferences.TargetLanguage; SetupShortcut.Text = ShortcutBox.Text = preferences.Shortcut;
  // Until LoadModels fetches the real list, the box offers only the saved model.
  ModelBox.ItemsSource = new[] { preferences.Model }; ModelBox.SelectedItem = preferences.Model;
  MagnifierCheck.IsChecked = preferences.Magnifier; AutoCopyCheck.IsChecked = preferences.CopyAutomatically; StartupCheck.IsChecked = preferences.LaunchAtLogin;
  ServiceAddress.Text = SettingsStore.Service(preferences).AbsoluteUri.TrimEnd('/');
  // First throws if the saved language code is missing from Language.All. Shortcut "Ctrl+Shift+T"
  // is shown as "Ctrl + Shift + T".
  HeroLanguage.Text = ZALDEREN.Translator.Language.All.First(l => l.Code == preferences.TargetLanguage).Name; HeroShortcut.Text = preferences.Shortcut.Replace("+", " + ");
  CaptureOptionsSummary.Text = (preferences.Magnifier ? "Magnifier on" : "Magnifier off") + " · " + (preferences.CopyAutomatically ? "Auto-copy on" : "Copy manually");
 }
 public void SetMessage(string text) => Message.Text = text;
 public void PresentAccount(Account value) { account = value; UpdateAccount(); }
 /// <summary>
 /// Any status not listed, including "trial", falls through to the trial-ended text.
 /// </summary>
 public static string AccessMessage(Account value) => value.Status switch
 {
  "verification_required" => "Verify your email in Account before translating.",
  "trial_used" => "This computer has already used its free trial. Sign in to the original account or subscribe for $5/month.",
  "trial_other_device" => "Your trial is linked to another computer. Use that computer or subscribe for $5/month.",
  "update_required" => "Update Screen Translator before translating on this computer.",
  "suspended" => "Your account needs a billing review. Open Account for help.",
  _ => "Your 30-day trial has ended. Subscribe for $5/month to keep translating."
 };
 void Navigate(StackPanel page)
 {
  // Exactly one of the four pages stays visible; the setup page highlights the Translate nav
  // button too.
  foreach (StackPanel item in new[] { SetupPage, TranslatePage, SettingsPage, AccountPage }) item.Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
  foreach (var (button, active) in new[] { (TranslateNav, page == TranslatePage || page == SetupPage), (SettingsNav, page == SettingsPage), (AccountNav, page == AccountPage) })
  {
   button.Background = active ? new SolidColorBrush(Color.FromRgb(236, 239, 255)) : Brushes.Transparent;
   button.Foreground = new SolidColorBrush(active ? Color.FromRgb(83, 99, 213) : Color.FromRgb(131, 142, 164));
  }
  PageEyebrow.Text = page == SettingsPage ? "YOUR PREFERENCES" : page == AccountPage ? "YOUR ACCOUNT" : "YOUR WORKSPACE";
  SavePreferencesButton.Visibility = page == SettingsPage ? Visibility.Visible : Visibility.Collapsed;
 }
 /// <summary>
 /// Unfinished setup goes to setup; otherwise a null or disallowed account lands on the account
 /// page.
 /// </summary>
 void ShowTranslate(object? sender, RoutedEventArgs e) => Navigate(Controller.Preferences.SetupComplete ? (account?.Allowed == true ? TranslatePage : AccountPage) : SetupPage);
 /// <summary>
 /// Reloading first discards unsaved edits left from an earlier visit; the model list loads in the
 /// background.
 /// </summary>
 void ShowSettings(object? sender, RoutedEventArgs e) { LoadPreferences(); Navigate(SettingsPage); _ = LoadModels(); }
 void ShowAccount(object? sender, RoutedEventArgs e) => OpenAccountPage();
 public void OpenAccountPage() { Navigate(AccountPage); _ = Refresh(); }
 void Capture(object? sender, RoutedEventArgs e) => Controller.BeginCapture();
 void RecordShortcut(object sender, KeyEventArgs e)
 {
  // Plain Tab and Shift+Tab pass through so focus can still leave the box.
  if (e.Key == Key.Tab && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift)) return;
  // Every other key is marked handled so it never types into the box.
  if (e.Key == Key.Escape) return; e.Handled = true;
  var key = e.Key == Key.System ? e.SystemKey : e.Key;
  // A bare modifier press is ignored, waiting for the real key.
  if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) return;
  var modifiers = Keyboard.Modifiers;
  // Modifiers are always written in Ctrl, Alt, Shift order, e.g. Shift+Ctrl+K becomes
  // "Ctrl+Shift+K".
  var text = ((modifiers & ModifierKeys.Control) != 0 ? "Ctrl+" : "") + ((modifiers & ModifierKeys.Alt) != 0 ? "Alt+" : "") + ((modifiers & ModifierKeys.Shift) != 0 ? "Shift+" : "") + key;
  // Any combination holding the Windows key is rejected; an accepted one is replaced by the
  // parser's normalized form.
  if ((modifiers & ModifierKeys.Windows) == 0 && Shortcut.TryParse(text, out _, out _, out var normalized)) ((TextBox)sender).Text = normalized;
  else SetMessage("Use Ctrl or Alt plus a letter, number, or F1–F11. You can include Shift.");
 }
 void FinishSetup(object sender, RoutedEventArgs e)
 {
  try
  {
   // Builds new preferences from the setup page while carrying over the current model and service
   // URL; the magnifier is forced on and other options are left unset.
   var current = Controller.Preferences; Controller.ApplyPreferences(new Preferences { SetupComplete = true, TargetLanguage = (string?)SetupLanguage.SelectedValue ?? "en", Shortcut = SetupShortcut.Text, Model = current.Model, Magnifier = true, ServiceUrl = current.ServiceUrl });
   LoadPreferences(); Navigate(AccountPage); SetMessage("Preferences saved. Create an account to begin your 30-day trial, or sign in.");
  }
  catch (Exception ex) { SetMessage(ex.Message); }
 }
 void SaveSettings(object sender, RoutedEventArgs e)
 {
  // ValidateService throws on a bad address before anything is applied. The cached account is
  // dropped and refetched because the service may have changed.
  try { Controller.ApplyPreferences(new Preferences { SetupComplete = true, TargetLanguage = (string?)TargetLanguage.SelectedValue ?? "en", Shortcut = ShortcutBox.Text, Model = (string?)ModelBox.SelectedItem ?? Controller.Preferences.Model, Magnifier = MagnifierCheck.IsChecked == true, CopyAutomatically = AutoCopyCheck.IsChecked == true, LaunchAtLogin = StartupCheck.IsChecked == true, ServiceUrl = SettingsStore.ValidateService(ServiceAddress.Text).AbsoluteUri.TrimEnd('/') }); account = null; LoadPreferences(); SetMessage("Preferences saved. Your shortcut is ready."); _ = Refresh(); }
  catch (Exception ex) { SetMessage(ex.Message); }
 }
 async void Register(object sender, RoutedEventArgs e) => await Authenticate(true);
 async void Login(object sender, RoutedEventArgs e) => await Authenticate(false);
 /// <summary>
 /// Shared by register and login. It returns at once while another account action or the recovery
 /// dialog is open.
 /// </summary>
 async Task Authenticate(bool register)
 {
  if (accountActionRunning || recoveryOpen) return; accountActionRunning = true; RegisterButton.IsEnabled = LoginButton.IsEnabled = false;
  // A 60-second resend cooldown starts only when sign-in produced a verification challenge. The
  // password box is cleared on success.
  try { account = await Controller.Api.SignIn(EmailBox.Text.Trim(), PasswordBox.Password, register); verification = Controller.Api.VerificationChallenge; resendUntil = verification is null ? 0 : Environment.TickCount64 + 60_000; VerificationCodeBox.Clear(); PasswordBox.Clear(); UpdateAccount(); await LoadModels(); SetMessage(!account.Allowed ? AccessMessage(account) : register ? "Your 30-day trial is active. Select an area to start translating.": "Signed in. Your shortcut is ready."); if (verification is not null) VerificationStatus.Text = verification.Message; Navigate(account.Allowed ? TranslatePage : AccountPage); }
  catch (Exception ex) { SetMessage(ex.Message); }
  finally { accountActionRunning = false; RegisterButton.IsEnabled = LoginButton.IsEnabled = true; UpdateVerificationButtons(); }
 }
 async Task LoadModels()
 {
  if (!Controller.Api.SignedIn) return;
  try
  {
   var loaded = await Controller.Api.Models();
   ModelBox.ItemsSource = loaded.Models;
   // If the server no longer offers the saved model, its default model is saved in its place.
   if (!loaded.Models.Contains(Controller.Preferences.Model)) { Controller.Preferences.Model = loaded.DefaultModel; Controller.ApplyPreferences(Controller.Preferences); }
   // Status reads "Account action needed" whenever the account is null or not allowed, regardless
   // of server configuration.
   ModelBox.SelectedItem = Controller.Preferences.Model; ServiceStatus.Text = account?.Allowed == true ? loaded.TranslationConfigured ? "Account active" : "Service connection pending" : "Account action needed";
   if (!loaded.TranslationConfigured) SetMessage("Your account is ready. The app owner still needs to connect OpenAI on the server.");
  }
  catch (Exception ex) { SetMessage(ex.Message); }
 }
 async Task Refresh()
 {
  if (!Controller.Api.SignedIn) { account = null; UpdateAccount(); return; }
  // SignedIn is checked again after the await so a sign-out during the request does not restore
  // the old account.
  try { var latest = await Controller.Api.Account(); if (!Controller.Api.SignedIn) return; account = latest; UpdateAccount(); await LoadModels(); }
  catch (Exception ex) { if (!Controller.Api.SignedIn) { account = null; UpdateAccount(); } SetMessage(ex.Message); }
 }
 void UpdateAccount()
 {
  AuthCard.Visibility = account == null ? Visibility.Visible : Visibility.Collapsed; AccountCard.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
  // The billing button hides only for an unverified account that cannot manage billing.
  VerificationPanel.Visibility = account?.Status == "verification_required" ? Visibility.Visible : Visibility.Collapsed; BillingButton.Visibility = account?.Status == "verification_required" && !account.CanManageBilling ? Visibility.Collapsed : Visibility.Visible;
  if (account == null) { SidebarPlan.Text = "Sign in to translate"; SidebarPlanDetail.Text = "One trial per computer · $5 / month after"; ServiceStatus.Text = "Account required"; return; }
  // Days left, never negative. TrialEndsAt is in Unix milliseconds.
  AccountEmail.Text = account.Email; var remaining = Math.Max(0, (DateTimeOffset.FromUnixTimeMilliseconds(account.TrialEndsAt) - DateTimeOffset.UtcNow).TotalDays);
  // Paid statuses show PaidUntil; all others show the trial end.
  var accessUntil = DateTimeOffset.FromUnixTimeMilliseconds(account.Status is "subscribed" or "complimentary" ? account.PaidUntil : account.TrialEndsAt).ToLocalTime();
  // Ceiling rounds partial days up, e.g. 12.3 days remaining shows "13 days left".
  PlanTitle.Text = account.Status switch { "verification_required" => "Verify your email.", "trial_used" => "This computer has had its trial.", "trial_other_device" => "Your trial has a home.", "update_required" => "A quick update is needed.", "trial" => $"{Math.Ceiling(remaining):0} days left in your trial", "subscribed" => "You’re all set.", "complimentary" => "Our treat.", "suspended" => "Account needs review", _ => "Let’s keep the clarity." };
  PlanDetail.Text = account.Status == "verification_required" ? account.TrialUnavailable ? "This computer has already used its free trial. Verify your email, then subscribe for $5/month or sign in to the original account." : $"Verify this email before translating. Your account trial ends {accessUntil:f}. A different email cannot restart this computer’s trial." : account.Status is "trial_used" or "trial_other_device" or "update_required" ? AccessMessage(account) : account.Status is "subscribed" or "complimentary" ? $"Current access through {accessUntil:f}" : $"Trial ends {accessUntil:f}. One free trial per computer. Then $5/month.";
  // Progress is days used out of 30, e.g. 12.3 remaining gives 17.7.
  TrialProgress.Value = Math.Clamp(30 - remaining, 0, 30); TrialProgress.Visibility = account.Status == "trial" ? Visibility.Visible : Visibility.Collapsed;
  // The is-pattern binds first: this is CanManageBilling and a status among the four listed.
  var changeBilling = account.CanManageBilling && account.Status is "verification_required" or "suspended" or "complimentary" or "trial";
  // The button is disabled for those four statuses when billing cannot be managed, so an unmanaged
  // trial shows a greyed "Your free trial is active".
  BillingButton.Content = changeBilling ? "Manage billing" : account.Status == "subscribed" ? "Manage subscription" : account.Status == "trial" ? "Your free trial is active" : "Continue for $5 / month"; BillingButton.IsEnabled = changeBilling || account.Status is not ("trial" or "suspended" or "complimentary" or "verification_required");
  SidebarPlan.Text = account.Status == "verification_required" ? account.TrialUnavailable ? "Trial used · verify your email" : "Trial started · verify your email" : account.Status == "trial" ? $"{Math.Ceiling(remaining):0} days left in your trial" : account.Status == "subscribed" ? "Your plan is active" : account.Status == "trial_other_device" ? "Trial linked to another computer" : "Trial unavailable";
  SidebarPlanDetail.Text = account.Status == "subscribed" ? "$5 / month" : account.Status == "verification_required" && !account.TrialUnavailable ? $"Account trial ends {accessUntil:d}" : "One trial per computer · $5 / month after";
  ServiceStatus.Text = account.Allowed ? "Account active" : "Account action needed";
  UpdateVerificationButtons();
 }
 void UpdateVerificationButtons()
 {
  // Rounds the remaining milliseconds up to whole seconds: 1500 ms gives 2, 1 ms gives 1, 0 or
  // past gives 0.
  var seconds = Math.Max(0, (resendUntil - Environment.TickCount64 + 999) / 1000);
  ResendVerificationButton.Content = seconds > 0 ? $"Resend in {seconds}s" : verification is null ? "Send a verification code" : "Send another code";
  // Verify stays disabled until a challenge exists.
  ResendVerificationButton.IsEnabled = !accountActionRunning && seconds == 0; VerifyEmailButton.IsEnabled = !accountActionRunning && verification is not null;
 }
 async void ResendVerification(object sender, RoutedEventArgs e)
 {
  // Uses the same flag as sign-in, so resend, verify and sign-in cannot overlap.
  if (accountActionRunning) return; accountActionRunning = true; UpdateVerificationButtons();
  // The cooldown restarts only after the request succeeds.
  try { verification = await Controller.Api.RequestVerification(); resendUntil = Environment.TickCount64 + 60_000; VerificationCodeBox.Clear(); VerificationStatus.Text = verification.Message; VerificationCodeBox.Focus(); }
  catch (Exception ex) { VerificationStatus.Text = ex.Message; }
  finally { accountActionRunning = false; UpdateVerificationButtons(); }
 }
 async void VerifyEmail(object sender, RoutedEventArgs e)
 {
  if (accountActionRunning || verification is null) return; accountActionRunning = true; UpdateVerificationButtons();
  // Clearing verification after success hides Verify again; the page choice follows the refreshed
  // account.
  try { account = await Controller.Api.VerifyEmail(verification.ChallengeId, VerificationCodeBox.Text); VerificationCodeBox.Clear(); verification = null; UpdateAccount(); await LoadModels(); SetMessage("Email verified. Your shortcut is ready."); Navigate(account.Allowed ? TranslatePage : AccountPage); }
  catch (Exception ex) { VerificationStatus.Text = ex.Message; }
  finally { accountActionRunning = false; UpdateVerificationButtons(); }
 }
 void RecoverPassword(object sender, RoutedEventArgs e)
 {
  // The recovery dialog is modal, and recoveryOpen blocks sign-in and sign-out while it is up.
  if (recoveryOpen || accountActionRunning) return;
  recoveryOpen = true;
  try
  {
   // Pre-fills the known account email, or else whatever is typed in the email box.
   var dialog = new AccountRecoveryWindow(Controller.Api, account?.Email ?? EmailBox.Text.Trim()) { Owner = this };
   if (dialog.ShowDialog() == true)
   {
    // After a password change the cached session state is dropped and the recovered email is left
    // ready for sign-in.
    account = null; verification = null; EmailBox.Text = dialog.RecoveredEmail; PasswordBox.Clear(); UpdateAccount(); Navigate(AccountPage);
    SetMessage("Password changed. Sign in with your new password. Your previous sign-ins have been signed out."); PasswordBox.Focus();
   }
  }
  finally { recoveryOpen = false; }
 }
 async void RefreshAccount(object sender, RoutedEventArgs e) => await Refresh();
 void MinimizeWindow(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
 void MaximizeWindow(object sender, RoutedEventArgs e) { if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this); else SystemCommands.MaximizeWindow(this); }
 void CloseWindow(object sender, RoutedEventArgs e) => Close();
 async void SignOut(object sender, RoutedEventArgs e)
 {
  if (accountActionRunning || recoveryOpen) return;
  try
  {
   // Local state is cleared only after the server sign-out succeeds; on failure the account stays
   // shown.
   await Controller.Api.SignOut(); account = null; verification = null; VerificationCodeBox.Clear(); UpdateAccount();
   SetMessage("Signed out on this device.");
  }
  catch (Exception ex) { SetMessage(ex.Message); }
 }
 async void OpenBilling(object sender, RoutedEventArgs e)
 {
  if (billingActionRunning) return; billingActionRunning = true; BillingButton.IsEnabled = false;
  try
  {
   // Requests the manage-billing flow for subscribers, or for accounts that may manage billing in
   // the four listed statuses. Other accounts request checkout.
   var response = await Controller.Api.Billing(account?.Status == "subscribed" || account?.CanManageBilling == true && account.Status is "verification_required" or "suspended" or "complimentary" or "trial");
   var uri = new Uri(response.Url);
   // Only an https address on one of the two expected billing hosts is opened; anything else
   // becomes an error message.
   if (uri.Scheme != Uri.UriSchemeHttps || (uri.Host != "checkout.stripe.com" && uri.Host != "billing.stripe.com"))
    throw new InvalidOperationException("The billing service returned an unexpected address.");
   // Shell execute opens the address in the default browser.
   Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
  }
  catch (Exception ex) { SetMessage(ex.Message); }
  finally { billingActionRunning = false; UpdateAccount(); }
 }
}
