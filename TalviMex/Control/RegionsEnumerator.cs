using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Control
{
    /// <summary>
    /// A forward cursor over regions in document order; saving areas goes on with the same cursor.
    /// </summary>
    public class RegionsEnumerator
    {
        private readonly List<RegionBase> regions;

        public int CurrentIndex { get; private set; }

        public RegionsEnumerator(List<RegionBase> regions)
        {
            this.regions = regions;
            this.CurrentIndex = -1;
        }

        public bool MoveNext()
        {
            // CurrentIndex stops at Count, so extra MoveNext calls past the end keep returning
            // false.
            if (CurrentIndex < regions.Count)
                CurrentIndex++;
            return CurrentIndex < regions.Count;
        }

        public RegionBase Current
        {
            // Throws before the first MoveNext and after the end, when the index is -1 or Count.
            get { return regions[CurrentIndex]; }
        }

        public Point AbsoluteLocation
        {
            get { return Current.Location; }
        }
    }
}
