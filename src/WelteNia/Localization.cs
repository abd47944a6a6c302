using System.Collections.Generic;
using System.Globalization;

namespace WelteNia.Localization
{
    /// <summary>
    /// Registered texts per language, keyed by their English text. A text without an entry in the
    /// current language comes back as the English key.
    /// </summary>
    public static class L10n
    {
        static readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>The current language as a two-letter code, "en" for the English keys; the system's UI language by default.</summary>
        public static string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        /// <summary>Adds (or replaces) the table of one language.</summary>
        public static void Register(string language, IDictionary<string, string> texts)
        {
            lock (_tables) _tables[language] = new Dictionary<string, string>(texts);
        }

        /// <summary>The text for key in the current language, filled with args when there are any.</summary>
        public static string T(string key, params object[] args)
        {
            string text = key;
            lock (_tables)
                if (_tables.TryGetValue(Language, out var table) && table.TryGetValue(key, out var v)) text = v;
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
