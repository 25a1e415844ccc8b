/*
 * Holds the size, font family, style and colors used to draw each kind of term, such as numbers,
 * strings, variables, functions, units and operators, and can replace them from an XML settings
 * stream. Most kinds also have a separate, smaller format for subscripts. The constructor fills
 * every format from system colors, size 10 and the generic monospace family, with EqFontFamily for
 * operators only. Load picks one named drawing node and applies its generic node before each
 * math/entry node, so the entries inherit from the defaults it has just loaded. ParseFormat
 * resolves each font attribute against a parent or default format, and Load also publishes the
 * list of drawing names to GlobalProfile.Representations.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    public class DrawingManager
    {
        /// <summary>
        /// Format for any term whose type matches no other case in LoadEntry; it is also the base
        /// that entry host formats fall back to when LoadEntry gets no default.
        /// </summary>
        public TermFormat DefaultTerm { get; set; }
        /// <summary>
        /// Subscript companion of DefaultTerm; each Index property pairs with the property above it
        /// and, unless loaded otherwise, is four fifths of its size.
        /// </summary>
        public TermFormat DefaultTermIndex { get; set; }
        public TermFormat Number { get; set; }
        public TermFormat BuiltInVariable { get; set; }
        public TermFormat BuiltInVariableIndex { get; set; }
        public TermFormat UserDefinedVariable { get; set; }
        public TermFormat UserDefinedVariableIndex { get; set; }
        public TermFormat BuiltInFunction { get; set; }
        public TermFormat BuiltInFunctionIndex { get; set; }
        public TermFormat UserDefinedFunction { get; set; }
        public TermFormat UserDefinedFunctionIndex { get; set; }
        public TermFormat Unit { get; set; }
        public TermFormat UnitIndex { get; set; }
        public TermFormat String { get; set; }
        public TermFormat Absolute { get; set; }
        public TermFormat Operator { get; set; }

        /// <summary>
        /// Base size that percentage sizes in the settings are scaled against; only the constructor
        /// and Load change it.
        /// </summary>
        public int FontSize { get; private set; }

        private FontFamily EqFontFamily;
        public FontFamily FontFamily { get; set; }
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }
        
        public string Name { get; set; }
        public static string SettingsFileName = "settings.prop";

        SessionProfile sessionProfile;
		
		/// <summary>
		/// Selector 0 sets the text color and 2 the background color; any other value changes
		/// nothing. Load builds its default format from these two properties, so a change here
		/// reaches formats loaded afterwards.
		/// </summary>
		public void SetColor(int inc, Color color)
		{
			switch (inc)
			{
				case 0:
					TextColor = color;
					break;
				case 2:
					BackgroundColor = color;
					break;
			}
		}

        /// <summary>
        /// Builds every format before any settings are read, so all format properties are non-null
        /// even if Load never runs or finds no drawing.
        /// </summary>
        public DrawingManager(SessionProfile sessionProfile)
        {
            this.sessionProfile = sessionProfile;
			
			Name = "Initial";
			
            EqFontFamily = new FontFamily("TalviMexEquations.ttf");
            FontFamily = FontFamily.GenericMonospace;
            TextColor = TalviMexColors.RegularText;
            BackgroundColor = TalviMexColors.Background;
            FontSize = 10;

            //initial drawing style
            DefaultTerm = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
            // Index size is four fifths of the host size: 10 * 4 / 5 = 8.
            DefaultTermIndex = new TermFormat(DefaultTerm.Size * 4f / 5f, DefaultTerm.Family, DefaultTerm.FontStyle, DefaultTerm.TextColor, DefaultTerm.BackgroundColor);

            Number = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
            
            BuiltInVariable = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
            BuiltInVariableIndex = new TermFormat(BuiltInVariable.Size * 4f / 5f, BuiltInVariable.Family, BuiltInVariable.FontStyle, BuiltInVariable.TextColor, BuiltInVariable.BackgroundColor);
            
            UserDefinedVariable = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
            UserDefinedVariableIndex = new TermFormat(UserDefinedVariable.Size * 4f / 5f, UserDefinedVariable.Family, UserDefinedVariable.FontStyle, UserDefinedVariable.TextColor, UserDefinedVariable.BackgroundColor);
            
            BuiltInFunction = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
            BuiltInFunctionIndex = new TermFormat(BuiltInFunction.Size * 4f / 5f, BuiltInFunction.Family, BuiltInFunction.FontStyle, BuiltInFunction.TextColor, BuiltInFunction.BackgroundColor);
            
            UserDefinedFunction = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
            UserDefinedFunctionIndex = new TermFormat(UserDefinedFunction.Size * 4f / 5f, UserDefinedFunction.Family, UserDefinedFunction.FontStyle, UserDefinedFunction.TextColor, UserDefinedFunction.BackgroundColor);
            
            // Units start italic in the unit color, strings use the string color and Absolute is
            // bold; the other kinds share regular style and the regular text color.
            Unit = new TermFormat(FontSize, FontFamily, FontStyle.Italic, TalviMexColors.UnitEntry, TalviMexColors.Background);
            UnitIndex = new TermFormat(Unit.Size * 4f / 5f, Unit.Family, Unit.FontStyle, Unit.TextColor, Unit.BackgroundColor);
            
            String = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TalviMexColors.StringEntry, TalviMexColors.Background);
            
            Absolute = new TermFormat(FontSize, FontFamily, FontStyle.Bold, TalviMexColors.RegularText, TalviMexColors.Background);
            
            // Only the operator format uses EqFontFamily.
            Operator = new TermFormat(FontSize, EqFontFamily, FontStyle.Regular, TalviMexColors.RegularText, TalviMexColors.Background);
        }

        /// <summary>
        /// When given, size replaces FontSize before parsing, so percentage sizes below scale
        /// against it. name selects the drawing; when no drawing carries that name, the first
        /// drawing node found is used and name becomes its name. Settings are applied only if the
        /// chosen drawing has a math child; otherwise the formats and Name stay as they were.
        /// </summary>
        public void Load(Stream stream, string name, int? size)
        {
            if (size != null)
            {
                FontSize = (int)size;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);

            XmlNode drawing = null;
            List<string> list = new List<string>();
            // Matches drawing nodes that have a name attribute, under any representation node in
            // the document.
            XmlNodeList nodeList = doc.DocumentElement.SelectNodes("//representation/drawing[@name]");
            foreach (XmlNode node in nodeList)
            {
                string nodeName = node.Attributes["name"] != null ? node.Attributes["name"].Value : null;
                // Empty names are left out of the list. When several drawings share the requested
                // name, the last one wins because the loop keeps overwriting drawing.
                if (!string.IsNullOrEmpty(nodeName))
                {
                    list.Add(nodeName);
                    if (nodeName == name)
                    {
                        drawing = node;
                    }
                }
            }
            // Fallback when no node matched the requested name.
            if (drawing == null && nodeList.Count > 0 && nodeList[0].Attributes["name"] != null)
            {
                drawing = nodeList[0];
                name = drawing.Attributes["name"].Value;
            }

            if (drawing != null && drawing.SelectSingleNode("./math") != null)
            {
                // Base for the generic node, built from the current FontSize, FontFamily and
                // colors rather than from DefaultTerm.
                TermFormat defaultFormat = new TermFormat(FontSize, FontFamily, FontStyle.Regular, TextColor, BackgroundColor);
                XmlNode termsDefaultFormatNode = drawing.SelectSingleNode("./generic");
                // Runs first with a null type, which reaches the default case and replaces
                // DefaultTerm and DefaultTermIndex. The entries below pass no default, so they
                // inherit from these new values. If the generic node is missing, the default
                // format is taken as it is.
                LoadEntry(termsDefaultFormatNode, null, null, defaultFormat);
                foreach (XmlNode term in drawing.SelectNodes("./math/entry"))
                {
                    XmlAttribute typeAttr = term.Attributes["type"];
                    XmlAttribute conditionAttr = term.Attributes["condition"];
                    // Each entry must carry a type attribute, which is read without a check;
                    // condition may be absent and is then passed as null.
                    LoadEntry(term, typeAttr.Value, conditionAttr != null ? conditionAttr.Value : null, null);
                }
                // Name changes only once a drawing has been applied.
                Name = name;
            }

            // Set even when no drawing was applied, and set to an empty list if the stream has no
            // named drawings.
            GlobalProfile.Representations = list;
        }

        /// <summary>
        /// Builds a host format from entry/font and a subscript format from entry/subscript/font,
        /// then stores them in the properties chosen by type and condition. The host format falls
        /// back to defaultFormat, or to DefaultTerm when none is given. The subscript always
        /// inherits from the host format, so a missing subscript size becomes four fifths of the
        /// host size. A null entry uses defaultFormat unchanged.
        /// </summary>
        private void LoadEntry(XmlNode entry, string type, string condition, TermFormat defaultFormat)
        {
            TermFormat format;
            TermFormat formatIndex;
            if (entry != null)
            {
                XmlNode hostFontNode = entry.SelectSingleNode("./font");
                XmlNode indexFontNode = entry.SelectSingleNode("./subscript/font");
                format = ParseFormat(hostFontNode, null, defaultFormat != null ? defaultFormat : DefaultTerm);
                formatIndex = ParseFormat(indexFontNode, format, defaultFormat != null ? defaultFormat : DefaultTermIndex);
            }
            else 
            {
                format = defaultFormat;
                formatIndex = ParseFormat(null, format, defaultFormat != null ? defaultFormat : DefaultTermIndex);
            }

            // number, string and special have no index property, so formatIndex is dropped for
            // them; an unknown or null type replaces DefaultTerm and DefaultTermIndex.
            switch (type)
            {
                case "number":
                    Number = format;
                    break;
                case "string":
                    String = format;
                    break;
                case "variable":
                    // An empty condition applies the entry to both built-in and user-defined
                    // variables; "built-in" or "user-defined" applies it to one of them, and any
                    // other condition applies it to neither. Functions follow the same rule.
                    if (string.IsNullOrEmpty(condition) || "built-in".Equals(condition))
                    {
                        BuiltInVariable = format;
                        BuiltInVariableIndex = formatIndex;
                    }
                    if (string.IsNullOrEmpty(condition) || "user-defined".Equals(condition))
                    {
                        UserDefinedVariable = format;
                        UserDefinedVariableIndex = formatIndex;
                    }
                    break;
                case "function":
                    if (string.IsNullOrEmpty(condition) || "built-in".Equals(condition))
                    {
                        BuiltInFunction = format;
                        BuiltInFunctionIndex = formatIndex;
                    }
                    if (string.IsNullOrEmpty(condition) || "user-defined".Equals(condition))
                    {
                        UserDefinedFunction = format;
                        UserDefinedFunctionIndex = formatIndex;
                    }
                    break;
                case "unit":
                    Unit = format;
                    UnitIndex = formatIndex;
                    break;
                case "special":
                    Absolute = format;
                    break;
                case "operator":
                    // Keeps the current operator family, EqFontFamily unless changed, even if the
                    // entry names another family; size, style and colors come from the entry.
                    Operator = new TermFormat(format.Size, this.Operator.Family, format.FontStyle, format.TextColor, format.BackgroundColor);
                    break;
                default:
                    DefaultTerm = format;
                    DefaultTermIndex = formatIndex;
                    break;
            }
        }

        /// <summary>
        /// Each font attribute that is missing or empty is inherited from parent when one is given,
        /// otherwise from defaultFormat. With a parent, a missing size becomes four fifths of the
        /// parent's size, so subscripts shrink. A given size is a percentage of FontSize, with or
        /// without a trailing %: "80%" at FontSize 10 gives 10 * 80 / 100 = 8.
        /// </summary>
        private TermFormat ParseFormat(XmlNode font, TermFormat parent, TermFormat defaultFormat)
        {
            string size = null;
            string color = null;
            string bgcolor = null;
            string family = null;
            string bold = null;
            string italic = null;
            string underline = null;
            string strikeout = null;
            if (font != null)
            {
                size = font.Attributes["size"] != null ? font.Attributes["size"].Value : null;
                color = font.Attributes["color"] != null ? font.Attributes["color"].Value : null;
                bgcolor = font.Attributes["bgcolor"] != null ? font.Attributes["bgcolor"].Value : null;
                family = font.Attributes["family"] != null ? font.Attributes["family"].Value : null;
                bold = font.Attributes["bold"] != null ? font.Attributes["bold"].Value : null;
                italic = font.Attributes["italic"] != null ? font.Attributes["italic"].Value : null;
                underline = font.Attributes["underline"] != null ? font.Attributes["underline"].Value : null;
                strikeout = font.Attributes["strikeout"] != null ? font.Attributes["strikeout"].Value : null;
            }

            float fSize;
            if (string.IsNullOrEmpty(size))
            {
                fSize = (parent != null ? parent.Size * 4f / 5f : defaultFormat.Size);
            }
            else
    		{
                // float.Parse uses the current culture and throws on text that is not a number.
                fSize = ((FontSize * float.Parse(size.Replace("%", string.Empty))) / 100);
    		}

            Color fColor;
            if (string.IsNullOrEmpty(color))
            {
                fColor = (parent != null ? parent.TextColor : defaultFormat.TextColor);
            }
            else
            {
                // WebColorToColor returns an int that Color.FromArgb reads as an ARGB value.
                fColor = Color.FromArgb(GlobalProfile.WebColorToColor(color));
            }

            Color bgColor;
            if (string.IsNullOrEmpty(bgcolor))
            {
                bgColor = (parent != null ? parent.BackgroundColor : defaultFormat.BackgroundColor);
            }
            else
            {
                bgColor = Color.FromArgb(GlobalProfile.WebColorToColor(bgcolor));
            }

            FontFamily fFamily;
            if (string.IsNullOrEmpty(family))
            {
                fFamily = (parent != null ? parent.Family : defaultFormat.Family);
            }
            else
            {
                fFamily = new FontFamily(family);
            }

            // Each of the four style flags is resolved on its own. An attribute given as true or
            // false sets or clears that flag; bool.Parse ignores case and throws on other text. A
            // missing attribute copies just that flag from the parent or default, so bold="true"
            // under an italic parent gives Bold | Italic.
            FontStyle fStyle = FontStyle.Regular;
            fStyle |= (string.IsNullOrEmpty(bold) ? (parent != null ? (parent.FontStyle & FontStyle.Bold) : (defaultFormat.FontStyle & FontStyle.Bold)) : (bool.Parse(bold) ? FontStyle.Bold : FontStyle.Regular));
            fStyle |= (string.IsNullOrEmpty(italic) ? (parent != null ? (parent.FontStyle & FontStyle.Italic) : (defaultFormat.FontStyle & FontStyle.Italic)) : (bool.Parse(italic) ? FontStyle.Italic : FontStyle.Regular));
            fStyle |= (string.IsNullOrEmpty(underline) ? (parent != null ? (parent.FontStyle & FontStyle.Underline) : (defaultFormat.FontStyle & FontStyle.Underline)) : (bool.Parse(underline) ? FontStyle.Underline : FontStyle.Regular));
            fStyle |= (string.IsNullOrEmpty(strikeout) ? (parent != null ? (parent.FontStyle & FontStyle.Strikeout) : (defaultFormat.FontStyle & FontStyle.Strikeout)) : (bool.Parse(strikeout) ? FontStyle.Strikeout : FontStyle.Regular));
            return new TermFormat(fSize, fFamily, fStyle, fColor, bgColor);
        }
    }
}
