using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A region whose text can be formatted.
    /// </summary>
    public interface IRegionFormatable
    {
    }

    /// <summary>
    /// A region with editable text and a caret.
    /// </summary>
    public interface IRegionWithEditableText
    {
        /// <summary>
        /// Returns false when there is no character to report; callers should then ignore letter.
        /// </summary>
        bool TryGetPreviousChar(out char letter);
        bool SetPreviousChar(char letter);
    }

    /// <summary>
    /// A region that can hide its input and show only its result.
    /// </summary>
    public interface IRegionWithInputData
    {
        bool InputDataVisibility { get; set; }
    }

    /// <summary>
    /// The clipboard as the regions see it.
    /// </summary>
    public interface IClipboardManager
    {
        /// <summary>
        /// Formats are named by string, the same kind of names a plugin lists in
        /// SupportedClipboardFormats.
        /// </summary>
        object GetData(string format);
    }

    /// <summary>
    /// A plugin that adds a kind of region: its XML tag, its menu and how to create one.
    /// </summary>
    public interface IPluginCustomRegion : IPlugin
    {
        /// <summary>
        /// Element name that identifies this kind of region.
        /// </summary>
        string TagName { get; }
        MenuButton[] GetMenuItems(SessionProfile sessionProfile);
        string[] SupportedClipboardFormats { get; }
        /// <summary>
        /// Builds a fresh region bound to the given session profile.
        /// </summary>
        RegionBase CreateNew(SessionProfile sessionProfile);
    }
}
