// Stand-in for Android's KeyCharacterMap and soft keyboard, host side (namespace AndroidStandIn.Host): turns text into the KeyEvents a US keyboard sends.
using System;
using System.Collections.Generic;
using Android.Views;

namespace AndroidStandIn.Host
{
	/// <summary>
	/// Key events for typing. A character with a key on the US keyboard becomes that key (with SHIFT_LEFT
	/// down/up around it when shifted), as KeyCharacterMap.GetEvents does; '\n' or '\r' is Enter, '\b' is Del.
	/// Any other character (π, ä …) becomes a Down/Up pair of Keycode.Unknown whose UnicodeChar is
	/// that character (on a device the IME would commit it as text).
	/// </summary>
	public static class Keys
	{
		static readonly Dictionary<char, (Keycode Code, bool Shift)> charMap = BuildCharMap();

		static Dictionary<char, (Keycode, bool)> BuildCharMap()
		{
			var map = new Dictionary<char, (Keycode, bool)>();
			foreach (var pair in KeyEvent.KeyMap) {
				bool numpad = pair.Key >= Keycode.Numpad0 && pair.Key <= Keycode.NumpadRightParen;
				if (numpad)
					continue;
				if (!map.ContainsKey(pair.Value.Plain))
					map[pair.Value.Plain] = (pair.Key, false);
			}
			foreach (var pair in KeyEvent.KeyMap) {
				bool numpad = pair.Key >= Keycode.Numpad0 && pair.Key <= Keycode.NumpadRightParen;
				if (!numpad && !map.ContainsKey(pair.Value.Shifted))
					map[pair.Value.Shifted] = (pair.Key, true);
			}
			map['\r'] = (Keycode.Enter, false);
			map['\b'] = (Keycode.Del, false);
			return map;
		}

		static long Now => MainLoop.Instance.Now;

		/// <summary>Down and up of one key.</summary>
		public static KeyEvent[] Press(Keycode code, MetaKeyStates meta = MetaKeyStates.None)
		{
			long t = Now;
			return new[] {
				new KeyEvent(t, t, KeyEventActions.Down, code, 0, meta),
				new KeyEvent(t, t, KeyEventActions.Up, code, 0, meta),
			};
		}

		/// <summary>The key events that type <paramref name="text"/>.</summary>
		public static List<KeyEvent> ForText(string text)
		{
			var events = new List<KeyEvent>();
			long t = Now;
			foreach (char c in text ?? "") {
				if (charMap.TryGetValue(c, out var key)) {
					if (key.Shift) {
						var meta = MetaKeyStates.ShiftOn | MetaKeyStates.ShiftLeftOn;
						events.Add(new KeyEvent(t, t, KeyEventActions.Down, Keycode.ShiftLeft, 0, meta));
						events.Add(new KeyEvent(t, t, KeyEventActions.Down, key.Code, 0, meta));
						events.Add(new KeyEvent(t, t, KeyEventActions.Up, key.Code, 0, meta));
						events.Add(new KeyEvent(t, t, KeyEventActions.Up, Keycode.ShiftLeft, 0, MetaKeyStates.None));
					} else {
						events.Add(new KeyEvent(t, t, KeyEventActions.Down, key.Code, 0, MetaKeyStates.None));
						events.Add(new KeyEvent(t, t, KeyEventActions.Up, key.Code, 0, MetaKeyStates.None));
					}
				} else {
					// A character with no key gives a Keycode.Unknown pair here, whereas Android's
					// KeyCharacterMap.GetEvents returns null for text it cannot map.
					events.Add(new KeyEvent(t, t, KeyEventActions.Down, Keycode.Unknown, 0, MetaKeyStates.None) { unicodeOverride = c });
					events.Add(new KeyEvent(t, t, KeyEventActions.Up, Keycode.Unknown, 0, MetaKeyStates.None) { unicodeOverride = c });
				}
			}
			return events;
		}

		/// <summary>Sends the events of <paramref name="text"/> to a target such as activity.DispatchKeyEvent, pumping the loop after each; true if any was handled.</summary>
		public static bool Type(Func<KeyEvent, bool> target, string text)
		{
			bool any = false;
			foreach (var e in ForText(text)) {
				any |= target(e);
				MainLoop.Instance.RunPending();
			}
			return any;
		}

		/// <summary>Sends one key press (down and up) to the target.</summary>
		public static bool Send(Func<KeyEvent, bool> target, Keycode code, MetaKeyStates meta = MetaKeyStates.None)
		{
			bool any = false;
			foreach (var e in Press(code, meta)) {
				any |= target(e);
				MainLoop.Instance.RunPending();
			}
			return any;
		}
	}
}
