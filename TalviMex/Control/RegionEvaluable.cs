/*
 * Holds a formula region's evaluation state: its postfix Terms, an error id and text, an optional
 * translatable description, and whether its result is current (InDate). RequestEvaluation clears
 * InDate, then either asks the parent Worksheet to evaluate from index 0 through this region's
 * index or only repaints. The worksheet calls ClearError and then OnEvaluation with the shared
 * Store; OnEvaluation sets InDate again, and an exception it throws comes back through ShowError
 * as an id and a localized text. WriteMath turns the Terms into XML elements, and
 * CustomLineDrawing draws a line cut to the region's box.
 */
using System;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// A region holding a formula (postfix Terms) that the worksheet evaluates in document order with one Store.
    /// </summary>
    public abstract class RegionEvaluable : RegionBase
    {
        /// <summary>
        /// Never null, because the Terms setter turns null into an empty array, so WriteMath can
        /// read Length without a check.
        /// </summary>
        private Term[] terms = new Term[0];

        public OptimizationType Optimization { get; set; }
        public bool Evaluable { get; set; }
        public Errors ErrorId { get; set; }
        public string ErrorText { get; set; }
        public RegionTranslatable Description { get; private set; }
        public bool ShowDescription { get; set; }
        public ElementPosition DescriptionLocation { get; set; }
        public bool InDate { get; protected set; }

        protected RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile)
        {
            this.Optimization = OptimizationType.Symbolic;
            this.Evaluable = true;
            this.ErrorId = Errors.NoError;
            this.ErrorText = string.Empty;
        }

        /// <summary>
        /// The copy shares the same Terms array but gets its own clone of the description; InDate
        /// is not copied, so a copy starts out of date.
        /// </summary>
        protected RegionEvaluable(RegionEvaluable value) : base(value)
        {
            this.terms = value.terms;
            this.Optimization = value.Optimization;
            this.Evaluable = value.Evaluable;
            this.ErrorId = value.ErrorId;
            this.ErrorText = value.ErrorText;
            this.Description = value.Description == null ? null : (RegionTranslatable)value.Description.Clone();
            this.ShowDescription = value.ShowDescription;
            this.DescriptionLocation = value.DescriptionLocation;
        }

        public virtual Term[] Terms
        {
            get { return terms; }
            set { terms = value ?? new Term[0]; }
        }

        /// <summary>
        /// The description is a text region of the "text" plugin.
        /// </summary>
        public void CreateDescription()
        {
            // Only the first call creates the description. When no plugin has the "text" tag,
            // CreateRegion returns null and Description stays null.
            if (Description == null)
                Description = (RegionTranslatable)Worksheet.CreateRegion("text", SessionProfile);
        }

        public void ShowError(Exception e, Term element)
        {
            this.ErrorId = GeneralException.GetErrorId(e);
            this.ErrorText = GeneralException.GetErrorText(SessionProfile, ErrorId);
            // Repaints so that the new error text shows.
            this.Invalidate();
        }

        internal void ClearError()
        {
            // The worksheet calls this before each run, so an error from an earlier run does not
            // stay after a run that succeeds.
            this.ErrorId = Errors.NoError;
            this.ErrorText = string.Empty;
        }

        /// <summary>
        /// Re-evaluates the sheet down to this region when it evaluates by itself; otherwise marks it out of date.
        /// </summary>
        public void RequestEvaluation(bool force)
        {
            var sheet = Parent as Worksheet;
            InDate = false;
            // Evaluation starts at index 0 so that the Store holds the definitions of all earlier
            // regions. If this region is not in the sheet's Regions, IndexOf gives -1 and no
            // region is evaluated.
            if (sheet != null && (force || sheet.Params.AutoEvaluation))
                sheet.StartEvaluation(0, sheet.Regions.IndexOf(this), true, false);
            else
                Invalidate();
        }

        public virtual void OnEvaluation(Store store)
        {
            // An override that does not call this keeps InDate false.
            InDate = true;
        }

        /// <summary>
        /// Writes the Terms as the flat list of &lt;e&gt; items the file reader takes back as they are; a symbolic
        /// region's top '=' (under a top '@') as '—', which the reader takes for symbolic evaluation.
        /// </summary>
        public void WriteMath(XmlTextWriter writer, RegionsEnumerator regions)
        {
            // top is the index of the term treated as the formula's top operator. It is the last
            // term, or, when the last term is the operator '@', the last term of the first part
            // that Expression.Split returns. A single-term formula skips the '@' check.
            int top = Terms.Length - 1;
            if (top > 0 && Terms[top].Text == "@" && Terms[top].Type == TermType.Operator)
                top = Manager.Expression.Split(Terms, top)[0].Length - 1;
            for (int i = 0; i < Terms.Length; i++)
            {
                Term t = Terms[i];
                writer.WriteStartElement("e");
                if (t.Type == TermType.Bracket)
                {
                    // Each bracket is written as "(" with one argument, whatever the bracket's own
                    // text.
                    writer.WriteAttributeString("type", "bracket");
                    writer.WriteAttributeString("args", "1");
                    writer.WriteString("(");
                }
                else if (t.Type == TermType.Operand)
                {
                    writer.WriteAttributeString("type", "operand");
                    if (t.Text.StartsWith("\""))
                    {
                        writer.WriteAttributeString("style", "string");
                        // Quotes are trimmed from both ends, so "\"ab\"" is written as ab, and an
                        // empty string writes an element that has only its style.
                        if (t.Text.Trim('"').Length > 0)
                            writer.WriteString(t.Text.Trim('"'));
                    }
                    else if (t.Text.StartsWith("'"))
                    {
                        writer.WriteAttributeString("style", "unit");
                        // The leading apostrophe is dropped, so "'m" is written as m.
                        if (t.Text.Length > 1)
                            writer.WriteString(t.Text.Substring(1));
                    }
                    else if (t.Text != "#")
                        writer.WriteString(t.Text);
                }
                else
                {
                    // Every term that is neither a bracket nor an operand is written with its
                    // argument count.
                    writer.WriteAttributeString("type", t.Type == TermType.Function ? "function" : "operator");
                    writer.WriteAttributeString("args", t.ArgsCount.ToString());
                    // Only the '=' at top in a symbolic region becomes '—'; any other '=' keeps
                    // its text.
                    writer.WriteString(i == top && t.Text == "=" && Optimization == OptimizationType.Symbolic ? "—" : t.Text);
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Draws a line given in region coordinates, clipped to the region.
        /// </summary>
        protected void CustomLineDrawing(PaintEventArgs e, Pen p, int x1, int y1, int x2, int y2)
        {
            // Liang–Barsky clipping: the line is x1 + t·dx for t in [0,1], and each (p, q) pair is
            // one edge of the box 0..Width-1 by 0..Height-1. For a region 100 wide and a line from
            // x -50 to 50, p=-100 and q=-50 give r=0.5, so t0=0.5 and drawing starts at x 0.
            double t0 = 0, t1 = 1, dx = x2 - x1, dy = y2 - y1;
            double[] ps = { -dx, dx, -dy, dy };
            double[] qs = { x1, Size.Width - 1 - x1, y1, Size.Height - 1 - y1 };
            for (int i = 0; i < 4; i++)
            {
                // A zero p means the line is parallel to that edge, and a negative q means it lies
                // wholly outside that edge.
                if (ps[i] == 0)
                {
                    if (qs[i] < 0)
                        return;
                }
                else
                {
                    double r = qs[i] / ps[i];
                    if (ps[i] < 0)
                        t0 = System.Math.Max(t0, r);
                    else
                        t1 = System.Math.Min(t1, r);
                }
            }
            // The line misses the box entirely.
            if (t0 > t1)
                return;
            // Adds the clip rectangle's origin, which the worksheet passes as the region's
            // on-sheet bounds, so region coordinates become sheet coordinates. The int casts
            // truncate.
            e.Graphics.DrawLine(p, e.ClipRectangle.X + (int)(x1 + t0 * dx), e.ClipRectangle.Y + (int)(y1 + t0 * dy),
                e.ClipRectangle.X + (int)(x1 + t1 * dx), e.ClipRectangle.Y + (int)(y1 + t1 * dy));
        }
    }
}
