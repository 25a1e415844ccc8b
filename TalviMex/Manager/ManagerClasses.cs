/*
 * Holds plain data types for the manager: argument descriptions, assembly identity, unit
 * dimensions grouped by measurement system, and language metadata with its string tables.
 * DimensionInfo keeps units in lists keyed by system name and picks a preferred unit per system,
 * with fallbacks when a system is absent. LanguageInfo is first built from a file header by
 * LoadLanguage. It gains its string tables when ActivateLanguage reads the same file again through
 * the SessionsManager.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using Android.OS;
using System.Runtime.InteropServices;
using Android.Graphics;

namespace TalviMex.Manager
{
    /// <summary>
    /// Describes an argument by text or by section. The text constructor sets the section to None,
    /// and the section constructors set the text to an empty string.
    /// </summary>
    public class ArgumentInfo
    {
        private string text;
        public string Text { set { text = value; } }

        private ArgumentSections section;
        public ArgumentSections Section { set { section = value; } }

        public bool IsUndefinedArgumentSupported { get; set; }

        public ArgumentInfo(string text, bool isUndefinedArgumentSupported) {
            this.Text = text;
            this.Section = ArgumentSections.None;
            this.IsUndefinedArgumentSupported = isUndefinedArgumentSupported;
        }
        public ArgumentInfo(ArgumentSections section) {
            this.Text = String.Empty;
            this.Section = section;
            this.IsUndefinedArgumentSupported = false;
        }
        public ArgumentInfo(ArgumentSections section, bool isUndefinedArgumentSupported) {
            this.Text = String.Empty;
            this.Section = section;
            this.IsUndefinedArgumentSupported = isUndefinedArgumentSupported;
        }
    }

    /// <summary>
    /// CompareTo uses only PublicGuid, so entries with the same GUID compare equal whatever their
    /// title or version. ToString gives title, version and the GUID in braces. Empty is the default
    /// value, with null title and version.
    /// </summary>
    public struct AssemblyInfo : IComparable<AssemblyInfo>
    {
        public static AssemblyInfo Empty = new AssemblyInfo();

        private string title;
        public string Title { get { return title; } private set { this.title = value; } }

        private string pretty_title;
        public string PrettyTitle { set { this.pretty_title = value; } }

        private string description;
        private string Description { set { this.description = value; } }

        private string author;
        private string Author { set { this.author = value; } }

        private Version version;
        public Version Version { get { return version; } private set { this.version = value; } }

        private Guid public_guid;
        public Guid PublicGuid { get { return public_guid; } private set { this.public_guid = value; } }

        public AssemblyInfo(string title, Version version, Guid publicGuid)
            : this(title, string.Empty, string.Empty, version, publicGuid) { }

        /// <summary>
        /// Chaining to this() zero-initialises every field, which a struct needs before its
        /// property setters may run.
        /// </summary>
        public AssemblyInfo(string title, string description, string author, Version version, Guid publicGuid)
            : this() {
            this.Title = title;
            this.PrettyTitle = title;
            this.Description = description;
            this.Author = author;
            this.Version = version;
            this.PublicGuid = publicGuid;
        }

        public override string ToString() {
            return Title + " " + Version + " {" + PublicGuid + "}";
        }

        public int CompareTo(AssemblyInfo other) {
            return this.PublicGuid.CompareTo(other.PublicGuid);
        }
    }

    public class DimensionInfo
    {
        public bool ContainsBaseUnit { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Maps a system name to the units inserted under it. Duplicates are kept.
        /// </summary>
        private Dictionary<string, List<UnitInfo>> Systems;

        public DimensionInfo(string description) {
            this.Description = description;
            this.Systems = new Dictionary<string, List<UnitInfo>>();
        }

        /// <summary>
        /// Adds the unit under its System, creating the list on first use. ContainsBaseUnit only
        /// changes from false to true, so it stays set once any base unit is inserted.
        /// </summary>
        public void TryInsertBaseUnit(UnitInfo ui) {
            List<UnitInfo> units;
            if (this.Systems.ContainsKey(ui.System)) {
                units = this.Systems[ui.System];
            } else {
                units = new List<UnitInfo>();
                this.Systems.Add(ui.System, units);
            }
            units.Add(ui);
            if (!this.ContainsBaseUnit) {
                this.ContainsBaseUnit = ui.IsBaseUnit;
            }
        }

        /// <summary>
        /// The lookup tries the exact system first. Next it tries the All list, but only for a
        /// non-empty name. Then it takes the first list in dictionary enumeration order, and
        /// finally a new empty list. Found lists are the stored ones, so a caller that modifies
        /// them changes this dimension.
        /// </summary>
        public List<UnitInfo> GetUnitsBySystem(string system) {
            if (this.Systems.ContainsKey(system)) {
                return this.Systems[system];
            } else if (!string.IsNullOrEmpty(system) && this.Systems.ContainsKey("All")) {
                return this.Systems["All"];
            }
            foreach (var kv in this.Systems) {
                return kv.Value;
            }
            return new List<UnitInfo>();
        }

        /// <summary>
        /// Takes the first unit and replaces it with each base unit met, so the last base unit
        /// wins. With A, base B and C it returns B, and with no units it returns null.
        /// </summary>
        public UnitInfo FindBestUnitBySystem(string system) {
            UnitInfo bestInfo = null;
            foreach (var unit in this.GetUnitsBySystem(system)) {
                if (bestInfo == null) bestInfo = unit;
                else if (unit.IsBaseUnit) bestInfo = unit;
            }
            return bestInfo;
        }

        public override string ToString() {
            return this.Description + (this.ContainsBaseUnit ? " *" : string.Empty);
        }
    }

    public partial class LanguageInfo : IComparable
    {
        public string Abbr { get; set; }
        public string Name { get; set; }
        private Bitmap flag;
        public Bitmap Flag { set { this.flag = value; } }
        private string translators;
        public string Translators { set { translators = value; } }
        private string version;
        public string Version { set { version = value; } }
        public string FileName { get; set; }
        private Guid guid;
        public Guid Guid { set { this.guid = value; } }
        public string[] StringsGUI { get; private set; }
        public string[] StringsErrors { get; private set; }
        public string[] StringsFunctionsDescription { get; private set; }
        public string[] StringsMathBookContent { get; private set; }
        public string[] StringsToolTip { get; private set; }
        private Dictionary<string, string> StringsCustom { set { this.dictionary = value; } }
        /// <summary>
        /// A language counts as loaded once its GUI table has at least one entry, which happens
        /// after ActivateLanguage.
        /// </summary>
        public bool IsLoaded { get { return this.StringsGUI != null && this.StringsGUI.Length != 0; } }

        private Dictionary<string, string> dictionary;

        public Guid NamingType { get; set; }


        public LanguageInfo(string abbr, string name, Android.Graphics.Bitmap flag, string translators, string version, string fileName, Guid guid) {
            this.Abbr = abbr;
            this.Name = name;
            this.Flag = flag;
            this.Translators = translators;
            this.Version = version;
            this.FileName = fileName;
            this.Guid = guid;

            this.StringsCustom = new Dictionary<string, string>();
        }

        public override string ToString() {
            return string.Format("{0} ({1})", this.Abbr, this.Name);
        }

        /// <summary>
        /// Languages sort by their "Abbr (Name)" text. Null sorts before any language, and any
        /// other type throws.
        /// </summary>
        int IComparable.CompareTo(object obj) {
            if (obj == null) return 1;
            var langInfo = obj as LanguageInfo;
            if (langInfo != null) {
                return this.ToString().CompareTo(langInfo.ToString());
            }
            throw new ArgumentException("Incorrect object type.");
        }

        /// <summary>
        /// Re-reads the whole file and copies only the five string tables and the naming type.
        /// Abbreviation, name, flag and the other header fields keep their values. The stream is
        /// closed before the copy.
        /// </summary>
        public void ActivateLanguage(SessionsManager manager) {
            Guid namingType;
            LanguageInfo loaded;
            using (var fs = manager.GetFileByName(this.FileName)) {
                loaded = LanguageInfo.LoadLanguage(fs, this.FileName, true, out namingType);
            }

            this.StringsErrors = loaded.StringsErrors;
            this.StringsFunctionsDescription = loaded.StringsFunctionsDescription;
            this.StringsGUI = loaded.StringsGUI;
            this.StringsMathBookContent = loaded.StringsMathBookContent;
            this.StringsToolTip = loaded.StringsToolTip;
            this.NamingType = namingType;
        }
    }
}
