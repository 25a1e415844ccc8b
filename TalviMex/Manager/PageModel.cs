/*
 * Holds a worksheet's print layout as settable properties with defaults, together with its margins
 * and running titles.
 */
using System;
using System.Drawing;

namespace TalviMex.Manager
{
    /// <summary>
    /// How the worksheet is laid out on paper.
    /// </summary>
    public class PageModel
    {
        public PageModelViewMode Mode { get; set; }
        public PageMargins Margins { get; set; } = new PageMargins();
        public Boolean PrintAreas { get; set; }
        public Boolean PrintGrid { get; set; }
        public Boolean SimpleEqualsOnly { get; set; }
        public Boolean PrintBackgroundImages { get; set; }
        /// <summary>
        /// Header and footer start empty, black and left-aligned; they are separate objects, so
        /// editing one's Text leaves the other alone.
        /// </summary>
        public RunningTitle Header { get; set; } = new RunningTitle(String.Empty, Color.Black, TextAlignment.Left);
        public RunningTitle Footer { get; set; } = new RunningTitle(String.Empty, Color.Black, TextAlignment.Left);
        public Int32 PaperId { get; set; }
        public PageOrientation Orientation { get; set; }
        /// <summary>
        /// The default size is 794 by 1123; Size is a struct, so assigning replaces the whole
        /// value.
        /// </summary>
        public Size Size { get; set; } = new Size(794, 1123);
    }

    /// <summary>
    /// Page margins in pixels.
    /// </summary>
    public class PageMargins
    {
        /// <summary>
        /// All four margins default to 76.
        /// </summary>
        public Int32 Left { get; set; } = 76;
        public Int32 Top { get; set; } = 76;
        public Int32 Right { get; set; } = 76;
        public Int32 Bottom { get; set; } = 76;
    }

    /// <summary>
    /// A page header or footer.
    /// </summary>
    public class RunningTitle
    {
        public String Text { get; set; }
        /// <summary>
        /// Color and alignment are fixed at construction; changing them means assigning a new
        /// RunningTitle, while Text can be edited in place.
        /// </summary>
        public Color Color { get; private set; }
        public TextAlignment Alignment { get; private set; }

        public RunningTitle(String text, Color color, TextAlignment alignment)
        {
            Text = text;
            Color = color;
            Alignment = alignment;
        }
    }
}
