using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Control
{
    public delegate void ButtonAction(MenuButtonArgs args);

    /// <summary>
    /// A menu entry of a custom-region plugin: its text, its action and its children.
    /// </summary>
    public class MenuButton
    {
        /// <summary>
        /// Null for a parent entry made with text alone.
        /// </summary>
        public ButtonAction Action { get; private set; }
        public List<MenuButton> Children { get; private set; }
        public MenuButtonBehavior Behavior { get; set; }
        public Keys ShortcutKey { get; set; }
        public string ShortcutKeyDisplayString { get; set; }
        public string OpenFileFilter { get; set; }
        public int Index { get; set; }

        public MenuButton(string text) : this(text, null)
        {
        }

        /// <summary>
        /// Children start empty and are added through AppendChild.
        /// </summary>
        public MenuButton(string text, ButtonAction action)
        {
            this.Action = action;
            this.Children = new List<MenuButton>();
        }

        public void AppendChild(MenuButton child)
        {
            this.Children.Add(child);
        }
    }

    /// <summary>
    /// What a menu action gets and gives: the region it creates goes into CurrentRegion.
    /// </summary>
    public class MenuButtonArgs
    {
        /// <summary>
        /// The action puts the region it makes into CurrentRegion and leaves it untouched when it
        /// makes none.
        /// </summary>
        public SessionProfile SessionProfile { get; private set; }
        public RegionBase CurrentRegion { get; set; }
        /// <summary>
        /// PictureImpl reads Content as base64 image data and checks it before DialogPath.
        /// </summary>
        public string Content { get; private set; }
        public string DialogPath { get; private set; }

        public MenuButtonArgs(SessionProfile sessionProfile, string content, string dialogPath)
        {
            this.SessionProfile = sessionProfile;
            this.Content = content;
            this.DialogPath = dialogPath;
        }
    }

    /// <summary>
    /// Turns the dropped file at path into a region.
    /// </summary>
    public delegate RegionBase DragAndDropAction(SessionProfile sessionProfile, string path);

    /// <summary>
    /// File extensions a plugin turns into a region when dropped on the sheet.
    /// </summary>
    public class DragAndDropFileType
    {
        public DragAndDropFileType(string[] extensions, DragAndDropAction action)
        {
        }
    }
}
