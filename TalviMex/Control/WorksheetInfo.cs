namespace TalviMex.Control
{
    /// <summary>
    /// A worksheet's header in one language (the file's &lt;metadata lang=…&gt;).
    /// </summary>
    public class WorksheetInfo
    {
        /// <summary>
        /// Fixed when constructed; the other fields stay null until assigned.
        /// </summary>
        public string LanguageAbbr { get; private set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Translator { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string Keywords { get; set; }

        public WorksheetInfo(string languageAbbr)
        {
            LanguageAbbr = languageAbbr;
        }
    }
}
