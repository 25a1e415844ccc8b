using System;
using System.IO;
using System.Linq;
using System.Globalization;
//
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Content;
using Android.Widget;
//
using TalviMex.Control;
using TalviMex.Manager;
//
using TalviMexFileType;
using SpecialFunctions;
using Text = TalviMex.Control.TextImpl;
using Picture = TalviMex.Control.PictureImpl;
using Plot = TalviMex.Control.PlotImpl;

namespace TalviMexStudio_Android
{
	/// <summary>
	/// Rotation and screen-size changes don't recreate the activity, so the worksheet survives
	/// them. OnSaveInstanceState and OnRestoreState serve other recreations.
	/// </summary>
	[Activity (Label = "TalviMex Studio", MainLauncher = true, Icon = "@drawable/icon", ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation )]
	public class MainActivity : Activity
	{
		#region Fields & Constants
		//
		Worksheet sheet;
		SessionProfile sessionProfile;
		//	The list of example files in "Assets"
		string[] examples;
		//
		enum MenuItems { NewFile, OpenFile, OpenExample, Recalculate };
		/// <summary>
		/// Passed to StartActivityForResult and checked again in OnActivityResult.
		/// </summary>
		enum RequestCodes { OpenFile };
		#endregion
		#region Activity Methods
		protected override void OnCreate (Bundle bundle)
		{
			//	Initialize with "Assets"
			SessionsManagerAssets.Create (Assets);
			//	Initialize port to Android
			sessionProfile = SessionsManager.FetchProfile(new SessionOptions(CultureInfo.CurrentCulture));
			// Plugins, including the .sm/.smz file type, are registered before any file or saved
			// state is read.
			LoadPlugIns();
			//	Get all list of all avaialble examples
			examples = SessionsManager.Current.GetFilesByExtension(".sm").ToArray ();

			//	Initialize the Worksheet
			sheet = new Worksheet(this, sessionProfile);
			//	Register Gestures
			sheet.OnMenuTapEvent += Sheet_OnMenuTapEvent;
			sheet.OnDoubleTapEvent += Sheet_OnDoubleTapEvent;
			sheet.OnLongPressEvent += Sheet_OnLongPressEvent;
			//
			sheet.Params.AutoEvaluation = true;

			// A recreated activity restores its saved worksheet and ignores the launching intent.
			if (bundle != null) {
				//	Restore application state
				OnRestoreState (bundle);
			} else {
				//	If we receive an external file - preload it
				if (Intent.Action == Intent.ActionSend) {
					// Only the first clip item is opened.
					var item = Intent.ClipData.GetItemAt (0);
					var stream = ContentResolver.OpenInputStream (item.Uri);
					//
					OpenWorksheet (stream, item.Uri.Path);					
				}
			}
			//	Hide Window Title uwing the default UI comopenet
			base.RequestWindowFeature (Android.Views.WindowFeatures.NoTitle);
			//	Just Kiss
			SetContentView (sheet);
			base.OnCreate (bundle);
		}
		/// <summary>
		/// The whole worksheet is saved as .sm XML into the bundle. The name only supplies the .sm
		/// extension, which selects the uncompressed format. Async is off so the bytes are complete
		/// before they are copied.
		/// </summary>
		protected override void OnSaveInstanceState (Bundle outState)
		{
			//	This is how we serialize the Worksheet into the Bundle
			var ctx = new FileContext (sessionProfile, "fake.sm") {
				SuppressUI = true,
				Async = false
			};
			//
			using (var stream = new MemoryStream ()) {
				//	Write all data in X Format stream
				DataFiles.SaveFileType(stream, sheet, ctx);
				//	Store as byte[] called "worksheet"
				outState.PutByteArray("worksheet", stream.ToArray());
			}
			//	Store additional UI states
			sheet.SaveState(outState);
			base.OnSaveInstanceState (outState);
		}
		private void OnRestoreState(Bundle savedInstanceState)
		{
			// Loading runs synchronously so the content is in place before RestoreState reapplies
			// the UI state.
			var ctx = new FileContext(sessionProfile, "fake.sm") {
				SuppressUI = true,
				Async = false
			};
			//	Read raw bytes from saved data
			using (var stream = new MemoryStream()) {
				//	Write the data back
				var bytes = savedInstanceState.GetByteArray("worksheet");
				stream.Write(bytes, 0, bytes.Length);
				//	Deserizlize
				stream.Position = 0;
				DataFiles.OpenFileType(stream, sheet, ctx);
			}
			//	Recover UI precisely
			sheet.RestoreState(savedInstanceState);
			base.OnRestoreInstanceState(savedInstanceState);
		}
		#endregion
		#region New Gestures
		/// <summary>
		/// A PopupMenu needs an anchor view, so a 1x1 view is added for the popup's lifetime and
		/// removed on dismiss.
		/// </summary>
		void Sheet_OnMenuTapEvent (object sender, EventArgs e)
		{
			//	Implement "Open Menu" Gesture by displaying "Popup" object
			var fake = new View (this);
			//	Allocate space to invisible View to host our PopupMenu
			AddContentView (fake, new ViewGroup.LayoutParams (1, 1));
			//	Make sure we display the Popup on top of HUD
			sheet.BringToFront ();
			//
			var popup = new PopupMenu (this, fake, Android.Views.GravityFlags.Bottom);
			//	Fill in Menu items
			popup.Menu.Add(0, (int)MenuItems.NewFile, (int)MenuItems.NewFile, sessionProfile.CurrentLanguage.StringsGUI[30]);
			popup.Menu.Add(0, (int)MenuItems.OpenFile, (int)MenuItems.OpenFile, sessionProfile.CurrentLanguage.StringsGUI[10] + "...");
			popup.Menu.Add(0, (int)MenuItems.OpenExample, (int)MenuItems.OpenExample, sessionProfile.CurrentLanguage.StringsGUI[219] + "...");
			// Group 1 sets Recalculate apart from the file items. Item ids and order are the
			// MenuItems values.
			popup.Menu.Add(1, (int)MenuItems.Recalculate, (int)MenuItems.Recalculate, sessionProfile.CurrentLanguage.StringsGUI[20]);
			//	Respond to user's choice
			popup.MenuItemClick += (s1, arg1) => {
				switch(arg1.Item.ItemId) {
				case (int)MenuItems.NewFile:
					//	Create a new empty worksheet
					sheet.Clear ();
					sheet.ResetPosition ();
					break;
				case (int)MenuItems.OpenFile:
					//	Invoke the default File manager
					var intent = new Intent ();
					intent.SetType ("*/*");
					intent.SetAction (Intent.ActionGetContent);
					// The chosen file comes back in OnActivityResult under RequestCodes.OpenFile.
					StartActivityForResult (Intent.CreateChooser (intent, "Select..."), (int)RequestCodes.OpenFile);
					break;
				case (int)MenuItems.OpenExample:
					//	Bring up the list of Examples
					OpenExamplesList();
					break;
				case (int)MenuItems.Recalculate:
					//	Evaluate the entire document
					sheet.StartEvaluation(0, int.MaxValue, true, false);
					//	Redraw
					sheet.Invalidate();
					break;
				}
			};
			//	Remove the "fake" view when popup is dismissed
			popup.DismissEvent += (s1, arg1) => ((ViewGroup)fake.Parent).RemoveView(fake);
			//	Kiss!
			popup.Show ();
		}
		void Sheet_OnLongPressEvent (object sender, EventArgs e)
		{
			Toast.MakeText (ApplicationContext, "Long Press detected", ToastLength.Short).Show ();
		}

