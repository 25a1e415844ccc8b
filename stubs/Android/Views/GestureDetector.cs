// Stand-in for Android's Android.Views.GestureDetector and ViewConfiguration: Android's tap / double-tap / long-press / scroll / fling state machine, its timers run on the virtual clock of AndroidStandIn.Host.MainLoop.
using System;
using System.Collections.Generic;
using Android.Content;
using AndroidStandIn.Host;

namespace Android.Views
{
	/// <summary>Android's timeouts and the slops scaled by the host's density (AndroidStandIn.Host.Screen.DensityDpi).</summary>
	public class ViewConfiguration
	{
		internal const int DoubleTapMinTime = 40;

		ViewConfiguration(int densityDpi)
		{
			float density = densityDpi / 160f;
			ScaledTouchSlop = (int)(8 * density + 0.5f);
			ScaledDoubleTapSlop = (int)(100 * density + 0.5f);
			ScaledMinimumFlingVelocity = (int)(50 * density + 0.5f);
			ScaledMaximumFlingVelocity = (int)(8000 * density + 0.5f);
			// config_minScalingSpan = 27mm
			MinScalingSpan = (int)(27f * densityDpi / 25.4f + 0.5f);
		}

		public static int TapTimeout => 100;
		public static int DoubleTapTimeout => 300;
		/// <summary>
		/// Fixed at 400 here, while Android reads the user's long-press timeout setting.
		/// </summary>
		public static int LongPressTimeout => 400;

		/// <summary>
		/// The context is ignored and the density comes from the host's Screen.DensityDpi, unlike
		/// Android, which uses the context's display metrics.
		/// </summary>
		public static ViewConfiguration Get(Context context) => new ViewConfiguration(Screen.DensityDpi);

		public int ScaledTouchSlop { get; }
		public int ScaledDoubleTapSlop { get; }
		public int ScaledMinimumFlingVelocity { get; }
		public int ScaledMaximumFlingVelocity { get; }
		internal int MinScalingSpan { get; }
	}

	/// <summary>
	/// Turns MotionEvents into OnDown / OnShowPress / OnSingleTapUp / OnSingleTapConfirmed / OnDoubleTap /
	/// OnDoubleTapEvent / OnLongPress / OnScroll / OnFling, as Android's GestureDetector does. The delayed
	/// ones (show press at down+100, single-tap-confirmed 300 ms after the down, long press at down+400)
	/// fire when the host advances the virtual clock (MainLoop.AdvanceBy, or a later event's EventTime).
	/// </summary>
	public class GestureDetector
	{
		readonly IOnGestureListener listener;
		IOnDoubleTapListener doubleTapListener;
		readonly int touchSlopSquare, doubleTapTouchSlopSquare, doubleTapSlopSquare;
		readonly int minimumFlingVelocity, maximumFlingVelocity;

		bool stillDown, deferConfirmSingleTap, inLongPress, alwaysInTapRegion, alwaysInBiggerTapRegion, isDoubleTapping;
		MotionEvent currentDownEvent, previousUpEvent;
		float lastFocusX, lastFocusY, downFocusX, downFocusY;
		object tapMessage, showPressMessage, longPressMessage;
		readonly VelocityTracker velocityTracker = new VelocityTracker();

		public GestureDetector(Context context, IOnGestureListener listener)
		{
			this.listener = listener ?? throw new ArgumentNullException(nameof(listener));
			doubleTapListener = listener as IOnDoubleTapListener;
			var config = ViewConfiguration.Get(context);
			int touchSlop = config.ScaledTouchSlop;
			int doubleTapSlop = config.ScaledDoubleTapSlop;
			touchSlopSquare = touchSlop * touchSlop;
			doubleTapTouchSlopSquare = touchSlop * touchSlop;
			doubleTapSlopSquare = doubleTapSlop * doubleTapSlop;
			minimumFlingVelocity = config.ScaledMinimumFlingVelocity;
			maximumFlingVelocity = config.ScaledMaximumFlingVelocity;
		}

		static void Remove(ref object message)
		{
			if (message != null) {
				MainLoop.Instance.RemoveCallbacks(message);
				message = null;
			}
		}

