using Android.Content;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// The view the regions live on.
    /// </summary>
    public class WorksheetControl : UserControl
    {
        /// <summary>
        /// Set only by subclasses; Worksheet replaces it whenever it is cleared.
        /// </summary>
        public PageModel PageModel { get; protected set; }

        public WorksheetControl(Context context) : base(context)
        {
        }
    }
}
