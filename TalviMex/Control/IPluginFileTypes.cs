using System.Collections.Generic;
using System.IO;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A plugin that lists the kinds of file it handles.
    /// </summary>
    public interface IPluginHandleFileTypes
    {
        FileType[] FileTypesHandled { get; }
    }

    /// <summary>
    /// A plugin that reads a worksheet's regions from a file.
    /// </summary>
    public interface IPluginOpenFileTypes
    {
        /// <summary>
        /// The plugin fills controls. DataFiles discards them if this returns false or throws.
        /// </summary>
        bool OpenFileType(Stream stream, List<RegionBase> controls, FileContext context);
    }

    /// <summary>
    /// A plugin that writes a worksheet's regions to a file.
    /// </summary>
    public interface IPluginSaveFileTypes
    {
        /// <summary>
        /// The enumerator walks the sheet's regions.
        /// </summary>
        bool SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context);
    }
}
