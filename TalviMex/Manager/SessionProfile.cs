/*
 * Holds the effective settings of one session: separators, number formatting, solver range,
 * language, units, drawing and page layout. Update applies requested changes from a
 * SessionOptions. It first copies the options' key-value pairs into this profile's own collection.
 * Then it loads a new language and applies display, numeric and page settings, then units. Last it
 * rebuilds the built-in function, variable and special-variable lists, which read the loaded
 * language. Language, units and presentation loading go back to the SessionsManager passed to the
 * constructor, and constructing a profile also makes it the global current profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalviMex.Manager
{
    public class SessionProfile : OptionsCollection
    {
        #region Session Properties
        /// <summary>
        /// Describes one predefined name. Its description comes from the current language's
        /// strings, and Value holds its content as an Entry, or null for names with no value such
        /// as continue and break.
        /// </summary>
        public class BuiltInVarInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }

            public Entry Value { get; set; }
        }

        /// <summary>
        /// Link to the instance of SessionsManager.
        /// </summary>
        SessionsManager Manager { get; set; }

        public Char ArgumentsSeparator { get; private set; }

        public Char DecimalSymbol { get; private set; }

        /// <summary>
        /// string, 3-letter name of the current units language.
        /// </summary>
        public String CurrentUnitsLanguage { get; private set; }

        public Guid NamingType { get; private set; }

        /// <summary>
        /// bool, default = false
        /// </summary>
        public Boolean TrailingZeros { get; private set; }

        /// <summary>
        /// Int32, default = 4 // amount of digits after decimal symbol
        /// </summary>
        public Int32 DecimalPlaces { get; private set; }

        /// <summary>
        /// Int32, default = 5
        /// </summary>
        public Int32 ExponentialThreshold { get; private set; }

        /// <summary>
        /// default = false
        /// </summary>
        public Boolean SignificantDigits { get; set; }

        /// <summary>
        /// -0.5 → -1 (FromZero)
        /// -0.5 → -0 (ToEven)
        /// </summary>
        public MidpointRounding RoundingMode { get; set; }

        /// <summary>
        /// default is 100
        /// </summary>
        public Int32 IntegralAccuracy { get; private set; }

        /// <summary>
        /// default = -20
        /// </summary>
        public Int32 SolveFromPoint { get; private set; }

        /// <summary>
        /// default = 20
        /// </summary>
        public Int32 SolveToPoint { get; private set; }

        /// <summary>
        /// DrawingManager of specified Session.
        /// </summary>
        public DrawingManager Drawing { get; private set; }

        /// <summary>
        /// Null until the first Update that names a language. PrepareBuiltInVariables and
        /// PrepareBuiltInSpecialVariables read descriptions from it, so they must run after
        /// LoadLanguage.
        /// </summary>
        public LanguageInfo CurrentLanguage { get; private set; }
        public UnitsSet CurrentUnits { get; private set; }

        List<BuiltInVarInfo> builtInVariables;

        public List<BuiltInVarInfo> BuiltInVariables { get { return builtInVariables; } }

        public PageModel PageModel { get; private set; }

        /// <summary>
        /// Builds the whole list from the current language's tooltip strings, then publishes it
        /// with a single assignment, so BuiltInVariables never exposes a half-built list.
        /// </summary>
        void PrepareBuiltInVariables()
        {
            List<BuiltInVarInfo> variables = new List<BuiltInVarInfo>
            {
                new BuiltInVarInfo { Name = "e", Description = CurrentLanguage.StringsToolTip[125],
                                     Value = new Entry("2.7182818284590452") },
                new BuiltInVarInfo { Name = "π", Description = CurrentLanguage.StringsToolTip[42],
                                     Value = new Entry("3.1415926535897932") }
            };
            // The value of i is stored as a term sequence rather than a number: operand 1 with no
            // arguments, a minus taking one argument, and the square-root function taking one
            // argument.
            variables.Add(new BuiltInVarInfo { Name = "i", Description = CurrentLanguage.StringsToolTip[43],
                                        Value = Entry.Create(
                                                    new[]
                                                    {
                                                        new Term("1", TermType.Operand, 0),
                                                        new Term("-", TermType.Operator, 1),
                                                        new Term(Functions.Sqrt, TermType.Function, 1)
                                                    })
            });
            // Infinity is likewise a term sequence: the ∞ operand followed by a one-argument plus.
            variables.Add(new BuiltInVarInfo { Name = "∞", Description = CurrentLanguage.StringsToolTip[41],
                                        Value = Entry.Create(
                                                    new[]
                                                    {
                                                        new Term("∞", TermType.Operand, 0),
                                                        new Term("+", TermType.Operator, 1)
                                                    })
            });
            variables.Add(new BuiltInVarInfo { Name = "continue", Description = CurrentLanguage.StringsToolTip[152], Value = null });
            variables.Add(new BuiltInVarInfo { Name = "break", Description = CurrentLanguage.StringsToolTip[151], Value = null });

            builtInVariables = variables;
        }

        List<BuiltInVarInfo> builtInSpecialVariables;

        public List<BuiltInVarInfo> BuiltInSpecialVariables { get { return builtInSpecialVariables; } }

        /// <summary>
        /// Only lastError is defined here, and its initial value is entry text for an empty quoted
        /// string.
        /// </summary>
        void PrepareBuiltInSpecialVariables()
        {
            List<BuiltInVarInfo> variables = new List<BuiltInVarInfo>
            {
                new BuiltInVarInfo { Name = "lastError", Description = CurrentLanguage.StringsFunctionsDescription[124],
                                     Value = new Entry("\"" + String.Empty + "\"") }
            };

            builtInSpecialVariables = variables;
        }

        /// <summary>
        /// Null until filled. Update treats null as a reason to call
        /// Functions.PrepareBuiltInFunctions, which happens on a profile's first Update.
        /// </summary>
        public TermInfo[] BuiltInFunctions { get; internal set; }

        #endregion


        #region Constructors

        /// <summary>
        /// Starts from the system separators and fixed numeric defaults. CurrentLanguage,
        /// NamingType and the built-in lists stay unset until the first Update. MakeGlobal runs
        /// last, so creating any profile replaces the global current one.
        /// </summary>
        internal SessionProfile(SessionsManager manager)
        {
            this.Manager = manager;
            ArgumentsSeparator = GlobalProfile.ArgumentsSeparatorSystem;
            DecimalSymbol = GlobalProfile.DecimalSymbolSystem;
            TrailingZeros = false;
            SignificantDigits = false;
            RoundingMode = MidpointRounding.ToEven;
            DecimalPlaces = 4;
            ExponentialThreshold = 5;
            IntegralAccuracy = 100;
            SolveFromPoint = -20;
            SolveToPoint = 20;

            CurrentUnits = new UnitsSet();
            Drawing = new DrawingManager(this);

            PageModel = new PageModel();

            MakeGlobal();
        }

        /// <summary>
        /// With several sessions, global code sees whichever profile was created or made global
        /// most recently.
        /// </summary>
        public void MakeGlobal()
        {
            GlobalParams.CurrentSessionProfile = this;
        }
        #endregion


        #region Loader Methods

        /// <summary>
        /// Chooses the language to activate and returns the naming type to use, throwing when no
        /// languages are available. If the request matches the current language's abbreviation
        /// (ignoring case), it returns the profile's existing NamingType and changes nothing.
        /// </summary>
        Guid LoadLanguage(String lang3Letter)
        {
            if (GlobalProfile.AvailableLanguages.Length == 0)
                throw new Exception("No language files loaded to select current one from.");

            // Language is not changed.
            if (this.CurrentLanguage != null && this.CurrentLanguage.Abbr.Equals(lang3Letter, StringComparison.InvariantCultureIgnoreCase))
                return NamingType;

            // Trying to find appropriate language to activate
            for (int i = 0; i < GlobalProfile.AvailableLanguages.Length; i++)
            {
                // While no language is current, ENG is picked on the way as a fallback, and an
                // exact match replaces it and ends the loop. For a request of DEU with [ENG, FRA]
                // and nothing current, ENG is taken and kept. If FRA were already current, no
                // fallback applies and FRA stays.
                LanguageInfo langInfoTmp = GlobalProfile.AvailableLanguages[i];

                // If current language can't be detected correctly
                // Or user switches to English
                if (this.CurrentLanguage == null && langInfoTmp.Abbr.Equals("ENG", StringComparison.InvariantCultureIgnoreCase))
                    this.CurrentLanguage = langInfoTmp;

                // got it!
                if (langInfoTmp.Abbr.Equals(lang3Letter, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.CurrentLanguage = langInfoTmp;
                    break;
                }
            }

            // Valid Language not found; set the first available one
            if (this.CurrentLanguage == null)
                this.CurrentLanguage = GlobalProfile.AvailableLanguages[0];

            // Language already loaded - return current NamingType
            if (this.CurrentLanguage.IsLoaded)
            {
                // An already-loaded language is reused as it is. Otherwise ActivateLanguage below
                // loads it through the manager before its naming type is read.
                return this.CurrentLanguage.NamingType;
            }

            // Load Specified language
            CurrentLanguage.ActivateLanguage(this.Manager);

            // If everuthing is ok we return NamingType
            return this.CurrentLanguage.NamingType;
        }

        /// <summary>
        /// Records the requested units language before handing this profile to the manager.
        /// CurrentUnits is replaced with a fresh set, so units from the previous load do not carry
        /// over.
        /// </summary>
        void LoadUnits(String unitsLang3Letter)
        {
            // Set a new UnitsOrientation
            CurrentUnitsLanguage = unitsLang3Letter;

            // Creating new instance of UnitsSet
            this.CurrentUnits = new UnitsSet();
            this.Manager.LoadUnitsInt(this);
        }

        void LoadPresentationSettings(String name, int? size)
        {
            // The name and size pass through unchanged, including null, to Drawing.Load for each
            // presentation file the manager finds.
            Manager.LoadPresentationSettingsInt(this, name, size);
        }
        #endregion


        #region Update
        /// <summary>
        /// Updates the current session profile according to the passed settings.
        /// </summary>
        public void Update(SessionOptions options)
        {
            Boolean redrawRequired = false;

            // Copies every entry of the options' own collection into this profile's collection by
            // key, before any typed setting is applied.
            foreach (var kvp in options)
            {
                this[kvp.Key] = kvp.Value;
            }

            Guid newNamingType = NamingType;
            // A language or units change counts only when a non-empty name is given and it
            // differs, ignoring case, from the current one. On a new profile CurrentLanguage is
            // null, so any given language counts.
            Boolean languageSet = !String.IsNullOrEmpty(options.Lang3Letter) && (CurrentLanguage == null || !options.Lang3Letter.Equals(CurrentLanguage.Abbr, StringComparison.InvariantCultureIgnoreCase));
            Boolean unitsSet = !String.IsNullOrEmpty(options.UnitsLang3Letter) && (CurrentUnits == null || !options.UnitsLang3Letter.Equals(CurrentUnitsLanguage, StringComparison.InvariantCultureIgnoreCase));

            if (languageSet)
            {
                // The language is loaded first because the units, built-in functions and variable
                // descriptions later in this method read it.
                newNamingType = LoadLanguage(options.Lang3Letter);
                redrawRequired = true;
            }

            // The nullable comparison is lifted, so a given separator equal to the current one
            // causes no redraw.
            if ((options.ArgumentsSeparator != null && options.ArgumentsSeparator != ArgumentsSeparator))
            {
                ArgumentsSeparator = options.ArgumentsSeparator.Value;
                redrawRequired = true;
            }

            if ((options.DecimalSymbol != null && options.DecimalSymbol != DecimalSymbol))
            {
                DecimalSymbol = options.DecimalSymbol.Value;
                redrawRequired = true;
            }

            // Presentation settings reload when a given font height differs from the drawing's, or
            // when the style differs from Drawing.Name. A null style is ignored only while
            // representations are available. For example, a null style with no representations
            // loaded still reloads if Drawing.Name is not null.
            if ((options.FontHeight != null && options.FontHeight != this.Drawing.FontSize) ||
                (!(options.RepresentationStyle == null && (GlobalProfile.Representations.Count > 0)) &&
                 (options.RepresentationStyle != this.Drawing.Name)))
            {
                LoadPresentationSettings(options.RepresentationStyle, options.FontHeight);
                redrawRequired = true;
            }

            // if these parameters are not provided, default values according to current Language will be used
            if (options.NamingType != null)
                newNamingType = options.NamingType.Value;

            // The numeric formatting and solver settings below update the profile without setting
            // redrawRequired.
            if (options.DecimalPlaces != null && options.DecimalPlaces != DecimalPlaces)
                DecimalPlaces = options.DecimalPlaces.Value;

            if (options.TrailingZeros != null && options.TrailingZeros != TrailingZeros)
                TrailingZeros = (Boolean)options.TrailingZeros;

            if (options.SignificantDigits != null && options.SignificantDigits != SignificantDigits)
                SignificantDigits = (Boolean)options.SignificantDigits;

            if (options.RoundingMode != null && options.RoundingMode != RoundingMode)
                RoundingMode = (MidpointRounding)options.RoundingMode;

            if (options.ExponentialThreshold != null && options.ExponentialThreshold != ExponentialThreshold)
                ExponentialThreshold = options.ExponentialThreshold.Value;

            if (options.IntegralAccuracy != null && options.IntegralAccuracy != IntegralAccuracy)
                IntegralAccuracy = (int)options.IntegralAccuracy;

            if (options.SolveFromPoint != null && options.SolveFromPoint != SolveFromPoint)
                SolveFromPoint = (int)options.SolveFromPoint;

            if (options.SolveToPoint != null && options.SolveToPoint != SolveToPoint)
                SolveToPoint = (int)options.SolveToPoint;

            if (options.ViewMode != null)
            {
                if (options.ViewMode.Value != this.PageModel.Mode)
                    this.PageModel.Mode = (PageModelViewMode)options.ViewMode;
            }

            if (options.PageMargins != null)
            {
                // Margins are compared side by side. When any side differs, the options'
                // PageMargins object itself is assigned to the page model.
                if (options.PageMargins.Left != this.PageModel.Margins.Left ||
                    options.PageMargins.Top != this.PageModel.Margins.Top ||
                    options.PageMargins.Right != this.PageModel.Margins.Right ||
                    options.PageMargins.Bottom != this.PageModel.Margins.Bottom)
                {
                    this.PageModel.Margins = options.PageMargins;
                }
            }

            if (options.PrintAreas != null && options.PrintAreas != this.PageModel.PrintAreas)
                this.PageModel.PrintAreas = (Boolean)options.PrintAreas;

            if (options.PrintGrid != null && options.PrintGrid != this.PageModel.PrintGrid)
                this.PageModel.PrintGrid = (Boolean)options.PrintGrid;

            if (options.PrintSimpleEqualsOnly != null && options.PrintSimpleEqualsOnly != this.PageModel.SimpleEqualsOnly)
                this.PageModel.SimpleEqualsOnly = (Boolean)options.PrintSimpleEqualsOnly;

            if (options.HeaderText != null && options.HeaderText != this.PageModel.Header.Text)
                this.PageModel.Header.Text = options.HeaderText;

            if (options.FooterText != null && options.FooterText != this.PageModel.Footer.Text)
                this.PageModel.Footer.Text = options.FooterText;

            // Units reload whenever the language changes, even if the units language is unchanged,
            // and UnitsLang3Letter is passed exactly as given.
            if (languageSet | unitsSet)
            {
                LoadUnits(options.UnitsLang3Letter);
            }

            // Functions are rebuilt when a different naming type is requested, when the language
            // changed, or while BuiltInFunctions is still null. The new naming type is assigned
            // before the profile goes to Functions.PrepareBuiltInFunctions, and
            // PrimitivesManager.Reset runs after the rebuild.
            if (options.NamingType != null && options.NamingType != NamingType || languageSet || BuiltInFunctions == null)
            {
                if (newNamingType != NamingType)
                    NamingType = newNamingType;

                Functions.PrepareBuiltInFunctions(this);

                PrimitivesManager.Reset();

                redrawRequired = true;
            }

            if ((options.NamingType != null && options.NamingType != NamingType) || languageSet || BuiltInVariables == null)
            {
                PrepareBuiltInVariables();
            }

            // Special variables are rebuilt only on a language change or first use; the naming
            // type is not checked here.
            if (languageSet || builtInSpecialVariables == null)
            {
                PrepareBuiltInSpecialVariables();
            }

            options.RedrawRequired = redrawRequired;
        }
        #endregion
    }
}
