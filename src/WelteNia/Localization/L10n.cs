namespace WelteNia.Localization;

/// <summary>
/// Localized text, looked up by its English source text. No translation ships, so every text
/// comes back in English.
/// </summary>
internal static class L10n
{
    internal static string T(string english) => english;
}
