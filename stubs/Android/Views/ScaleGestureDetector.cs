// Stand-in for Android's Android.Views.ScaleGestureDetector: Android's span tracking for two or more pointers (no quick-scale, no stylus scale).
using System;
using Android.Content;
using AndroidStandIn.Host;

namespace Android.Views
{
	/// <summary>
	/// Span = the hypotenuse of twice the mean x and y deviations from the focus (the pointers' mean).
	/// OnScaleBegin once the span is at least 27 mm and has moved more than 2 × touch slop; OnScale on
	/// each MOVE with ScaleFactor = span / previous span; OnScaleEnd when a pointer goes up or the
	/// span falls below the minimum.
	/// </summary>
	public class ScaleGestureDetector
	{
		readonly IOnScaleGestureListener listener;
		readonly int spanSlop, minSpan;
		float focusX, focusY;
		float currSpan, prevSpan, initialSpan;
		bool inProgress;

		public ScaleGestureDetector(Context context, IOnScaleGestureListener listener)
		{
			this.listener = listener ?? throw new ArgumentNullException(nameof(listener));
			var config = ViewConfiguration.Get(context);
			spanSlop = config.ScaledTouchSlop * 2;
			minSpan = config.MinScalingSpan;
		}

		public float FocusX => focusX;
		public float FocusY => focusY;
		public float ScaleFactor => prevSpan > 0 ? currSpan / prevSpan : 1;

		public virtual bool OnTouchEvent(MotionEvent ev)
		{
			// Unlike Android's detector, this one also brings the virtual clock up to the event's
			// time, running any timers due before it.
			MainLoop.Instance.CatchUp(ev.EventTime);
			var action = ev.ActionMasked;
			int count = ev.PointerCount;
			bool streamComplete = action == MotionEventActions.Up || action == MotionEventActions.Cancel;

			if (action == MotionEventActions.Down || streamComplete) {
				if (inProgress) {
					listener.OnScaleEnd(this);
					inProgress = false;
					initialSpan = 0;
				}
				if (streamComplete)
					return true;
			}

			bool configChanged = action == MotionEventActions.Down || action == MotionEventActions.PointerUp || action == MotionEventActions.PointerDown;
			bool pointerUp = action == MotionEventActions.PointerUp;
			int skipIndex = pointerUp ? ev.ActionIndex : -1;
			int div = pointerUp ? count - 1 : count;
			if (div <= 0)
				return true;

			float sumX = 0, sumY = 0;
			for (int i = 0; i < count; i++) {
				if (skipIndex == i) continue;
				sumX += ev.GetX(i);
				sumY += ev.GetY(i);
			}
			float fx = sumX / div, fy = sumY / div;

			float devSumX = 0, devSumY = 0;
			for (int i = 0; i < count; i++) {
				if (skipIndex == i) continue;
				devSumX += Math.Abs(ev.GetX(i) - fx);
				devSumY += Math.Abs(ev.GetY(i) - fy);
			}
			float spanX = devSumX / div * 2;
			float spanY = devSumY / div * 2;
			float span = (float)Math.Sqrt(spanX * spanX + spanY * spanY);

			bool wasInProgress = inProgress;
			focusX = fx;
			focusY = fy;
			if (inProgress && (span < minSpan || configChanged)) {
				listener.OnScaleEnd(this);
				inProgress = false;
				initialSpan = span;
			}
			if (configChanged)
				initialSpan = prevSpan = currSpan = span;

			if (!inProgress && span >= minSpan && (wasInProgress || Math.Abs(span - initialSpan) > spanSlop)) {
				prevSpan = currSpan = span;
				inProgress = listener.OnScaleBegin(this);
			}

			if (action == MotionEventActions.Move) {
				currSpan = span;
				bool updatePrev = true;
				if (inProgress)
					updatePrev = listener.OnScale(this);
				if (updatePrev) {
					prevSpan = currSpan;
				}
			}
			return true;
		}

		public interface IOnScaleGestureListener
		{
			bool OnScale(ScaleGestureDetector detector);
			bool OnScaleBegin(ScaleGestureDetector detector);
			void OnScaleEnd(ScaleGestureDetector detector);
		}

		public class SimpleOnScaleGestureListener : IOnScaleGestureListener
		{
			public virtual bool OnScale(ScaleGestureDetector detector) => false;
			public virtual bool OnScaleBegin(ScaleGestureDetector detector) => true;
			public virtual void OnScaleEnd(ScaleGestureDetector detector) { }
		}
	}
}
