/*
 * Runs an update dialog in front of a background update service: check, show the result, then
 * prepare the install. Loading the window starts Check, which awaits the service and chooses the
 * ready, current or failure view from its LastCheck, Available and ReadyFile. The state field
 * records which view is showing and decides what the primary button does. While an install is
 * being prepared the window refuses to close until preparation fails or commits, and closing
 * cancels lifetime so pending service work stops.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZALDEREN.Translator.Updates;

namespace ZALDEREN.Translator.Design;

public partial class UpdateWindow:Window
{
readonly BackgroundUpdates updates;
readonly Func<bool> canClose;
readonly CancellationTokenSource lifetime=new();
readonly string version;
/// <summary>
/// The preparing flag blocks repeat clicks and closing, closed stops UI writes after the window is
/// gone, and committed lets the final Close through the Closing guard.
/// </summary>
bool preparing,closed,committed;
UpdateCheckResult state;
public UpdateWindow(BackgroundUpdates updates,string currentVersion,Func<bool> canClose)
{
 InitializeComponent();this.updates=updates;version=currentVersion;this.canClose=canClose;
 // For a 400-high work area, MaxHeight is max(400, 360) = 400 and Height is min(480, 400) = 400.
 MaxHeight=Math.Max(400,SystemParameters.WorkArea.Height-40);Height=Math.Min(480,MaxHeight);
 updates.Changed+=Report;
 Loaded+=async(_,_)=>await Check();
 Closing+=(_,e)=>{if(preparing&&!committed)e.Cancel=true;};
 // Unsubscribing stops the service from calling back into a closed window.
 Closed+=(_,_)=>{closed=true;lifetime.Cancel();updates.Changed-=Report;};
 Description.Text = $"You have version {version}. Looking for the latest signed release.";
}
/// <summary>
/// Changed can be raised off the UI thread, so the update is queued on the dispatcher, and it is
/// dropped if it runs after the window has closed.
/// </summary>
void Report(string message)=>Dispatcher.BeginInvoke(()=>{if(!closed)ProgressText.Text=message;});
async Task Check()
{
 state=UpdateCheckResult.Checking;Heading.Text="Checking for updates.";Description.Text=$"You have version {version}. Looking for the latest signed release.";
 // If the service is already mid-check, its current status is shown instead of the generic
 // connecting message.
 Progress.Visibility=Visibility.Visible;PrimaryButton.Visibility=Visibility.Collapsed;SecondaryButton.Content="Cancel";SecondaryButton.Visibility=Visibility.Visible;ProgressText.Text=updates.LastCheck==UpdateCheckResult.Checking?updates.Status:"Connecting to the update service…";
 try{
  await updates.CheckAsync(lifetime.Token,true);
  // The window may have closed during the await, and its controls must not be touched after that.
  if(closed)return;
  // The ready view needs a result of Available plus both a version and a ready file; Available
  // without a file falls through to the failure view with the service status.
  if(updates.LastCheck==UpdateCheckResult.Available&&updates.Available is not null&&updates.ReadyFile is not null)PresentReady(updates.Available.Version);
  else if(updates.LastCheck==UpdateCheckResult.UpToDate)PresentCurrent(version);else PresentFailure(updates.Status);
 }catch(OperationCanceledException){}catch(Exception fault) when(fault is IOException or InvalidOperationException or UnauthorizedAccessException){if(!closed)PresentFailure("We couldn't reach the update service. Please try again.");}
}
public void PresentReady(string availableVersion)
{
 state=UpdateCheckResult.Available;Heading.Text="A new update is available.";
 Description.Text=$"Version {availableVersion} is ready. You're using {version}.\n\nChoose Update and restart to close the app, install the update, and reopen it. Your account and preferences will be kept.";
 Progress.Visibility=Visibility.Collapsed;ProgressText.Text="Download complete · Signature verified";PrimaryButton.Content="Update and restart  →";PrimaryButton.Visibility=Visibility.Visible;SecondaryButton.Content="Later";
}
public void PresentCurrent(string currentVersion)
{
 state=UpdateCheckResult.UpToDate;Heading.Text="You're up to date.";Description.Text=$"Version {currentVersion} is the latest release. Automatic background updates are on.";
 Progress.Visibility=Visibility.Collapsed;ProgressText.Text="Checked the signed release catalog.";PrimaryButton.Content="Done";PrimaryButton.Visibility=Visibility.Visible;SecondaryButton.Visibility=Visibility.Collapsed;
}
public void PresentFailure(string detail)
{
 state=UpdateCheckResult.Error;Heading.Text="We couldn't check for updates.";Description.Text=detail;
 Progress.Visibility=Visibility.Collapsed;ProgressText.Text="Your current version is ready to use.";PrimaryButton.Content="Try again";PrimaryButton.Visibility=Visibility.Visible;SecondaryButton.Content="Close";SecondaryButton.Visibility=Visibility.Visible;
}
async void Primary(object sender,RoutedEventArgs e)
{
 if(state==UpdateCheckResult.Checking)return;
 // Every state other than Available reruns the check.
 if(state!=UpdateCheckResult.Available){await Check();return;}
 if(preparing)return;
 // The caller's canClose decides whether the app may close now; when it returns false nothing is
 // changed.
 if(!canClose()){MessageBox.Show(this,"Finish or cancel your current translation before updating.","Update Screen Translator",MessageBoxButton.OK,MessageBoxImage.Information);return;}
 preparing=true;
 // The caption dismiss button is disabled as well, so no control can start a close mid-prepare.
 PrimaryButton.IsEnabled=SecondaryButton.IsEnabled=DismissCaption.IsEnabled=false;
 Heading.Text="Preparing your update.";
 Description.Text="The app will close briefly while the new version starts. Your account and preferences will be kept.";
 Progress.Visibility=Visibility.Visible;
 ProgressText.Text="Verifying the update · Changes apply after this window closes";
 bool prepared=false;
 // Any fault counts as a failed prepare, the helper's 45-second deadline included; the window's own
 // cancellation only happens after it has closed, and the next line returns then.
 try{prepared=await updates.PrepareInstallAsync(lifetime.Token);}
 catch(Exception){prepared=false;}
 if(closed)return;
 preparing=false;
 // The buttons disabled above are enabled again, so Try again and Close can be clicked.
 if(!prepared){PrimaryButton.IsEnabled=SecondaryButton.IsEnabled=DismissCaption.IsEnabled=true;PresentFailure("The update could not be prepared. Your app was not changed.");return;}
 // committed is set before Close so the Closing handler does not cancel it; DialogResult true
 // reports the prepared update to whoever showed the dialog.
 committed=true;DialogResult=true;Close();
}
/// <summary>
/// Ignored while preparing, matching the Closing guard.
/// </summary>
void Dismiss(object sender,RoutedEventArgs e){if(!preparing)Close();}
}
