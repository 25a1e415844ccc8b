// Stand-in for Android's Android.Views view tree: View, ViewGroup, IViewParent and Window (layout, drawing, touch and key dispatch, focus, invalidation).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using AndroidStandIn.Host;

namespace Android.Views
{
	public interface IViewParent
	{
		IViewParent Parent { get; }
	}

	public enum WindowFeatures
	{
		NoTitle = 1,
	}

	[Flags]
	public enum GravityFlags
	{
		Bottom = 0x50,
	}

	/// <summary>
	/// A view: a rectangle in its parent (set by Layout), drawn by Draw(Canvas) = OnDraw + DispatchDraw.
	/// </summary>
	public class View : IJavaObject, IDisposable
	{
		IOnTouchListener touchListener;
		internal ViewGroup parent;
		int left, top, right, bottom;
		bool layoutRequested = true;
		bool focusable, focusableInTouchMode;

		public View(Context context)
		{
			Context = context;
		}

		public Context Context { get; }
		public Android.Content.Res.Resources Resources => Context.Resources;
		public IViewParent Parent => parent;
		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		public bool Clickable { get; set; }

		public bool Focusable {
			get => focusable;
			set { focusable = value; if (!value) focusableInTouchMode = false; }
		}

		public bool FocusableInTouchMode {
			get => focusableInTouchMode;
			set { focusableInTouchMode = value; if (value) focusable = true; }
		}

		public int Left => left;
		public int Top => top;
		public int Right => right;
		public int Bottom => bottom;
		public int Width => right - left;
		public int Height => bottom - top;

		internal View RootView {
			get {
				View v = this;
				while (v.parent != null)
					v = v.parent;
				return v;
			}
		}

		internal Window AttachedWindow => (RootView as DecorFrame)?.Window;

		/// <summary>Non-null while the view is in an activity's window.</summary>
		public IBinder WindowToken => AttachedWindow?.Token;

		/// <summary>
		/// This stub always returns zero; in Xamarin.Android a live bound view's Handle is its
		/// non-zero JNI reference.
		/// </summary>
		public IntPtr Handle => IntPtr.Zero;

		public void SetOnTouchListener(IOnTouchListener l)
		{
			touchListener = l;
		}

		/// <summary>Screen position: the sum of the ancestors' offsets (the window starts at 0,0).</summary>
		public void GetLocationOnScreen(int[] outLocation)
		{
			int x = 0, y = 0;
			for (View v = this; v != null; v = v.parent) {
				x += v.left;
				y += v.top;
			}
			outLocation[0] = x;
			outLocation[1] = y;
		}

		/// <summary>
		/// This stub has an empty body, so nothing is marked for redraw. Android's Invalidate
		/// schedules the view to be drawn again.
		/// </summary>
		public virtual void Invalidate()
		{
		}

		public virtual void RequestLayout()
		{
			for (View v = this; v != null; v = v.parent)
				v.layoutRequested = true;
		}

