/*
 * Adds a picture region type to the host by supplying its tag name, an image menu, a clipboard
 * format and a factory for new regions. Each menu entry's handler puts its result into
 * args.CurrentRegion. The blank-picture entry creates an editable region. The file entry builds a
 * region from base64 content in the arguments or, failing that, from the chosen file path.
 * Initialize must run before SupportedClipboardFormats is read, because that property returns the
 * array Initialize creates and is null until then.
 */
using System;
using System.IO;

using TalviMex.Control;
using TalviMex.Manager;

namespace TalviMex.Control
{
	public class PictureImpl :
		IPluginCustomRegion, IPlugin, IDisposable
	{
		private AssemblyInfo[] dependences;
		private DragAndDropFileType[] dragAndDropFileTypes;
		private string[] supportedClipboardFormats;

		string IPluginCustomRegion.TagName
		{
			get { return "picture"; }
		}

		/// <summary>
		/// Builds one top-level image entry with two child entries; the labels come from the
		/// current language's GUI strings by index, and both children behave as SemiButton.
		/// </summary>
		MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
		{
			MenuButton imageButton = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[81]);
			MenuButton insertBlankImageButton = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[82], InsertBlankPicture);
			MenuButton insertFromFileImageButton = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[83] + "...", BrowseAndInsertPictureFromFile);

			insertBlankImageButton.Behavior = MenuButtonBehavior.SemiButton;
			insertBlankImageButton.ShortcutKey = (Keys.Control | Keys.T);
			insertBlankImageButton.ShortcutKeyDisplayString = "Ctrl+T";

			insertFromFileImageButton.Behavior = MenuButtonBehavior.SemiButton;
			insertFromFileImageButton.OpenFileFilter = "All image files|*.bmp;*.gif;*.jpeg;*.jpg;*.jpe;*.png;*.ico|Bitmap files|*.bmp|GIF files|*.gif|JPEG files|*.jpeg;*.jpg;*.jpe|PNG files|*.png|Icon files|*.ico";

			imageButton.AppendChild(insertBlankImageButton);
			imageButton.AppendChild(insertFromFileImageButton);

			return new MenuButton[] { imageButton };
		}

		string[] IPluginCustomRegion.SupportedClipboardFormats
		{
			get { return supportedClipboardFormats; }
		}

		RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
		{
			return new PictureRegion(sessionProfile);
		}

		private void InsertBlankPicture(MenuButtonArgs args)
		{
			args.CurrentRegion = new PictureRegion(args.SessionProfile);
			((PictureRegion)args.CurrentRegion).ReadOnly = false; //signing
		}

		private void BrowseAndInsertPictureFromFile(MenuButtonArgs args)
		{
			// Base64 content wins over the dialog path; when the content is empty and the path is
			// empty or names no existing file, CurrentRegion is left unchanged.
			if (!string.IsNullOrEmpty(args.Content))
			{
				var data = Convert.FromBase64String(args.Content);
				using (var ms = new MemoryStream(data, 0, data.Length))
				{
					ms.Write(data, 0, data.Length);
					var bmp = BitmapUtility.StreamToBitmap(ms, true);
					var r = new PictureRegion(args.SessionProfile);
					// Passing true makes the region size follow the bitmap's width and height plus
					// the border inset.
					r.LoadImageBitmap(bmp, true);
					args.CurrentRegion = r;
				}
			}
			else if (!string.IsNullOrEmpty(args.DialogPath) && File.Exists(args.DialogPath))
			{
				args.CurrentRegion = InsertPictureFromFile(args.SessionProfile, args.DialogPath);
			}
		}

		/// <summary>
		/// Load errors are caught, so the caller still gets a region showing its default white
		/// background; the message box appears only outside the web application.
		/// </summary>
		private PictureRegion InsertPictureFromFile(SessionProfile sessionProfile, string fileName)
		{
			PictureRegion r = new PictureRegion(sessionProfile);

			try
			{
				r.LoadImage(fileName);
			}
			catch (Exception ex)
			{
				if (!GlobalProfile.IsWebApplication)
				{
					MessageBox.Show(ex.Message);
				}
			}

			return r;
		}

		void IPlugin.Initialize()
		{
			dependences = new AssemblyInfo[]
				{
					new AssemblyInfo("TalviMex Studio", new Version("0.90"), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
				};

			supportedClipboardFormats = new string[]
			{
				DataFormats.Bitmap
			};

			// Maps the listed image extensions to InsertPictureFromFile, the same loader the file
			// menu entry uses.
			dragAndDropFileTypes = new DragAndDropFileType[]
			{
				new DragAndDropFileType(new string[]
				{
					".png", ".bmp", ".gif", ".jpg", ".jpeg", ".jpe", ".ico"
				}, 
				InsertPictureFromFile)
			};
		}

		void IDisposable.Dispose()
		{

		}
	}
}
