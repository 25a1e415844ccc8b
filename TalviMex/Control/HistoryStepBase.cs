/*
 * Snapshots a region's common state (location, border, colours, font height) when the step is
 * constructed. Apply writes that snapshot back onto a region, then recomputes layout and repaints.
 * Equals treats two steps as equal only for the same region reference and identical snapshot
 * values.
 */
using System.Drawing;

namespace TalviMex.Control
{
    /// <summary>
    /// An undo step: the state every region has.
    /// </summary>
    public class HistoryStepBase
    {
        public RegionBase Region;
        public Point Location;
        public bool Border;
        public Color TextColor;
        public Color BackColor;
        public float FontHeight;

        public HistoryStepBase(RegionBase region)
        {
            this.Region = region;
            this.Location = region.Location;
            this.Border = region.Border;
            this.TextColor = region.TextColor;
            this.BackColor = region.BackColor;
            this.FontHeight = region.FontHeight;
        }

        public virtual void Apply(RegionBase region)
        {
            region.Location = this.Location;
            region.Border = this.Border;
            // The colour setters are private, so the colours go through ResetColors, which also
            // rebuilds the region's brushes and pens.
            region.ResetColors(this.TextColor, this.BackColor);
            region.FontHeight = this.FontHeight;
            // PrePainter runs before Invalidate so a size that depends on the restored font is
            // recomputed before the repaint.
            region.PrePainter();
            region.Invalidate();
        }

        public override bool Equals(object obj)
        {
            var step = obj as HistoryStepBase;
            return step != null && step.Region == Region && step.Location == Location && step.Border == Border
                && step.TextColor == TextColor && step.BackColor == BackColor && step.FontHeight == FontHeight;
        }

        public override int GetHashCode()
        {
            // Hashing only Location still gives equal steps equal hashes, because Equals requires
            // equal locations.
            return Location.GetHashCode();
        }
    }
}
