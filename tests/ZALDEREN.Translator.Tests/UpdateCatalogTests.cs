/*
 * Tests the update catalog's gatekeeping rules by calling its static methods directly with
 * fixtures from TestUpdates. A signed release envelope yields a release only when it carries the
 * expected key's signature, this product's id and a well-formed version newer than the running
 * one. A downloaded file must match the release's size and hash, and paths must stay under a root
 * and not be symbolic links. Install permission depends on a set of flags plus an idle time.
 */
using System.Security.Cryptography;
using ZALDEREN.Translator.Updates;

namespace ZALDEREN.Translator.Tests;

public class UpdateCatalogTests
{
    static readonly UpdateProduct Product = UpdateProduct.Customer;
    static readonly Version Current = new(1, 2, 3);

    [Fact]
    public void VerifyReturnsOnlyNewerSignedReleasesOfThisProduct()
    {
        // "1.10.0" must count as newer than 1.2.3, so versions are compared by number (10 > 2),
        // not as text where "1.10" would sort below "1.2".
        var newer = TestUpdates.Release(Product.Id, "1.10.0", [1]);
        Assert.Equal(newer, UpdateCatalog.Verify(TestUpdates.Envelope(newer), TestUpdates.PublicKey, Product, Current));
        // A valid but not newer release gives null rather than an exception; only bad or foreign
        // data throws.
        Assert.Null(UpdateCatalog.Verify(TestUpdates.Envelope(newer with { Version = "1.2.3" }), TestUpdates.PublicKey, Product, Current));

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A fresh P-256 key that is not the trusted one makes the signature check fail.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(TestUpdates.Envelope(newer, stranger), TestUpdates.PublicKey, Product, Current));
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(TestUpdates.Envelope(newer with { Product = UpdateProduct.Admin.Id }), TestUpdates.PublicKey, Product, Current));
        // A two-part version is rejected as malformed instead of being compared.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(TestUpdates.Envelope(newer with { Version = "1.10" }), TestUpdates.PublicKey, Product, Current));
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify("{\"release\":\"not base64\"}", TestUpdates.PublicKey, Product, Current));
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify("{}", TestUpdates.PublicKey, Product, Current));
    }

    [Fact]
    public void VerifyFileChecksSizeAndHash()
    {
        var file = Path.Combine(TestUpdates.TemporaryFolder(), "package.msi");
        File.WriteAllBytes(file, [1, 2, 3]);
        var release = TestUpdates.Release(Product.Id, "2.0.0", [1, 2, 3]);
        UpdateCatalog.VerifyFile(file, release);
        // Same content, but a declared size of 4 against 3 bytes on disk is refused.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.VerifyFile(file, release with { Size = 4 }));
        // Same size, different last byte, so only the hash comparison can catch it.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.VerifyFile(file, TestUpdates.Release(Product.Id, "2.0.0", [1, 2, 4])));
    }

    [Fact]
    public void PathsMustStayInsideTheFolderAndNotBeLinks()
    {
        var root = TestUpdates.TemporaryFolder();
        UpdateCatalog.Inside(root, Path.Combine(root, "handoff.json"));
        // The ".." segment is resolved, so a path that climbs out of the root is refused.
        Assert.Throws<IOException>(() => UpdateCatalog.Inside(root, Path.Combine(root, "..", "handoff.json")));
        // A sibling whose name merely starts with the root's path is still outside, so a plain
        // prefix test would not pass this.
        Assert.Throws<IOException>(() => UpdateCatalog.Inside(root, root + "-other"));

        var file = Path.Combine(root, "file");
        File.WriteAllText(file, "");
        UpdateCatalog.RejectLinks(file);
        // A path that does not exist is not treated as a link.
        UpdateCatalog.RejectLinks(Path.Combine(root, "missing"));
        Assert.Throws<IOException>(() => UpdateCatalog.RejectLinks(File.CreateSymbolicLink(Path.Combine(root, "link"), file).FullName));
        // The target "gone" is never created, so even a dangling directory link is refused.
        Assert.Throws<IOException>(() => UpdateCatalog.RejectLinks(Directory.CreateSymbolicLink(Path.Combine(root, "folder"), Path.Combine(root, "gone")).FullName));
    }

    [Fact]
    public void InstallsNeedAReadyInstalledCopyWithNothingOpen()
    {
        var idle = UpdateCatalog.InstallIdleThreshold;
        // Only this mix passes: first two flags true, next three false, and an idle time of at
        // least the threshold; each line below flips one of them.
        Assert.True(UpdateCatalog.CanInstall(true, true, false, false, false, idle));
        Assert.False(UpdateCatalog.CanInstall(false, true, false, false, false, idle));
        Assert.False(UpdateCatalog.CanInstall(true, false, false, false, false, idle));
        Assert.False(UpdateCatalog.CanInstall(true, true, true, false, false, idle));
        Assert.False(UpdateCatalog.CanInstall(true, true, false, true, false, idle));
        Assert.False(UpdateCatalog.CanInstall(true, true, false, false, true, idle));
        Assert.False(UpdateCatalog.CanInstall(true, true, false, false, false, idle - TimeSpan.FromSeconds(1)));

        // The manual check takes no idle time, so a busy machine does not block it.
        Assert.True(UpdateCatalog.CanInstallManually(true, true, false, false));
        Assert.False(UpdateCatalog.CanInstallManually(false, true, false, false));
        Assert.False(UpdateCatalog.CanInstallManually(true, false, false, false));
        Assert.False(UpdateCatalog.CanInstallManually(true, true, true, false));
        Assert.False(UpdateCatalog.CanInstallManually(true, true, false, true));
    }
}
