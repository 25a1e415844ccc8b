/*
 * Stacks two child regions: a canvas of type T on top and a MathRegion strip under it, one font
 * height plus 8 pixels tall. The holder's Terms are the math region's Terms. Painting, resizing
 * and mouse input are split at the canvas's bottom edge, while keys and commands go only to the
 * formula. A mouse press picks the child under it; later moves and the release go to that same
 * child, with Y shifted into the child's own coordinates, until the release clears it.
 */
using System;
using System.Drawing;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A region hosting a canvas region (canv) above the formula it shows (math); Terms are the formula's.
    /// </summary>
    public abstract class RegionHolder<T> : RegionEvaluable where T : RegionEvaluable
    {
        protected T canv;
        protected MathRegion math;
        private RegionBase mouseTarget;

        protected RegionHolder(SessionProfile sessionProfile) : base(sessionProfile)
        {
            // T needs a public constructor that takes a SessionProfile, or Activator throws.
            var canvas = (T)Activator.CreateInstance(typeof(T), sessionProfile);
            this.Size = canvas.Size + new Size(0, MathHeight);
            this.canv = canvas;
            this.math = new MathRegion(sessionProfile);
            this.math.AutoSize = false;
            this.math.Size = new Size(Size.Width, MathHeight);
        }

        protected RegionHolder(RegionHolder<T> value) : base(value)
        {
            this.canv = (T)value.canv.Clone();
            this.math = (MathRegion)value.math.Clone();
        }

        private int MathHeight
        {
            get { return Font.Height + 8; }
        }

        public override Term[] Terms
        {
            // Falls back to the base array while math is not yet set, as during construction.
            get { return math == null ? base.Terms : math.Terms; }
            set { math.Terms = value; }
        }

        protected override void Resize()
        {
            // Returns while canv is still null, as it is during construction before canv is
            // assigned.
            if (canv == null)
                return;
            // The canvas keeps at least 1 pixel of height: a holder 10 high with a math strip 25
            // high gets a canvas 1 high.
            canv.Size = new Size(Size.Width, System.Math.Max(Size.Height - MathHeight, 1));
            math.Size = new Size(Size.Width, MathHeight);
            this.OnSizeChanged(null);
        }

        protected virtual void OnSizeChanged(MouseEventArgs e)
        {
        }

        protected virtual void OnMouseWheelAction(MouseEventArgs e, int delta)
        {
        }

        public override void InitLayout()
        {
            canv.Parent = math.Parent = Parent;
            base.InitLayout();
        }

        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            canv.OnPaint(new PaintEventArgs(e.Graphics, new Rectangle(e.ClipRectangle.Location, canv.Size)));
            math.Focused = Focused;
            math.OnPaint(new PaintEventArgs(e.Graphics, new Rectangle(e.ClipRectangle.X, e.ClipRectangle.Y + canv.Size.Height, math.Size.Width, math.Size.Height)));
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            mouseTarget = e.Y < canv.Size.Height ? (RegionBase)canv : math;
            mouseTarget.OnMouseDown(Local(e));
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            if (mouseTarget != null)
                mouseTarget.OnMouseMove(Local(e));
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            if (mouseTarget != null)
                mouseTarget.OnMouseUp(Local(e));
            // Clearing the target means moves after the release reach no child.
            mouseTarget = null;
        }

        private MouseEventArgs Local(MouseEventArgs e)
        {
            // Example: with a canvas 200 high, a press at Y 210 reaches the math region at Y 10.
            int top = mouseTarget == canv ? 0 : canv.Size.Height;
            return new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y - top, e.Delta);
        }

        public override void OnKeyDown(KeyEventArgs e)
        {
            math.OnKeyDown(e);
        }

        public override void OnCommandSend(string value)
        {
            math.OnCommandSend(value);
        }

        public override void Dispose()
        {
            canv.Dispose();
            math.Dispose();
            base.Dispose();
        }
    }
}
