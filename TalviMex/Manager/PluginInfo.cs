/*
 * Wraps a loaded plugin with its assembly info and an enabled flag, and finds plugins in
 * GlobalProfile.Plugins by public Guid.
 */
using System;

namespace TalviMex.Manager
{
    /// <summary>
    /// A loaded plugin.
    /// </summary>
    public class PluginInfo
    {
        public IPlugin Plugin { get; private set; }
        public AssemblyInfo Info { get; private set; }
        public Boolean Enabled { get; set; }

        public PluginInfo(IPlugin plugin, AssemblyInfo info, String fileName)
        {
            Plugin = plugin;
            Info = info;
            // A plugin starts enabled.
            Enabled = true;
        }
    }

    /// <summary>
    /// Queries over the loaded plugins.
    /// </summary>
    public static class PluginsManager
    {
        public static Boolean IsPluginInstalled(Guid publicGuid, out PluginInfo pluginInfo)
        {
            // Gives the first entry whose PublicGuid matches, or null and false when none does.
            pluginInfo = GlobalProfile.Plugins.Find(p => p.Info.PublicGuid == publicGuid);
            return pluginInfo != null;
        }
    }
}
