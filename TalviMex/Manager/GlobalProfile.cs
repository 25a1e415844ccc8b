/*
 * Holds process-wide settings that sessions read: the two naming identifiers, standard and system
 * number separators, registries of languages, plugins and representations, screen scaling,
 * keyboard modifier state and color conversion. All members are static; IsBuiltInVariable alone
 * reaches into a session, the one GlobalParams marks as current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace TalviMex.Manager
{
    /// <summary>
    /// Application-wide settings and registries shared by every session.
    /// </summary>
    public class GlobalProfile
    {
        /// <summary>
        /// Compared in TermInfo.ChangeTermByNamingType, where only namingEuro leads to renamed
        /// functions.
        /// </summary>
        public static readonly Guid namingWorld = new Guid("7d2a1d0c-2b0e-4a43-9b8e-3f6a3c1e0a01");
        public static readonly Guid namingEuro = new Guid("7d2a1d0c-2b0e-4a43-9b8e-3f6a3c1e0a02");

        public static Char DecimalSymbolStandard { get { return '.'; } }
        public static Char ArgumentsSeparatorStandard { get { return ','; } }

        public static Char DecimalSymbolSystem
        {
            // Reads the current culture's decimal separator anew on each call, keeping its first
            // character only.
            get { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0]; }
        }

        public static Char ArgumentsSeparatorSystem
        {
            // Arguments are split by ';' when the system decimal is ',', so a list like "1,5;2"
            // stays unambiguous; otherwise ',' as in the standard form.
            get { return DecimalSymbolSystem == ',' ? ';' : ','; }
        }

        public static LanguageInfo[] AvailableLanguages { get; set; }

        public static AssemblyInfo Info { get; } = new AssemblyInfo("TalviMex Studio", new Version(1, 0, 0, 0), new Guid("3b7c5c1e-5d2f-4b8e-9a61-0f2d3e4c5b6a"));

        public static List<PluginInfo> Plugins { get; } = new List<PluginInfo>();

        /// <summary>
        /// Built-in functions in the standard (world) naming.
        /// </summary>
        public static TermInfo[] BuiltInFunctions
        {
            // The same array Functions.Standard holds, not a copy, and always in the world naming;
            // a session's renamed list is kept in its profile.
            get { return Functions.Standard.Value; }
        }

        public static List<String> Representations { get; set; } = new List<String>();

        public static String[] FatalErrors { get; } =
        {
            "Language files could not be loaded.",
            "Presentation settings could not be loaded: {0}"
        };

        public static PlatformType Platform { get { return PlatformType.Smartphone; } }

        public static Boolean IsWebApplication { get { return false; } }

        public static Int32 ScreenDpi { get; set; } = 96;

        public static Int32 CanvasGridSize { get { return 10; } }

        public static Boolean IsCtrlKeyPressed { get; set; }

        public static Boolean IsShiftKeyPressed { get; set; }

        public static FractionsType FractionsTypeNumeric { get { return FractionsType.Decimal; } }

        /// <summary>
        /// Scales a size given for a 96 dpi screen to this screen.
        /// </summary>
        public static Int32 ScreenFactorAccept(Int32 value)
        {
            // Multiplies before dividing to keep integer precision: 10 at 144 dpi gives 1440 / 96
            // = 15; fractions are truncated.
            return value * ScreenDpi / 96;
        }

        /// <summary>
        /// "#RRGGBB" or "#AARRGGBB" (or a color name) to an ARGB value.
        /// </summary>
        public static Int32 WebColorToColor(String webColor)
        {
            // Null or empty yields opaque black; a text without "#" is taken as a color name.
            if (String.IsNullOrEmpty(webColor))
                return Color.Black.ToArgb();
            if (!webColor.StartsWith("#"))
                return GetColorByName(webColor).ToArgb();
            var hex = webColor.Substring(1);
            var value = UInt32.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Six or fewer hex digits carry no alpha, so opaque alpha is added: "#FF8000" becomes
            // 0xFFFF8000, which the unchecked cast turns into a negative Int32.
            if (hex.Length <= 6)
                value |= 0xFF000000;
            return unchecked((Int32)value);
        }

        public static String ColorToWebColor(Color color)
        {
            // Alpha is written only when not opaque, matching WebColorToColor, which restores
            // opaque alpha for six digits.
            return color.A == 255
                ? String.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B)
                : String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        }

        public static Color GetColorByName(String name)
        {
            return Color.FromName(name);
        }

        public static Boolean IsBuiltInVariable(IPrimitive value)
        {
            var profile = GlobalParams.currentSessionProfile;
            // False for null, a non-operand, no current session, or a session without built-in
            // variables; a match needs the exact name.
            if (value == null || value.Type != TermType.Operand || profile == null || profile.BuiltInVariables == null)
                return false;
            return profile.BuiltInVariables.Exists(v => v.Name == value.Text);
        }

        public static void AppendToLog(String message, String id)
        {
            Console.Error.WriteLine("{0} [{1}]", message, id);
        }
    }
}
