using System;

namespace TalviMex.Control
{
    /// <summary>
    /// What a file-type plugin can do with a kind of file.
    /// </summary>
    [Flags]
    public enum FileBehavior
    {
        Open = 1,
        Save = 2,
        Export = 4
    }

    /// <summary>
    /// A kind of file a plugin handles: its description, its extensions and what can be done with it.
    /// </summary>
    public class FileType
    {
        public string[] Extensions { get; private set; }
        public FileBehavior Behavior { get; private set; }

        public FileType(string description, string[] extensions, FileBehavior behavior)
        {
            // Compared with FileContext.Extension, so entries need the leading dot and lower case.
            Extensions = extensions;
            Behavior = behavior;
        }
    }
}
