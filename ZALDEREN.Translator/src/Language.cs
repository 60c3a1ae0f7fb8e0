/*
 * Holds the fixed list of selectable languages, each pairing a code with a display name; the
 * settings loader checks a saved target code against this list and falls back to "en" when no
 * entry matches.
 */
namespace ZALDEREN.Translator;

public record Language(string Code, string Name)
{
    /// <summary>
    /// That check compares codes exactly and case-sensitively, so a saved "zh-hans" would not match
    /// the "zh-Hans" entry.
    /// </summary>
    public static readonly Language[] All =
    {
        new("en", "English"), new("es", "Spanish"), new("fr", "French"), new("de", "German"),
        new("it", "Italian"), new("pt", "Portuguese"), new("nl", "Dutch"), new("pl", "Polish"),
        new("ro", "Romanian"), new("tr", "Turkish"), new("uk", "Ukrainian"), new("ru", "Russian"),
        new("ar", "Arabic"), new("he", "Hebrew"), new("hi", "Hindi"), new("bn", "Bengali"),
        new("zh-Hans", "Chinese (Simplified)"), new("zh-Hant", "Chinese (Traditional)"), new("ja", "Japanese"),
        new("ko", "Korean"), new("vi", "Vietnamese"), new("th", "Thai"), new("id", "Indonesian"),
        new("sv", "Swedish"), new("da", "Danish"), new("fi", "Finnish"), new("no", "Norwegian"),
        new("cs", "Czech"), new("el", "Greek"), new("hu", "Hungarian"), new("fil", "Filipino")
    };
}
