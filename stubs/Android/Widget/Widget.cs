// Stand-in for Android's Android.Widget: PopupMenu (recorded in AndroidStandIn.Host.UiLog so the host can pick an item) and Toast (prints "toast: text").
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using AndroidStandIn.Host;

namespace Android.Widget
{
	/// <summary>
	/// A popup menu. Show() records it as UiLog.ShowingPopup; the host calls
	/// PickItem(title), which raises MenuItemClick and then dismisses (DismissEvent), as on Android.
	/// </summary>
	public class PopupMenu
	{
		readonly MenuImpl menu = new MenuImpl();

		public PopupMenu(Context context, View anchor, GravityFlags gravity)
		{
		}

		public IMenu Menu => menu;
		public bool IsShowing { get; private set; }

		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
		public event EventHandler<DismissEventArgs> DismissEvent;

		public void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			UiLog.PopupShown(this);
		}

		public void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			UiLog.PopupDismissed(this);
			DismissEvent?.Invoke(this, new DismissEventArgs());
		}

		/// <summary>Host-only: tap the item with this title (exact, else ignoring case and a trailing "...").</summary>
		public bool PickItem(string title)
		{
			if (!IsShowing || title == null)
				return false;
			foreach (var item in menu.Items)
				if (item.Title == title)
					return Pick(item);
			string Norm(string s) => (s ?? "").Trim().TrimEnd('.', '…').Trim().ToLowerInvariant();
			foreach (var item in menu.Items)
				if (Norm(item.Title) == Norm(title))
					return Pick(item);
			return false;
		}

		bool Pick(IMenuItem item)
		{
			var args = new MenuItemClickEventArgs(item);
			MenuItemClick?.Invoke(this, args);
			Dismiss();
			return true;
		}

		public override string ToString()
		{
			var parts = new List<string>();
			foreach (var item in menu.Items)
				parts.Add(item.ItemId + ": " + item.Title);
			return string.Join(" | ", parts);
		}

		public class MenuItemClickEventArgs : EventArgs
		{
			public MenuItemClickEventArgs(IMenuItem item)
			{
				Item = item;
			}

			public IMenuItem Item { get; }
		}

		public class DismissEventArgs : EventArgs
		{
		}
	}

	public enum ToastLength
	{
		Short = 0,
	}

	/// <summary>Show() prints "toast: text" to stdout (UiLog.ToastShown).</summary>
	public class Toast
	{
		Toast(string text)
		{
			Text = text;
		}

		public static Toast MakeText(Context context, string text, ToastLength duration)
			=> new Toast(text);

		public string Text { get; }

		public virtual void Show()
		{
			UiLog.ToastShown(Text);
		}
	}
}
