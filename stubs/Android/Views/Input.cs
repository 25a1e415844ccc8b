// Stand-in for Android's Android.Views input events: MotionEvent (multi-pointer, raw and local coordinates) and KeyEvent (with a US keyboard's UnicodeChar).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Android.Views
{
	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3,
		PointerDown = 5,
		PointerUp = 6,
	}

	[Flags]
	public enum MetaKeyStates
	{
		None = 0,
		ShiftOn = 0x1,
		ShiftLeftOn = 0x40,
		ShiftRightOn = 0x80,
		CapsLockOn = 0x100000,
	}

	/// <summary>
	/// A touch event. GetX()/GetY()/GetX(i)/GetY(i) are in the receiving view's coordinates; RawX/RawY are screen
	/// coordinates (pointer 0). Multi-pointer events come from AndroidStandIn.Host.Touch.Obtain.
	/// </summary>
	public sealed class MotionEvent
	{
		long downTime, eventTime;
		int action;
		MetaKeyStates metaState;
		int[] ids;
		float[] xs, ys;
		float rawOffsetX, rawOffsetY;

		MotionEvent()
		{
		}

		internal static MotionEvent Create(long downTime, long eventTime, int action, int[] ids, float[] xs, float[] ys, MetaKeyStates metaState)
		{
			if (ids.Length == 0 || ids.Length != xs.Length || ids.Length != ys.Length)
				throw new ArgumentException("Pointer arrays must be non-empty and of one length.");
			return new MotionEvent {
				downTime = downTime,
				eventTime = eventTime,
				action = action,
				ids = (int[])ids.Clone(),
				xs = (float[])xs.Clone(),
				ys = (float[])ys.Clone(),
				metaState = metaState,
			};
		}

		/// <summary>A single-pointer event (pointer id 0).</summary>
		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaKeyStates metaState)
			=> Create(downTime, eventTime, (int)action, new[] { 0 }, new[] { x }, new[] { y }, metaState);

		/// <summary>A copy.</summary>
		public static MotionEvent Obtain(MotionEvent other)
		{
			var copy = Create(other.downTime, other.eventTime, other.action, other.ids, other.xs, other.ys, other.metaState);
			copy.rawOffsetX = other.rawOffsetX;
			copy.rawOffsetY = other.rawOffsetY;
			return copy;
		}

		public MotionEventActions ActionMasked => (MotionEventActions)(action & 0xff);
		public int ActionIndex => (action & 0xff00) >> 8;
		public int PointerCount => ids.Length;
		public long DownTime => downTime;
		public long EventTime => eventTime;
		public float GetX() => xs[0];
		public float GetY() => ys[0];
		public float GetX(int pointerIndex) => xs[pointerIndex];
		public float GetY(int pointerIndex) => ys[pointerIndex];
		public float RawX => xs[0] + rawOffsetX;
		public float RawY => ys[0] + rawOffsetY;
		public int GetPointerId(int pointerIndex) => ids[pointerIndex];

		/// <summary>Moves the local coordinates (the raw ones stay).</summary>
		public void OffsetLocation(float deltaX, float deltaY)
		{
			for (int i = 0; i < xs.Length; i++) {
				xs[i] += deltaX;
				ys[i] += deltaY;
			}
			rawOffsetX -= deltaX;
			rawOffsetY -= deltaY;
		}

		static string ActionName(int action)
		{
			var masked = (MotionEventActions)(action & 0xff);
			string name = masked switch {
				MotionEventActions.Down => "ACTION_DOWN",
				MotionEventActions.Up => "ACTION_UP",
				MotionEventActions.Move => "ACTION_MOVE",
				MotionEventActions.Cancel => "ACTION_CANCEL",
				MotionEventActions.PointerDown => "ACTION_POINTER_DOWN",
				MotionEventActions.PointerUp => "ACTION_POINTER_UP",
				_ => masked.ToString(),
			};
			int index = (action & 0xff00) >> 8;
			return masked == MotionEventActions.PointerDown || masked == MotionEventActions.PointerUp ? name + "(" + index + ")" : name;
		}

		public override string ToString()
		{
			var sb = new StringBuilder("MotionEvent { action=").Append(ActionName(action));
			for (int i = 0; i < ids.Length; i++)
				sb.Append(", id[").Append(i).Append("]=").Append(ids[i])
				  .Append(", x[").Append(i).Append("]=").Append(xs[i].ToString(CultureInfo.InvariantCulture))
				  .Append(", y[").Append(i).Append("]=").Append(ys[i].ToString(CultureInfo.InvariantCulture));
			return sb.Append(", eventTime=").Append(eventTime).Append(", downTime=").Append(downTime).Append(" }").ToString();
		}
	}

	public enum KeyEventActions
	{
		Down = 0,
		Up = 1,
	}

	public enum Keycode
	{
		Unknown = 0,
		Home = 3,
		Back = 4,
		Num0 = 7, Num1 = 8, Num2 = 9, Num3 = 10, Num4 = 11, Num5 = 12, Num6 = 13, Num7 = 14, Num8 = 15, Num9 = 16,
		Star = 17,
		Pound = 18,
		DpadUp = 19,
		DpadDown = 20,
		DpadLeft = 21,
		DpadRight = 22,
		DpadCenter = 23,
		A = 29, B = 30, C = 31, D = 32, E = 33, F = 34, G = 35, H = 36, I = 37, J = 38, K = 39, L = 40, M = 41,
		N = 42, O = 43, P = 44, Q = 45, R = 46, S = 47, T = 48, U = 49, V = 50, W = 51, X = 52, Y = 53, Z = 54,
		Comma = 55,
		Period = 56,
		AltLeft = 57,
		AltRight = 58,
		ShiftLeft = 59,
		ShiftRight = 60,
		Tab = 61,
		Space = 62,
		Enter = 66,
		Del = 67,
		Grave = 68,
		Minus = 69,
		Equals = 70,
		LeftBracket = 71,
		RightBracket = 72,
		Backslash = 73,
		Semicolon = 74,
		Apostrophe = 75,
		Slash = 76,
		At = 77,
		Plus = 81,
		Menu = 82,
		Escape = 111,
		ForwardDel = 112,
		CtrlLeft = 113,
		CtrlRight = 114,
		CapsLock = 115,
		MoveHome = 122,
		MoveEnd = 123,
		Numpad0 = 144, Numpad1 = 145, Numpad2 = 146, Numpad3 = 147, Numpad4 = 148,
		Numpad5 = 149, Numpad6 = 150, Numpad7 = 151, Numpad8 = 152, Numpad9 = 153,
		NumpadDivide = 154,
		NumpadMultiply = 155,
		NumpadSubtract = 156,
		NumpadAdd = 157,
		NumpadDot = 158,
		NumpadComma = 159,
		NumpadEnter = 160,
		NumpadEquals = 161,
		NumpadLeftParen = 162,
		NumpadRightParen = 163,
	}

	/// <summary>A key event. UnicodeChar is the character a US virtual keyboard gives for the key and meta state (0 for non-printing keys).</summary>
	public class KeyEvent
	{
		// key -> (plain, shifted)
		static readonly Dictionary<Keycode, (char Plain, char Shifted)> keyMap = BuildKeyMap();

		internal int unicodeOverride;

		/// <summary>
		/// The downTime, eventTime and repeat arguments are dropped in this stub, while Android's
		/// KeyEvent keeps them and returns them from getDownTime, getEventTime and getRepeatCount.
		/// </summary>
		public KeyEvent(long downTime, long eventTime, KeyEventActions action, Keycode code, int repeat, MetaKeyStates metaState)
		{
			Action = action;
			KeyCode = code;
			MetaState = metaState;
		}

		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
		public MetaKeyStates MetaState { get; }

		/// <summary>
		/// A nonzero unicodeOverride takes precedence here, whereas Android's getUnicodeChar()
		/// always works the character out from the key code and the event's own meta state.
		/// </summary>
		public int UnicodeChar => unicodeOverride != 0 ? unicodeOverride : GetUnicodeChar(MetaState);

		public int GetUnicodeChar(MetaKeyStates metaState)
		{
			if (!keyMap.TryGetValue(KeyCode, out var chars))
				return 0;
			bool shift = (metaState & (MetaKeyStates.ShiftOn | MetaKeyStates.ShiftLeftOn | MetaKeyStates.ShiftRightOn)) != 0;
			if (KeyCode >= Keycode.A && KeyCode <= Keycode.Z && (metaState & MetaKeyStates.CapsLockOn) != 0)
				shift = !shift;
			return shift ? chars.Shifted : chars.Plain;
		}

		internal static IEnumerable<KeyValuePair<Keycode, (char Plain, char Shifted)>> KeyMap => keyMap;

		static Dictionary<Keycode, (char, char)> BuildKeyMap()
		{
			var map = new Dictionary<Keycode, (char, char)>();
			for (int i = 0; i < 26; i++)
				map[Keycode.A + i] = ((char)('a' + i), (char)('A' + i));
			const string shiftedDigits = ")!@#$%^&*(";
			for (int i = 0; i < 10; i++)
				map[Keycode.Num0 + i] = ((char)('0' + i), shiftedDigits[i]);
			map[Keycode.Space] = (' ', ' ');
			map[Keycode.Enter] = ('\n', '\n');
			map[Keycode.Tab] = ('\t', '\t');
			map[Keycode.Minus] = ('-', '_');
			map[Keycode.Equals] = ('=', '+');
			map[Keycode.LeftBracket] = ('[', '{');
			map[Keycode.RightBracket] = (']', '}');
			map[Keycode.Backslash] = ('\\', '|');
			map[Keycode.Semicolon] = (';', ':');
			map[Keycode.Apostrophe] = ('\'', '"');
			map[Keycode.Grave] = ('`', '~');
			map[Keycode.Comma] = (',', '<');
			map[Keycode.Period] = ('.', '>');
			map[Keycode.Slash] = ('/', '?');
			map[Keycode.Star] = ('*', '*');
			map[Keycode.Pound] = ('#', '#');
			map[Keycode.At] = ('@', '@');
			map[Keycode.Plus] = ('+', '+');
			for (int i = 0; i < 10; i++)
				map[Keycode.Numpad0 + i] = ((char)('0' + i), (char)('0' + i));
			map[Keycode.NumpadDivide] = ('/', '/');
			map[Keycode.NumpadMultiply] = ('*', '*');
			map[Keycode.NumpadSubtract] = ('-', '-');
			map[Keycode.NumpadAdd] = ('+', '+');
			map[Keycode.NumpadDot] = ('.', '.');
			map[Keycode.NumpadComma] = (',', ',');
			map[Keycode.NumpadEnter] = ('\n', '\n');
			map[Keycode.NumpadEquals] = ('=', '=');
			map[Keycode.NumpadLeftParen] = ('(', '(');
			map[Keycode.NumpadRightParen] = (')', ')');
			return map;
		}

		public override string ToString()
			=> "KeyEvent { action=" + Action + ", keyCode=" + KeyCode + ", metaState=" + MetaState
			   + (unicodeOverride != 0 ? ", char='" + (char)unicodeOverride + "'" : "") + " }";
	}
}
