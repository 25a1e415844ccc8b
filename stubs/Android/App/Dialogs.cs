// Stand-in for Android's Android.App dialogs: Dialog and AlertDialog (+Builder); a shown dialog is recorded in AndroidStandIn.Host.UiLog so the host can pick an item or a button.
using System;
using System.Collections.Generic;
using Android.Content;
using AndroidStandIn.Host;

namespace Android.App
{
	public class Dialog
	{
		public Dialog(Context context)
		{
		}

		public bool IsShowing { get; private set; }

		public virtual void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			if (this is AlertDialog alert)
				UiLog.DialogShown(alert);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			if (this is AlertDialog alert)
				UiLog.DialogDismissed(alert);
		}
	}

	/// <summary>
	/// A dialog with list items and a negative button. Host-only members: ClickItem(index) and
	/// ClickButton(which) / ClickNegativeButton, which call the handler and then dismiss, as a tap does on Android.
	/// </summary>
	public class AlertDialog : Dialog
	{
		string[] items = Array.Empty<string>();
		EventHandler<DialogClickEventArgs> itemHandler;
		readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

		protected AlertDialog(Context context) : base(context)
		{
		}

		/// <summary>Host-only: tap list item <paramref name="index"/>.</summary>
		public void ClickItem(int index)
		{
			if (!IsShowing)
				throw new InvalidOperationException("The dialog is not showing.");
			if (index < 0 || index >= items.Length)
				throw new ArgumentOutOfRangeException(nameof(index), index, "The dialog has " + items.Length + " item(s).");
			itemHandler?.Invoke(this, new DialogClickEventArgs(index));
			Dismiss();
		}

		/// <summary>Host-only: tap a button (DialogButtonType.Negative).</summary>
		public void ClickButton(DialogButtonType which)
		{
			if (!IsShowing)
				throw new InvalidOperationException("The dialog is not showing.");
			if (!buttons.TryGetValue((int)which, out var button))
				throw new InvalidOperationException("The dialog has no " + which + " button.");
			button.Handler?.Invoke(this, new DialogClickEventArgs((int)which));
			Dismiss();
		}

		public void ClickNegativeButton() => ClickButton(DialogButtonType.Negative);

		public override string ToString()
		{
			var parts = new List<string>();
			if (items.Length > 0) {
				var list = new List<string>();
				for (int i = 0; i < items.Length; i++)
					list.Add("[" + i + "] " + items[i]);
				parts.Add("items " + string.Join(" | ", list));
			}
			foreach (var b in buttons)
				parts.Add(((DialogButtonType)b.Key).ToString().ToLowerInvariant() + " '" + b.Value.Text + "'");
			return string.Join("; ", parts);
		}

		public class Builder : IDisposable
		{
			readonly Context context;
			string[] items;
			EventHandler<DialogClickEventArgs> itemHandler;
			readonly Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

			public Builder(Context context)
			{
				this.context = context;
			}

			public virtual Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				this.items = items;
				itemHandler = handler;
				return this;
			}

			public virtual Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				buttons[(int)DialogButtonType.Negative] = (text, handler);
				return this;
			}

			/// <summary>A dialog holding a copy of the settings (the builder may be disposed afterwards).</summary>
			public virtual AlertDialog Create()
			{
				var dialog = new AlertDialog(context);
				dialog.items = items == null ? Array.Empty<string>() : (string[])items.Clone();
				dialog.itemHandler = itemHandler;
				foreach (var b in buttons)
					dialog.buttons[b.Key] = b.Value;
				return dialog;
			}

			public void Dispose()
			{
			}
		}
	}
}
