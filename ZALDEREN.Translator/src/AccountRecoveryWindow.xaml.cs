/*
 * Runs a two-step password recovery dialog: the user first asks for a code for an email, then
 * enters that code with a new password typed twice. Every server call goes through Run, which uses
 * the busy flag to allow one call at a time, disables the buttons and shows any exception message
 * in the status text. RequestCode stores the returned challenge and starts a 60-second resend
 * cooldown, which a one-second timer shows on the resend button. ResetPassword needs that
 * challenge and ends the dialog with a true result, leaving the trimmed email in RecoveredEmail.
 */
using System.Windows;
using System.Windows.Threading;

namespace ZALDEREN.Translator;

public partial class AccountRecoveryWindow : Window
{
    private readonly ApiClient api;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };

    private CodeChallenge? challenge;
    private bool busy;
    private long resendUntil;

    public string RecoveredEmail { get; private set; } = "";

    public AccountRecoveryWindow(ApiClient api, string email = "")
    {
        InitializeComponent();
        // MaxHeight is the work area minus 40 but never below 560, and Height is capped at 760;
        // for example, a 900-pixel work area gives 860 and 760, and a 500-pixel one gives 560 and
        // 560.
        MaxHeight = Math.Max(560, SystemParameters.WorkArea.Height - 40);
        Height = Math.Min(760, MaxHeight);
        this.api = api;
        RecoveryEmail.Text = email;
        timer.Tick += (_, _) => UpdateResend();
        timer.Start();
        // Refusing to close while busy keeps a running call from finishing against a closed
        // window.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        // On close the timer stops, and the typed code, both passwords and the challenge are
        // dropped.
        Closed += (_, _) =>
        {
            timer.Stop();
            RecoveryCode.Clear();
            NewPassword.Clear();
            ConfirmPassword.Clear();
            challenge = null;
        };
    }

    private void UpdateResend()
    {
        // Remaining milliseconds are rounded up to whole seconds, so 59,001 ms shows 60s and 1 ms
        // shows 1s; before any request resendUntil is 0, so the count is 0.
        var seconds = Math.Max(0, (resendUntil - Environment.TickCount64 + 999) / 1000);
        ResendButton.Content = seconds > 0 ? $"Resend in {seconds}s" : "Send another code";
        ResendButton.IsEnabled = !busy && seconds == 0;
    }

    private async Task Run(Func<Task> action)
    {
        // Clicks that arrive while a call is running are ignored, not queued.
        if (busy) return;
        busy = true;
        RequestButton.IsEnabled = ResetButton.IsEnabled = OtherEmailButton.IsEnabled = false;
        UpdateResend();
        try { await action(); }
        catch (Exception exception) { RecoveryStatus.Text = exception.Message; }
        finally
        {
            busy = false;
            RequestButton.IsEnabled = ResetButton.IsEnabled = OtherEmailButton.IsEnabled = true;
            UpdateResend();
        }
    }

    private async void RequestCode(object sender, RoutedEventArgs e) =>
        await Run(async () =>
        {
            var reset = await api.RequestPasswordReset(RecoveryEmail.Text.Trim());
            challenge = reset;
            // The cooldown uses the tick count, so changing the system clock does not shorten it.
            resendUntil = Environment.TickCount64 + 60000;
            RecoveryEmail.IsEnabled = false;
            RequestPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Visible;
            RecoveryCode.Clear();
            RecoveryStatus.Text = reset.Message;
            RecoveryCode.Focus();
        });

    private async void ResetPassword(object sender, RoutedEventArgs e) =>
        await Run(async () =>
        {
            if (challenge == null) throw new InvalidOperationException("Request a reset code first.");
            // These checks run before any network call, and their messages reach RecoveryStatus
            // through Run's catch.
            if (NewPassword.Password.Length < 10) throw new InvalidOperationException("Use a password of at least 10 characters.");
            if (NewPassword.Password != ConfirmPassword.Password)
                throw new InvalidOperationException("The new passwords do not match.");
            await api.ResetPassword(challenge.ChallengeId, RecoveryCode.Text, NewPassword.Password, ConfirmPassword.Password);
            RecoveredEmail = RecoveryEmail.Text.Trim();
            NewPassword.Clear();
            ConfirmPassword.Clear();
            RecoveryCode.Clear();
            // Busy is cleared before DialogResult is set, because setting it closes the window and
            // the Closing handler would cancel that close while busy is true.
            busy = false;
            DialogResult = true;
        });

    /// <summary>
    /// Returns to the first step and discards the challenge, so a code for the previous email can't
    /// be submitted.
    /// </summary>
    private void ChangeEmail(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        challenge = null;
        RecoveryCode.Clear();
        NewPassword.Clear();
        ConfirmPassword.Clear();
        ResetPanel.Visibility = Visibility.Collapsed;
        RequestPanel.Visibility = Visibility.Visible;
        RecoveryEmail.IsEnabled = true;
        RecoveryStatus.Text = "";
        RecoveryEmail.Focus();
    }

    private void Cancel(object sender, RoutedEventArgs e) { if (!busy) Close(); }
}
