// Stand-in for Android's Android.App activities: Activity, its attribute, Result, Application and Instrumentation (how the host drives the lifecycle).
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidStandIn.Host;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Icon { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1,
	}

	/// <summary>The application context; <see cref="Context"/> gives the one instance.</summary>
	public class Application : Context
	{
		static readonly Application instance = new Application();

		protected Application()
		{
		}

		/// <summary>The process-wide application Context (as Xamarin's Application.Context).</summary>
		public static Context Context => instance;

		public override Context ApplicationContext => this;
	}

	/// <summary>
	/// An activity with a window whose content root is a frame (Window.DecorView). The host calls the
	/// lifecycle methods through <see cref="Instrumentation"/>, feeds input through DispatchTouchEvent /
	/// DispatchKeyEvent, and answers StartActivityForResult through UiLog.PendingRequests.
	/// </summary>
	public class Activity : Context
	{
		readonly Window window;
		Intent intent;
		View contentView;

		public Activity()
		{
			window = new Window(this);
		}

		/// <summary>The starting intent; never null (ACTION_MAIN unless the host set another).</summary>
		public virtual Intent Intent {
			get => intent ??= new Intent(Intent.ActionMain);
			set => intent = value;
		}

		public virtual Window Window => window;

		/// <summary>The view that has focus in this activity's window, or null.</summary>
		public virtual View CurrentFocus => window.Decor.FocusedView;

		protected internal virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnSaveInstanceState(Bundle outState)
		{
		}

		protected internal virtual void OnRestoreInstanceState(Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
		}

		/// <summary>Records the feature (NoTitle: content starts at y = 0, which is always so here).</summary>
		public bool RequestWindowFeature(WindowFeatures featureId)
		{
			return true;
		}

		/// <summary>Replaces the window content with <paramref name="view"/>, sized MATCH_PARENT.</summary>
		public virtual void SetContentView(View view)
		{
			window.Decor.RemoveAllViews();
			contentView = view;
			if (view != null)
				window.Decor.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}

		/// <summary>Adds <paramref name="view"/> on top of the window content.</summary>
		public virtual void AddContentView(View view, ViewGroup.LayoutParams @params)
		{
			window.Decor.AddView(view, @params);
			contentView ??= view;
		}

		/// <summary>Records the request in UiLog.PendingRequests; the host answers it there.</summary>
		public virtual void StartActivityForResult(Intent intent, int requestCode)
		{
			UiLog.AddRequest(new ActivityRequest(this, intent, requestCode));
		}

		/// <summary>Advances the virtual clock to the event time, then dispatches to the window's views.</summary>
		public virtual bool DispatchTouchEvent(MotionEvent ev)
		{
			MainLoop.Instance.CatchUp(ev.EventTime);
			if (window.Decor.DispatchTouchEvent(ev))
				return true;
			return OnTouchEvent(ev);
		}

		public virtual bool OnTouchEvent(MotionEvent e) => false;

		/// <summary>Sends the key to the focused view, else to the content view.</summary>
		public virtual bool DispatchKeyEvent(KeyEvent e)
		{
			var target = CurrentFocus ?? (contentView != null && contentView.Parent != null ? contentView : null);
			return target != null && target.DispatchKeyEvent(e);
		}
	}

	/// <summary>How the host calls an activity's lifecycle methods (they are protected).</summary>
	public class Instrumentation
	{
		public virtual void CallActivityOnCreate(Activity activity, Bundle icicle) => activity.OnCreate(icicle);

		public virtual void CallActivityOnSaveInstanceState(Activity activity, Bundle outState) => activity.OnSaveInstanceState(outState);

		/// <summary>Host-only: deliver an activity result (Android's own dispatcher is hidden).</summary>
		public virtual void DispatchActivityResult(Activity activity, int requestCode, Result resultCode, Intent data)
			=> activity.OnActivityResult(requestCode, resultCode, data);
	}
}
