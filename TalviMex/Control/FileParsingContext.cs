/*
 * Carries the settings that reading or writing one file depends on. The constructor seeds the
 * version from the running program's global info, and the language and decimal places from the
 * session. The remaining numeric-format fields stay at their defaults until a caller sets them.
 */
using System;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// What reading or writing one file needs to know: the file's generator version, language and calculation settings.
    /// </summary>
    public class FileParsingContext
    {
        public SessionProfile SessionProfile { get; private set; }
        public Version Version { get; set; }
        public string Language { get; set; }
        public FractionsType FractionType { get; set; }
        public int DecimalPlaces { get; set; }
        public int ExponentialThreshold { get; set; }
        public bool TrailingZeros { get; set; }
        public bool SignificantDigitsMode { get; set; }
        public MidpointRounding Rounding { get; set; }

        public FileParsingContext(SessionProfile sessionProfile)
        {
            this.SessionProfile = sessionProfile;
            // Defaults to the running program's version; the public setter lets a reader record
            // the file's own version instead.
            this.Version = GlobalProfile.Info.Version;
            this.Language = sessionProfile.CurrentLanguage.Abbr;
            this.DecimalPlaces = sessionProfile.DecimalPlaces;
        }
    }
}
