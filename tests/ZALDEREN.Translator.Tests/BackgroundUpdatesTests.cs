using ZALDEREN.Translator.Updates;

namespace ZALDEREN.Translator.Tests;

public class BackgroundUpdatesTests
{
    static readonly Version Current = new(1, 0, 0);

    static (BackgroundUpdates, FeedHandler, string) Updates(Func<UpdateProduct, string> feed, byte[] package)
    {
        var product = TestUpdates.Product();
        var folder = TestUpdates.TemporaryFolder();
        var handler = new FeedHandler(product, feed(product), package);
        return (new BackgroundUpdates(product, Current, new HttpClient(handler), folder), handler, folder);
    }

    [Fact]
    public async Task ASignedFeedOfTheRunningVersionIsUpToDate()
    {
        var (updates, handler, _) = Updates(p => TestUpdates.Envelope(TestUpdates.Release(p.Id, "1.0.0", [1])), [1]);
        await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckResult.UpToDate, updates.LastCheck);
        Assert.Null(updates.Available);
        Assert.Null(updates.ReadyFile);
        Assert.Equal(0, handler.Downloads);
    }

    [Fact]
    public async Task AFeedWithABadSignatureIsAnError()
    {
        var (updates, handler, _) = Updates(p => TestUpdates.Envelope(TestUpdates.Release(p.Id, "2.0.0", [1])).Replace("\"signature\":\"", "\"signature\":\"AAAA"), [1]);
        await updates.CheckAsync(CancellationToken.None, manual: true);
        Assert.Equal(UpdateCheckResult.Error, updates.LastCheck);
        Assert.Equal("The update could not be verified. Your current version is unchanged.", updates.Status);
        Assert.Equal(0, handler.Downloads);
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchItsReleaseIsDiscarded()
    {
        var (updates, handler, folder) = Updates(p => TestUpdates.Envelope(TestUpdates.Release(p.Id, "2.0.0", [1, 2, 3])), [1, 2, 4]);
        await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(1, handler.Downloads);
        Assert.Equal(UpdateCheckResult.Error, updates.LastCheck);
        Assert.Null(updates.ReadyFile);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void AStoredBackoffIsCappedAtOneHour()
    {
        var folder = TestUpdates.TemporaryFolder();
        File.WriteAllText(Path.Combine(folder, "backoff.json"), DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds().ToString());
        using var updates = new BackgroundUpdates(TestUpdates.Product(), Current, new HttpClient(), folder);
        Assert.InRange(updates.RetryInstallAfter, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddHours(1));
    }
}