		void Sheet_OnDoubleTapEvent (object sender, EventArgs e)
		{
			Toast.MakeText (ApplicationContext, "Double Tap detected", ToastLength.Short).Show ();
		}
		#endregion
		#region Initialize Ported Plugins
		void LoadPlugIns()
		{
			var fileTypePlugin = new TalviMexFileType.TalviMexFileType ();
			((IPlugin)fileTypePlugin).Initialize ();
			// Each Insert(0, ...) puts its plugin at the front. After this method the order is
			// SpecialFunctions, SpecialFunctionsFast, Plot, Picture, Text, the file type, then any
			// plugins registered earlier.
			TalviMex.Manager.GlobalProfile.Plugins.Insert (0, new PluginInfo (fileTypePlugin, new AssemblyInfo ("TalviMex Studio Files Plugin", "Save and open TalviMex Studio files types support plugin for TalviMex Studio.", "Fensanix Alsanor", new System.Version (9999, 9999), new Guid ("8ec52daf-bcdb-4e5c-8e07-fade44a14e50")), ""));
			var textPlugin = new Text ();
			((IPlugin)textPlugin).Initialize ();
			GlobalProfile.Plugins.Insert (0, new PluginInfo (textPlugin, new AssemblyInfo ("Text Region", "Extends TalviMex Studio with a Text Region. Provides an ability to work with Text inside the Worksheet.", "Fensanix Alsanor", new System.Version (9999, 9999), new Guid ("485d28c5-349a-48b6-93be-12a35a1c1e39")), ""));
			var picturePlugin = new Picture ();
			((IPlugin)picturePlugin).Initialize ();
			GlobalProfile.Plugins.Insert (0, new PluginInfo (picturePlugin, new AssemblyInfo ("Picture Region", "Extends TalviMex Studio with a Picture Region. Provides an ability to work with Images inside the Worksheet.", "Fensanix Alsanor", new System.Version (9999, 9999), new Guid ("06b5df04-393e-4be7-9107-305196fcb861")), ""));
			var plotPlugin = new Plot ();
			((IPlugin)plotPlugin).Initialize ();
			GlobalProfile.Plugins.Insert (0, new PluginInfo (plotPlugin, new AssemblyInfo ("Plot Region", "Extends TalviMex Studio with a Plot Region. Provides an ability to work with graphs inside the Worksheet.", "Fensanix Alsanor", new System.Version (9999, 9999), new Guid ("c451c2b5-798b-4f08-b9ec-b90963d1ddaa")), ""));
			//
			var functionsPlugin = new SpecialFunctionsFast ();
			functionsPlugin.Initialize ();
			GlobalProfile.Plugins.Insert (0, new PluginInfo (functionsPlugin, new AssemblyInfo ("Special Functions", "Special Functions built-in plugin for TalviMex Studio.", "Fensanix Alsanor", new System.Version (9999, 9999), new Guid ("2814e667-4e12-48b1-8d51-194e480eabc5")), ""));
			var specialFunctionsPlugin = new SpecialFunctions.SpecialFunctions ();
			specialFunctionsPlugin.Initialize ();
			// This entry uses the same name and GUID as the SpecialFunctionsFast entry above.
			GlobalProfile.Plugins.Insert (0, new PluginInfo (specialFunctionsPlugin, new AssemblyInfo ("Special Functions", "Special Functions built-in plugin for TalviMex Studio.", "Fensanix Alsanor", new System.Version (9999, 9999), new Guid ("2814e667-4e12-48b1-8d51-194e480eabc5")), ""));
		}
		#endregion
		#region Deserialize Worksheet
		private void OpenWorksheet(Stream stream, string fileName)
		{
			// With Async on, OpenFileType may return before loading ends, so the redraw is done in
			// Ctx_OnActionCompleted.
			var ctx = new FileContext(sessionProfile, fileName) {
				SuppressUI = true,
				Async = true
			};

			ctx.ErrorOccurred += Ctx_ErrorOccurred;
			ctx.PluginsRequested += Ctx_PluginsRequested;
			ctx.OnActionCompleted += Ctx_OnActionCompleted;
			//	Create a new empty worksheet
			sheet.Clear ();
			// The old content is cleared before the stream is read, so it is gone even if loading
			// fails.
			sheet.ResetPosition ();
			//	Deserizlize the data
			DataFiles.OpenFileType(stream, sheet, ctx);
		}
		//	Error was thrown - just show it
		void Ctx_ErrorOccurred (ActionContext context, string message)
		{
			Toast.MakeText (ApplicationContext, message, ToastLength.Short).Show ();
			context.Cancel = false;
		}
		//	No plugins available? too bad...
		void Ctx_PluginsRequested (ActionContext context)
		{
			Toast.MakeText (ApplicationContext, "Some plug-ins are missing", ToastLength.Short).Show ();
			context.Cancel = false;
		}
		//	All done! Now please redraw...
		void Ctx_OnActionCompleted (Worksheet sheet, bool success)
		{
			// sheet here is the parameter, which hides the field of the same name.
			sheet.Invalidate ();			
		}
		#endregion
		#region Example List
		private void OpenExamplesList ()
		{
			AlertDialog list;
			//
			using (var alert = new AlertDialog.Builder (this)) {
				// The clicked row's index arrives as e.Which in ListClicked and indexes the same
				// examples array.
				alert.SetItems (examples, ListClicked);
				alert.SetNegativeButton (sessionProfile.CurrentLanguage.StringsGUI[158], (s, a) => {
				});
				list = alert.Create ();
			}
			list.Show ();
		}

