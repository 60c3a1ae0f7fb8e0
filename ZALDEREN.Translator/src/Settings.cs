/*
 * Stores user preferences as JSON in a per-user local application data folder and checks the two
 * values a person may type by hand: the service address and the keyboard shortcut. Load falls back
 * to defaults when the file cannot be read or parsed and repairs an unknown language or unparsable
 * shortcut; Save writes through a temporary file. Service takes the address from preferences, else
 * from service.json beside the executable, else a loopback default, and passes it through
 * ValidateService.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;

namespace ZALDEREN.Translator;

/// <summary>
/// Initial values are the defaults; System.Text.Json keeps them for properties missing from the
/// file.
/// </summary>
public sealed class Preferences
{
    public string TargetLanguage { get; set; } = "en";
    public string Shortcut { get; set; } = "Ctrl+Shift+T";
    public string Model { get; set; } = "gpt-4o-mini";
    public bool SetupComplete { get; set; }
    public bool CopyAutomatically { get; set; }
    public bool Magnifier { get; set; } = true;
    public bool LaunchAtLogin { get; set; }
    public string? ServiceUrl { get; set; }
}

public static class SettingsStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching on read.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALDEREN", "ScreenTranslator");

    public static Preferences Load()
    {
        // A missing file or folder (both IOException), malformed JSON or denied access yields a
        // fresh Preferences; any other exception propagates.
        try
        {
            // The ?? covers a file holding the JSON literal null.
            var p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Path.Combine(Folder, "settings.json")), Options) ?? new();
            if (!Language.All.Any(l => l.Code == p.TargetLanguage))
            {
                p.TargetLanguage = "en";
            }
            if (!Shortcut.TryParse(p.Shortcut, out _, out _, out _))
            {
                p.Shortcut = "Ctrl+Shift+T";
            }
            return p;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public static void Save(Preferences preferences)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, "settings.json");
        // Writing a temporary file and then moving it over the target means an interrupted write
        // leaves the previous settings file whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(preferences, Options));
        File.Move(path + ".tmp", path, true);
    }

    public static Uri Service(Preferences preferences)
    {
        var text = preferences.ServiceUrl;
        if (string.IsNullOrWhiteSpace(text))
        {
            var file = Path.Combine(AppContext.BaseDirectory, "service.json");
            if (File.Exists(file))
            {
                // Read only when preferences hold no address.
                text = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("serviceUrl").GetString();
            }
        }
        return ValidateService(string.IsNullOrWhiteSpace(text) ? "http://127.0.0.1:4318" : text);
    }

    public static Uri ValidateService(string text)
    {
        if (!Uri.TryCreate(text.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.Scheme == "http" && !uri.IsLoopback || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ArgumentException("Use an HTTPS service address, or HTTP on localhost for development.");
        }
        return uri;
    }
}

public static class Shortcut
{
    /// <summary>
    /// Expects one or more modifiers then a key, such as "Ctrl+Shift+T". The modifier bits 1, 2 and
    /// 4 match the Win32 MOD_ALT, MOD_CONTROL and MOD_SHIFT values.
    /// </summary>
    public static bool TryParse(string? text, out uint modifiers, out uint key, out string display)
    {
        modifiers = 0;
        key = 0;
        display = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return false;
        }
        foreach (var part in parts[..^1])
        {
            var value = part.ToLowerInvariant() switch { "ctrl" or "control" => 2u, "alt" => 1u, "shift" => 4u, _ => 0u };
            // Unknown or repeated modifiers fail, as in "Ctrl+Ctrl+T".
            if (value == 0 || (modifiers & value) != 0)
            {
                return false;
            }
            modifiers |= value;
        }
        // Ctrl or Alt is required, so "Shift+T" fails.
        if ((modifiers & 3) == 0)
        {
            return false;
        }
        var keyText = parts[^1];
        // A bare digit "5" becomes "D5", its Key enum name.
        if (keyText.Length == 1 && char.IsDigit(keyText[0]))
        {
            keyText = "D" + keyText;
        }
        // Case-insensitive, so "t" works; only letters, digits and F1 to F11 are allowed.
        if (!Enum.TryParse<Key>(keyText, true, out var parsedKey) || parsedKey is not (>= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.F1 and <= Key.F11))
        {
            return false;
        }
        key = (uint)KeyInterop.VirtualKeyFromKey(parsedKey);
        var output = new List<string>();
        // Display uses a fixed order, so "shift+ctrl+5" shows as "Ctrl+Shift+5".
        if ((modifiers & 2) != 0)
        {
            output.Add("Ctrl");
        }
        if ((modifiers & 1) != 0)
        {
            output.Add("Alt");
        }
        if ((modifiers & 4) != 0)
        {
            output.Add("Shift");
        }
        // Drops the "D" so digit keys display as "5".
        output.Add(parsedKey is >= Key.D0 and <= Key.D9 ? parsedKey.ToString()[1..] : parsedKey.ToString());
        display = string.Join("+", output);
        return true;
    }
}
