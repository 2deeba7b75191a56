using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The UI strings, read from Strings/&lt;language&gt;.json beside the program; English (en.json)
    /// is the base that every other language overrides.
    /// </summary>
    public static class ResourceExtensions
    {
        public sealed record Language(string Code, string NativeName);

        private static readonly string StringsFolder = Path.Combine(AppContext.BaseDirectory, "Strings");
        private static Dictionary<string, string> _strings;

        /// <summary>The languages that have a strings file.</summary>
        public static IReadOnlyList<Language> AvailableLanguages =>
            (Directory.Exists(StringsFolder) ? Directory.GetFiles(StringsFolder, "*.json") : Array.Empty<string>())
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .Select(c => new Language(c, CultureInfo.GetCultureInfo(c).TextInfo.ToTitleCase(CultureInfo.GetCultureInfo(c).NativeName)))
                .ToList();

        /// <summary>The language the UI shows: the one chosen in settings, else the system's, when it has strings; else English.</summary>
        public static string ResolveEffectiveLanguageCode()
        {
            var code = AppSettings.AppLanguage?.Trim();
            if (string.IsNullOrEmpty(code) || code.Equals("default", StringComparison.OrdinalIgnoreCase))
                code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return AvailableLanguages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)
                || code.StartsWith(l.Code + "-", StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
        }

        /// <summary>Reloads the strings after the language setting changed.</summary>
        public static void RefreshLanguage()
        {
            _strings = GetLanguageDictionary(ResolveEffectiveLanguageCode());
        }

        /// <summary>All strings of <paramref name="language"/> (the UI language when null), English where it has none.</summary>
        public static Dictionary<string, string> GetLanguageDictionary(string language = null)
        {
            var strings = Read("en");
            language = string.IsNullOrWhiteSpace(language) ? ResolveEffectiveLanguageCode() : language.Trim();
            if (!language.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pair in Read(language))
                    strings[pair.Key] = pair.Value;
            }
            return strings;
        }

        public static string GetLocalized(this string resourceKey) => GetLocalized(resourceKey, null);

        /// <summary>The string for <paramref name="resourceKey"/>; <paramref name="fallback"/>, else the key, when there is none.</summary>
        public static string GetLocalized(this string resourceKey, string fallback)
        {
            var strings = _strings ??= GetLanguageDictionary(ResolveEffectiveLanguageCode());
            if (resourceKey != null && strings.TryGetValue(resourceKey, out var value))
                return value;
            return fallback ?? resourceKey;
        }

        private static Dictionary<string, string> Read(string language)
        {
            var path = Path.Combine(StringsFolder, language + ".json");
            if (!File.Exists(path))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            return new Dictionary<string, string>(strings, StringComparer.OrdinalIgnoreCase);
        }
    }
}
