using System.Drawing;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A bar across the sheet opening (Top) or closing an area of regions, or a single one.
    /// </summary>
    public class AreaRegion : RegionBase
    {
        public bool Single { get; set; }
        public bool Top { get; set; }
        public bool Collapsed { get; private set; }
        public bool Evaluable { get; set; }
        public string Password { get; set; }
        public RegionTranslatable LabelRegion { get; private set; }

        public AreaRegion(SessionProfile sessionProfile) : base(sessionProfile)
        {
            this.Evaluable = true;
            // The cast throws if the "text" kind does not produce a RegionTranslatable.
            LabelRegion = (RegionTranslatable)Worksheet.CreateRegion("text", sessionProfile);
        }

        public string Label
        {
            // There is no getter; read the label through LabelRegion.
            set { LabelRegion.SetTranslationValue(value); LabelRegion.SetCurrentValue(); }
        }

        public void Collapse(bool collapse)
        {
            Collapsed = collapse;
            Invalidate();
        }

        /// <summary>
        /// A tap on the bar of an area's top folds or unfolds it.
        /// </summary>
        public override void OnMouseDown(MouseEventArgs e)
        {
            // Only an opening bar folds; a tap on a closing or single bar changes nothing.
            if (Top)
                Collapse(!Collapsed);
        }

        public override void OnPaint(PaintEventArgs e)
        {
            // The bar is 3 pixels high and centred on the region's height, e.g. height 20 puts it
            // on rows 9 to 11; the label is drawn 20 pixels in, over the bar.
            e.Graphics.FillRectangle(new SolidBrush(Color.LightGray), e.ClipRectangle.X, e.ClipRectangle.Y + Size.Height / 2 - 1, Size.Width, 3);
            if (LabelRegion != null)
                LabelRegion.OnPaint(new PaintEventArgs(e.Graphics, new Rectangle(e.ClipRectangle.X + 20, e.ClipRectangle.Y, LabelRegion.Size.Width, LabelRegion.Size.Height)));
        }
    }
}
