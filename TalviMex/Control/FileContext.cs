using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Raised when a worksheet has been opened (or failed to open).
    /// </summary>
    public delegate void ActionCompletedEventHandler(Worksheet sheet, bool success);

    /// <summary>
    /// Opening or saving one file: its name, the document settings read or written, and how to report back.
    /// </summary>
    public class FileContext : ActionContext
    {
        public event ActionCompletedEventHandler OnActionCompleted;

        /// <summary>True for a whole document (settings written, absolute positions); false for a fragment.</summary>
        public bool outside = true;
        /// <summary>Stop reading after the settings.</summary>
        public bool infoOnly;
        public WorksheetEditStatus worksheetStatus = WorksheetEditStatus.Editable;
        public string homeFile;
        public string backFile;

        public bool Async { get; set; }
        public string Shortcut { get; set; }
        public Guid Id { get; set; }
        public int Revision { get; set; }
        public Dictionary<string, WorksheetInfo> MetaData { get; private set; }
        /// <summary>
        /// DataFiles fills this from the sheet before saving.
        /// </summary>
        public PageModel PageModel { get; internal set; }
        public PagesOptions PagesOptions { get; private set; }
        public Rectangle RegionsBounds { get; private set; }
        /// <summary>
        /// DataFiles fills this from the sheet before opening.
        /// </summary>
        public Size WorksheetSize { get; internal set; }

        /// <summary>The file name's extension in lower case (".sm", ".smz" …).</summary>
        public string Extension
        {
            // GetExtension keeps the dot, so "Report.SMZ" gives ".smz". A null name or a name with
            // no extension gives "".
            get { return Path.GetExtension(FileName ?? string.Empty).ToLowerInvariant(); }
        }

        public FileContext(SessionProfile sessionProfile, string fileName)
            : base(sessionProfile)
        {
            FileName = fileName;
            // Every context gets a fresh Id.
            Id = Guid.NewGuid();
            MetaData = new Dictionary<string, WorksheetInfo>();
            PageModel = new PageModel();
            PagesOptions = new PagesOptions();
        }

        internal void ActionCompleted(Worksheet sheet, bool success)
        {
            // With no handler attached, nothing happens.
            if (OnActionCompleted != null)
                OnActionCompleted(sheet, success);
        }
    }
}
