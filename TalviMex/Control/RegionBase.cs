/*
 * The abstract base of every worksheet region. It holds the session, location, size, font, colours
 * with their brushes and pens, link and metadata, and declares virtual hooks whose defaults do
 * nothing or return false, None or Default. Setting Size calls Resize and then Invalidate, and
 * Invalidate forwards to Parent when one is set. Colours always go through ResetColors, which
 * rebuilds the drawing tools. Undo steps come from GetHistoryStep and reach the parent worksheet
 * through CreateHistoryStep. One constructor builds a fresh region and the other copies an
 * existing one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A region of the worksheet. Regions are plain objects: they paint at e.ClipRectangle.X/Y plus their own
    /// coordinates and get mouse coordinates local to themselves.
    /// </summary>
    public abstract class RegionBase : IDisposable
    {
        public class RegionMetaData
        {
            public string Language;
            public string Name;
            public string Value;
        }

        /// <summary>
        /// BaseSize and InnerBounds read this field directly; only the Size setter adds the resize
        /// and repaint side effects.
        /// </summary>
        private Size size;
        private float fontHeight;

        /// <summary>
        /// brush: 0 text, 1 background, 2 selection, 3 highlighted text; pen: 0 text, 1 highlighted
        /// text. ResetColors rebuilds both arrays.
        /// </summary>
        protected Brush[] brush;
        protected Pen[] pen;
        /// <summary>
        /// Created in Init as a 500 ms, non-repeating timer; every constructor and Clone give each
        /// instance its own.
        /// </summary>
        protected Timer dblclick;

        public SessionProfile SessionProfile { get; private set; }
        public Point Location { get; set; }
        public bool Focused { get; set; }
        public bool FixedLayout { get; set; }
        public bool Border { get; set; }
        public UserControl Parent { get; internal set; }
        public Color TextColor { get; private set; }
        public Color BackColor { get; private set; }
        public Font Font { get; private set; }
        public string Link { get; set; }
        public List<RegionMetaData> MetaData { get; set; }

        protected RegionBase(SessionProfile sessionProfile)
        {
            // SessionProfile is assigned first because ResetColors reads the profile's default
            // colours.
            this.SessionProfile = sessionProfile;
            this.MetaData = new List<RegionMetaData>();
            // Setting FontHeight also builds Font, so Font is set once construction finishes.
            this.FontHeight = 10;
            this.ResetColors(Color.Empty, Color.Empty);
            this.Init();
        }

        /// <summary>
        /// Parent and Focused are not copied; the copy starts detached from any worksheet.
        /// </summary>
        protected RegionBase(RegionBase value)
        {
            this.SessionProfile = value.SessionProfile;
            this.size = value.size;
            this.Location = value.Location;
            this.Border = value.Border;
            this.Link = value.Link;
            // The list is new, but the RegionMetaData entries are shared with the source region.
            this.MetaData = new List<RegionMetaData>(value.MetaData);
            this.FontHeight = value.FontHeight;
            this.ResetColors(value.TextColor, value.BackColor);
            this.Init();
        }

        private void Init()
        {
            this.dblclick = new Timer();
            this.dblclick.Interval = 500;
            this.dblclick.AutoReset = false;
        }

        public Size Size
        {
            get { return size; }
            set
            {
                size = value;
                this.Resize();
                this.Invalidate();
            }
        }

        public Size BaseSize
        {
            get { return size; }
        }

        public Rectangle InnerBounds
        {
            get { return new Rectangle(Location, size); }
        }

        public float FontHeight
        {
            get { return fontHeight; }
            set
            {
                fontHeight = value;
                // Every assignment builds a new Arial font of that size.
                this.Font = new Font("Arial", value, FontStyle.Regular);
            }
        }

        public virtual bool TabStop
        {
            get { return true; }
        }

        /// <summary>
        /// Sets the colours; a colour with alpha 0 (none given) means the profile's default.
        /// </summary>
        public void ResetColors(Color textColor, Color backColor)
        {
            // Color.Empty has alpha 0, so the constructor's ResetColors(Color.Empty, Color.Empty)
            // picks the profile colours.
            this.TextColor = textColor.A == 0 ? SessionProfile.Drawing.TextColor : textColor;
            this.BackColor = backColor.A == 0 ? SessionProfile.Drawing.BackgroundColor : backColor;
            this.brush = new Brush[] { new SolidBrush(TextColor), new SolidBrush(BackColor), new SolidBrush(TalviMexColors.Selection), new SolidBrush(TalviMexColors.HighlightedText) };
            this.pen = new Pen[] { new Pen(TextColor), new Pen(TalviMexColors.HighlightedText) };
        }

        public virtual void Invalidate()
        {
            // A region without a parent does not repaint.
            if (Parent != null)
                Parent.Invalidate();
        }

        public void CreateHistoryStep(string propertyName)
        {
            // Only a region whose parent is a Worksheet records a step.
            var sheet = Parent as Worksheet;
            if (sheet != null)
                sheet.AddHistoryStep(this.GetHistoryStep());
        }

        public virtual HistoryStepBase GetHistoryStep()
        {
            return new HistoryStepBase(this);
        }

        protected virtual void Resize()
        {
        }

        public virtual void InitLayout()
        {
            this.PrePainter();
        }

        public virtual void PrePainter()
        {
        }

        public virtual void OnPaint(PaintEventArgs e)
        {
            // The background fills the clip rectangle. The border is drawn at size minus 1 so its
            // right and bottom edges stay inside the region.
            e.Graphics.FillRectangle(brush[1], e.ClipRectangle);
            if (Border)
                e.Graphics.DrawRectangle(pen[0], e.ClipRectangle.X, e.ClipRectangle.Y, size.Width - 1, size.Height - 1);
        }

        public virtual CursorType GetCursorType(MouseEventArgs e)
        {
            return CursorType.Default;
        }

        public virtual void OnMouseDown(MouseEventArgs e)
        {
        }

        public virtual void OnMouseMove(MouseEventArgs e)
        {
        }

        public virtual void OnMouseUp(MouseEventArgs e)
        {
        }

        public virtual void OnKeyDown(KeyEventArgs e)
        {
        }

        public virtual void OnCommandSend(string value)
        {
        }

        public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
        }

        public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
        }

        public virtual bool Paste(IClipboardManager clipboard)
        {
            return false;
        }

        public virtual bool IsEmpty()
        {
            return false;
        }

        public virtual RegionSelectionStatus GetSelectionStatus()
        {
            return RegionSelectionStatus.None;
        }

        public virtual RegionBase Clone()
        {
            // MemberwiseClone copies fields shallowly. MetaData gets a new list and Init gives the
            // clone its own timer, while the brush and pen arrays stay shared until ResetColors
            // runs on one side.
            var clone = (RegionBase)this.MemberwiseClone();
            clone.MetaData = new List<RegionMetaData>(MetaData);
            clone.Init();
            return clone;
        }

        public virtual void Dispose()
        {
            // The timer is the only resource released here.
            dblclick.Dispose();
        }
    }
}
