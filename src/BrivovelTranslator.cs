/*
 * Holds translation tables keyed by language name, each mapping keys to text. getLanguage returns
 * a language's table, or null when the name is null, empty or not loaded.
 */
using System.Collections.Generic;

namespace PlayerColors
{
    public class BrivovelTranslator
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrEmpty(language)) {
                return null;
            }

            Dictionary<string, string> kvpsOut;
            if (translations.TryGetValue(language, out kvpsOut)) {
                return kvpsOut;
            }
            else {
                return null;
            }
        }
    }
}
