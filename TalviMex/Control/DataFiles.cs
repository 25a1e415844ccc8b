using System;
using System.Collections.Generic;
using System.IO;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Opens and saves a worksheet through the plugin whose file types match the file name's extension.
    /// </summary>
    public static class DataFiles
    {
        /// <summary>
        /// Reads the regions of <paramref name="stream"/> into <paramref name="sheet"/> and evaluates them when the
        /// sheet evaluates automatically. Problems go to the context's ErrorOccurred; OnActionCompleted is raised once.
        /// </summary>
        public static bool OpenFileType(Stream stream, Worksheet sheet, FileContext context)
        {
            bool success = false;
            // A missing plugin still ends in ActionCompleted, with success false.
            IPluginOpenFileTypes plugin = FindPlugin<IPluginOpenFileTypes>(context.Extension, FileBehavior.Open);
            if (plugin == null)
                context.RaiseError(GeneralException.GetErrorText(context.SessionProfile, Errors.FileHasWrongFormat));
            else
            {
                List<RegionBase> regions = new List<RegionBase>();
                // Set before the plugin reads, so the plugin can place regions against the sheet's
                // page size.
                context.WorksheetSize = sheet.PageModel.Size;
                try
                {
                    // Any exception from the plugin counts as failure. Regions read before it are
                    // dropped, because they are added only on success.
                    success = plugin.OpenFileType(stream, regions, context);
                }
                catch (Exception)
                {
                    success = false;
                }
                if (success)
                {
                    foreach (RegionBase region in regions)
                        sheet.AddRegion(region);
                    if (sheet.Params.AutoEvaluation)
                        sheet.StartEvaluation(0, int.MaxValue, true, false);
                }
                else if (!context.Cancel)
                    context.RaiseError(GeneralException.GetErrorText(context.SessionProfile, Errors.XMCDFileCanNotBeFullyParsed));
            }
            // Raised once on every path, including when no plugin is found.
            context.ActionCompleted(sheet, success);
            return success;
        }

        /// <summary>
        /// Writes the regions of <paramref name="sheet"/> to <paramref name="stream"/>.
        /// </summary>
        public static bool SaveFileType(Stream stream, Worksheet sheet, FileContext context)
        {
            IPluginSaveFileTypes plugin = FindPlugin<IPluginSaveFileTypes>(context.Extension, FileBehavior.Save);
            // Saving raises no ActionCompleted, and exceptions from the plugin are not caught
            // here.
            if (plugin == null)
                return context.RaiseError(GeneralException.GetErrorText(context.SessionProfile, Errors.FileHasWrongFormat));
            // Handed over before writing so the plugin can write the page settings.
            context.PageModel = sheet.PageModel;
            return plugin.SaveFileType(stream, new RegionsEnumerator(sheet.Regions), context);
        }

        /// <summary>
        /// The enabled plugin of kind <typeparamref name="T"/> that lists <paramref name="extension"/> for <paramref name="behavior"/>.
        /// </summary>
        static T FindPlugin<T>(string extension, FileBehavior behavior) where T : class
        {
            foreach (PluginInfo info in GlobalProfile.Plugins)
            {
                // A plugin must be both T and IPluginHandleFileTypes. The first match in
                // GlobalProfile.Plugins order wins.
                if (!info.Enabled || !(info.Plugin is T) || !(info.Plugin is IPluginHandleFileTypes))
                    continue;
                foreach (FileType type in ((IPluginHandleFileTypes)info.Plugin).FileTypesHandled)
                    if ((type.Behavior & behavior) != 0 && Array.IndexOf(type.Extensions, extension) >= 0)
                        return info.Plugin as T;
            }
            return null;
        }
    }
}
