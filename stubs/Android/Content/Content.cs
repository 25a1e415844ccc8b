// Stand-in for Android's Android.Content: Context, Intent, ClipData, ContentResolver and the dialog click arguments, as far as TalviMex and its host use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Android.Content.Res;
using Android.OS;
using Android.Views.InputMethods;

namespace Android.Content
{
	/// <summary>Base of Activity and Application. All contexts share one AssetManager, one ContentResolver and one Resources.</summary>
	public abstract class Context
	{
		public const string InputMethodService = "input_method";

		static readonly ContentResolver sharedResolver = new ContentResolver();

		protected Context()
		{
		}

		/// <summary>The process-wide application context (Android.App.Application.Context).</summary>
		public virtual Context ApplicationContext => Android.App.Application.Context;

		/// <summary>The process-wide AssetManager; set its Root to point it at another folder.</summary>
		public virtual AssetManager Assets => AssetManager.Shared;

		public virtual ContentResolver ContentResolver => sharedResolver;

		/// <summary>The process-wide Resources (only the display metrics).</summary>
		public virtual Resources Resources => Resources.Shared;

		/// <summary>"input_method" gives the InputMethodManager; any other name gives null.</summary>
		public virtual object GetSystemService(string name)
		{
			return name == InputMethodService ? InputMethodManager.Instance : null;
		}
	}

	/// <summary>An intent: action, type, data Uri, clip data and extras.</summary>
	public class Intent
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		string action;
		string type;
		Android.Net.Uri data;
		Bundle extras;

		public Intent()
		{
		}

		public Intent(string action)
		{
			this.action = action;
		}

		public virtual string Action => action;
		public virtual string Type => type;
		public virtual Android.Net.Uri Data => data;
		public virtual ClipData ClipData { get; set; }

		public virtual Intent SetAction(string action)
		{
			this.action = action;
			return this;
		}

		/// <summary>Sets the MIME type and, as on Android, clears the data Uri.</summary>
		public virtual Intent SetType(string type)
		{
			this.type = type;
			data = null;
			return this;
		}

		/// <summary>Sets the data Uri and, as on Android, clears the type.</summary>
		public virtual Intent SetData(Android.Net.Uri data)
		{
			this.data = data;
			type = null;
			return this;
		}

		/// <summary>For a chooser, ExtraIntent gives the target Intent.</summary>
		public virtual object GetParcelableExtra(string name) => extras?.Get(name);

		/// <summary>An ACTION_CHOOSER intent holding the target (ExtraIntent) and the title (ExtraTitle).</summary>
		public static Intent CreateChooser(Intent target, string title)
		{
			var chooser = new Intent(ActionChooser);
			chooser.extras = new Bundle();
			chooser.extras.PutObject(ExtraIntent, target);
			chooser.extras.PutString(ExtraTitle, title);
			return chooser;
		}

		public override string ToString()
		{
			var sb = new StringBuilder("Intent {");
			if (action != null) sb.Append(" act=").Append(action);
			if (type != null) sb.Append(" typ=").Append(type);
			if (data != null) sb.Append(" dat=").Append(data);
			if (ClipData != null) sb.Append(" clip={").Append(ClipData.ItemCount).Append(" item(s)}");
			if (extras != null && !extras.IsEmpty) sb.Append(" (has extras)");
			return sb.Append(" }").ToString();
		}
	}

	/// <summary>A list of clip items (an "open with" start-up passes the file Uri this way).</summary>
	public class ClipData
	{
		readonly List<Item> items = new List<Item>();

		/// <summary>
		/// label and mimeTypes are dropped here; Android keeps them in the clip's ClipDescription.
		/// </summary>
		public ClipData(string label, string[] mimeTypes, Item item)
		{
			if (item != null)
				items.Add(item);
		}

		public static ClipData NewRawUri(string label, Android.Net.Uri uri)
			=> new ClipData(label, new[] { "text/uri-list" }, new Item(uri));

		public int ItemCount => items.Count;

		public Item GetItemAt(int index) => items[index];

		public class Item
		{
			public Item(Android.Net.Uri uri) { Uri = uri; }

			public Android.Net.Uri Uri { get; }
		}
	}

	/// <summary>
	/// Opens the streams behind Uris: file: Uris (and bare paths) from disk; there is no content provider.
	/// </summary>
	public class ContentResolver
	{
		internal ContentResolver()
		{
		}

		public Stream OpenInputStream(Android.Net.Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			var scheme = uri.Scheme;
			if (scheme == null || scheme == "file") {
				var path = uri.Path;
				if (string.IsNullOrEmpty(path))
					throw new FileNotFoundException("No path in " + uri);
				return File.OpenRead(path);
			}
			// content: Uris always end here with FileNotFoundException; Android opens them through
			// their provider.
			throw new FileNotFoundException("No content provider: " + uri);
		}

		/// <summary>The MIME type of a content: Uri (there is no content provider); null for file: Uris, as on Android.</summary>
		public string GetType(Android.Net.Uri url) => null;
	}

	/// <summary>Which item or button of a dialog was clicked (item index, or a DialogButtonType value).</summary>
	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; }
	}

	/// <summary>The "which" values of dialog buttons.</summary>
	public enum DialogButtonType
	{
		Negative = -2,
	}
}
