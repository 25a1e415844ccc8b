/*
 * Supplies the colors used for drawing. Regular text, highlighted text, background and selection
 * come from SystemColors and so follow the system color scheme, while the error, breakpoint, unit
 * and string colors are fixed values. Every property builds its value on each read rather than
 * storing it.
 */
using System.Drawing;

namespace TalviMex.Manager
{
    public static class TalviMexColors
    {
        public static Color RegularText
        {
            get { return SystemColors.WindowText; }
        }
        
        public static Color HighlightedText
        {
            get { return SystemColors.HighlightText; }
        }
        
        public static Color Background
        {
            get { return SystemColors.Window; }
        }

        public static Color Selection
        {
            get { return SystemColors.Highlight; }
        }
        
        public static Color ErrorEntry
        {
            get { return Color.Red; }
        }

        public static Color ActiveBreakpoint
        {
            get { return Color.FromArgb(255, 241, 129); }
        }

        public static Color Breakpoint
        {
            get { return Color.FromArgb(171, 97, 107); }
        }

        public static Color UnitEntry
        {
            get { return Color.FromArgb(0, 0, 255); }
        }

        public static Color StringEntry
        {
            get { return Color.FromArgb(163, 21, 21); }
        }
    }
}
