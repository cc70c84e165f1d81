// Stand-in for I2 Localization: language sources with their languages and terms, and the
// translation of a term into the current language.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static List<LanguageSourceData> Sources { get; } = new();
        /// <summary>The player's language; the host can switch it.</summary>
        public static string CurrentLanguageCode { get; set; } = "en";

        /// <summary>The term's text in the current language from the first source holding it, or null.</summary>
        public static string GetTranslation(string Term)
        {
            var sources = Sources.GetEnumerator();
            while (sources.MoveNext())
            {
                var source = sources.Current;
                var term = source.GetTermData(Term, false);
                int language = source.LanguageIndex(CurrentLanguageCode);
                if (term != null && language >= 0) return term.Languages[language];
            }
            return null;
        }
    }

    public sealed class LanguageData
    {
        public string Code { get; set; }
    }

    public sealed class TermData
    {
        public Il2CppStringArray Languages { get; set; }
    }

    public sealed class LanguageSourceData
    {
        private readonly System.Collections.Generic.Dictionary<string, TermData> terms = new();
        public List<LanguageData> mLanguages { get; } = new();

        public TermData GetTermData(string term, bool allowCategoryMistmatch) => terms.TryGetValue(term, out var data) ? data : null;

        /// <summary>Adds the term with one empty text per language, or returns it if present.</summary>
        public TermData AddTerm(string term)
        {
            if (!terms.TryGetValue(term, out var data))
                terms.Add(term, data = new TermData { Languages = new Il2CppStringArray(mLanguages.Count) });
            return data;
        }

        internal int LanguageIndex(string code)
        {
            for (int index = 0; index < mLanguages.Count; index++)
                if (mLanguages[index].Code == code) return index;
            return -1;
        }
    }
}
