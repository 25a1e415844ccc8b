// Stand-in for Android's system UI, host side (namespace AndroidStandIn.Host): records toasts, the showing popup menu and dialog, pending activity requests and the soft keyboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Android.App;
using Android.Content;
using Android.Widget;

namespace AndroidStandIn.Host
{
	/// <summary>
	/// What the "system" shows. Toasts are printed as "toast: text" (set EchoToasts = false to stop it).
	/// Every change is also raised as a line on <see cref="Message"/> ("toast: …", "popup: …",
	/// "dialog: …", "activity requested: …", "keyboard: shown|hidden", "… dismissed").
	/// </summary>
	public static class UiLog
	{
		static readonly object gate = new object();
		static readonly List<ActivityRequest> requests = new List<ActivityRequest>();
		static PopupMenu popup;
		static AlertDialog dialog;
		static bool keyboard;

		public static bool EchoToasts { get; set; } = true;

		public static event Action<string> Message;

		/// <summary>The popup menu showing now, or null.</summary>
		public static PopupMenu ShowingPopup { get { lock (gate) return popup; } }

		/// <summary>The dialog showing now, or null.</summary>
		public static AlertDialog ShowingDialog { get { lock (gate) return dialog; } }

		/// <summary>StartActivityForResult calls not answered yet, oldest first.</summary>
		public static IReadOnlyList<ActivityRequest> PendingRequests { get { lock (gate) return requests.ToArray(); } }

		/// <summary>Forgets everything (for tests).</summary>
		public static void Reset()
		{
			lock (gate) {
				requests.Clear();
				popup = null;
				dialog = null;
				keyboard = false;
			}
		}

		static void Raise(string line) => Message?.Invoke(line);

		internal static void ToastShown(string text)
		{
			// Toasts are printed to standard output here. On a device a Toast is only drawn on
			// screen.
			if (EchoToasts)
				Console.Out.WriteLine("toast: " + text);
			Raise("toast: " + text);
		}

		internal static void PopupShown(PopupMenu menu)
		{
			lock (gate)
				popup = menu;
			Raise("popup: " + menu);
		}

		internal static void PopupDismissed(PopupMenu menu)
		{
			lock (gate)
				if (popup == menu)
					popup = null;
			Raise("popup dismissed");
		}

		internal static void DialogShown(AlertDialog d)
		{
			lock (gate)
				dialog = d;
			Raise("dialog: " + d);
		}

		internal static void DialogDismissed(AlertDialog d)
		{
			lock (gate)
				if (dialog == d)
					dialog = null;
			Raise("dialog dismissed");
		}

		internal static void AddRequest(ActivityRequest request)
		{
			lock (gate)
				requests.Add(request);
			Raise("activity requested: " + request);
		}

		internal static bool RemoveRequest(ActivityRequest request)
		{
			lock (gate)
				return requests.Remove(request);
		}

		/// <summary>Sets the keyboard state; returns the previous one.</summary>
		internal static bool SetSoftKeyboard(bool shown)
		{
			bool was;
			lock (gate) {
				was = keyboard;
				keyboard = shown;
			}
			if (was != shown)
				Raise(shown ? "keyboard: shown" : "keyboard: hidden");
			return was;
		}
	}

	/// <summary>A StartActivityForResult call waiting for the host's answer.</summary>
	public sealed class ActivityRequest
	{
		internal ActivityRequest(Activity activity, Intent intent, int requestCode)
		{
			Activity = activity;
			Intent = intent;
			RequestCode = requestCode;
		}

		public Activity Activity { get; }
		public Intent Intent { get; }
		public int RequestCode { get; }

		/// <summary>For a chooser, the intent it wraps; else the intent itself.</summary>
		public Intent Target => Intent?.Action == Intent.ActionChooser && Intent.GetParcelableExtra(Intent.ExtraIntent) is Intent inner ? inner : Intent;

		public bool IsAnswered { get; private set; }

		/// <summary>Delivers the result to the activity's OnActivityResult (once).</summary>
		public void Answer(Result resultCode, Intent data)
		{
			if (IsAnswered)
				throw new InvalidOperationException("The request was answered already.");
			IsAnswered = true;
			UiLog.RemoveRequest(this);
			// The result reaches OnActivityResult only when the host answers. On Android the
			// system delivers it after the started activity finishes.
			new Instrumentation().DispatchActivityResult(Activity, RequestCode, resultCode, data);
		}

		/// <summary>Answers Ok with an intent whose Data is the file: Uri of <paramref name="path"/>.</summary>
		public void AnswerWithFile(string path) => Answer(Result.Ok, new Intent().SetData(Intents.FileUri(path)));

		/// <summary>Answers Canceled with no data (the user backed out of the picker).</summary>
		public void Cancel() => Answer(Result.Canceled, null);

		static string Short(string action)
		{
			if (action == null) return "?";
			int dot = action.LastIndexOf('.');
			return dot >= 0 ? action.Substring(dot + 1) : action;
		}

		static string Describe(Intent i)
		{
			if (i == null) return "null";
			var sb = new StringBuilder(Short(i.Action));
			if (i.Type != null) sb.Append(' ').Append(i.Type);
			if (i.Data != null) sb.Append(' ').Append(i.Data);
			return sb.ToString();
		}

		/// <summary>E.g. "CHOOSER(GET_CONTENT */*) code 0".</summary>
		public override string ToString()
		{
			var text = Intent?.Action == Intent.ActionChooser ? "CHOOSER(" + Describe(Target) + ")" : Describe(Intent);
			return text + " code " + RequestCode;
		}
	}

	/// <summary>Intents and Uris a host builds.</summary>
	public static class Intents
	{
		/// <summary>The file: Uri of a path (made absolute, each segment percent-encoded).</summary>
		public static Android.Net.Uri FileUri(string path)
		{
			var full = Path.GetFullPath(path).Replace('\\', '/');
			var segments = full.Split('/');
			for (int i = 0; i < segments.Length; i++)
				segments[i] = Uri.EscapeDataString(segments[i]);
			return Android.Net.Uri.Parse("file://" + string.Join("/", segments));
		}

		/// <summary>The intent of an "open with" start: ACTION_SEND with the file's Uri as ClipData.</summary>
		public static Intent SendFile(string path)
		{
			var uri = FileUri(path);
			var intent = new Intent(Intent.ActionSend) { ClipData = ClipData.NewRawUri("", uri) };
			intent.SetType("application/octet-stream");
			return intent;
		}
	}
}
