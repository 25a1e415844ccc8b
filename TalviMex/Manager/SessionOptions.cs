/*
 * Carries a set of requested session settings into SessionProfile.Update. Update copies each
 * non-null value that differs from the profile's current one and leaves null ones untouched. An
 * instance can start empty through the parameterless constructor, or be seeded from a CultureInfo
 * with the language, units language, representation style and both separators. After Update runs,
 * RedrawRequired tells the caller whether the change affects rendering.
 */
using System;
using System.Globalization;

namespace TalviMex.Manager
{
    /// <summary>
    /// Every setting is nullable, so an absent value means keep the profile's current one rather
    /// than reset it to a default.
    /// </summary>
    public class SessionOptions : OptionsCollection
    {
        #region Public Properties

        // char
        public Char? ArgumentsSeparator { get; set; }

        // char
        public Char? DecimalSymbol { get; set; }

        // string Language name
        public String Lang3Letter { get; set; }

        // string Language name
        public String UnitsLang3Letter { get; set; }

        // string Representation name
        public String RepresentationStyle { get; set; }

        // Guid
        Guid? _namingType = null;
        public Guid? NamingType { get { return _namingType; } }

        // bool
        Boolean? _TrailingZeros = null;
        public Boolean? TrailingZeros { get { return _TrailingZeros; } }

        // int, in pixels
        public Int32? FontHeight { get; set; }

        // default = 4
        Int32? _decimalPlaces = null;
        public Int32? DecimalPlaces { get { return _decimalPlaces; } }

        // default = 5
        Int32? _exponentialThreshold = null;
        public Int32? ExponentialThreshold { get { return _exponentialThreshold; } }

        // default = 100
        Int32? _IntegralAccuracy = null;
        public Int32? IntegralAccuracy { get { return _IntegralAccuracy; } }

        // default = -20
        Int32? _solveFromPoint = null;
        public Int32? SolveFromPoint { get { return _solveFromPoint; } }

        // default = 20
        Int32? _solveToPoint = null;
        public Int32? SolveToPoint { get { return _solveToPoint; } }

        // bool
        Boolean? _significantDigits = null;
        public Boolean? SignificantDigits { get { return _significantDigits; } }

        // ToEven || FromZero
        MidpointRounding? _RoundingMode = null;
        public MidpointRounding? RoundingMode { get { return _RoundingMode; } }

        // presentation document view mode
        PageModelViewMode? _viewMode = null;
        public PageModelViewMode? ViewMode { get { return _viewMode; } }

        String _headerText = null;
        public string HeaderText { get { return _headerText; } }

        String _footerText = null;
        public string FooterText { get { return _footerText; } }

        Boolean? _printGrid;
        public Boolean? PrintGrid { get { return _printGrid; } }

        Boolean? _printAreas;
        public Boolean? PrintAreas { get { return _printAreas; } }

        Boolean? _printSimpleEqualsOnly;
        public Boolean? PrintSimpleEqualsOnly { get { return _printSimpleEqualsOnly; } }

        PageMargins _pageMargins = null;
        public PageMargins PageMargins { get { return _pageMargins; } }
        #endregion


        #region Constructors
        public SessionOptions()
        {
        }

        /// <summary>
        /// The interface language and the units language both take the culture's three-letter ISO
        /// name, so one culture selects both. SessionsManager.FetchProfile needs Lang3Letter to be
        /// non-empty when it creates a new session.
        /// </summary>
        public SessionOptions(CultureInfo cultureInfo)
            : this()
        {
            this.RedrawRequired = false;

            Lang3Letter = cultureInfo.ThreeLetterISOLanguageName;
            UnitsLang3Letter = cultureInfo.ThreeLetterISOLanguageName;
            RepresentationStyle = "Default";

            // Only the first character of each culture string is kept, because the profile stores
            // single characters. For a culture whose decimal separator is "," and whose list
            // separator is ";", these become ',' and ';'.
            DecimalSymbol = cultureInfo.NumberFormat.NumberDecimalSeparator[0];
            ArgumentsSeparator = cultureInfo.TextInfo.ListSeparator[0];
        }
        #endregion

        #region Internal Members

        bool redrawRequired;

        /// <summary>
        /// SessionProfile.Update writes this as its last step. It is true when the language, either
        /// separator, the presentation style or font height, or the built-in functions changed. Its
        /// getter is internal as well, so only code in this assembly reads it.
        /// </summary>
        internal bool RedrawRequired
        {
            get { return redrawRequired; }
            set { redrawRequired = value; }
        }
        #endregion
    }
}
