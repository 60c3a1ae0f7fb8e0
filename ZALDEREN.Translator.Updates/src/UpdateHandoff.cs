/*
 * Keeps a per-user app updated in the background. CheckAsync reads the signed release feed, then
 * downloads and verifies the matching MSI into a cache folder and marks it ready.
 * PrepareHandoffAsync checks the package again and copies the running app into a fresh runner
 * folder. It then writes a JSON ticket and starts that copy with --apply-update, waiting until a
 * .ready file appears beside the ticket. Commit then drops a .commit file there. backoff.json in
 * the cache carries the earliest retry time across restarts, and MsiIdentity checks package
 * identity and runs the silent install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZALDEREN.Translator.Updates;

/// <summary>
/// Ticket contents handed to the helper: ParentStarted is the parent's start time as UTC ticks next
/// to its id, CreatedAt is Unix milliseconds at writing, and Envelope is the feed text from the
/// last successful check.
/// </summary>
public sealed record UpdateHandoff(string Product, int ParentId, long ParentStarted, long CreatedAt, string Envelope, bool ShowAfterUpdate = false);

public sealed class BackgroundUpdates : IDisposable
{
    public TimeSpan DownloadTimeout { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan DownloadStallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// gate lets only one CheckAsync run at a time; envelope keeps the feed body of the check that
    /// produced the ready file, so PrepareHandoffAsync can verify it again and pass it on.
    /// </summary>
    private readonly HttpClient http; private readonly UpdateProduct product; private readonly Version current; private readonly UpdateSigning signing = UpdateSigning.Load(); private readonly SemaphoreSlim gate = new(1, 1); private string? envelope;
    public string DirectoryPath { get; }
    public string Status { get; private set; } = "Updates install automatically when the app is idle.";
    public UpdateRelease? Available { get; private set; }
    public string? ReadyFile { get; private set; }
    public UpdateCheckResult? LastCheck { get; private set; }
    public event Action<string>? Changed;
    /// <summary>
    /// Set one hour ahead whenever a handoff is prepared and saved to backoff.json; the constructor
    /// reads it back.
    /// </summary>
    public DateTimeOffset RetryInstallAfter { get; private set; }
    public BackgroundUpdates(UpdateProduct product, Version current, HttpClient? http = null)
        : this(product, current, http, null) { }
    public BackgroundUpdates(UpdateProduct product, Version current, HttpClient? http, string? cacheDirectory)
    {
        this.product = product;this.current=current;DirectoryPath=cacheDirectory??Path.Combine(product.Profile,"Updates");
        // Redirects are not followed, so a 3xx answer fails the request; the ten-minute client
        // timeout sits above the five-minute download deadline.
        this.http=http??new HttpClient(new HttpClientHandler(){AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};
        try
        {
            string backoff=Path.Combine(DirectoryPath,"backoff.json");
            UpdateCatalog.Inside(DirectoryPath,backoff);
            // The stored value is Unix milliseconds; a file of 100 bytes or more or one that
            // doesn't parse is ignored, and the value is capped at one hour from now, so a time
            // two days ahead becomes now plus one hour; if the cache can't be read, installs wait
            // an hour.
            if(File.Exists(backoff)&&new FileInfo(backoff).Length<100&&
               long.TryParse(File.ReadAllText(backoff),out long until))
                RetryInstallAfter=DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(until,DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()));
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {RetryInstallAfter=DateTimeOffset.UtcNow.AddHours(1);}
    }
    /// <summary>
    /// Status is updated before Changed fires, so handlers see the new text on the calling thread.
    /// </summary>
    void Report(string text) { Status=text; Changed?.Invoke(text); }

    /// <summary>
    /// Runs the release check, publisher check and MSI identity check in that order on the thread
    /// pool; the token only keeps the work from starting, and the first failure throws out of the
    /// await.
    /// </summary>
    async Task VerifyAsync(string file, UpdateRelease release, CancellationToken ct)
    => await Task.Run(() => { UpdateCatalog.VerifyFile(file, release); WindowsPublisher.Verify(file, signing.Publisher); MsiIdentity.Verify(file,product,release.Version); },ct);
    public async Task CheckAsync(CancellationToken ct, bool manual = false)
    {
        // The finally below releases the gate on every path, cancellation included.
        await gate.WaitAsync(ct);
        // Kept so a caller's cancellation restores the earlier result instead of leaving Checking
        // behind.
        UpdateCheckResult? previous=LastCheck;
        try
        {
            LastCheck=UpdateCheckResult.Checking;Report(manual?"Checking for updates…":"Checking for updates in the background…");
            PruneCache();
            string body=await http.GetStringAsync(product.Feed,ct);
            UpdateRelease? release=UpdateCatalog.Verify(body,signing.PublicKey,product,current);
            // When the feed yields no release, any earlier ready file is forgotten so a handoff
            // can't start from it.
            if(release==null){Available=null;ReadyFile=null;LastCheck=UpdateCheckResult.UpToDate;Report("You're up to date.");return;}
            Directory.CreateDirectory(DirectoryPath);
            string file=Path.Combine(DirectoryPath,product.AssetName(release.Version));UpdateCatalog.Inside(DirectoryPath,file);UpdateCatalog.RejectLinks(file);
            bool reused=false;
            // A cached file with the asset name is reused only if it verifies;
            // InvalidDataException leads to a fresh download, while other failures end the check.
            if(File.Exists(file))
                try{Report("Verifying the downloaded update…");await VerifyAsync(file,release,ct);reused=true;}catch(InvalidDataException){}
            if(!reused)
            {
                // Downloads go to a uniquely named temporary file, so the asset name only receives
                // a file that passed verification here.
                string temporary=Path.Combine(DirectoryPath,"download-"+Guid.NewGuid().ToString("N")+".tmp");
                try
                {
                    Report($"Downloading version {release.Version}…");
                    using(CancellationTokenSource whole=CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Whole-download deadline, five minutes by default; it also covers waiting
                        // for the response headers.
                        whole.CancelAfter(DownloadTimeout);
                        using HttpResponseMessage response=await http.GetAsync(product.AssetUrl(release.Version),HttpCompletionOption.ResponseHeadersRead,whole.Token);
                        response.EnsureSuccessStatusCode();
                        await using Stream source=await response.Content.ReadAsStreamAsync(whole.Token);
                        await using FileStream target=File.Create(temporary);
                        byte[] buffer=new byte[81920];
                        // Each read gets its own stall deadline, so a connection that stops sending
                        // fails long before the whole download's deadline.
                        for(int read;;)
                        {
                            using(CancellationTokenSource stall=CancellationTokenSource.CreateLinkedTokenSource(whole.Token))
                            {stall.CancelAfter(DownloadStallTimeout);read=await source.ReadAsync(buffer,stall.Token);}
                            // Zero bytes means the stream has ended.
                            if(read==0) break;
                            await target.WriteAsync(buffer.AsMemory(0,read),whole.Token);
                        }
                    }
                    // Verification uses only the caller's token, so the download deadlines can't
                    // cut it short.
                    Report("Verifying the update…");await VerifyAsync(temporary,release,ct);
                    // Overwrites a cached file that failed verification; after the move the
                    // temporary name is gone, so the finally only deletes failed or cancelled
                    // downloads.
                    File.Move(temporary,file,true);
                }
                finally{if(File.Exists(temporary)) File.Delete(temporary);}
            }
            // These are set together only once a verified file is in place, which is what
            // PrepareHandoffAsync checks first.
            Available=release;ReadyFile=file;envelope=body;LastCheck=UpdateCheckResult.Available;
            Report($"Version {release.Version} is ready to install.");
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){LastCheck=previous;throw;}
        catch(Exception ex)
        {
            // Cancellation through the caller's token was rethrown above with the old LastCheck; a
            // download or stall deadline lands here and is reported as taking too long.
            LastCheck=UpdateCheckResult.Error;
            Report(ex switch
            {
                InvalidDataException => "The update could not be verified. Your current version is unchanged.",
                HttpRequestException => "We couldn't reach the update service. Please try again.",
                OperationCanceledException => "The update download took too long. Please try again.",
                _ => "The update could not be saved. Please try again."
            });
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Prepares a handoff with the app shown afterwards and commits it at once; it returns true or
    /// throws.
    /// </summary>
    public async Task<bool> PrepareInstallAsync(CancellationToken ct)
    {
        Commit(await PrepareHandoffAsync(ct,true));
        return true;
    }
    public async Task<string> PrepareHandoffAsync(CancellationToken ct, bool showAfterUpdate = false)
    {
        // Needs a ready file from CheckAsync and this process running as the installed executable.
        if(ReadyFile==null || Available==null || envelope==null || !product.IsInstalled) throw new InvalidOperationException("No installed application update is ready.");
        // The stored feed text and the cached package are verified again just before use; a
        // failure throws before anything is copied or started.
        UpdateCatalog.Verify(envelope, signing.PublicKey, product, current);
        await VerifyAsync(ReadyFile, Available, ct);
        // Written before the helper starts, so after a restart the constructor reads back the
        // one-hour wait.
        RetryInstallAfter=DateTimeOffset.UtcNow.AddHours(1);await File.WriteAllTextAsync(Path.Combine(DirectoryPath,"backoff.json"),RetryInstallAfter.ToUnixTimeMilliseconds().ToString(),ct);
        // The helper runs from a private copy, so it is not running from the installed files.
        string runner=Path.Combine(DirectoryPath,"runner-"+Guid.NewGuid().ToString("N")); UpdateCatalog.Inside(DirectoryPath,runner);
        await Task.Run(() => {
            Directory.CreateDirectory(runner);
            foreach(string source in Directory.EnumerateFiles(AppContext.BaseDirectory,"*",SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                UpdateCatalog.RejectLinks(source);string relative=Path.GetRelativePath(AppContext.BaseDirectory,source);
                // Debug symbol files are left out, though each source has already passed
                // RejectLinks.
                if(Path.GetExtension(source)==".pdb") continue;
                string destination=Path.Combine(runner,relative); UpdateCatalog.Inside(runner,destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(source,destination);
            }
            // Only the copied executable's publisher is checked before it is started.
            WindowsPublisher.Verify(Path.Combine(runner,product.Exe),signing.Publisher);},
            ct);
        Process? parent=Process.GetCurrentProcess();string ticket;Process? helper; CancellationTokenSource? deadline;
        try{
        ticket=Path.Combine(DirectoryPath,"handoff-"+Guid.NewGuid().ToString("N")+".json");
        UpdateHandoff payload=new(product.Id,parent.Id,parent.StartTime.ToUniversalTime().Ticks,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),envelope,showAfterUpdate);
        await File.WriteAllTextAsync(ticket,JsonSerializer.Serialize(payload,UpdateCatalog.Json),ct);
        ProcessStartInfo helperInfo=new(Path.Combine(runner,product.Exe)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=runner};
        helperInfo.ArgumentList.Add("--apply-update");helperInfo.ArgumentList.Add(ticket);
        helper = Process.Start(helperInfo) ?? throw new IOException("Update helper did not start.");
        // Disposing the helper's Process object releases the handle but leaves the helper running.
        using(helper) using(deadline=CancellationTokenSource.CreateLinkedTokenSource(ct)){
        // The helper has 45 seconds to create ticket.ready, polled every 150 ms; if it exits
        // first, IOException is thrown, and the deadline or the caller's token ends the wait with
        // a cancellation exception.
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        while(!File.Exists(ticket+".ready")){
            if(helper.HasExited) throw new IOException("Update postponed. The current app remains open.");
            await Task.Delay(150,deadline.Token);
        }
        }
        // The returned ticket path is what Commit expects.
        return ticket;
        }finally{parent?.Dispose();}
    }
    /// <summary>
    /// Checks the ticket path against the cache folder, then writes the marker file ticket.commit
    /// beside it.
    /// </summary>
    public void Commit(string ticket){UpdateCatalog.Inside(DirectoryPath,ticket);File.WriteAllText(ticket+".commit","install");}
    private void PruneCache()
    {
        try
        {
            // A missing cache means nothing to prune; any IO or access error ends pruning quietly.
            UpdateCatalog.RejectLinks(DirectoryPath);if(!Directory.Exists(DirectoryPath)) return;
            // Each runner has its own catch, so one locked folder doesn't stop the others.
            foreach(string runner in Directory.EnumerateDirectories(DirectoryPath,"runner-*"))
                try
                {
                    UpdateCatalog.Inside(DirectoryPath,runner);
                    // [7..] skips the runner- prefix; folders whose remainder isn't a 32-digit
                    // GUID, or made less than a day ago, are kept.
                    if(!Guid.TryParseExact(Path.GetFileName(runner)[7..],"N",out _)
                       || Directory.GetCreationTimeUtc(runner)>DateTime.UtcNow.AddDays(-1))
                        continue;
                    // Opening the copied executable with no sharing fails while a helper still
                    // runs from it, which skips this folder through the catch.
                    using(new FileStream(Path.Combine(runner,product.Exe),FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
                    Stack<string> folders=new();folders.Push(runner);
                    // Every entry in the tree goes through RejectLinks before the recursive
                    // delete.
                    while(folders.Count>0)foreach(string child in Directory.EnumerateFileSystemEntries(folders.Pop()))
                    {
                        UpdateCatalog.RejectLinks(child);if(Directory.Exists(child)) folders.Push(child);
                    }
                    // The path is checked again just before deletion.
                    UpdateCatalog.Inside(DirectoryPath,runner);Directory.Delete(runner,true);
                }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
            // Unlike the runner loop, an error here ends the remaining package cleanup through the
            // outer catch.
            foreach(string package in Directory.EnumerateFiles(DirectoryPath,"*.msi"))
            {
                UpdateCatalog.Inside(DirectoryPath,package);
                // Packages written in the last seven days are kept.
                if(File.GetLastWriteTimeUtc(package)>DateTime.UtcNow.AddDays(-7)) continue;
                Match match=Regex.Match(Path.GetFileName(package),@"(\d+\.\d+\.\d+)-win-x64\.msi$");
                // Deleted only when the name is exactly this product's asset name and its version
                // is below the running one: with 1.3.0 running, an old 1.2.3 package goes and a
                // 1.4.0 one stays.
                if(match.Success && Path.GetFileName(package)==product.AssetName(match.Groups[1].Value) &&
                   UpdateCatalog.ParseVersion(match.Groups[1].Value)<current) File.Delete(package);
            }
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
    }
    public void Dispose() => http.Dispose();
}

/// <summary>
/// Windows Installer calls used for package identity checks and the silent install.
/// </summary>
public static class MsiIdentity
{
    [DllImport("msi.dll",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Winapi)]static extern uint MsiOpenDatabase(string path,IntPtr mode,out uint database);
    [DllImport("msi.dll",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Winapi)]static extern uint MsiDatabaseOpenView(uint database,string query,out uint view);
    [DllImport("msi.dll",CallingConvention=CallingConvention.Winapi)]static extern uint MsiViewExecute(uint view,uint record);
    [DllImport("msi.dll",CallingConvention=CallingConvention.Winapi)]static extern uint MsiViewFetch(uint view,out uint record);
    [DllImport("msi.dll",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Winapi)]static extern uint MsiRecordGetString(uint record,uint field,StringBuilder value,ref uint length);
    [DllImport("msi.dll",CallingConvention=CallingConvention.Winapi)]static extern uint MsiCloseHandle(uint handle);
    /// <summary>
    /// No reboot, Restart Manager control off, and the WiX exit-dialog checkbox left unchecked.
    /// </summary>
    public const string InstallProperties="REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable WIXUI_EXITDIALOGOPTIONALCHECKBOX=0";
    [DllImport("msi.dll",CallingConvention=CallingConvention.Winapi)] static extern uint MsiSetInternalUI(uint level,IntPtr window);
    [DllImport("msi.dll",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Winapi)] static extern uint MsiEnableLog(uint mode,string? log,uint attributes);
    [DllImport("msi.dll",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Winapi)] static extern uint MsiInstallProduct(string path,string? properties);
    /// <summary>
    /// Returns the Windows Installer result code instead of throwing when the install fails.
    /// </summary>
    public static uint InstallSilently(string file,string log)
    {
        // The prior UI level is saved and restored in the finally, together with turning logging
        // off, so later installer calls in the process run with the earlier settings.
        uint old=MsiSetInternalUI(2,IntPtr.Zero);
        try{
            // Mode 0x1016 selects several message types for the log, and attribute 1 is the
            // Windows Installer append attribute. If logging cannot start, nothing is installed.
            if(MsiEnableLog(0x1016,log,1)!=0)throw new IOException("Cannot create the update installation log.");
            return MsiInstallProduct(file,InstallProperties);
        }finally{MsiEnableLog(0,null,0);MsiSetInternalUI(old,IntPtr.Zero);}
    }
    /// <summary>
    /// Any mismatch throws InvalidDataException, which CheckAsync reports as a failed verification.
    /// </summary>
    public static void Verify(string file,UpdateProduct product,string version)
    {
        uint database;
        if(MsiOpenDatabase(file,IntPtr.Zero,out database)!=0) throw new InvalidDataException("Cannot read the update package.");
        try{
            string Read(string key) {
                uint view,record;
                // Each read opens, runs and fetches one Property row; handles close innermost
                // first through the nested finally blocks.
                if(MsiDatabaseOpenView(database,$"SELECT `Value` FROM `Property` WHERE `Property` = '{key}'",out view)!=0) throw new InvalidDataException("Invalid installer metadata.");
                try{
                    if(MsiViewExecute(view,0)!=0 || MsiViewFetch(view,out record)!=0) throw new InvalidDataException("Missing installer identity.");
                    try{
                        // Room for 4096 characters; a longer value makes MsiRecordGetString return
                        // nonzero and is rejected.
                        uint size=4096;StringBuilder value=new((int)size);
                        if(MsiRecordGetString(record,1,value,ref size)!=0) throw new InvalidDataException("Invalid installer identity.");
                        return value.ToString();
                    }finally{MsiCloseHandle(record);}
                }finally{MsiCloseHandle(view);}
            }
            // Name and version must match exactly; the upgrade code is compared without braces and
            // ignoring case.
            if(Read("ProductName")!=product.Name || Read("ProductVersion")!=version ||
               !Read("UpgradeCode").Trim('{','}').Equals(product.UpgradeCode,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The installer belongs to another product or version.");
            uint allUsers,row;
            if(MsiDatabaseOpenView(database,"SELECT `Value` FROM `Property` WHERE `Property` = 'ALLUSERS'",out allUsers)!=0)
                throw new InvalidDataException("Cannot verify installation scope.");
            try
            {
                if(MsiViewExecute(allUsers,0)!=0) throw new InvalidDataException("Invalid installation scope.");
                // Any ALLUSERS row, whatever its value, rejects the package; a failed fetch counts
                // as no row.
                if(MsiViewFetch(allUsers,out row)==0)
                {
                    MsiCloseHandle(row);throw new InvalidDataException("Automatic updates require a per-user installer.");
                }
            }
            finally
            {
                MsiCloseHandle(allUsers);
            }
        }finally{MsiCloseHandle(database);}
    }
}
