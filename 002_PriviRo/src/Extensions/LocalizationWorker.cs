// The project's translator (PriviRo.Extensions): texts by key from one plain table (Translations.txt, English);
// a key without a text shows the key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PriviRo.Extensions
{
    public static class LocalizationWorker
    {
        /// <summary>
        /// Filled once, when the class is first used. If the resource is missing, the null stream
        /// makes StreamReader throw and the class fails to initialise.
        /// </summary>
        static readonly Dictionary<string, string> table = Load();

        static Dictionary<string, string> Load()
        {
            var texts = new Dictionary<string, string>();
            using (var stream = typeof(LocalizationWorker).Assembly.GetManifestResourceStream("PriviRo.Translations.txt"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    // Splits at the first '=' only, so a text may itself hold '='. Lines without
                    // '=' or starting with it are skipped, and a repeated key keeps its last text.
                    // A literal \n becomes a line break, so "Hi = A\nB" gives key "Hi" and two
                    // lines of text.
                    if (eq > 0)
                        texts[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                }
            }
            return texts;
        }

        static readonly string[] cultures = { "", "it", "en", "", "fr", "es", "pt", "hr", "sl", "sr", "nl", "da", "", "fi", "", "", "", "", "", "", "nb", "", "", "", "hu", "", "cs", "", "", "mk" };

        public static CultureInfo CurrentCultureInfo
        {
            get
            {
                int lang = (int)App.CurrLanguage;
                // An index of 0 or less, past the end of the array, or at an empty entry falls
                // back to the device's UI culture. For example, 1 gives "it".
                return lang > 0 && lang < cultures.Length && cultures[lang] != "" ? new CultureInfo(cultures[lang]) : CultureInfo.CurrentUICulture;
            }
        }

        public static string Lookup(string key, bool plural)
        {
            if (key == null)
                return null;
            // With plural set, key + ".Plural" is tried before the key itself.
            if (plural && table.TryGetValue(key + ".Plural", out string pluralText))
                return pluralText;
            return table.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>
        /// Trimming and blank removal happen before the lookup, so " Save " with trimString finds
        /// "Save". The case change comes after the lookup, and toUpper wins when both flags are
        /// set.
        /// </summary>
        public static string _(this string text, bool trimString = false, bool toLower = false, bool toUpper = false, bool trimBlanks = false)
        {
            if (text == null)
                return null;
            if (trimString)
                text = text.Trim();
            if (trimBlanks)
                text = text.Replace(" ", string.Empty);
            string result = Lookup(text, false);
            if (toLower)
                result = result.ToLower(CurrentCultureInfo);
            if (toUpper)
                result = result.ToUpper(CurrentCultureInfo);
            return result;
        }

        // the plain form, for callers that import the class with "using static" (extension methods aren't found by simple name)
        public static string _(string text) => _(text, false);

        public static string LocalizeEx(this string text) => _(text);
    }
}