		/// <summary>Sets the frame; calls OnSizeChanged when the size changed and OnLayout when the frame changed or a layout was requested.</summary>
		public virtual void Layout(int l, int t, int r, int b)
		{
			int oldW = Width, oldH = Height;
			bool changed = l != left || t != top || r != right || b != bottom;
			left = l;
			top = t;
			right = r;
			bottom = b;
			if (changed && (oldW != Width || oldH != Height))
				OnSizeChanged(Width, Height, oldW, oldH);
			if (changed || layoutRequested) {
				layoutRequested = false;
				OnLayout(changed, l, t, r, b);
			}
		}

		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
		}

		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
		}

		/// <summary>Draws the view in its own coordinates: OnDraw, then the children.</summary>
		public virtual void Draw(Canvas canvas)
		{
			OnDraw(canvas);
			DispatchDraw(canvas);
		}

		protected virtual void OnDraw(Canvas canvas)
		{
		}

		protected virtual void DispatchDraw(Canvas canvas)
		{
		}

		/// <summary>The touch listener first, then OnTouchEvent (coordinates are view-local).</summary>
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			MainLoop.Instance.CatchUp(e.EventTime);
			if (touchListener != null && touchListener.OnTouch(this, e))
				return true;
			return OnTouchEvent(e);
		}

		/// <summary>Clickable views consume touches.</summary>
		public virtual bool OnTouchEvent(MotionEvent e) => Clickable;

		public virtual bool DispatchKeyEvent(KeyEvent e)
		{
			switch (e.Action) {
			case KeyEventActions.Down:
				return OnKeyDown(e.KeyCode, e);
			case KeyEventActions.Up:
				return OnKeyUp(e.KeyCode, e);
			default:
				return false;
			}
		}

		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;

		public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;

		/// <summary>Makes this the window's focused view (touch mode: needs FocusableInTouchMode).</summary>
		public bool RequestFocus()
		{
			// This stub always acts as if in touch mode, so it needs both flags. Android asks for
			// FocusableInTouchMode only while the window is in touch mode.
			if (!focusable || !focusableInTouchMode)
				return false;
			if (RootView is DecorFrame decor)
				decor.SetFocus(this);
			return true;
		}

		/// <summary>Moves this view to the end of its parent's children: drawn last, hit first.</summary>
		public virtual void BringToFront()
		{
			parent?.BringChildToFront(this);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public interface IOnTouchListener : IJavaObject
		{
			bool OnTouch(View v, MotionEvent e);
		}
	}

	/// <summary>
	/// A view holding children, laid out as a FrameLayout: each child at (0,0) sized from its
	/// LayoutParams (MATCH_PARENT / WRAP_CONTENT = the parent's size, else the pixels given).
	/// DispatchDraw saves, translates and clips around each child, as Android's drawChild does.
	/// A DOWN goes to the topmost child under it that takes it; the rest of that gesture follows it.
	/// </summary>
	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();
		View touchTarget;

		public ViewGroup(Context context) : base(context)
		{
		}

		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

		public virtual void AddView(View child, LayoutParams @params)
		{
			if (child == null)
				throw new ArgumentNullException(nameof(child));
			if (child.parent != null)
				throw new InvalidOperationException("The specified child already has a parent. You must call RemoveView() on the child's parent first.");
			child.LayoutParameters = @params;
			children.Add(child);
			child.parent = this;
			RequestLayout();
		}

		public virtual void RemoveView(View view)
		{
			if (view == null || !children.Contains(view))
				return;
			(RootView as DecorFrame)?.ClearFocusWithin(view);
			children.Remove(view);
			view.parent = null;
			if (touchTarget == view)
				touchTarget = null;
			RequestLayout();
		}

		public virtual void RemoveAllViews()
		{
			foreach (var child in children.ToArray())
				RemoveView(child);
		}

		public virtual void BringChildToFront(View child)
		{
			if (children.Remove(child)) {
				children.Add(child);
				RequestLayout();
			}
		}

		static int ChildSize(int spec, int parentSize) => spec < 0 ? parentSize : spec;

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			int w = r - l, h = b - t;
			foreach (var child in children.ToArray()) {
				var lp = child.LayoutParameters;
				int cw = lp == null ? w : ChildSize(lp.Width, w);
				int ch = lp == null ? h : ChildSize(lp.Height, h);
				child.Layout(0, 0, cw, ch);
			}
		}

		protected override void DispatchDraw(Canvas canvas)
		{
			foreach (var child in children.ToArray()) {
				int save = canvas.Save();
				canvas.Translate(child.Left, child.Top);
				canvas.ClipRect(0, 0, child.Width, child.Height);
				child.Draw(canvas);
				canvas.RestoreToCount(save);
			}
		}

		public override bool DispatchTouchEvent(MotionEvent e)
		{
			MainLoop.Instance.CatchUp(e.EventTime);
			var action = e.ActionMasked;
			if (action == MotionEventActions.Down) {
				touchTarget = null;
				float x = e.GetX(0), y = e.GetY(0);
				for (int i = children.Count - 1; i >= 0; i--) {
					var child = children[i];
					if (x >= child.Left && x < child.Right && y >= child.Top && y < child.Bottom && DispatchToChild(child, e)) {
						touchTarget = child;
						return true;
					}
				}
				return base.DispatchTouchEvent(e);
			}
			if (touchTarget != null) {
				var target = touchTarget;
				if (action == MotionEventActions.Up || action == MotionEventActions.Cancel)
					touchTarget = null;
				return DispatchToChild(target, e);
			}
			return base.DispatchTouchEvent(e);
		}

		static bool DispatchToChild(View child, MotionEvent e)
		{
			var local = MotionEvent.Obtain(e);
			local.OffsetLocation(-child.Left, -child.Top);
			return child.DispatchTouchEvent(local);
		}

		public class LayoutParams
		{
			public const int MatchParent = -1;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }
			public int Height { get; set; }
		}
	}

	/// <summary>An activity's window: DecorView is the content root (a frame) the activity's views go into.</summary>
	public class Window
	{
		internal Window(Context context)
		{
			Decor = new DecorFrame(this, context);
		}

		/// <summary>The root view (a ViewGroup) that holds the content views.</summary>
		public View DecorView => Decor;

		internal DecorFrame Decor { get; }
		internal IBinder Token { get; } = new WindowToken();

		sealed class WindowToken : IBinder
		{
		}
	}

	/// <summary>The window root: a frame with the window background (white), holding the focus.</summary>
	internal sealed class DecorFrame : ViewGroup
	{
		public DecorFrame(Window window, Context context) : base(context)
		{
			Window = window;
		}

		public Window Window { get; }
		public View FocusedView { get; private set; }

		public void SetFocus(View view)
		{
			if (FocusedView == view)
				return;
			FocusedView = view;
		}

		public void ClearFocusWithin(View removed)
		{
			for (View v = FocusedView; v != null; v = v.parent)
				if (v == removed) {
					FocusedView = null;
					return;
				}
		}

		protected override void OnDraw(Canvas canvas)
		{
			canvas.DrawColor(Color.White);
		}
	}
}
