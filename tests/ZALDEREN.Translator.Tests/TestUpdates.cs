using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ZALDEREN.Translator.Updates;

namespace ZALDEREN.Translator.Tests;

/// <summary>
/// A release key made for the tests, written to update-signing.json beside the test assembly where
/// UpdateSigning.Load reads it, and a product whose profile folder is new for each test.
/// </summary>
static class TestUpdates
{
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    static TestUpdates() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update-signing.json"),
        JsonSerializer.Serialize(new UpdateSigning(PublicKey, "CN=Test Publisher"), UpdateCatalog.Json));

    public static UpdateProduct Product() =>
        new("Test.Product", "ZALDEREN Test " + Guid.NewGuid().ToString("N"), "Test.exe", "00000000-0000-0000-0000-000000000000", false);

    public static UpdateRelease Release(string product, string version, byte[] package) =>
        new(product, version, Convert.ToHexString(SHA256.HashData(package)), package.Length);

    public static string Envelope(UpdateRelease release, ECDsa? key = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(release, UpdateCatalog.Json);
        var signature = (key ?? Key).SignData(bytes, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new { release = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    public static string TemporaryFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalderen-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>
/// Answers every request the updater makes: the feed address with the feed, any other with the
/// package.
/// </summary>
sealed class FeedHandler(UpdateProduct product, string feed, byte[] package) : HttpMessageHandler
{
    public int Downloads { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.RequestUri!.AbsoluteUri == product.Feed) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(feed) });
        Downloads++;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) });
    }
}
