using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelneDex
{
    /// <summary>
    /// The languages the product knows, by long code (ENG), ISO short code (en), default locale
    /// (en-US) and name (English). A pair code joins two long codes, e.g. AraEng or ENGARA.
    /// </summary>
    public static class LanguageResource
    {
        private class Language
        {
            public string LongCode;
            public string ShortCode;
            public string Locale;
            public string Name;
            public bool HasSpace;

            public Language(string longCode, string shortCode, string locale, string name, bool hasSpace = true)
            {
                LongCode = longCode;
                ShortCode = shortCode;
                Locale = locale;
                Name = name;
                HasSpace = hasSpace;
            }
        }

        private static readonly Language[] Languages =
        {
            new Language("ARA", "ar", "ar-SA", "Arabic"),
            new Language("BUL", "bg", "bg-BG", "Bulgarian"),
            new Language("CES", "cs", "cs-CZ", "Czech"),
            new Language("DAN", "da", "da-DK", "Danish"),
            new Language("DEU", "de", "de-DE", "German"),
            new Language("ELL", "el", "el-GR", "Greek"),
            new Language("ENG", "en", "en-US", "English"),
            new Language("SPA", "es", "es-ES", "Spanish"),
            new Language("FAS", "fa", "fa-IR", "Persian"),
            new Language("FIN", "fi", "fi-FI", "Finnish"),
            new Language("FRA", "fr", "fr-FR", "French"),
            new Language("HEB", "he", "he-IL", "Hebrew"),
            new Language("HIN", "hi", "hi-IN", "Hindi"),
            new Language("HUN", "hu", "hu-HU", "Hungarian"),
            new Language("IND", "id", "id-ID", "Indonesian"),
            new Language("ITA", "it", "it-IT", "Italian"),
            new Language("JPN", "ja", "ja-JP", "Japanese", false),
            new Language("KHM", "km", "km-KH", "Khmer", false),
            new Language("KOR", "ko", "ko-KR", "Korean"),
            new Language("LAO", "lo", "lo-LA", "Lao", false),
            new Language("MSA", "ms", "ms-MY", "Malay"),
            new Language("MYA", "my", "my-MM", "Burmese", false),
            new Language("NLD", "nl", "nl-NL", "Dutch"),
            new Language("NOR", "no", "nb-NO", "Norwegian"),
            new Language("POL", "pl", "pl-PL", "Polish"),
            new Language("POR", "pt", "pt-PT", "Portuguese"),
            new Language("RON", "ro", "ro-RO", "Romanian"),
            new Language("RUS", "ru", "ru-RU", "Russian"),
            new Language("SWE", "sv", "sv-SE", "Swedish"),
            new Language("THA", "th", "th-TH", "Thai", false),
            new Language("TUR", "tr", "tr-TR", "Turkish"),
            new Language("UKR", "uk", "uk-UA", "Ukrainian"),
            new Language("URD", "ur", "ur-PK", "Urdu"),
            new Language("VIE", "vi", "vi-VN", "Vietnamese"),
            new Language("ZHS", "zh", "zh-CN", "Chinese Simplified", false),
            new Language("ZHT", "zh-TW", "zh-TW", "Chinese Traditional", false)
        };

        /// <summary>
        /// Pairs that have tables of their own on the server (TM table Pair + "TM", term table
        /// Pair), named by the two long codes in alphabetical order. Other pairs use CusCus.
        /// </summary>
        private static readonly string[] ServerPairs = { "AraEng", "DeuEng", "EngFra", "EngSpa", "EngZhs" };

        private const string CustomTable = "CusCus";

        private static Language Find(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;

            code = code.Trim();
            Language language = Languages.FirstOrDefault(l =>
                l.LongCode.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                l.ShortCode.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                l.Locale.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                l.Name.Equals(code, StringComparison.OrdinalIgnoreCase));
            if (language != null)
                return language;

            string lower = code.Replace('_', '-').ToLowerInvariant();
            if (lower.StartsWith("zh-"))
                return Find(lower.Contains("tw") || lower.Contains("hk") || lower.Contains("mo") || lower.Contains("hant") ? "ZHT" : "ZHS");

            int dash = lower.IndexOf('-');
            if (dash > 0)
                return Find(lower.Substring(0, dash));

            if (lower == "chinese")
                return Find("ZHS");

            return null;
        }

        private static bool SplitPair(string pair, out string source, out string target)
        {
            source = target = null;
            if (pair == null)
                return false;

            pair = pair.Trim();
            if (pair.Length != 6)
                return false;

            source = pair.Substring(0, 3).ToUpperInvariant();
            target = pair.Substring(3, 3).ToUpperInvariant();
            return true;
        }

        public static string GetLongCodeFromLangLocale(string locale)
        {
            Language language = Find(locale);
            return language == null ? "" : language.LongCode;
        }

        public static string GetCountryCodeFromLocale(string locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
                return "";

            string[] parts = locale.Trim().Replace('_', '-').Split('-');
            for (int i = parts.Length - 1; i > 0; i--)
            {
                if (parts[i].Length == 2 || (parts[i].Length == 3 && parts[i].All(char.IsDigit)))
                    return parts[i].ToUpperInvariant();
            }

            return "";
        }

        public static string GetLanguageFromLongCode(string longCode)
        {
            Language language = Find(longCode);
            return language == null ? "" : language.Name;
        }

        /// <summary>
        /// A language name, or any other known code, gives its long code; unknown values give "".
        /// </summary>
        public static string GetLongCodeFromLanguage(string language)
        {
            Language found = Find(language);
            return found == null ? "" : found.LongCode;
        }

        /// <summary>
        /// Unknown values are returned unchanged.
        /// </summary>
        public static string GetLongCodeFromShortCode(string shortCode)
        {
            Language language = Find(shortCode);
            return language == null ? shortCode : language.LongCode;
        }

        public static string GetSourceCodeFromAbbreviated(string pair)
        {
            string source, target;
            return SplitPair(pair, out source, out target) ? source : "";
        }

        public static string GetTargetCodeFromAbbreviated(string pair)
        {
            string source, target;
            return SplitPair(pair, out source, out target) ? target : "";
        }

        /// <summary>
        /// The server table that holds the pair in either direction, or CusCus when the server has
        /// no table of its own for it. TM tables are this name plus "TM" (added by the caller).
        /// </summary>
        public static string GetServerSupported(string pair, bool isTerm)
        {
            string source, target;
            if (!SplitPair(pair, out source, out target))
                return CustomTable;

            string first = string.CompareOrdinal(source, target) <= 0 ? source : target;
            string second = first == source ? target : source;
            string name = AddCapToFirstLetter(first.ToLowerInvariant()) + AddCapToFirstLetter(second.ToLowerInvariant());

            return ServerPairs.Contains(name) ? name : CustomTable;
        }

        /// <summary>
        /// False for languages written without spaces between words. A pair is judged by its
        /// source language.
        /// </summary>
        public static bool isLanguageHaveSpace(string language, bool flag = false)
        {
            Language found = Find(language);
            if (found == null)
            {
                string source, target;
                if (SplitPair(language, out source, out target))
                    found = Find(source);
            }

            return found == null || found.HasSpace;
        }

        public static string AddCapToFirstLetter(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return char.ToUpper(text[0], CultureInfo.InvariantCulture) + text.Substring(1);
        }
    }
}