		public virtual bool OnTouchEvent(MotionEvent ev)
		{
			// Runs every virtual-clock callback that is due by this event's time first, so a timer
			// due before the event fires before it is handled; on Android the handler's looper
			// runs them.
			MainLoop.Instance.CatchUp(ev.EventTime);
			var action = ev.ActionMasked;
			velocityTracker.AddMovement(ev);

			bool pointerUp = action == MotionEventActions.PointerUp;
			int skipIndex = pointerUp ? ev.ActionIndex : -1;
			float sumX = 0, sumY = 0;
			int count = ev.PointerCount;
			for (int i = 0; i < count; i++) {
				if (skipIndex == i) continue;
				sumX += ev.GetX(i);
				sumY += ev.GetY(i);
			}
			int div = pointerUp ? count - 1 : count;
			float focusX = sumX / div;
			float focusY = sumY / div;

			bool handled = false;
			switch (action) {
			case MotionEventActions.PointerDown:
				downFocusX = lastFocusX = focusX;
				downFocusY = lastFocusY = focusY;
				CancelTaps();
				break;

			// Only the focus moves here; Android's detector also checks the remaining pointers'
			// velocities and clears the tracker when one opposed the lifted pointer.
			case MotionEventActions.PointerUp:
				downFocusX = lastFocusX = focusX;
				downFocusY = lastFocusY = focusY;
				break;

			case MotionEventActions.Down:
				if (doubleTapListener != null) {
					bool hadTapMessage = tapMessage != null;
					Remove(ref tapMessage);
					if (currentDownEvent != null && previousUpEvent != null && hadTapMessage
						&& IsConsideredDoubleTap(currentDownEvent, previousUpEvent, ev)) {
						isDoubleTapping = true;
						handled |= doubleTapListener.OnDoubleTap(currentDownEvent);
						handled |= doubleTapListener.OnDoubleTapEvent(ev);
					} else {
						tapMessage = MainLoop.Instance.PostAtTime(OnTapTimeout, MainLoop.Instance.Now + ViewConfiguration.DoubleTapTimeout);
					}
				}
				downFocusX = lastFocusX = focusX;
				downFocusY = lastFocusY = focusY;
				currentDownEvent = MotionEvent.Obtain(ev);
				alwaysInTapRegion = true;
				alwaysInBiggerTapRegion = true;
				stillDown = true;
				inLongPress = false;
				deferConfirmSingleTap = false;
				Remove(ref longPressMessage);
				// The long press is always scheduled, since this stub has no switch to turn it
				// off, unlike Android's SetIsLongpressEnabled.
				longPressMessage = MainLoop.Instance.PostAtTime(OnLongPressTimeout, currentDownEvent.DownTime + ViewConfiguration.LongPressTimeout);
				Remove(ref showPressMessage);
				showPressMessage = MainLoop.Instance.PostAtTime(OnShowPressTimeout, currentDownEvent.DownTime + ViewConfiguration.TapTimeout);
				handled |= listener.OnDown(ev);
				break;

			case MotionEventActions.Move:
				if (inLongPress || currentDownEvent == null)
					break;
				float scrollX = lastFocusX - focusX;
				float scrollY = lastFocusY - focusY;
				if (isDoubleTapping) {
					handled |= doubleTapListener.OnDoubleTapEvent(ev);
				} else if (alwaysInTapRegion) {
					int deltaX = (int)(focusX - downFocusX);
					int deltaY = (int)(focusY - downFocusY);
					int distance = deltaX * deltaX + deltaY * deltaY;
					if (distance > touchSlopSquare) {
						handled = listener.OnScroll(currentDownEvent, ev, scrollX, scrollY);
						lastFocusX = focusX;
						lastFocusY = focusY;
						alwaysInTapRegion = false;
						Remove(ref tapMessage);
						Remove(ref showPressMessage);
						Remove(ref longPressMessage);
					}
					if (distance > doubleTapTouchSlopSquare)
						alwaysInBiggerTapRegion = false;
				} else if (Math.Abs(scrollX) >= 1 || Math.Abs(scrollY) >= 1) {
					handled = listener.OnScroll(currentDownEvent, ev, scrollX, scrollY);
					lastFocusX = focusX;
					lastFocusY = focusY;
				}
				break;

			case MotionEventActions.Up:
				stillDown = false;
				var currentUpEvent = MotionEvent.Obtain(ev);
				if (isDoubleTapping) {
					handled |= doubleTapListener.OnDoubleTapEvent(ev);
				} else if (inLongPress) {
					Remove(ref tapMessage);
					inLongPress = false;
				} else if (alwaysInTapRegion) {
					handled = listener.OnSingleTapUp(ev);
					if (deferConfirmSingleTap && doubleTapListener != null)
						doubleTapListener.OnSingleTapConfirmed(ev);
				} else if (currentDownEvent != null) {
					var (vx, vy) = velocityTracker.ComputeVelocity(ev.GetPointerId(0), ev.EventTime, maximumFlingVelocity);
					if (Math.Abs(vy) > minimumFlingVelocity || Math.Abs(vx) > minimumFlingVelocity)
						handled = listener.OnFling(currentDownEvent, ev, vx, vy);
				}
				previousUpEvent = currentUpEvent;
				velocityTracker.Clear();
				isDoubleTapping = false;
				deferConfirmSingleTap = false;
				Remove(ref showPressMessage);
				Remove(ref longPressMessage);
				break;

			case MotionEventActions.Cancel:
				Cancel();
				break;
			}
			return handled;
		}

		void OnShowPressTimeout()
		{
			showPressMessage = null;
			if (currentDownEvent != null)
				listener.OnShowPress(currentDownEvent);
		}

		void OnLongPressTimeout()
		{
			longPressMessage = null;
			Remove(ref tapMessage);
			deferConfirmSingleTap = false;
			inLongPress = true;
			listener.OnLongPress(currentDownEvent);
		}

