// Stand-in for Android's touch screen, host side (namespace AndroidStandIn.Host): builds MotionEvents (several pointers too) and plays taps, double taps, long presses, drags and pinches on the virtual clock.
using System;
using Android.Views;

namespace AndroidStandIn.Host
{
	/// <summary>One finger of a touch event.</summary>
	public readonly struct Pointer
	{
		public Pointer(int id, float x, float y)
		{
			Id = id;
			X = x;
			Y = y;
		}

		public int Id { get; }
		public float X { get; }
		public float Y { get; }
	}

	/// <summary>
	/// Gestures for a target such as <c>activity.DispatchTouchEvent</c> or <c>view.DispatchTouchEvent</c>
	/// (coordinates are the target's: screen coordinates for an activity). Each event is stamped with the
	/// virtual clock, which the gesture advances between events. With settle = true the clock is then
	/// moved past the double-tap timeout, so a single tap is confirmed (OnSingleTapConfirmed) before it returns.
	/// </summary>
	public static class Touch
	{
		const int StepMillis = 16;

		/// <summary>A multi-pointer event. For PointerDown/PointerUp give the index of the pointer that changed.</summary>
		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, int actionIndex, params Pointer[] pointers)
		{
			if (pointers == null || pointers.Length == 0)
				throw new ArgumentException("At least one pointer is needed.", nameof(pointers));
			var ids = new int[pointers.Length];
			var xs = new float[pointers.Length];
			var ys = new float[pointers.Length];
			for (int i = 0; i < pointers.Length; i++) {
				ids[i] = pointers[i].Id;
				xs[i] = pointers[i].X;
				ys[i] = pointers[i].Y;
			}
			int code = ((int)action & 0xff) | (actionIndex << 8);
			return MotionEvent.Create(downTime, eventTime, code, ids, xs, ys, MetaKeyStates.None);
		}

		static long Now => MainLoop.Instance.Now;

		static bool Send(Func<MotionEvent, bool> target, MotionEvent ev)
		{
			// The virtual clock moves only here, up to the event's time, so timers due before the
			// event run first. On a device those timers fire on real time.
			MainLoop.Instance.CatchUp(ev.EventTime);
			bool handled = target(ev);
			MainLoop.Instance.RunPending();
			return handled;
		}

		static void Wait(long millis) => MainLoop.Instance.AdvanceBy(millis);

		static void Settle(bool settle)
		{
			if (settle)
				Wait(ViewConfiguration.DoubleTapTimeout + 50);
			else
				MainLoop.Instance.RunPending();
		}

		static MotionEvent One(long down, MotionEventActions action, float x, float y)
			=> MotionEvent.Obtain(down, Now, action, x, y, MetaKeyStates.None);

		public static void Down(Func<MotionEvent, bool> target, float x, float y, out long downTime)
		{
			downTime = Now;
			Send(target, One(downTime, MotionEventActions.Down, x, y));
		}

		public static void Move(Func<MotionEvent, bool> target, long downTime, float x, float y)
			=> Send(target, One(downTime, MotionEventActions.Move, x, y));

		public static void Up(Func<MotionEvent, bool> target, long downTime, float x, float y)
			=> Send(target, One(downTime, MotionEventActions.Up, x, y));

		/// <summary>Down, 50 ms, up.</summary>
		public static void Tap(Func<MotionEvent, bool> target, float x, float y, bool settle = true)
		{
			Down(target, x, y, out long down);
			Wait(50);
			Up(target, down, x, y);
			Settle(settle);
		}

		/// <summary>Two taps 150 ms apart.</summary>
		public static void DoubleTap(Func<MotionEvent, bool> target, float x, float y, bool settle = true)
		{
			Tap(target, x, y, false);
			Wait(100);
			Tap(target, x, y, false);
			Settle(settle);
		}

		/// <summary>Down, held past the long-press timeout, up.</summary>
		public static void LongPress(Func<MotionEvent, bool> target, float x, float y, bool settle = true)
		{
			Down(target, x, y, out long down);
			Wait(ViewConfiguration.LongPressTimeout + 100);
			Up(target, down, x, y);
			Settle(settle);
		}

		/// <summary>Down at (x1,y1), <paramref name="steps"/> moves 16 ms apart to (x2,y2), up.</summary>
		public static void Drag(Func<MotionEvent, bool> target, float x1, float y1, float x2, float y2, int steps = 10, bool settle = true)
		{
			steps = Math.Max(1, steps);
			Down(target, x1, y1, out long down);
			for (int i = 1; i <= steps; i++) {
				Wait(StepMillis);
				float t = i / (float)steps;
				Move(target, down, x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
			}
			Wait(StepMillis);
			Up(target, down, x2, y2);
			Settle(settle);
		}

		/// <summary>
		/// Two fingers placed horizontally around (cx, cy), spread (factor &gt; 1) or pinched (factor &lt; 1).
		/// The fingers first move just past the scale slop, so the detector's ScaleFactors multiply to
		/// <paramref name="factor"/>. startSpan 0 picks one that stays above the minimum scaling span (27 mm).
		/// </summary>
		public static void Pinch(Func<MotionEvent, bool> target, float cx, float cy, float factor, float startSpan = 0, int steps = 10, bool settle = true)
		{
			if (factor <= 0)
				throw new ArgumentOutOfRangeException(nameof(factor));
			var config = ViewConfiguration.Get(null);
			float minSpan = 27f * Screen.DensityDpi / 25.4f;
			float slop = config.ScaledTouchSlop * 2 + 2;
			if (startSpan <= 0)
				startSpan = (minSpan + slop) * 1.25f / Math.Min(1f, factor);
			steps = Math.Max(1, steps);

			Pointer[] At(float span) => new[] { new Pointer(0, cx - span / 2, cy), new Pointer(1, cx + span / 2, cy) };

			long down = Now;
			Send(target, Obtain(down, Now, MotionEventActions.Down, 0, At(startSpan)[0]));
			Wait(10);
			Send(target, Obtain(down, Now, MotionEventActions.PointerDown, 1, At(startSpan)));
			float begin = startSpan + (factor >= 1 ? slop : -slop);
			Wait(StepMillis);
			Send(target, Obtain(down, Now, MotionEventActions.Move, 0, At(begin)));
			float end = begin * factor;
			for (int i = 1; i <= steps; i++) {
				Wait(StepMillis);
				Send(target, Obtain(down, Now, MotionEventActions.Move, 0, At(begin + (end - begin) * i / steps)));
			}
			Wait(StepMillis);
			Send(target, Obtain(down, Now, MotionEventActions.PointerUp, 1, At(end)));
			Wait(10);
			Send(target, Obtain(down, Now, MotionEventActions.Up, 0, At(end)[0]));
			Settle(settle);
		}
	}
}
