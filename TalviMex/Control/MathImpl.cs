/*
 * Registers MathRegion as the region kind stored under the tag "math". It offers no menu items and
 * no clipboard formats, and its initialize and dispose steps do nothing. Because all members are
 * explicit interface implementations, they can be reached only through the interface types.
 */
using System;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// The built-in kind of region for formulas, stored under the tag "math".
    /// </summary>
    public class MathImpl : IPluginCustomRegion, IPlugin, IDisposable
    {
        string IPluginCustomRegion.TagName
        {
            get { return "math"; }
        }

        MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
        {
            return new MenuButton[0];
        }

        string[] IPluginCustomRegion.SupportedClipboardFormats
        {
            get { return new string[0]; }
        }

        RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
        {
            return new MathRegion(sessionProfile);
        }

        void IPlugin.Initialize()
        {
        }

        void IDisposable.Dispose()
        {
        }
    }
}
