/*
 * Registers a custom region tagged "plot" and supplies its menu entries, which create ready-sized
 * plot regions. Insert2D and Insert3D differ only in the flag they send with "PLOT3|".
 * IPlugin.Initialize fills the plugin's arrays and hooks the shared animation timer, so it must
 * run before SupportedClipboardFormats is read.
 */
namespace TalviMex.Control
{
	#region References

    using System;
	using System.Drawing;
	using TalviMex.Manager;
	using System.Runtime.InteropServices;

	#endregion
	
	public class PlotImpl: IPluginCustomRegion, IPlugin, IDisposable
    {
	    #region IPlugin Members

		private AssemblyInfo[] dependences;
		private DragAndDropFileType[] dragAndDropFileTypes;
		/// <summary>
		/// Stays null until Initialize runs, then becomes an empty array.
		/// </summary>
		private string[] supportedClipboardFormats;
		string IPluginCustomRegion.TagName  
		{
			get { return "plot"; }
		}
		MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
		{
			// One root entry holds both insert commands, and the result is a single-element array.
			MenuButton root = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[151]);
			MenuButton menu2D = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[152], new ButtonAction(Insert2D));
			MenuButton menu3D = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[153], new ButtonAction(Insert3D));
			menu2D.Behavior = MenuButtonBehavior.ClickOnly;
			menu2D.ShortcutKeyDisplayString = "@";
			menu3D.Behavior = MenuButtonBehavior.ClickOnly;
			root.Index = 1073741913;
			root.AppendChild(menu2D);
			root.AppendChild(menu3D);
			return new MenuButton[] {root};
		}
		string[] IPluginCustomRegion.SupportedClipboardFormats
		{
			get { return this.supportedClipboardFormats; } 
		}
        RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
		{
			return new PlotRegion(sessionProfile); 
		} 
		private void Insert2D(MenuButtonArgs args)
        {
            PlotRegion plot = new PlotRegion(args.SessionProfile);
            // The base size is 350 on PC and 220 otherwise, scaled by ScreenFactorAccept.
            int size = 350;
            if (GlobalProfile.Platform != PlatformType.PC)
                size = 220;
            // The height is the size divided by 1.5 and truncated, so 350 gives 233 and 220 gives
            // 146.
            plot.Size = new Size(GlobalProfile.ScreenFactorAccept(size), GlobalProfile.ScreenFactorAccept((int)(size / 1.5)));
            plot.OnCommandSend("PLOT3|0");
            // The new plot is handed back to the caller through args rather than returned.
            args.CurrentRegion = plot;
		}
        private void Insert3D(MenuButtonArgs args)
        {
            PlotRegion plot = new PlotRegion(args.SessionProfile);
            int size = 350;
            if (GlobalProfile.Platform != PlatformType.PC)
                size = 220;
            plot.Size = new Size(GlobalProfile.ScreenFactorAccept(size), GlobalProfile.ScreenFactorAccept((int)(size / 1.5)));
            plot.OnCommandSend("PLOT3|1");
            args.CurrentRegion = plot;
		}
        void IPlugin.Initialize()
		{
            this.dependences = new AssemblyInfo[]{new AssemblyInfo("TalviMex Studio", new Version(0, 90), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))};
			this.supportedClipboardFormats = new string[0];
			this.dragAndDropFileTypes = new DragAndDropFileType[0];
            // Advances the static step that all PlotRegion instances share, wrapping about once
            // per second.
            PlotRegion.animaTimer.Tick += (sender, e) =>
            {
                // With a 50 ms interval the limit is 1000/50 - 1 = 19, so the step runs 0 to 19
                // and then resets.
                if (PlotRegion.animaStep >= 1000.0 / PlotRegion.animaTimer.Interval - 1)
                {
                    PlotRegion.animaStep = 0;
                }
		        else
                    PlotRegion.animaStep++;
            };
        } 
        void IDisposable.Dispose()
		{ }
		#endregion
	}
}