		void ListClicked (object sender, DialogClickEventArgs e)
		{
			//	Load selected example file form "Assets"
			var fileName = examples [e.Which];
			OpenWorksheet (Assets.Open (fileName), fileName);
		}
		#endregion
		#region File Manager Callbacks
		//	File Manager should call us back when it's done...
		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			//	Wait for valid data
			if (data == null || requestCode != (int)RequestCodes.OpenFile || resultCode != Result.Ok) {
				//	In any error case - display this
				Toast.MakeText(ApplicationContext, string.Format("No file selected ({0}, {1})", requestCode, resultCode), ToastLength.Short).Show();
				// Returns without calling the base method.
				return;
			}
			//	File Manager returns a root URI of the associated service
			var uri = data.Data;
			//	Query the Mime type
			var mimeType = ContentResolver.GetType(uri);
			//	Open an actual input stream
			var stream = ContentResolver.OpenInputStream(uri);
			//	We need to check if we can access the seream at this moment
			if (stream.IsDataAvailable() == false) {
				Toast.MakeText(ApplicationContext, "Data is not available", ToastLength.Short).Show();
			}
			//	Double the fun: copy stream in memory
			var memstream = new MemoryStream();
			//	It's faster to work with memory buffer
			stream.CopyTo(memstream);
			// The whole file is in memory and the provider stream is closed before the
			// asynchronous load starts. EncodedPath then serves as the file name whose extension
			// picks the format.
			stream.Close();
			//
			memstream.Position = 0;
			//	Deserialize data from memory
			OpenWorksheet(memstream, uri.EncodedPath);
			base.OnActivityResult (requestCode, resultCode, data);
		}
		#endregion
	}
}
