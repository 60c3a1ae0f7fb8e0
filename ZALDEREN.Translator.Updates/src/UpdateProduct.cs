/*
 * Describes the two installable products and derives each one's feed, asset name, download
 * location and per-user paths from its fields. Private picks the admin feed and download route and
 * adds Admin- to asset names, and the profile folder holds the update cache by default.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZALDEREN.Translator.Updates;

public sealed record UpdateProduct(string Id, string Name, string Exe, string UpgradeCode, bool Private)
{
    public static UpdateProduct Customer { get; } = new("ZALDEREN.ScreenTranslator","ZALDEREN Screen Translator","ZALDEREN.ScreenTranslator.exe",
        "c4fdc36e-3e23-41c1-b88e-4f3fd38325fd",false);
    public static UpdateProduct Admin { get; } = new("ZALDEREN.ScreenTranslator.Admin","ZALDEREN Screen Translator Admin","ZALDEREN.ScreenTranslator.Admin.exe",
        "7756727d-530b-474c-9aae-ae72d8ad3e80",true);
    public string Feed => Private ? "https://portal.vendor.example/screen-translator/v1/admin/updates" :
        "https://downloads.vendor.example/updates/screen-translator/windows/stable.json";
    /// <summary>
    /// The cache pruner matches this name exactly, for example
    /// "ZALDEREN-Screen-Translator-1.2.3-win-x64.msi".
    /// </summary>
    public string AssetName(string version) => $"ZALDEREN-Screen-Translator-{(Private ? "Admin-" : "")}{version}-win-x64.msi";
    /// <summary>
    /// Private packages come from a per-version route rather than by asset name.
    /// </summary>
    public string AssetUrl(string version) => Private ? $"https://portal.vendor.example/screen-translator/v1/admin/updates/{version}/installer" :
        $"https://downloads.vendor.example/downloads/screen-translator/{version}/{AssetName(version)}";
    public string InstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",Name);
    public string InstalledExe => Path.Combine(InstallDirectory,Exe);
    public string Profile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Name);
    /// <summary>
    /// True only when this process runs from the per-user install path, compared ignoring case; a
    /// copy run elsewhere, such as the update helper in a runner folder, is not installed.
    /// </summary>
    public bool IsInstalled => string.Equals(Environment.ProcessPath,InstalledExe,StringComparison.OrdinalIgnoreCase);
}
