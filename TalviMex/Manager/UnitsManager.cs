/*
 * Builds the program's unit tables from XML unit definition files. Load sends the file named
 * Units.xml to Init, which parses its prefixes, dimensions and units into static parse state.
 * Every other path goes through Extend, which adds entries to the same unit list or overrides
 * entries already in it. Finish then calls Apply, which turns the parsed units into UnitInfo
 * dictionaries twice: once in ENG for the static built-in tables and their cross-system conversion
 * relations, and once in the session's units language for sessionProfile.CurrentUnits. Apply then
 * clears the parse state, and TryGetUnit and GetCurrentUnitName look names up in the finished
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace TalviMex.Manager
{
    public class UnitsManager
    {
        /// <summary>
        /// Binds the "ns" prefix that every XPath query in this class uses, so elements are matched
        /// inside the schema namespace and not by bare name.
        /// </summary>
        XmlNamespaceManager nsManager;
        /// <summary>
        /// The built-in tables are filled once, in ENG, by the first Apply that finds them null,
        /// and CalculateSystemsRelations then adds conversion relations to them. Linear and
        /// non-linear units are split by whether the unit has an offset.
        /// </summary>
        public static Dictionary<string, UnitInfo> BuiltInUnitsNonLinear { get; set; }
        public static Dictionary<string, UnitInfo> BuiltInUnitsLinear { get; set; }
        public static Dictionary<int, DimensionInfo> BuiltInDimensions { get; set; }
        public static List<string> BuiltInUnitsSystems { get; set; }
        /// <summary>
        /// Reset by Init to hold the master file, then appended to by each Extend in the order the
        /// extensions are applied.
        /// </summary>
        public static List<string> CurrentUnitsFileNames { get; set; }

        /// <summary>
        /// Filled only by DerivedUnit.AddSynonym, so it lists every language that has at least one
        /// unit name. Apply uses it to decide whether the UI language can also serve as the units
        /// language.
        /// </summary>
        public static List<string> AvailableUnitsLanguages = new List<string>();

        /// <summary>
        /// Read by NormName; when false, the listed special characters in unit names are spelled
        /// out in ASCII before encoding.
        /// </summary>
        public static bool UseSpecialSymbols = true;

        public static string DefaultUnitsSystemName = "Metric";
        XmlDocument xmlDoc = new XmlDocument();
        /// <summary>
        /// Parse state shared between Init, Extend and Apply. It holds the master document, the
        /// prefixes keyed by language and then ENG name, the dimensions by id, and the growing unit
        /// list. Apply sets all of it back to null.
        /// </summary>
        static UnitsManager masterSet;
        static Dictionary<string, Dictionary<string, UnitPrefix>> prefixes;
        static SortedDictionary<int, UnitDimension> dimensions;
        static List<Unit> units;
        /// <summary>
        /// Name of the extension file being parsed. Overrides pass it to PrepareToBeOverriden, so a
        /// unit is reset only once per file.
        /// </summary>
        static string extensionFileName;

        #region Maps
        /// <summary>
        /// One prefix as read from a prefixes/add node in one language. Name is the translated
        /// spelling, and the multiplier is Factor times ten to the power Exp.
        /// </summary>
        class UnitPrefix
        {
            public string Name { get; set; }

            string lang;

            public string Lang
            {
                set { lang = value; }
            }

            public string Factor { get; set; }

		    public int Exp { get; set;}

            /// <summary>
            /// The first ENG name of the prefix node, which is not always the ENG name at the same
            /// index. IterateThroughItems uses it as the spelling of the prefixed unit's lookup
            /// name.
            /// </summary>
            public string DefaultName { get; set; }

            /// <summary>
            /// Builds "Name=factor*10^exp" and leaves out default parts. With Factor "1" and Exp 3
            /// the result is "*10^3", trimmed to "10^3". With Factor "1" and Exp 0 nothing is left,
            /// so the method throws.
            /// </summary>
            public override string ToString()
            {
                string result = string.Empty;
                if (Factor != "1")
                {
                    result += Factor;
                }
                if (Exp != 0)
                {
                    result += "*10^" + Exp;
                }
                result = result.TrimStart('*');
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Prefix cannot be useless. At least factor or exp should be non-default.");
                }
                return Name + "=" + result;
            }
        }

        /// <summary>
        /// Ties a unit to one named quantity and its dimension. A Unit collects several of these
        /// when the same name is defined under more than one property group.
        /// </summary>
        class UnitProperty
        {
            public string Title { get; private set; }

            public UnitDimension Dimension { get; private set; }

            public UnitProperty(string title, UnitDimension dimension)
            {
                Title = title;
                Dimension = dimension;
            }

            public override string ToString()
            {
                return Dimension.ToString() + (string.IsNullOrEmpty(Title) ? string.Empty : " (" + Title + ")");
            }
        }
        /// <summary>
        /// A physical dimension. It is identified either by a base unit name or by a Connection
        /// expression that defines it in terms of other units. Id 0 is the generic dimension given
        /// to constants and to units that define their own base unit or connection.
        /// </summary>
        class UnitDimension : DescriptionContainer
        {
            public string BaseUnit { get; private set; }

            public Term[] Connection { get; private set; }

            public UnitDimension(SessionProfile sessionProfile, int id)
                : this(sessionProfile, id, string.Empty, string.Empty, string.Empty)
            {
            }

            /// <summary>
            /// The description is resolved before the base constructor runs. Id 0 takes a fixed GUI
            /// string; any other id takes the supplied description, or else the GUI string at that
            /// id.
            /// </summary>
            public UnitDimension(SessionProfile sessionProfile, int id, string baseUnit, string connection, string defaultDescription)
                : base(sessionProfile, id, id==0 ? sessionProfile.CurrentLanguage.StringsGUI[614] : (string.IsNullOrEmpty(defaultDescription) ? sessionProfile.CurrentLanguage.StringsGUI[id] : defaultDescription))
            {
                if (!string.IsNullOrEmpty(connection))
                {
                    Connection = TermsConverter.ToTerms(connection);
                }

                // An empty base unit becomes "1", so a dimension without a named base unit is
                // treated as dimensionless, and FillGlobals can always build a connection term
                // from BaseUnit.
                if (!string.IsNullOrEmpty(baseUnit))
                {
                    BaseUnit = baseUnit;
                }
                else
                {
                    BaseUnit = "1";
                }
            }

            /// <summary>
            /// Shows "Description (definition)", where the definition is the connection expression
            /// if there is one and otherwise the base unit.
            /// </summary>
            public override string ToString()
            {
                string s = string.Empty;
                if (Connection != null)
                {
                    s = TermsConverter.ToString(Connection);
                }
                else
                {
                    if (!string.IsNullOrEmpty(BaseUnit))
                    {
                        s = BaseUnit;
                    }
                    else
                    {
                        return Description;
                    }
                }

                return string.Format("{0} ({1})", Description, s);
            }
        }

        /// <summary>
        /// One prefix requested for a unit by an extension element. DefaultName is the prefix's ENG
        /// name, used to find it in the prefixes map, and Id and Description go to the prefixed
        /// unit that gets created.
        /// </summary>
        class UnitExtension
        {
            public int Id { get; set; }

            public string DefaultName { get; set; }

            public string Description { get; set; }

            public override string ToString()
            {
                return string.Format("{0} ({1})", DefaultName, Id);
            }
        }

        /// <summary>
        /// Base class for anything with a numeric id and a human-readable description. The session
        /// profile is kept so that Clone can rebuild an object.
        /// </summary>
        class DescriptionContainer
        {
            public int Id { get; protected set; }

            public string Description { get; protected set; }

            protected SessionProfile sessionProfile { get; set; }

            public DescriptionContainer(SessionProfile sessionProfile, int id, string defaultDescription)
            {
                this.sessionProfile = sessionProfile;

                Id = id;
                // Id 0 takes the given text as is, even when it is empty. A non-zero id with no
                // text falls back to the GUI string table at that id.
                if (Id == 0 || !string.IsNullOrEmpty(defaultDescription))
                {
                    Description = defaultDescription;
                }
                else
                {
                    Description = sessionProfile.CurrentLanguage.StringsGUI[Id];
                }
            }
        }

        /// <summary>
        /// A unit definition with per-language synonyms. Factor and Offset are parsed expressions
        /// relative to the dimension's base unit or connection. Main units are stored as Unit;
        /// prefixed variants such as a kilo form live in the PrefixedUnits list of their Unit.
        /// </summary>
        class DerivedUnit : DescriptionContainer, ICloneable
        {
            public UnitDimension Dimension { get; private set; }

            public string Name { get; protected set; }

            /// <summary>
            /// The name given at construction. SwitchUnitToDerived does not change it, so prefixed
            /// names such as prefix plus InitialName stay built from the original unit.
            /// </summary>
            public string InitialName { get; private set; }

            public Term[] Factor { get; protected set; }

            public Term[] Offset { get; protected set; }

            public Dictionary<string, List<string>> Synonyms { get; protected set; }

            /// <summary>
            /// The raw factor, offset and exponent from the XML, kept so that an override entry can
            /// rebuild the unit from the same values.
            /// </summary>
            public string InitFactor { get; protected set; }

            public string InitOffset { get; protected set; }

            public int InitExp { get; protected set; }

            /// <summary>
            /// Combines the unit's factor, its exponent and an optional prefix into one factor
            /// string, then parses it into Terms. mainUnitDescription is not used here.
            /// </summary>
            public DerivedUnit(SessionProfile sessionProfile, int id, string defaultDescription, string name, string factor, int exp, string offset, UnitDimension dimension, UnitPrefix prefix, string mainUnitDescription)
                : base(sessionProfile, id, defaultDescription)
            {
                InitFactor = factor;
                InitOffset = offset;
                InitExp = exp;

                Dimension = dimension;
                Name = name;
                InitialName = Name;

                // Factor "1" is left out because it is implicit. A leading "*" left by an omitted
                // part is trimmed further down.
                string result = string.Empty;
                if (factor != "1")
                {
                    result += factor;
                }
                // Prefix and unit exponents add up. For example, exp 0 plus a prefix with Exp 3
                // gives resultExp 3.
                int resultExp = exp;
                if (prefix != null)
                {
                    resultExp += prefix.Exp;
                }
                if (prefix != null && prefix.Factor != "1")
                {
                    result += "*" + prefix.Factor;
                }
                if (resultExp != 0)
                {
                    // An exponent of 1 is written as a plain "10"; any other non-zero exponent as
                    // "{10^n}". Factor "2.54" with exp -2 gives "2.54*{10^-2}", and factor "1"
                    // with resultExp 3 gives "{10^3}".
                    result += "*" + (resultExp == 1 ? "10" : "{10^" + resultExp + "}");
                }
                result = result.TrimStart('*');
                if (string.IsNullOrEmpty(result))
                {
                    result = "1";
                }
                // When the whole factor is just the unit's own name, as for value entries whose
                // factor is their name, Factor stays null. ToString and FillGlobals treat that
                // unit as its own definition.
                if (result != name)
                {
                    Factor = TermsConverter.ToTerms(result);
                }
                // Offset stays null for missing, "0" or self-named offsets. FillGlobals files
                // units with a non-null Offset in the non-linear tables.
                if (!string.IsNullOrEmpty(offset) && offset != "0" && offset != name)
                {
                    Offset = TermsConverter.ToTerms(offset);
                }
                Synonyms = new Dictionary<string, List<string>>();
            }

            /// <summary>
            /// Copy constructor. Factor, Offset and Synonyms are reference types, so the copy
            /// shares the same arrays and synonym dictionary, and synonyms added to either object
            /// show up in both.
            /// </summary>
            public DerivedUnit(SessionProfile sessionProfile, DerivedUnit derivedUnit)
                : base(sessionProfile, derivedUnit.Id, derivedUnit.Description)
            {
                Dimension = derivedUnit.Dimension;
                Factor = derivedUnit.Factor;
                Id = derivedUnit.Id;
                InitialName = derivedUnit.InitialName;
                Name = derivedUnit.Name;
                Offset = derivedUnit.Offset;
                Synonyms = derivedUnit.Synonyms;

                InitFactor = derivedUnit.InitFactor;
                InitOffset = derivedUnit.InitOffset;
                InitExp = derivedUnit.InitExp;
            }

            /// <summary>
            /// Adds a synonym to the per-language list, skipping duplicates. It also registers the
            /// language in the static AvailableUnitsLanguages list that Apply consults.
            /// </summary>
            public void AddSynonym(string name, string lang)
            {
                List<string> names = null;
                if (!Synonyms.ContainsKey(lang))
                {
                    names = new List<string>();
                    Synonyms.Add(lang, names);
                }
                else
                {
                    names = Synonyms[lang];
                }
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
                if (!AvailableUnitsLanguages.Contains(lang))
                {
                    AvailableUnitsLanguages.Add(lang);
                }
            }

            /// <summary>
            /// Renders "Name=factor+(offset)*definition (Description)". Factor "1" and offset "0"
            /// are left out, and the leading "+" or "*" left by an omitted part is trimmed. The
            /// description appears only for units with a positive id.
            /// </summary>
            public override string ToString()
            {
                string desc = Id > 0 ? " (" + Description + ")" : string.Empty;

                if (Factor == null)
                {
                    return Name + desc;
                }

                // A unit whose factor is exactly its own name is its own definition, so only the
                // name is shown.
                if (Factor.Length == 1 && Name == Factor[0].Text)
                {
                    return Name + desc;
                }
                string factor = string.Empty;
                if (Factor != null)
                {
                    if (Factor.Length != 1 || Factor[0].Text != "1")
                    {
                        factor += TermsConverter.ToString(Factor);
                    }
                }
                if (Offset != null)
                {
                    if (Offset.Length != 1 || Offset[0].Text != "0")
                    {
                        factor += "+(" + TermsConverter.ToString(Offset) + ")";
                    }
                }
                factor = factor.TrimStart('+');

                // The unit is expressed relative to the dimension, through either its connection
                // expression or its base unit name.
                if (Dimension.Connection != null)
                {
                    factor += "*" + TermsConverter.ToString(Dimension.Connection);
                }
                else if (!string.IsNullOrEmpty(Dimension.BaseUnit))
                {
                    factor += "*" + Dimension.BaseUnit;
                }

                factor = factor.TrimStart('*');
                return Name + "=" + factor + desc;
            }

            #region ICloneable Members

            /// <summary>
            /// Builds a new DerivedUnit through the main constructor with neutral values (factor
            /// "1", exp 0, offset "0", no prefix) and then copies in this unit's Factor, Offset and
            /// Synonyms by reference. InitFactor, InitOffset and InitExp are therefore the neutral
            /// values, and InitialName is the current Name.
            /// </summary>
            public object Clone()
            {
                return new UnitsManager.DerivedUnit(sessionProfile, this.Id, this.Description, this.Name, "1", 0, "0", this.Dimension, null, string.Empty)
                {
                    Factor = this.Factor,
                    Offset = this.Offset,
                    Synonyms = this.Synonyms
                };
                
            }
            #endregion
        }

        /// <summary>
        /// A main unit. It adds the unit system it belongs to, the properties it measures and its
        /// prefixed variants. Comparison by Name is used when GetUnits sorts the list.
        /// </summary>
        class Unit : DerivedUnit, IComparable<Unit>
        {
            /// <summary>
            /// Set to the extension file name while that file overrides this unit, so repeated
            /// overrides from one file do not wipe each other's results.
            /// </summary>
            public string ExtendedBy { get; set; }

            public string System { get; private set; }

            public List<UnitProperty> Properties { get; private set; }

            public List<DerivedUnit> PrefixedUnits { get; private set; }

            public Unit(SessionProfile sessionProfile, UnitProperty property, int id, string defaultDescription, string name, string system, string factor, int exp, string offset)
                : base(sessionProfile, id, defaultDescription, name, factor, exp, offset, property.Dimension, null, string.Empty)
            {
                Properties = new List<UnitProperty>();
                Properties.Add(property);
                this.System = system;
                PrefixedUnits = new List<DerivedUnit>();
            }

            public Unit(SessionProfile sessionProfile, DerivedUnit derivedUnit, string system)
                : base(sessionProfile, derivedUnit)
            {
                Properties = new List<UnitProperty>();
                this.System = system;
                PrefixedUnits = new List<DerivedUnit>();
            }

            public void AddProperty(UnitProperty property)
            {
                Properties.Add(property);
            }

            /// <summary>
            /// Linear search by exact Name. It returns the first match, or null when no prefixed
            /// unit has that name.
            /// </summary>
            public DerivedUnit GetDerivedUnitByName(string name)
            {
                DerivedUnit existingDerivedUnit = null;
                foreach (DerivedUnit du in PrefixedUnits)
                {
                    if (du.Name == name)
                    {
                        existingDerivedUnit = du;
                        break;
                    }
                }
                return existingDerivedUnit;
            }

            /// <summary>
            /// Promotes the prefixed unit with the given name to be the main unit, and moves the
            /// current main unit into PrefixedUnits as a clone. The caller must make sure the name
            /// exists, because the existing entry is dereferenced without a check.
            /// </summary>
            internal void SwitchUnitToDerived(SessionProfile sessionProfile, string name)
            {
                DerivedUnit existingDerivedUnit = GetDerivedUnitByName(name);
                // The clone must be taken before the fields below are overwritten, or the demoted
                // entry would carry the promoted unit's data.
                DerivedUnit clonedDerivedUnit = (DerivedUnit)Clone();
                PrefixedUnits.Remove(existingDerivedUnit);
                PrefixedUnits.Add(clonedDerivedUnit);

                // Dimension, System, Properties and InitialName are not swapped, so the promoted
                // unit keeps the original unit's dimension, system and property list.
                Id = existingDerivedUnit.Id;
                Description = existingDerivedUnit.Description;
		        Name = existingDerivedUnit.Name;
		        Factor = existingDerivedUnit.Factor;
		        Offset = existingDerivedUnit.Offset;
		        Synonyms = existingDerivedUnit.Synonyms;

                InitFactor = existingDerivedUnit.InitFactor;
                InitOffset = existingDerivedUnit.InitOffset;
                InitExp = existingDerivedUnit.InitExp;
            }

            public override string ToString()
            {
                return base.ToString();
            }

            /// <summary>
            /// Orders units by name with string.Compare, which uses the current culture.
            /// </summary>
            public int CompareTo(Unit other)
            {
                return string.Compare(this.Name, other.Name);
            }

            /// <summary>
            /// Clears properties, prefixed units and synonyms so that an override entry can rebuild
            /// them. A second call from the same extension file returns early, which keeps what the
            /// earlier override in that file added.
            /// </summary>
            internal void PrepareToBeOverriden(string extendedBy)
            {
                if (ExtendedBy == extendedBy)
                {
                    return;
                }
                ExtendedBy = extendedBy;
                Properties = new List<UnitProperty>();
                PrefixedUnits = new List<DerivedUnit>();
                Synonyms = new Dictionary<string, List<string>>();
            }
        }
        #endregion

        /// <summary>
        /// The namespace manager is created from the document's name table and the prefix is
        /// registered before Load. Load then parses the whole stream into memory, and the caller
        /// owns and disposes the stream.
        /// </summary>
        private UnitsManager(Stream stream)
        {
            nsManager = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
            nsManager.AddNamespace("ns", "http://talvimex.info/schemas/entries/1.0");
            xmlDoc.Load(stream);
        }

        /// <summary>
        /// One name from a translation attribute, together with its position in that attribute. The
        /// position is what links a translated name to the ENG name at the same index.
        /// </summary>
        struct TranslationValue
        {
            public string Name { get; set;}

            public int Index { get; set; }
        }

        delegate void HandleTranslationDelegate(TranslationValue transValue, string lang, string defaultName, string defaultNameIndexed);
        delegate void HandleUnitDelegate(Unit unit, string name, string lang);

        /// <summary>
        /// A missing attribute gives an empty array, so a language without the attribute produces
        /// no callbacks.
        /// </summary>
        TranslationValue[] GetTranslationValues(XmlAttribute arg, bool doSplitBySpaces)
        {
			if (arg == null)
            {
                return new TranslationValue[0];
            }
            string[] names = null;
            if (doSplitBySpaces)
            {
                // Names are separated by single spaces. Two spaces in a row yield an empty name,
                // which IterateThroughTranslations then skips.
                names = arg.Value.Split(new char[] { ' ' });
            }
            else
            {
                names = new string[] { arg.Value };
            }

            TranslationValue[] result = new TranslationValue[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                string s = names[i];
                if (doSplitBySpaces)
                {
                    // An underscore stands for a space inside one name; for example "square_metre"
                    // becomes "square metre".
                    s = s.Replace('_', ' ');
                }
                result[i] = new TranslationValue() { Name = s, Index = i };
            }

            return result;
        }

        /// <summary>
        /// Collects the plain attribute as ENG and every attribute whose qualified name starts with
        /// "lang" under its upper-cased local name, so "lang:fin" becomes "FIN". Two attributes
        /// that map to the same key make Dictionary.Add throw.
        /// </summary>
        Dictionary<string, TranslationValue[]> GetTranslations(XmlAttributeCollection attrs, string attrName)
        {
            // Titles are free text, so only name-like attributes are split into several names.
            bool doSplitBySpaces = attrName != "title";

            Dictionary<string, TranslationValue[]> result = new Dictionary<string, TranslationValue[]>();
            // ENG is added first because IterateThroughTranslations requires the first non-empty
            // name it meets to be an ENG one.
            result.Add("ENG", GetTranslationValues(attrs[attrName], doSplitBySpaces));

            foreach (XmlAttribute attr in attrs)
            {
                if (attr.Name.StartsWith("lang"))
                {
                    result.Add(attr.LocalName.ToUpper(), GetTranslationValues(attr, doSplitBySpaces));
                }
            }
            return result;
        }

        /// <summary>
        /// Calls action for every non-empty name in every language. defaultName is the first ENG
        /// name of the attribute. defaultNameIndexed is the ENG name at the same position, which is
        /// empty when the other language lists more names than ENG. A name in another language with
        /// no ENG name before it throws.
        /// </summary>
        void IterateThroughTranslations(XmlAttributeCollection attrs, string attrName, HandleTranslationDelegate action)
        {
            Dictionary<string, TranslationValue[]> translations = GetTranslations(attrs, attrName);

            string defaultName = string.Empty;
            Dictionary<int, string> defaultNames = new Dictionary<int, string>();
            foreach (KeyValuePair<string, TranslationValue[]> pair in translations)
            {
                foreach (TranslationValue translation in pair.Value)
                {
                    if (!string.IsNullOrEmpty(translation.Name))
                    {
                        // The first non-empty name fixes the default for the whole attribute, and
                        // it has to be an ENG name.
                        if (string.IsNullOrEmpty(defaultName))
                        {
                            if (pair.Key != "ENG")
                            {
                                throw new Exception("No default unit specified.");
                            }
                            defaultName = translation.Name;
                        }
                        // ENG names are recorded by position as they are visited, so translations
                        // met later can look up their ENG counterpart by index.
                        if (pair.Key == "ENG")
                        {
                            defaultNames.Add(translation.Index, translation.Name);
                        }
                        action(translation, pair.Key, defaultName, defaultNames.ContainsKey(translation.Index) ? defaultNames[translation.Index] : string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses an already listed unit with the default name, or else adds either the override's
        /// initialUnit or a new Unit built from the remaining arguments. The unit returned is the
        /// one that later synonyms and prefixes attach to.
        /// </summary>
        Unit TryAddToUnits(SessionProfile sessionProfile, List<Unit> units, Unit initialUnit, string defName, UnitProperty property, int id, string defaultDescription, string name, string system, string factor = "1", int exp = 0, string offset = "0")
        {
            Unit defaultUnitDefinition = null;
            foreach (Unit u in units)
            {
                if (u.Name == defName)
                {
                    defaultUnitDefinition = u;
                    break;
                }
            }
            // Connection arrays are compared by reference, so the property joins the existing unit
            // only when both dimensions hold the same array or both have none. Otherwise another
            // entry with the same name is appended.
            if (defaultUnitDefinition != null && defaultUnitDefinition.Dimension.Connection == property.Dimension.Connection)
            {
                defaultUnitDefinition.AddProperty(property);
            }
            else
            {
                // An override brings back the unit object it removed from the list. The unit keeps
                // its identity, its Init values and its system, and only gains the new property.
                if (initialUnit != null)
                {
                    defaultUnitDefinition = initialUnit;
                    defaultUnitDefinition.AddProperty(property);
                }
                else
                {
                    defaultUnitDefinition = new Unit(sessionProfile, property, id, defaultDescription, name, system, factor, exp, offset);
                }
                units.Add(defaultUnitDefinition);
            }
            return defaultUnitDefinition;
        }

        /// <summary>
        /// Handles one synonym element. The unit is created or fetched on its first ENG name, and
        /// every name in every language becomes a synonym of it and is passed to action for prefix
        /// handling. Elements with a prefix attribute are not processed here; IterateThroughItems
        /// attaches them to prefixed units instead.
        /// </summary>
        void StartHandlingUnit(SessionProfile sessionProfile, List<Unit> units, Unit initialUnit, XmlAttributeCollection attrs, string prefix, string factor, string id, string defaultDescription, int exp, string offset, UnitProperty unitProperty, string system, HandleUnitDelegate action)
        {
            Unit defaultUnitDefinition = null;

            IterateThroughTranslations(attrs, "name", delegate(TranslationValue transValue, string lang, string defaultName, string defaultNameIndexed)
            {
                // A synonym element with a prefix belongs to a prefixed unit, so it adds nothing
                // at this level.
                if (string.IsNullOrEmpty(prefix))
                {
                    if (defaultUnitDefinition == null)
                    {
                        if (lang != "ENG")
                        {
                            throw new Exception("No default unit specified.");
                        }
                        defaultUnitDefinition = TryAddToUnits(sessionProfile, units, initialUnit, transValue.Name, unitProperty, Int32.Parse(id), defaultDescription, transValue.Name, system, factor, exp, offset);
                    }
                    defaultUnitDefinition.AddSynonym(transValue.Name, lang);
                    action(defaultUnitDefinition, transValue.Name, lang);
                }
            });

            // If one of the unit's prefixed variants is the dimension's base unit, that variant
            // becomes the main unit. For example, a unit g with a prefixed kg, in a dimension
            // whose base unit is kg, ends with kg as the main unit and g among its prefixed units.
            if ((defaultUnitDefinition != null) && (defaultUnitDefinition.GetDerivedUnitByName(defaultUnitDefinition.Dimension.BaseUnit) != null))
            {
                defaultUnitDefinition.SwitchUnitToDerived(sessionProfile, defaultUnitDefinition.Dimension.BaseUnit);
            }
        }

        /// <summary>
        /// Reads every prefixes/add node into a map from language to the ENG prefix name to a
        /// UnitPrefix. Each translated name is filed under the ENG name at the same index, so
        /// lookups by the ENG name work in every language.
        /// </summary>
        Dictionary<string, Dictionary<string, UnitPrefix>> GetPrefixes()
        {
            Dictionary<string, Dictionary<string, UnitPrefix>> prefixes = new Dictionary<string, Dictionary<string, UnitPrefix>>();

            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("//ns:entries/ns:prefixes/ns:add", nsManager))
            {
                string factor = node.Attributes["factor"].Value;
                string exp = node.Attributes["exp"] != null ? node.Attributes["exp"].Value : "0";

                IterateThroughTranslations(node.Attributes, "name", delegate(TranslationValue transValue, string lang, string defaultName, string defaultNameIndexed)
                {
                    // For ENG names the indexed name is the name itself. Only another language
                    // with more names than ENG reaches this throw.
                    if (string.IsNullOrEmpty(defaultNameIndexed))
                    {
                        throw new Exception("Quantity of prefixes translations should match quantity of prefixes in default language.");
                    }

                    if (!prefixes.ContainsKey(lang))
                    {
                        prefixes.Add(lang, new Dictionary<string, UnitPrefix>());
                    }

                    // A repeated ENG prefix name within one language makes Dictionary.Add throw. A
                    // missing factor attribute cannot be defaulted here, while exp defaults to
                    // "0".
                    prefixes[lang].Add(defaultNameIndexed, new UnitPrefix() { DefaultName = defaultName, Factor = factor, Exp = Int32.Parse(exp), Name = transValue.Name, Lang = lang });
                });
            }
            return prefixes;
        }

        /// <summary>
        /// Reads the dimensions into a dictionary sorted by id. The description comes from the
        /// node's title translations.
        /// </summary>
        SortedDictionary<int, UnitDimension> GetDimensions(SessionProfile sessionProfile)
        {
            SortedDictionary<int, UnitDimension> dimensions = new SortedDictionary<int, UnitDimension>();
            // Id 0 is always present. Property groups without a dimension attribute, and
            // constants, refer to it.
            dimensions.Add(0, new UnitDimension(sessionProfile, 0));

            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("//ns:entries/ns:dimensions/ns:add", nsManager))
            {
                string dimensionDescription = GetCurrentTranslation(sessionProfile, node.Attributes);

                UnitDimension dimension = new UnitDimension(sessionProfile, Int32.Parse(node.Attributes["id"] != null ? node.Attributes["id"].Value : "0"), node.Attributes["baseunit"] != null ? node.Attributes["baseunit"].Value : string.Empty, node.Attributes["connection"] != null ? node.Attributes["connection"].Value : string.Empty, dimensionDescription);

                // A dimension node with id 0, or without an id, collides with the preset entry and
                // makes Add throw, as does any repeated id.
                dimensions.Add(dimension.Id, dimension);
            }

            return dimensions;
        }

        /// <summary>
        /// Parses unit and constant entries into the list, which is created when none is passed in.
        /// Extend passes the master list, so its add entries join the master units and its override
        /// entries can find them.
        /// </summary>
        List<Unit> GetUnits(SessionProfile sessionProfile, Dictionary<string, Dictionary<string, UnitPrefix>> prefixes, SortedDictionary<int, UnitDimension> dimensions, List<Unit> units = null)
        {
            // Only ENG, compared without regard to case, is accepted as the document's default
            // language.
            if (xmlDoc.DocumentElement.Attributes["lang:default"] != null && "ENG" != xmlDoc.DocumentElement.Attributes["lang:default"].Value.ToUpper())
            {
                throw new Exception("ENG default units supported only in the Units source file.");
            }

            if (units == null)
            {
                units = new List<Unit>();
            }

            // First pass: property groups under units or constants. Each group gives its entries a
            // titled property in the dimension named by its dimension attribute, and a missing
            // attribute means dimension 0.
            foreach (XmlNode entries in xmlDoc.DocumentElement.SelectNodes("//ns:entries/*[self::ns:units or self::ns:constants]/ns:property", nsManager))
            {
                UnitProperty unitProperty = new UnitProperty(GetCurrentTranslation(sessionProfile, entries.Attributes), dimensions[Int32.Parse(entries.Attributes["dimension"] != null ? entries.Attributes["dimension"].Value : "0")]);
                IterateThroughItems(sessionProfile, entries, units, prefixes, unitProperty);
            }

            // Second pass: direct children of units with no section property. IterateThroughItems
            // only acts on add and override elements, so the property groups met here are skipped.
            foreach (XmlNode entries in xmlDoc.DocumentElement.SelectNodes("//ns:entries/ns:units", nsManager))
            {
                IterateThroughItems(sessionProfile, entries, units, prefixes);
            }
            // Third pass: direct constants. They share an untitled property in a fresh dimension
            // 0.
            foreach (XmlNode entries in xmlDoc.DocumentElement.SelectNodes("//ns:entries/ns:constants", nsManager))
            {
                UnitProperty unitProperty = new UnitProperty(string.Empty, new UnitDimension(sessionProfile, 0));
                IterateThroughItems(sessionProfile, entries, units, prefixes, unitProperty);
            }
            // Sorted by Name through Unit.CompareTo, so the ApplyInternal order and the first-wins
            // choice in the lookup tables follow name order.
            units.Sort();

            return units;
        }

        /// <summary>
        /// Returns one title for the element: the ENG title or one in the session's language, with
        /// a title visited later taking precedence. If neither exists, it returns the last title
        /// seen in any language, and an empty string when there is no title at all.
        /// </summary>
        string GetCurrentTranslation(SessionProfile sessionProfile, XmlAttributeCollection attr)
        {
            string defaultDescription = string.Empty;
            string availableDescription = string.Empty;
            IterateThroughTranslations(attr, "title", delegate(TranslationValue transValue, string lang, string defaultName, string defaultNameIndexed)
            {
                availableDescription = transValue.Name;
                // ENG is visited first, so a title in the session's language overwrites the ENG
                // one when both exist.
                if (sessionProfile.CurrentLanguage.Abbr.Equals(lang, StringComparison.InvariantCultureIgnoreCase) || lang.Equals("ENG", StringComparison.InvariantCultureIgnoreCase))
                {
                    defaultDescription = transValue.Name;
                }
            });
            if (!string.IsNullOrEmpty(availableDescription) && string.IsNullOrEmpty(defaultDescription))
            {
                defaultDescription = availableDescription;
            }
            return defaultDescription;
        }

        /// <summary>
        /// Processes the add and override elements under one section. For each entry it gathers the
        /// prefix extensions, works out the factor, offset, exponent and property from the entry's
        /// attributes or from the unit being overridden, and then creates the unit and its prefixed
        /// variants from its synonym elements.
        /// </summary>
        void IterateThroughItems(SessionProfile sessionProfile, XmlNode entries, List<Unit> units, Dictionary<string, Dictionary<string, UnitPrefix>> prefixes, UnitProperty sectionProperties = null)
        {
            foreach (System.Xml.XmlNode entry in entries)
            {
                // Comments, text and property elements among the children are ignored.
                if (entry.NodeType == System.Xml.XmlNodeType.Element && (entry.Name == "add" || entry.Name == "override"))
                {
                    UnitProperty unitProperties = sectionProperties;
                    // Maps language to unit name to the prefixes requested for that name. Each
                    // name listed in an extension's "for" attribute gets its own list holding the
                    // same prefixes, and a name repeated within one language makes Add throw.
                    Dictionary<string, Dictionary<string, List<UnitExtension>>> exts = new Dictionary<string, Dictionary<string, List<UnitExtension>>>();
                    foreach (XmlNode extension in entry.SelectNodes("ns:extension", nsManager))
                    {
                        IterateThroughTranslations(extension.Attributes, "for", delegate(TranslationValue transValue, string lang, string defaultName, string defaultNameIndexed)
                        {
                            Dictionary<string, List<UnitExtension>> ex = null;
                            if (exts.ContainsKey(lang))
                            {
                                ex = exts[lang];
                            }
                            else
                            {
                                ex = new Dictionary<string, List<UnitExtension>>();
                                exts.Add(lang, ex);
                            }

                            List<UnitExtension> extUnits = new List<UnitExtension>();
                            ex.Add(transValue.Name, extUnits);

                            foreach (XmlNode extUnit in extension.SelectNodes("ns:prefix", nsManager))
                            {
                                if (extUnit.NodeType == XmlNodeType.Element)
                                {
                                    string prefixId = extUnit.Attributes["id"] != null ? extUnit.Attributes["id"].Value : "0";
                                    string prefixDefName = extUnit.Attributes["name"].Value;
                                    string prefixDescr = GetCurrentTranslation(sessionProfile, extUnit.Attributes);
                                    extUnits.Add(new UnitExtension() { Id = Int32.Parse(prefixId), DefaultName = prefixDefName, Description = prefixDescr });
                                }
                            }
                        });
                    }

                    string id = null;
                    string factor = null;
                    string offset = null;
                    int exp = 0;
                    string unitSystem = null;
                    Unit initialUnit = null;

                    string defaultDescription = GetCurrentTranslation(sessionProfile, entry.Attributes);

                    // Missing attributes get neutral defaults: id 0, factor "1", offset "0", exp 0
                    // and system "All".
                    if (entry.Name == "add")
                    {
                        id = entry.Attributes["id"] != null ? entry.Attributes["id"].Value : "0";
                        factor = entry.Attributes["factor"] != null ? entry.Attributes["factor"].Value : "1";
                        offset = entry.Attributes["offset"] != null ? entry.Attributes["offset"].Value : "0";
                        exp = Int32.Parse(entry.Attributes["exp"] != null ? entry.Attributes["exp"].Value : "0");
                        unitSystem = entry.Attributes["system"] != null ? entry.Attributes["system"].Value : "All";

                        string baseUnit = entry.Attributes["baseunit"] != null ? entry.Attributes["baseunit"].Value : string.Empty;
                        string connection = entry.Attributes["connection"] != null ? entry.Attributes["connection"].Value : string.Empty;


                        // An entry with its own baseunit or connection, or one outside any
                        // property group, gets an untitled property in a new dimension 0 built
                        // from those attributes.
                        if (unitProperties == null || (!string.IsNullOrEmpty(connection) || !string.IsNullOrEmpty(baseUnit)))
                        {
                            unitProperties = new UnitProperty(string.Empty, new UnitDimension(sessionProfile, 0, baseUnit, connection, string.Empty));
                        }

                        // A value entry defines a single unit whose factor is its own name. Its
                        // synonym and extension children are not read, because the loop continues.
                        if (entry.Attributes["value"] != null)
                        {
                            string simpleValue = entry.Attributes["value"].Value;
                            TryAddToUnits(sessionProfile, units, null, simpleValue, unitProperties, Int32.Parse(id), defaultDescription, simpleValue, unitSystem, simpleValue, 0, "0");
                            continue;
                        }
                    }
                    else if (entry.Name == "override")
                    {
                        // Scans from the end of the list, so a later entry with the same name
                        // wins. A main unit is reused as is. A prefixed unit is copied into a
                        // standalone Unit that takes the parent's raw factor, offset and exponent,
                        // and the parent is then reset and removed from the list.
                        string nameToOverride = entry.Attributes["name"].Value;
                        for (int iUnit = units.Count - 1; iUnit >= 0; iUnit--)
                        {
                            if (units[iUnit].Name == nameToOverride)
                            {
                                initialUnit = units[iUnit];
                                id = initialUnit.Id.ToString();
                                factor = initialUnit.InitFactor;
                                offset = initialUnit.InitOffset;
                                exp = initialUnit.InitExp;

                                // The unit is reset for this file and taken out of the list;
                                // TryAddToUnits puts it back when the override's first ENG synonym
                                // is handled.
                                units[iUnit].PrepareToBeOverriden(extensionFileName);
                                units.RemoveAt(iUnit);
                                break;
                            }
                            else
                            {
                                for (int iDerivedUnit = 0; iDerivedUnit < units[iUnit].PrefixedUnits.Count; iDerivedUnit++)
                                {
                                    if (units[iUnit].PrefixedUnits[iDerivedUnit].Name == nameToOverride)
                                    {
                                        // The parent's System carries over. unitSystem stays null
                                        // for overrides, because TryAddToUnits uses initialUnit
                                        // and never builds a new Unit in that case.
                                        initialUnit = new Unit(sessionProfile, units[iUnit].PrefixedUnits[iDerivedUnit], units[iUnit].System);
                                        id = initialUnit.Id.ToString();
                                        factor = units[iUnit].InitFactor;
                                        offset = units[iUnit].InitOffset;
                                        exp = units[iUnit].InitExp;

                                        units[iUnit].PrepareToBeOverriden(extensionFileName);
                                        units.RemoveAt(iUnit);
                                        break;
                                    }
                                }
                                if (initialUnit != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (initialUnit == null)
                        {
                            throw new Exception("No unit found to override.");
                        }
                        // An override outside any property group keeps the dimension of the unit
                        // it replaces.
                        if (unitProperties == null)
                        {
                            unitProperties = new UnitProperty(string.Empty, initialUnit.Dimension);
                        }
                    }

                    // Each synonym element is handed to StartHandlingUnit with the same
                    // entry-level values; the callback attaches the requested prefixes to the unit
                    // for each name.
                    foreach (XmlNode dataNode in entry.SelectNodes("ns:synonym", nsManager))
                    {
                        string prefix = dataNode.Attributes["prefix"] != null ? dataNode.Attributes["prefix"].Value : string.Empty;
                        StartHandlingUnit(sessionProfile, units, initialUnit, dataNode.Attributes, prefix, factor, id, defaultDescription, exp, offset, unitProperties, unitSystem, delegate(Unit defaultUnitDefinition, string name, string lang)
                        {

                            // Prefixes are applied only to names that an extension listed for that
                            // language.
                            if (exts.ContainsKey(lang) && exts[lang].ContainsKey(name))
                            {
                                foreach (UnitExtension ue in exts[lang][name])
                                {
                                    // The prefix is taken in the current language when it exists
                                    // there, and in ENG otherwise. An ENG name that is missing
                                    // from both throws KeyNotFoundException.
                                    UnitPrefix up = prefixes.ContainsKey(lang) && prefixes[lang].ContainsKey(ue.DefaultName) ? prefixes[lang][ue.DefaultName] : prefixes["ENG"][ue.DefaultName];
                                    string defName = up.DefaultName;
                                    DerivedUnit prefixed = null;
                                    // The prefixed unit is found by DefaultName plus InitialName,
                                    // so translated names of the same unit reuse the unit created
                                    // on the ENG pass. The main unit itself counts as a match
                                    // after SwitchUnitToDerived has promoted it.
                                    if (defaultUnitDefinition.GetDerivedUnitByName(defName + defaultUnitDefinition.InitialName) != null)
                                    {
                                        prefixed = defaultUnitDefinition.GetDerivedUnitByName(defName + defaultUnitDefinition.InitialName);
                                    }
                                    else if (defaultUnitDefinition.Name == defName + defaultUnitDefinition.InitialName)
                                    {
                                        prefixed = defaultUnitDefinition;
                                    }
                                    else
                                    {
                                        // Prefixed units are only created from ENG names, because
                                        // the ENG callback runs first. Otherwise a translated name
                                        // would have no unit to attach to.
                                        if (lang != "ENG")
                                        {
                                            throw new Exception("No default unit with prefix specified.");
                                        }
                                        // The name is the prefix's ENG name plus the ENG unit
                                        // name. For example, with prefix k (exp 3) and unit m
                                        // (factor "1", exp 0) this gives "km" with factor
                                        // "{10^3}". The offset is fixed to "0", so prefixed units
                                        // are linear.
                                        prefixed = new DerivedUnit(sessionProfile, ue.Id, ue.Description, ue.DefaultName + name, factor, exp, "0", unitProperties.Dimension, prefixes[lang][ue.DefaultName], defaultUnitDefinition.Description);
                                        defaultUnitDefinition.PrefixedUnits.Add(prefixed);
                                    }
                                    // The translated prefix and unit name together form the
                                    // language-specific synonym, such as the prefix's Name plus
                                    // the unit name in that language.
                                    prefixed.AddSynonym(up.Name + name, lang);
                                    // Synonym elements whose prefix attribute equals this prefix's
                                    // translated Name add extra names to the prefixed unit, and
                                    // they are added in the current language.
                                    foreach (XmlNode addSynonymNode in entry.SelectNodes("ns:synonym", nsManager))
                                    {
                                        string synonymName = addSynonymNode.Attributes["name"].Value;
                                        string synonymPrefix = addSynonymNode.Attributes["prefix"] != null ? addSynonymNode.Attributes["prefix"].Value : string.Empty;
                                        if (synonymPrefix == up.Name)
                                        {
                                            prefixed.AddSynonym(synonymName, lang);
                                        }
                                    }
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns the display form of a unit name. The standard form is the unit's encoded Text
        /// with the standard decimal symbol replaced by the session's; the current form comes from
        /// GetDefaultName. An unknown name is returned unchanged.
        /// </summary>
        public static string GetCurrentUnitName(SessionProfile sessionProfile, string name, bool standard)
        {
            UnitInfo unitInfo;
            if (TryGetUnit(sessionProfile, name, out unitInfo, standard))
            {
                return standard ? unitInfo.Text.Replace(GlobalProfile.DecimalSymbolStandard, sessionProfile.DecimalSymbol) : unitInfo.GetDefaultName();
            }
            return name;
        }

        /// <summary>
        /// Linear tables are searched before non-linear ones. When both lookups miss, unitDef holds
        /// the value the last TryGetValue left.
        /// </summary>
        public static bool TryGetUnit(SessionProfile sessionProfile, string name, out UnitInfo unitDef, bool standard)
        {
            var us = sessionProfile.CurrentUnits;

            if (standard)
            {
                return us.LinearUnitsStandard.TryGetValue(name, out unitDef) || us.NonLinearUnitsStandard.TryGetValue(name, out unitDef);
            }

            return us.LinearUnitsCurrent.TryGetValue(name, out unitDef) || us.NonLinearUnitsCurrent.TryGetValue(name, out unitDef);
        }

        /// <summary>
        /// Paths can come in any order. The file named Units.xml, whatever the case of its name, is
        /// parsed at once, and the others are applied as extensions afterwards in the order given.
        /// If two paths match, the later Init replaces the first one's state.
        /// </summary>
        internal static void Load(SessionsManager manager, SessionProfile sessionProfile, List<string> paths)
        {
            List<string> extensionFiles = new List<string>();

            foreach (string path in paths)
            {
                if (Path.GetFileName(path).Equals("Units.xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    Init(manager, sessionProfile, path);
                }
                else
                {
                    extensionFiles.Add(path);
                }
            }

            // Extensions depend on the prefixes, dimensions and unit list that Init sets up, so
            // they must run after it.
            Finish(manager, extensionFiles, sessionProfile);
        }

        /// <summary>
        /// Applies every extension before building the tables, so overrides are already in the unit
        /// list when Apply reads it.
        /// </summary>
        private static void Finish(SessionsManager manager, List<string> extensionFiles, SessionProfile sessionProfile)
        {
            foreach (string extensionFile in extensionFiles)
            {
                Extend(manager, sessionProfile, extensionFile);
            }

            Apply(sessionProfile);
        }

        /// <summary>
        /// Prefixes and dimensions are parsed before units, because GetUnits looks both of them up.
        /// </summary>
        private static void Init(SessionsManager manager, SessionProfile sessionProfile, string fileName)
        {
            using (Stream stream = manager.GetFileByName(fileName))
            {
                masterSet = new UnitsManager(stream);
            }

            prefixes = masterSet.GetPrefixes();
            dimensions = masterSet.GetDimensions(sessionProfile);
            units = masterSet.GetUnits(sessionProfile, prefixes, dimensions);

            CurrentUnitsFileNames = new List<string>();
            CurrentUnitsFileNames.Add(fileName);
        }

        private static void Extend(SessionsManager manager, SessionProfile sessionProfile, string fileName)
        {
            using (Stream stream = manager.GetFileByName(fileName))
            {
                Extend(sessionProfile, stream, fileName);
            }
        }

        /// <summary>
        /// Only GetUnits runs on an extension document, so any prefixes or dimensions it contains
        /// are not read. Its entries use the master file's prefixes and dimensions.
        /// </summary>
        private static void Extend(SessionProfile sessionProfile, Stream extensionStream, string fileName)
        {
            // Must be set before parsing, because override entries in this file read it.
            extensionFileName = fileName;

            UnitsManager manager = new UnitsManager(extensionStream);
            manager.GetUnits(sessionProfile, prefixes, dimensions, units);

            CurrentUnitsFileNames.Add(fileName);
        }


        /// <summary>
        /// Turns one unit or prefixed unit into a UnitInfo per synonym in the target language,
        /// falling back to ENG, and files each in the current and standard tables. For a main unit
        /// it also updates the dimension's base-unit entry and records its system.
        /// </summary>
        private static void FillGlobals(SessionProfile sessionProfile, UnitsSet set, string CurrentUnitsLanguage, DerivedUnit unit, Dictionary<string, DerivedUnit> map, string system, string[] properties)
        {
            CurrentUnitsLanguage = CurrentUnitsLanguage.ToUpper();

            // A language the unit has no synonyms in falls back to the ENG list. A unit with no
            // ENG synonyms throws here.
            List<string> currentSynonyms = unit.Synonyms.ContainsKey(CurrentUnitsLanguage) ? unit.Synonyms[CurrentUnitsLanguage] : unit.Synonyms["ENG"];
            List<string> englishSynonyms = unit.Synonyms["ENG"];
            // The unit counts as the dimension's base when any of its ENG synonyms equals the
            // dimension's base unit name.
            bool unitBase = false;
            foreach (string name in englishSynonyms)
            {
                if (name == unit.Dimension.BaseUnit)
                {
                    unitBase = true;
                    break;
                }
            }

            // Factor, offset and connection are rewritten from ENG unit names to the target
            // language's normalized names. A dimension without a connection is connected through
            // its base unit name.
            Term[] initFct = NormTerms(sessionProfile, CurrentUnitsLanguage, unit.Factor, map);
            Term[] initOffset = NormTerms(sessionProfile, CurrentUnitsLanguage, unit.Offset, map);
            Term[] initConn = NormTerms(sessionProfile, CurrentUnitsLanguage, unit.Dimension.Connection ?? new Term[] { new Term(unit.Dimension.BaseUnit, TermType.Operand) }, map);
            UnitInfo firstUnit = null;
            foreach (string name in currentSynonyms)
            {
                Term[] conn = initConn;
                Term[] fct = initFct;
                Term[] offset = initOffset;
                if (conn == null && unit is Unit && (currentSynonyms[0] != name))
                {
                    conn = new Term[] { new Term(NormName(currentSynonyms[0]), TermType.Operand) };
                }
                // The first synonym of the base unit itself would be connected to itself, so it
                // gets no factor, offset or connection and becomes the root of its dimension.
                if (conn != null && conn.Length == 1 && conn[0].Text == NormName(name) && currentSynonyms[0] == name)
                {
                    conn = null;
                    fct = null;
                    offset = null;
                }
                // Each later synonym of the same unit carries the normalized first synonym as its
                // last argument, but only when that first name is also a key of the ENG-named map.
                UnitInfo newUnit = new UnitInfo(NormName(name), fct, offset, conn, string.IsNullOrEmpty(unit.Description) ? name : unit.Description, unit.Dimension.Description, unit.Dimension.Id, unitBase, system, properties, name != currentSynonyms[0] && map.ContainsKey(currentSynonyms[0]) ? NormName(currentSynonyms[0]) : string.Empty);
                // Outside ENG, the ENG names are kept as DefaultNames, so the standard tables stay
                // keyed by ENG names whatever the display language.
                if (CurrentUnitsLanguage != "ENG")
                {
                    newUnit.DefaultNames = new string[unit.Synonyms["ENG"].Count];
                    for (int i = 0; i < newUnit.DefaultNames.Length; i++)
                    {
                        newUnit.DefaultNames[i] = NormName(unit.Synonyms["ENG"][i]);
                    }
                }
                // The current tables are null in the built-in ENG pass, so only the standard
                // tables are filled there. A unit with an offset goes to the non-linear table, and
                // a name already present keeps its first entry.
                if (set.NonLinearUnitsCurrent != null && unit.Offset != null)
                {
                    if (!set.NonLinearUnitsCurrent.ContainsKey(newUnit.Text))
                    {
                        set.NonLinearUnitsCurrent.Add(newUnit.Text, newUnit);
                    }
                }
                else if (set.LinearUnitsCurrent != null && unit.Offset == null)
                {
                    if (!set.LinearUnitsCurrent.ContainsKey(newUnit.Text))
                    {
                        set.LinearUnitsCurrent.Add(newUnit.Text, newUnit);
                    }
                }

                // Standard keys are the ENG default names, or the unit's own text when
                // DefaultNames is empty.
                foreach (string defName in newUnit.DefaultNames.Length > 0 ? newUnit.DefaultNames : new string[] { newUnit.Text })
                {
                    if (unit.Offset != null)
                    {
                        if (!set.NonLinearUnitsStandard.ContainsKey(defName))
                        {
                            set.NonLinearUnitsStandard.Add(defName, newUnit);
                        }
                    }
                    else
                    {
                        if (!set.LinearUnitsStandard.ContainsKey(defName))
                        {
                            set.LinearUnitsStandard.Add(defName, newUnit);
                        }
                    }


                }

                if (firstUnit == null)
                {
                    firstUnit = newUnit;
                }
            }

            // Only main units affect dimensions and systems; prefixed units reach this method with
            // the parent's system and properties.
            if (unit is Unit)
            {
                DimensionInfo dim = null;
                if (set.UnitsDimensions.ContainsKey(unit.Dimension.Id))
                {
                    dim = set.UnitsDimensions[unit.Dimension.Id];
                }
                else
                {
                    dim = new DimensionInfo(unit.Dimension.Description);
                    set.UnitsDimensions.Add(unit.Dimension.Id, dim);
                }
                // The first synonym's UnitInfo is offered to the dimension as a base-unit
                // candidate, from the current table when there is one and from the standard table.
                string name = firstUnit.Text;
                if (set.NonLinearUnitsCurrent != null && set.NonLinearUnitsCurrent.ContainsKey(name))
                {
                    dim.TryInsertBaseUnit(set.NonLinearUnitsCurrent[name]);
                }
                else if (set.LinearUnitsCurrent != null && set.LinearUnitsCurrent.ContainsKey(name))
                {
                    dim.TryInsertBaseUnit(set.LinearUnitsCurrent[name]);
                }
                if (set.NonLinearUnitsStandard.ContainsKey(name))
                {
                    dim.TryInsertBaseUnit(set.NonLinearUnitsStandard[name]);
                }
                else if (set.LinearUnitsStandard.ContainsKey(name))
                {
                    dim.TryInsertBaseUnit(set.LinearUnitsStandard[name]);
                }
                // Every system that appears on a main unit is listed once, including "All".
                if (!set.UnitsSystems.Contains(((Unit)unit).System))
                {
                    set.UnitsSystems.Add(((Unit)unit).System);
                }
            }
        }

        /// <summary>
        /// Builds the lookup tables from the parsed units. It returns at once when no units were
        /// parsed, for example when Apply has already cleared them.
        /// </summary>
        static void Apply(SessionProfile sessionProfile)
        {
            if (units == null)
            {
                return;
            }

            // Maps each ENG unit name to its definition so that NormTerms can translate operand
            // names. A repeated main name keeps the first unit, while a prefixed name that repeats
            // an existing key makes Add throw.
            Dictionary<string, DerivedUnit> map = new Dictionary<string, DerivedUnit>();
            foreach (Unit u in units)
            {
                if (!map.ContainsKey(u.Name))
                {
                    map.Add(u.Name, u);
                }

                foreach (DerivedUnit du in u.PrefixedUnits)
                {
                    map.Add(du.Name, du);
                }
            }

            // The built-in tables are built only while BuiltInUnitsLinear is null, so later loads
            // keep the first load's built-ins and conversion relations. The constructor arguments
            // are capacity hints.
            if (BuiltInUnitsLinear == null)
            {
                BuiltInUnitsLinear = new Dictionary<string, UnitInfo>(300);
                BuiltInUnitsNonLinear = new Dictionary<string, UnitInfo>(5);
                BuiltInDimensions = new Dictionary<int, DimensionInfo>(40);
                BuiltInUnitsSystems = new List<string>(3);

                ApplyInternal(sessionProfile, "ENG", map, new UnitsSet() { 
                    LinearUnitsStandard = BuiltInUnitsLinear, 
                    NonLinearUnitsStandard = BuiltInUnitsNonLinear, 
                    UnitsDimensions = BuiltInDimensions, 
                    UnitsSystems = BuiltInUnitsSystems
                });

                CalculateSystemsRelations();
            }

            // An explicit session units language wins. Otherwise the UI language is used if some
            // unit has synonyms in it, and ENG if not.
            string CurrentUnitsLanguage = sessionProfile.CurrentUnitsLanguage;
            if (string.IsNullOrEmpty(CurrentUnitsLanguage))
            {
                if (AvailableUnitsLanguages.Contains(sessionProfile.CurrentLanguage.Abbr))
                {
                    CurrentUnitsLanguage = sessionProfile.CurrentLanguage.Abbr;
                }
                else
                {
                    CurrentUnitsLanguage = "ENG";
                }
            }

            // Fills the session's own UnitsSet, current and standard tables, in the chosen
            // language.
            ApplyInternal(sessionProfile, CurrentUnitsLanguage, map, sessionProfile.CurrentUnits);

            // The parse state is dropped, so the next Load starts over and a second Apply does
            // nothing.
            masterSet = null;
            prefixes = null;
            dimensions = null;
            units = null;
        }

        /// <summary>
        /// Feeds every main unit and then each of its prefixed units to FillGlobals. The prefixed
        /// units get the parent's system and property titles.
        /// </summary>
        static void ApplyInternal(SessionProfile sessionProfile, string CurrentUnitsLanguage, Dictionary<string, DerivedUnit> map, UnitsSet set)
        {
            foreach (Unit unit in units)
            {
                string[] properties = new string[unit.Properties.Count];
                for (int i = 0; i < unit.Properties.Count; i++)
                {
                    properties[i] = unit.Properties[i].Title;
                }

                FillGlobals(sessionProfile, set, CurrentUnitsLanguage, unit, map, unit.System, properties);

                foreach (DerivedUnit du in unit.PrefixedUnits)
                {
                    FillGlobals(sessionProfile, set, CurrentUnitsLanguage, du, map, unit.System, properties);
                }
            }
        }

        /// <summary>
        /// For each built-in dimension and each unit system other than "All" and "Metric", picks
        /// that system's best unit and stores on every other linear unit of the dimension an
        /// expression converting it into that unit, keyed by the system name.
        /// </summary>
        private static void CalculateSystemsRelations()
        {
            foreach (KeyValuePair<int, DimensionInfo> pair in BuiltInDimensions)
            {
                foreach (string system in BuiltInUnitsSystems)
                {
                    if (system == "All")
                    {
                        continue;
                    }

                    if (system == "Metric")
                    {
                        continue;
                    }

                    // Dimensions with no unit in the system get no relation for it.
                    UnitInfo unitToTranslateInto = pair.Value.FindBestUnitBySystem(system);
                    if (unitToTranslateInto == null)
                    {
                        continue;
                    }

                    const string multChar = "*";
                    foreach (KeyValuePair<string, UnitInfo> p in BuiltInUnitsLinear)
                    {
                        if (p.Value.DimensionId != pair.Key)
                        {
                            continue;
                        }

                        // Units with an offset are skipped because a factor-only expression cannot
                        // convert them.
                        if (p.Value.Offset != null)
                        {
                            continue;
                        }

                        if (unitToTranslateInto.Text == p.Value.Text)
                        {
                            continue;
                        }

                        // A missing factor means the unit is its dimension's root, so it converts
                        // with factor 1.
                        Term[] termsA = p.Value.Factor;
                        if (termsA == null)
                        {
                            termsA = new Term[] { new Term("1", TermType.Operand) };
                        }
                        // The terms run operands first with each two-operand operator after them:
                        // A's factor, B's factor, "/", B's name, "*". This reads as factorA /
                        // factorB * B, and without a factor on B it is just factorA * B.
                        Term[] termsB = new Term[termsA.Length + (unitToTranslateInto.Factor == null ? 0 : unitToTranslateInto.Factor.Length + 1) + 2];
                        if (termsB.Length == 0)
                        {
                            continue;
                        }

                        int i = 0;
                        for (; i < termsA.Length; i++)
                        {
                            termsB[i] = termsA[i];
                        }
                        if (unitToTranslateInto.Factor != null)
                        {
                            for (int j = 0; j < unitToTranslateInto.Factor.Length; j++)
                            {
                                termsB[i] = unitToTranslateInto.Factor[j];
                                i++;
                            }
                            termsB[i++] = new Term("/", TermType.Operator, 2);
                        }

                        termsB[i++] = new Term(unitToTranslateInto.Text, TermType.Operand);
                        termsB[i] = new Term(multChar, TermType.Operator, 2);
                        // Entry.Create receives the terms in that order; a second relation for the
                        // same system on one unit would make Add throw.
                        p.Value.Relations.Add(system, Entry.Create(termsB));
                    }
                }
            }
        }

        /// <summary>
        /// Produces the encoded name under which a unit is stored and referenced. With special
        /// symbols off, "°C" becomes "degC" before encoding. The leading apostrophe is part of
        /// every stored name.
        /// </summary>
        private static string NormName(string unitName)
        {
            if (!UseSpecialSymbols)
            {
                unitName = unitName.Replace("°", "deg").Replace("μ", "mu").Replace("Δ", "delta");
            }
            return "'" + Expression.EncodeName(unitName);
        }

        /// <summary>
        /// Returns a copy of the terms in which each unit-name operand is replaced by its
        /// normalized first synonym in the target language, falling back to ENG. Terms are cloned
        /// so that the unit's own parsed arrays stay unchanged; null input gives null.
        /// </summary>
        private static Term[] NormTerms(SessionProfile sessionProfile, string CurrentUnitsLanguage, Term[] initRel, Dictionary<string, DerivedUnit> map)
        {
            if (initRel != null)
            {
                Term[] ret = new Term[initRel.Length];
                for (int j = 0; j < ret.Length; j++)
                {
                    ret[j] = initRel[j].Clone();
                    if (ret[j].Type == TermType.Operand)
                    {
                        // An operand is treated as a unit name unless it starts with a digit or is
                        // a built-in variable.
                        if (!MathMethods.IsNumber(ret[j].Text[0].ToString()) && !GlobalProfile.IsBuiltInVariable(ret[j]))
                        {
                            // The name must be an ENG unit name in the map; an unknown operand
                            // throws KeyNotFoundException.
                            DerivedUnit du = map[ret[j].Text];
                            List<string> synonyms = du.Synonyms.ContainsKey(CurrentUnitsLanguage) ? du.Synonyms[CurrentUnitsLanguage] : du.Synonyms["ENG"];
                            ret[j].Text = NormName(synonyms[0]);
                        }
                    }
                }
                return ret;
            }
            return null;
        }
    }
}
