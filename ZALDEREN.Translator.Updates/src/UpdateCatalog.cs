using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZALDEREN.Translator.Updates;

public enum UpdateCheckResult { Checking, UpToDate, Available, Error }

/// <summary>
/// The signed part of the feed. Version is "major.minor.build", Sha256 is the MSI's hash in hex.
/// </summary>
public sealed record UpdateRelease(string Product, string Version, string Sha256, long Size);

/// <summary>
/// PublicKey is the base64 SubjectPublicKeyInfo of the release key (ECDSA P-256); Publisher is the
/// certificate subject that signs the MSI and the executable.
/// </summary>
public sealed record UpdateSigning(string PublicKey, string Publisher)
{
    public static UpdateSigning Load() => JsonSerializer.Deserialize<UpdateSigning>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"update-signing.json")),UpdateCatalog.Json)
        ?? throw new InvalidDataException("The update signing settings are empty.");
}

public static class UpdateCatalog
{
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// How long the user must have been away before an update installs by itself.
    /// </summary>
    public static readonly TimeSpan InstallIdleThreshold=TimeSpan.FromMinutes(5);
    private sealed record Envelope(string Release, string Signature);

    public static UpdateRelease? Verify(string envelope, string publicKey, UpdateProduct product, Version current)
    {
        UpdateRelease release;
        try
        {
            Envelope body=JsonSerializer.Deserialize<Envelope>(envelope,Json)??throw new InvalidDataException("The update feed is empty.");
            byte[] signed=Convert.FromBase64String(body.Release??""),signature=Convert.FromBase64String(body.Signature??"");
            using(ECDsa key=ECDsa.Create())
            {
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
                // The signature covers the release bytes exactly as sent, before they are parsed.
                if(!key.VerifyData(signed,signature,HashAlgorithmName.SHA256)) throw new InvalidDataException("The update feed signature is not valid.");
            }
            release=JsonSerializer.Deserialize<UpdateRelease>(signed,Json)??throw new InvalidDataException("The update release is empty.");
        }
        catch(Exception ex) when(ex is JsonException or FormatException or CryptographicException)
        {throw new InvalidDataException("The update feed is malformed.",ex);}
        if(release.Product!=product.Id) throw new InvalidDataException("The update feed names another product.");
        return ParseVersion(release.Version)>current?release:null;
    }
    public static void VerifyFile(string file, UpdateRelease release)
    {
        using FileStream stream=File.OpenRead(file);
        if(stream.Length!=release.Size || !Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update package does not match its release.");
    }
    public static Version ParseVersion(string text)
    {
        // Nine digits at most in each part, so every accepted number fits an int.
        if(text==null || !Regex.IsMatch(text,@"^\d{1,9}\.\d{1,9}\.\d{1,9}$")) throw new InvalidDataException("The update version is malformed.");
        return new Version(text);
    }
    public static void Inside(string root, string path)
    {
        string folder=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar;
        if(!Path.GetFullPath(path).StartsWith(folder,StringComparison.OrdinalIgnoreCase)) throw new IOException("The update path leaves the update folder.");
    }
    public static void RejectLinks(string path)
    {
        // FileInfo also describes a directory, and a symbolic link or junction carries the reparse
        // point attribute, even when its target is gone.
        FileInfo info=new(path);
        if((info.Exists || Directory.Exists(path) || info.LinkTarget!=null) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The update path is a link.");
    }
    public static bool CanInstall(bool ready, bool installed, bool busy, bool blocked, bool active, TimeSpan idle)
        => CanInstallManually(ready,installed,busy,blocked) && !active && idle>=InstallIdleThreshold;
    public static bool CanInstallManually(bool ready, bool installed, bool busy, bool blocked) => ready&&installed&&!busy&&!blocked;
}
