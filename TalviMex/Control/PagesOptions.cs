using System.Collections.Generic;
using Android.Graphics;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// The background images of a worksheet's pages: one for every page, and one per page number.
    /// </summary>
    public class PagesOptions
    {
        public PageOptions General { get; private set; }
        public Dictionary<int, PageOptions> Pages { get; private set; }

        public PagesOptions()
        {
            General = new PageOptions();
            Pages = new Dictionary<int, PageOptions>();
        }

        /// <summary>
        /// Sets the background of page <paramref name="page"/> (from 0), or of every page when it is negative.
        /// </summary>
        public void SetBackground(Bitmap image, int page, BackgroundImageSize size)
        {
            // A negative page sets General. A page number without an entry gets a new one, e.g.
            // page 2 creates Pages[2].
            PageOptions options = General;
            if (page >= 0 && !Pages.TryGetValue(page, out options))
                Pages[page] = options = new PageOptions();
            options.Image = image;
            options.ImageSize = size;
        }
    }

    /// <summary>
    /// The background image of a page.
    /// </summary>
    public class PageOptions
    {
        internal Bitmap Image { get; set; }
        public BackgroundImageSize ImageSize { get; internal set; }
        /// <summary>
        /// A page with no image reports false here.
        /// </summary>
        public bool Exists { get { return Image != null; } }

        public Bitmap GetImageCopy()
        {
            // Call only when Exists; a null Image throws here. The copy is ARGB 8888 and
            // immutable.
            return Image.Copy(Bitmap.Config.Argb8888, false);
        }
    }
}