		void OnTapTimeout()
		{
			tapMessage = null;
			if (doubleTapListener != null) {
				if (!stillDown)
					doubleTapListener.OnSingleTapConfirmed(currentDownEvent);
				else
					deferConfirmSingleTap = true;
			}
		}

		void Cancel()
		{
			Remove(ref showPressMessage);
			Remove(ref longPressMessage);
			Remove(ref tapMessage);
			velocityTracker.Clear();
			isDoubleTapping = false;
			stillDown = false;
			alwaysInTapRegion = false;
			alwaysInBiggerTapRegion = false;
			deferConfirmSingleTap = false;
			inLongPress = false;
		}

		void CancelTaps()
		{
			Remove(ref showPressMessage);
			Remove(ref longPressMessage);
			Remove(ref tapMessage);
			isDoubleTapping = false;
			alwaysInTapRegion = false;
			alwaysInBiggerTapRegion = false;
			deferConfirmSingleTap = false;
			inLongPress = false;
		}

		bool IsConsideredDoubleTap(MotionEvent firstDown, MotionEvent firstUp, MotionEvent secondDown)
		{
			if (!alwaysInBiggerTapRegion)
				return false;
			long deltaTime = secondDown.EventTime - firstUp.EventTime;
			if (deltaTime > ViewConfiguration.DoubleTapTimeout || deltaTime < ViewConfiguration.DoubleTapMinTime)
				return false;
			int deltaX = (int)firstDown.GetX() - (int)secondDown.GetX();
			int deltaY = (int)firstDown.GetY() - (int)secondDown.GetY();
			return deltaX * deltaX + deltaY * deltaY < doubleTapSlopSquare;
		}

		public interface IOnGestureListener
		{
			bool OnDown(MotionEvent e);
			void OnShowPress(MotionEvent e);
			bool OnSingleTapUp(MotionEvent e);
			bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
			void OnLongPress(MotionEvent e);
			bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
		}

		public interface IOnDoubleTapListener
		{
			bool OnSingleTapConfirmed(MotionEvent e);
			bool OnDoubleTap(MotionEvent e);
			bool OnDoubleTapEvent(MotionEvent e);
		}

		public class SimpleOnGestureListener : IOnGestureListener, IOnDoubleTapListener
		{
			public virtual bool OnDown(MotionEvent e) => false;
			public virtual void OnShowPress(MotionEvent e) { }
			public virtual bool OnSingleTapUp(MotionEvent e) => false;
			public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
			public virtual void OnLongPress(MotionEvent e) { }
			public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
			public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
			public virtual bool OnDoubleTap(MotionEvent e) => false;
			public virtual bool OnDoubleTapEvent(MotionEvent e) => false;
		}
	}

	/// <summary>
	/// Velocity from the samples of the last 100 ms (as Android's tracker horizon); a pointer that
	/// rested more than 40 ms before the up has no velocity.
	/// </summary>
	internal sealed class VelocityTracker
	{
		readonly List<(int Id, long Time, float X, float Y)> samples = new List<(int, long, float, float)>();

		public void Clear() => samples.Clear();

		public void AddMovement(MotionEvent ev)
		{
			var action = ev.ActionMasked;
			if (action == MotionEventActions.Down)
				samples.Clear();
			if (action == MotionEventActions.Up || action == MotionEventActions.PointerUp || action == MotionEventActions.Cancel)
				return;
			for (int i = 0; i < ev.PointerCount; i++)
				samples.Add((ev.GetPointerId(i), ev.EventTime, ev.GetX(i), ev.GetY(i)));
			if (samples.Count > 200)
				samples.RemoveRange(0, samples.Count - 200);
		}

		/// <summary>
		/// The velocity is the straight-line difference between the pointer's oldest and newest
		/// sample within 100 ms, where Android's tracker fits a curve through all of them; moving
		/// 30 px in 20 ms gives 30 * 1000 / 20 = 1500 px/s.
		/// </summary>
		public (float, float) ComputeVelocity(int pointerId, long now, float maxVelocity)
		{
			int newest = -1;
			for (int i = samples.Count - 1; i >= 0; i--)
				if (samples[i].Id == pointerId) { newest = i; break; }
			if (newest < 0 || now - samples[newest].Time > 40)
				return (0, 0);
			var last = samples[newest];
			var first = last;
			for (int i = newest - 1; i >= 0; i--) {
				var s = samples[i];
				if (s.Id != pointerId) continue;
				if (last.Time - s.Time > 100) break;
				first = s;
			}
			long dt = last.Time - first.Time;
			if (dt <= 0)
				return (0, 0);
			float vx = (last.X - first.X) * 1000f / dt;
			float vy = (last.Y - first.Y) * 1000f / dt;
			return (Math.Clamp(vx, -maxVelocity, maxVelocity), Math.Clamp(vy, -maxVelocity, maxVelocity));
		}
	}
}
