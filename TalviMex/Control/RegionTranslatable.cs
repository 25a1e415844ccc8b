/*
 * Keeps one value per language abbreviation in a dictionary whose keys ignore case. The setters
 * store a value under a given language or under the current one, and the getter returns null for a
 * language that is missing. SetCurrentValue picks a value and passes it to LanguageChange, which
 * subclasses override to show it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A region holding one value per language (by the language's Abbr).
    /// </summary>
    public abstract class RegionTranslatable : RegionBase
    {
        private Dictionary<string, object> translations = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected RegionTranslatable(SessionProfile sessionProfile) : base(sessionProfile)
        {
        }

        protected RegionTranslatable(RegionTranslatable value) : base(value)
        {
            // The copy gets its own dictionary, also ignoring case, but the stored values are the
            // same objects.
            this.translations = new Dictionary<string, object>(value.translations, StringComparer.OrdinalIgnoreCase);
        }

        public bool ContainsTranslationValue(string language)
        {
            return translations.ContainsKey(language);
        }

        public object GetTranslationValue(string language)
        {
            object value;
            return translations.TryGetValue(language, out value) ? value : null;
        }

        public void SetTranslationValue(object value)
        {
            this.SetTranslationValue(value, SessionProfile.CurrentLanguage.Abbr);
        }

        public void SetTranslationValue(object value, string language)
        {
            // Replaces any earlier value, and "eng" and "ENG" are the same key.
            translations[language] = value;
        }

        /// <summary>
        /// Shows the value of the current language, else English, else any.
        /// </summary>
        public void SetCurrentValue()
        {
            object value;
            // When neither the current language nor "ENG" is found but entries exist, value is
            // null and the first entry is used. A null stored value also falls to the first entry.
            // An empty dictionary calls nothing.
            if (translations.TryGetValue(SessionProfile.CurrentLanguage.Abbr, out value) || translations.TryGetValue("ENG", out value) || translations.Count > 0)
                this.LanguageChange(value ?? translations.Values.First());
        }

        protected virtual void LanguageChange(object value)
        {
        }
    }
}
