// Stand-in for I2 Localization (I2.Loc.LocalizationManager, ILocalizationParamsManager, TermsPopup): no translation
// data ships, so a term translates to itself; the language name/code set by the game are kept, and parameters
// "{[NAME]}" are filled from the registered parameter managers when applyParameters is asked for.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace I2.Loc
{
    public interface ILocalizationParamsManager
    {
        string GetParameterValue(string Param);
    }

    // Marks a string field as holding a term (an inspector popup in I2); no behaviour.
    public class TermsPopup : PropertyAttribute
    {
        public string Filter;
        public TermsPopup(string filter = "") { Filter = filter; }
    }

    public static class LocalizationManager
    {
        public static List<ILocalizationParamsManager> ParamManagers = new List<ILocalizationParamsManager>();

        public static string CurrentLanguage { get; set; } = "";
        public static string CurrentLanguageCode { get; set; } = "";

        // The term itself (empty for a null term), with its parameters applied when asked.
        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true,
            bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            string translation = Term ?? string.Empty;
            if (applyParameters) ApplyLocalizationParams(ref translation, localParametersRoot, allowLocalizedParameters);
            return translation;
        }

        // Replaces each "{[NAME]}" whose value a manager knows (managers on localParametersRoot first, then the
        // global ParamManagers); unknown parameters stay as written.
        public static void ApplyLocalizationParams(ref string translation, GameObject localParametersRoot = null, bool allowLocalizedParameters = true)
        {
            if (string.IsNullOrEmpty(translation) || !translation.Contains("{[")) return;
            var sb = new StringBuilder();
            int pos = 0;
            while (pos < translation.Length)
            {
                int start = translation.IndexOf("{[", pos, System.StringComparison.Ordinal);
                int end = start < 0 ? -1 : translation.IndexOf("]}", start + 2, System.StringComparison.Ordinal);
                if (start < 0 || end < 0) { sb.Append(translation, pos, translation.Length - pos); break; }
                sb.Append(translation, pos, start - pos);
                string name = translation.Substring(start + 2, end - start - 2);
                string value = GetParameterValue(name, localParametersRoot);
                sb.Append(value ?? translation.Substring(start, end + 2 - start));
                pos = end + 2;
            }
            translation = sb.ToString();
        }

        private static string GetParameterValue(string name, GameObject root)
        {
            if (root != null)
                foreach (var c in root.GetComponents<Component>())
                    if (c is ILocalizationParamsManager m && m.GetParameterValue(name) is string v) return v;
            foreach (var m in ParamManagers)
                if (m != null && m.GetParameterValue(name) is string v) return v;
            return null;
        }

        // The code of a language is read from the language sources; none ship, so no language has one.
        public static string GetLanguageCode(string LanguageName) => string.Empty;

        public static void SetLanguageAndCode(string LanguageName, string LanguageCode, bool RememberLanguage = true, bool Force = false)
        {
            CurrentLanguage = LanguageName;
            CurrentLanguageCode = LanguageCode;
        }
    }
}
