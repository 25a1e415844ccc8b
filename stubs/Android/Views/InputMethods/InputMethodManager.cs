// Stand-in for Android's Android.Views.InputMethods: the soft keyboard is a flag (AndroidStandIn.Host.UiLog.SetSoftKeyboard).
using System;
using Android.OS;
using AndroidStandIn.Host;

namespace Android.Views.InputMethods
{
	[Flags]
	public enum ShowFlags
	{
		Forced = 2,
	}

	[Flags]
	public enum HideSoftInputFlags
	{
		ImplicitOnly = 1,
	}

	/// <summary>Shown after ShowSoftInput, hidden after HideSoftInputFromWindow; ToggleSoftInput leaves it as it is.</summary>
	public sealed class InputMethodManager
	{
		internal static readonly InputMethodManager Instance = new InputMethodManager();

		InputMethodManager()
		{
		}

		public bool ShowSoftInput(View view, ShowFlags flags)
		{
			UiLog.SetSoftKeyboard(true);
			return true;
		}

		public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
		{
		}

		public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
		{
			return UiLog.SetSoftKeyboard(false);
		}
	}
}
