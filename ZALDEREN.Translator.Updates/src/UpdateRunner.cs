using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace ZALDEREN.Translator.Updates;

/// <summary>
/// The helper side of the handoff: a copy of the app started with --apply-update checks the ticket
/// and the package again, waits for the commit and for the app to exit, then installs.
/// </summary>
public static class UpdateRunner
{
    public static readonly TimeSpan TicketLifetime=TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CommitWait=TimeSpan.FromMinutes(2);
    public static readonly TimeSpan ParentWait=TimeSpan.FromMinutes(1);
    public static int Run(UpdateProduct product, string ticket)
    {
        string folder=Path.Combine(product.Profile,"Updates");
        try
        {
            UpdateCatalog.Inside(folder,ticket);UpdateCatalog.RejectLinks(ticket);
            UpdateHandoff handoff=JsonSerializer.Deserialize<UpdateHandoff>(File.ReadAllText(ticket),UpdateCatalog.Json)
                ?? throw new InvalidDataException("The update ticket is empty.");
            long age=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-handoff.CreatedAt;
            if(handoff.Product!=product.Id || age<0 || age>TicketLifetime.TotalMilliseconds) throw new InvalidDataException("The update ticket is not for this product or has expired.");
            // The helper is a copy of the running app, so its own version is the one installed now.
            Version running=Assembly.GetEntryAssembly()!.GetName().Version!;
            UpdateSigning signing=UpdateSigning.Load();
            UpdateRelease release=UpdateCatalog.Verify(handoff.Envelope,signing.PublicKey,product,new Version(running.Major,running.Minor,running.Build))
                ?? throw new InvalidDataException("The update is not newer than the installed version.");
            string package=Path.Combine(folder,product.AssetName(release.Version));
            UpdateCatalog.Inside(folder,package);UpdateCatalog.RejectLinks(package);
            UpdateCatalog.VerifyFile(package,release);WindowsPublisher.Verify(package,signing.Publisher);MsiIdentity.Verify(package,product,release.Version);
            File.WriteAllText(ticket+".ready","ready");
            // Without the commit marker the app decided to stay open, and nothing is installed.
            Stopwatch waited=Stopwatch.StartNew();
            while(!File.Exists(ticket+".commit"))
            {
                if(waited.Elapsed>CommitWait) return 2;
                Thread.Sleep(200);
            }
            try
            {
                using Process parent=Process.GetProcessById(handoff.ParentId);
                // A reused id belongs to another process, which is not waited for.
                if(parent.StartTime.ToUniversalTime().Ticks==handoff.ParentStarted && !parent.WaitForExit(ParentWait)) return 3;
            }
            catch(ArgumentException){}
            int code=(int)MsiIdentity.InstallSilently(package,Path.Combine(folder,"install.log"));
            ProcessStartInfo restart=new(product.InstalledExe){UseShellExecute=false};
            if(!handoff.ShowAfterUpdate) restart.ArgumentList.Add("--background");
            try{Process.Start(restart)?.Dispose();}catch(Win32Exception){}
            return code;
        }
        catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or Win32Exception)
        {return 1;}
    }
}
