using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Android.Content;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// The worksheet: its regions in document order, painted each in its own rectangle; a tap focuses the
    /// region under it, typed text goes to the focused region, and evaluation runs the regions in order with one Store.
    /// </summary>
    public class Worksheet : WorksheetControl
    {
        /// <summary>
        /// Appended after the plugins, so a plugin with the same tag wins in CreateRegion.
        /// </summary>
        private static readonly PluginInfo mathPlugin = new PluginInfo(new MathImpl(), GlobalProfile.Info, "");
        /// <summary>
        /// Region type to XML tag, shared by all worksheets and filled on first lookup.
        /// </summary>
        private static readonly Dictionary<Type, string> tags = new Dictionary<Type, string>();

        private RegionBase focused;
        private readonly List<HistoryStepBase> history = new List<HistoryStepBase>();

        public SessionProfile SessionProfile { get; private set; }
        public WorksheetParams Params { get; private set; }
        public List<RegionBase> Regions { get; private set; }

        public Worksheet(Context context, SessionProfile sessionProfile) : base(context)
        {
            this.SessionProfile = sessionProfile;
            this.Params = new WorksheetParams();
            this.Regions = new List<RegionBase>();
            this.PageModel = new PageModel();
            this.Invalidate();
        }

        /// <summary>
        /// The custom regions of the loaded plugins, and the formula region.
        /// </summary>
        public static IEnumerable<PluginInfo> CustomRegionPlugins
        {
            get { return GlobalProfile.Plugins.Where(p => p.Plugin is IPluginCustomRegion).Concat(new[] { mathPlugin }); }
        }

        /// <summary>
        /// A new region of the custom region plugin with the tag; null when no plugin has it.
        /// </summary>
        public static RegionBase CreateRegion(string tagName, SessionProfile sessionProfile)
        {
            // The first plugin with a matching tag creates the region.
            foreach (PluginInfo pi in CustomRegionPlugins)
                if (((IPluginCustomRegion)pi.Plugin).TagName == tagName)
                    return ((IPluginCustomRegion)pi.Plugin).CreateNew(sessionProfile);
            return null;
        }

        /// <summary>
        /// The XML tag of a region: the TagName of the plugin whose regions are of its type.
        /// </summary>
        public static string RegionTagName(RegionBase region)
        {
            // The cache is static and may be reached from several threads; Dictionary needs the
            // lock.
            lock (tags)
            {
                string tag;
                if (!tags.TryGetValue(region.GetType(), out tag))
                {
                    // Cached too, so a type no plugin creates is searched only once.
                    tag = "missing";
                    foreach (PluginInfo pi in CustomRegionPlugins)
                    {
                        var plugin = (IPluginCustomRegion)pi.Plugin;
                        // Builds a throwaway region per plugin just to compare types. No break, so
                        // the last match wins, which is the formula region when it matches.
                        if (plugin.CreateNew(region.SessionProfile).GetType() == region.GetType())
                            tag = plugin.TagName;
                    }
                    tags[region.GetType()] = tag;
                }
                return tag;
            }
        }

        /// <summary>
        /// Adds a region at its place in document order (top to bottom, then left to right).
        /// </summary>
        public void AddRegion(RegionBase region)
        {
            region.Parent = this;
            // The first region below the new one, or on its row and further right. With regions at
            // (0,10), (50,10), (0,30), a region at (20,10) goes in at index 1; one at an equal
            // location goes after the existing ones.
            int index = Regions.FindIndex(r => r.Location.Y > region.Location.Y || r.Location.Y == region.Location.Y && r.Location.X > region.Location.X);
            // -1 means no region comes after it, so it is appended.
            Regions.Insert(index < 0 ? Regions.Count : index, region);
            region.InitLayout();
            this.Invalidate();
        }

        public void AddRange(IEnumerable<RegionBase> regions)
        {
            foreach (var region in regions)
                this.AddRegion(region);
        }

        /// <summary>
        /// Runs a plugin's menu action and adds the region it creates at the location.
        /// </summary>
        public RegionBase InsertRegion(MenuButton button, Point location)
        {
            var args = new MenuButtonArgs(SessionProfile, null, null);
            button.Action(args);
            // A null CurrentRegion means the action created nothing; null is returned and nothing
            // is added.
            if (args.CurrentRegion != null)
            {
                args.CurrentRegion.Location = location;
                this.AddRegion(args.CurrentRegion);
            }
            return args.CurrentRegion;
        }

        public void Clear()
        {
            // Focus, history and page are reset too, so nothing still refers to a disposed region.
            foreach (var region in Regions)
                region.Dispose();
            Regions.Clear();
            focused = null;
            history.Clear();
            this.PageModel = new PageModel();
            this.Invalidate();
        }

        internal void AddHistoryStep(HistoryStepBase step)
        {
            // Compared only with the latest step of the same region. An equal step of the same
            // type is dropped, so repeated identical edits leave one step.
            var last = history.LastOrDefault(s => s.Region == step.Region);
            if (last == null || last.GetType() != step.GetType() || !last.Equals(step))
                history.Add(step);
        }

        /// <summary>
        /// Evaluates the regions in document order up to toIndex with one Store. The regions before fromIndex run too,
        /// so that the store holds their definitions.
        /// </summary>
        public void StartEvaluation(int fromIndex, int toIndex, bool force, bool asynchronous)
        {
            // One store for the whole run, so definitions from earlier regions are visible to
            // later ones.
            var store = new Store(SessionProfile);
            // toIndex is inclusive; int.MaxValue runs every region.
            for (int i = 0; i < Regions.Count && i <= toIndex; i++)
            {
                var area = Regions[i] as AreaRegion;
                if (area != null && area.Top && !area.Evaluable)
                {
                    // Skips the non-evaluable area's contents up to, not including, the next
                    // non-top AreaRegion; the loop's i++ then lands on that region.
                    while (i + 1 < Regions.Count && !(Regions[i + 1] is AreaRegion && !((AreaRegion)Regions[i + 1]).Top))
                        i++;
                    continue;
                }
                var region = Regions[i] as RegionEvaluable;
                if (region == null || !region.Evaluable)
                    continue;
                int count = store.Count;
                region.ClearError();
                // Reset before every region, so a region that changes them affects only itself.
                store.Optimization = OptimizationType.Symbolic;
                store.FractionsTypeNumeric = GlobalProfile.FractionsTypeNumeric;
                try
                {
                    region.OnEvaluation(store);
                }
                catch (Exception e)
                {
                    // The error stays on its region and evaluation goes on with the next one.
                    region.ShowError(e, Term.Empty);
                }
                // Only a MathRegion's additions stay in the store. If the count was 5 and is now
                // 8, the 3 entries from index 5 are removed.
                if (!(region is MathRegion) && store.Count > count)
                    store.RemoveRange(count, store.Count - count);
            }
            this.Invalidate();
        }

        /// <summary>
        /// The regions shown: those between the bar of a collapsed area and its terminator are left out.
        /// </summary>
        private IEnumerable<RegionBase> Shown
        {
            get
            {
                bool folded = false;
                foreach (var region in Regions)
                {
                    var area = region as AreaRegion;
                    // A terminator, but not a Single area, ends folding before it is yielded, so
                    // the terminator stays shown.
                    if (area != null && !area.Top && !area.Single)
                        folded = false;
                    if (!folded)
                        yield return region;
                    // Set after yielding, so the bar of a collapsed area is itself shown.
                    if (area != null && area.Top)
                        folded = area.Collapsed;
                }
            }
        }

        /// <summary>
        /// Paints each region shown in its own rectangle, and an active description beside its region.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            foreach (var region in Shown)
            {
                Paint(e, region, new Rectangle(region.Location, region.Size));
                var evaluable = region as RegionEvaluable;
                if (evaluable != null && evaluable.ShowDescription && evaluable.Description != null)
                    Paint(e, evaluable.Description, DescriptionBounds(evaluable));
            }
        }

        private static void Paint(PaintEventArgs e, RegionBase region, Rectangle bounds)
        {
            // Regions outside the dirty rectangle are skipped; the clip keeps each one inside its
            // bounds and is cleared afterwards.
            if (bounds.IntersectsWith(e.ClipRectangle))
            {
                e.Graphics.Clip = new ClipRegion(bounds);
                region.OnPaint(new PaintEventArgs(e.Graphics, bounds));
                e.Graphics.Clip = null;
            }
        }

        /// <summary>
        /// The description's rectangle: beside its region, on the side that DescriptionLocation names.
        /// </summary>
        private static Rectangle DescriptionBounds(RegionEvaluable region)
        {
            // PrePainter is called first; Size is read only after it.
            region.Description.PrePainter();
            Size size = region.Description.Size;
            switch (region.DescriptionLocation)
            {
                case ElementPosition.Left:
                    return new Rectangle(new Point(region.Location.X - size.Width - 4, region.Location.Y), size);
                case ElementPosition.Top:
                    return new Rectangle(new Point(region.Location.X, region.Location.Y - size.Height - 4), size);
                case ElementPosition.Bottom:
                    return new Rectangle(new Point(region.Location.X, region.Location.Y + region.Size.Height + 4), size);
                default:
                    // The default is to the right, 4 pixels away: a region at x=100 and 80 wide
                    // puts its description at x=184.
                    return new Rectangle(new Point(region.Location.X + region.Size.Width + 4, region.Location.Y), size);
            }
        }

        private RegionBase mouseRegion;

        private MouseEventArgs Local(MouseEventArgs e, RegionBase region)
        {
            // Coordinates relative to the region's top-left corner.
            return new MouseEventArgs(e.Button, e.Clicks, e.X - region.Location.X, e.Y - region.Location.Y, e.Delta);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // On overlap the last region in document order wins, the one painted on top.
            mouseRegion = Shown.LastOrDefault(r => new Rectangle(r.Location, r.Size).Contains(e.X, e.Y));
            // A tap on empty space leaves no region focused.
            if (focused != null && focused != mouseRegion)
                focused.Focused = false;
            focused = mouseRegion;
            if (mouseRegion != null)
            {
                mouseRegion.Focused = true;
                mouseRegion.OnMouseDown(Local(e, mouseRegion));
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (mouseRegion != null)
                mouseRegion.OnMouseUp(Local(e, mouseRegion));
            // The region taken on mouse down gets the mouse up, even if the pointer has left it.
            mouseRegion = null;
        }

        public override void Insert(string value)
        {
            // The key name ENTER is sent as a carriage return.
            this.Send(value == "ENTER" ? "\r" : value);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            this.Send(e.KeyChar.ToString());
            // Handled only when a focused region received the character.
            e.Handled = focused != null;
        }

        /// <summary>
        /// Typed text and keys go to the focused region; an edited formula is re-evaluated when the sheet evaluates by itself.
        /// </summary>
        private void Send(string value)
        {
            if (focused == null)
                return;
            focused.OnCommandSend(value);
            // Evaluates every region synchronously after each edit of an evaluable region.
            if (focused is RegionEvaluable && Params.AutoEvaluation)
                this.StartEvaluation(0, int.MaxValue, true, false);
            this.Invalidate();
        }
    }
}
