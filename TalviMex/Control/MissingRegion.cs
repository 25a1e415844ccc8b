using System.Drawing;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Stands in for a region whose kind no plugin handles; it keeps only its place.
    /// </summary>
    public class MissingRegion : RegionBase
    {
        public MissingRegion(SessionProfile sessionProfile) : base(sessionProfile)
        {
        }

        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline and diagonal use Size - 1 so a 1-pixel pen stays inside the region's
            // bounds.
            e.Graphics.DrawRectangle(new Pen(Color.Gray), e.ClipRectangle.X, e.ClipRectangle.Y, Size.Width - 1, Size.Height - 1);
            e.Graphics.DrawLine(new Pen(Color.Gray), e.ClipRectangle.X, e.ClipRectangle.Y, e.ClipRectangle.X + Size.Width - 1, e.ClipRectangle.Y + Size.Height - 1);
        }
    }
}
