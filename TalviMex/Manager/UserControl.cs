/*
 * Provides an Android view that hosts desktop-style painting and input code behind a pan and zoom
 * transform. OnDraw translates and scales the canvas, wraps it in Graphics and calls OnPaint, then
 * draws a round menu button in unscaled view coordinates. Touches feed a scale detector and a
 * gesture detector: scrolling pans, and pinching or a double tap zooms. A single tap becomes a
 * mouse down and up at content coordinates, while a tap on the menu button or a long press raises
 * an event. Subclasses override the empty virtual handlers.
 */
using System;
using System.Drawing;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.OS;
using System.Threading;
using System.Collections.Generic;
using TalviMex.Manager;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;

namespace TalviMex.Manager {
    public class UserControl : View, View.IOnTouchListener, IJavaObject, IDisposable {
        /// <summary>
        /// SynchronizationContext.Current is captured when this type is first used, so that must
        /// happen on the UI thread. If no context was present, Invoke drops the action. Post queues
        /// the action, so it runs later even when called from the UI thread.
        /// </summary>
        public class InvokeHelper {
            public static SynchronizationContext mainSynchronizationContext = SynchronizationContext.Current;
            public static void Invoke(Action action) {
                if (mainSynchronizationContext != null) {
                    mainSynchronizationContext.Post(_ => {
                        action();
                    }, null);
                }
            }
        }


        /// <summary>
        /// point is the pan offset in view pixels and mScaleFactor the zoom. startPoint and
        /// startScaleFactor are the baseline DoZoom measures from, and every scroll updates them.
        /// </summary>
        private PointF point;
        private float mScaleFactor;
        private PointF startPoint;
        private float startScaleFactor;

        private ScaleGestureDetector mScaleDetector;
        private GestureDetector mGestureDetector;
        public bool Focused { get; set; }
        public bool Visible { get; set; }
        public Point Location { get; set; }
        public bool InvokeRequired { get; set; }
        public void Invoke(Delegate method, params object[] args) {
        }
        public Font Font { get; set; }
        public Size Size { get; set; }
        public Size ClientSize { get; set; }
        public List<UserControl> Controls { get; set; }
        public void Focus() {
        }
        /// <summary>
        /// Screen density in dpi. It starts at 96 and is refreshed on each draw, so menu hit tests
        /// use the value from the last draw.
        /// </summary>
        int density = 96;

        public UserControl(Context context)
            : base(context) {
            ResetPosition();
            this.Clickable = true;
            this.Focusable = true;
            this.FocusableInTouchMode = true;
            this.SetOnTouchListener(this);
            mScaleDetector = new ScaleGestureDetector(this.Context, new ScaleListener(this));
            mGestureDetector = new GestureDetector(this.Context, new TapListener(this));
        }

        /// <summary>
        /// The pan offset is added to the clip's top-left corner before translating. After Save,
        /// Translate and Scale, PaintEventArgs gets the clip in the scaled coordinates OnPaint
        /// draws in. Restore comes before the menu button so the button ignores pan and zoom.
        /// </summary>
        protected override void OnDraw(Canvas canvas) {
            Point p = new Point((int)(canvas.ClipBounds.Left + this.point.X), (int)(canvas.ClipBounds.Top + this.point.Y));
            base.OnDraw(canvas);

            canvas.DrawColor(Android.Graphics.Color.White);
            canvas.Save();
            canvas.Translate(p.X, p.Y);
            canvas.Scale(mScaleFactor, mScaleFactor);
            Graphics g = new Graphics(canvas);
            PaintEventArgs pe = new PaintEventArgs(g, canvas.ClipBounds);
            this.OnPaint(pe);

            canvas.Restore();
            DrawMenuButton(canvas, g);

        }

        /// <summary>
        /// One tenth of the density is the unit. At 96 dpi the unit is 9, so the button is a
        /// 27-pixel square 36 pixels in from the right and bottom edges. DrawMenuButton repeats
        /// this arithmetic, and the two must stay in step.
        /// </summary>
        private RectangleF GetMenuButtonBounds() {
            int dp = density / 10;
            int x = Width - 4 * dp;
            int y = Height - 4 * dp;
            int d = 3 * dp;
            return new RectangleF(x, y, d, d);
        }

        /// <summary>
        /// Draws a faint shadow offset by a tenth of the unit, then a red circle, then three white
        /// bars at 3/8, 4/8 and 5/8 of the diameter across its middle half. At 480 dpi the unit is
        /// 48, the diameter 144 and the bar width 9.
        /// </summary>
        private void DrawMenuButton(Canvas canvas, Graphics g) {
            density = (int)Resources.DisplayMetrics.DensityDpi;
            int dp = density / 10;
            int x = Width - 4 * dp;
            int y = Height - 4 * dp;
            int d = 3 * dp;
            int s = dp / 10;
            g.FillEllipse(new SolidBrush(System.Drawing.Color.FromArgb(60, 60, 60, 60)), x + s, y + s, d + s, d + s);
            g.FillEllipse(new SolidBrush(System.Drawing.Color.FromArgb(255, 200, 10, 10)), x, y, d, d);
            g.DrawLine(new Pen(System.Drawing.Color.White, dp / 5), x + d / 4, y + d * 3 / 8, x + d * 3 / 4, y + d * 3 / 8);
            g.DrawLine(new Pen(System.Drawing.Color.White, dp / 5), x + d / 4, y + d * 4 / 8, x + d * 3 / 4, y + d * 4 / 8);
            g.DrawLine(new Pen(System.Drawing.Color.White, dp / 5), x + d / 4, y + d * 5 / 8, x + d * 3 / 4, y + d * 5 / 8);
        }

        private class ScaleListener : ScaleGestureDetector.SimpleOnScaleGestureListener {
            private UserControl view;

            public ScaleListener(UserControl view) {
                this.view = view;

            }
            public override bool OnScale(ScaleGestureDetector detector) {
                view.DoZoom(detector.ScaleFactor, detector.FocusX, detector.FocusY);
                return true;
            }
        }


        private class TapListener : GestureDetector.SimpleOnGestureListener {
            private UserControl view;
            private bool menuOpened; // Flag that tap menu button just now
            public TapListener(UserControl view) {
                this.view = view;
            }

            /// <summary>
            /// Hit-tests in view-local coordinates by subtracting the view's screen position from
            /// the raw touch point. A hit raises OnMenuTapEvent with the MotionEvent as sender and
            /// sets menuOpened, so the following single-tap confirmation is ignored.
            /// </summary>
            public override bool OnSingleTapUp(MotionEvent e) {
                var location = new Int32[2];
                view.GetLocationOnScreen(location);
                if (view.OnMenuTapEvent != null) {
                    if (view.GetMenuButtonBounds().Contains(e.RawX - location[0], e.RawY - location[1])) {
                        menuOpened = true;
                        view.OnMenuTapEvent(e, null);
                        return true;
                    }
                }

                return base.OnSingleTapUp(e);
            }

            /// <summary>
            /// Maps the touch into content coordinates by removing the screen position and pan
            /// offset, then dividing by the zoom. Raw x 300, view at x 100, pan 40 and zoom 2 give
            /// (300 - 40 - 100) / 2 = 80. The tap is delivered as a left-button down followed by an
            /// up at that point.
            /// </summary>
            public override bool OnSingleTapConfirmed(MotionEvent e) {
                if (menuOpened) {
                    menuOpened = false;
                    return false;
                }
                var location = new Int32[2];
                view.GetLocationOnScreen(location);
                MouseEventArgs ea = new MouseEventArgs(
                    MouseButtons.Left,
                    1,
                    (int)((e.RawX - view.point.X - location[0]) / view.mScaleFactor),
                    (int)((e.RawY - view.point.Y - location[1]) / view.mScaleFactor),
                    0);
                view.OnMouseDown(ea);
                view.OnMouseUp(ea);
                view.Invalidate();
                view.ShowKeyboard();
                return true;
            }

            /// <summary>
            /// Panning subtracts the scroll distance. The current zoom and offset then become the
            /// baseline, so a following pinch zooms from here.
            /// </summary>
            public override bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) {
                var location = new Int32[2];
                view.GetLocationOnScreen(location);
                view.point.X -= distanceX;
                view.point.Y -= distanceY;
                view.Invalidate();
                view.HideKeyboard();

                view.startScaleFactor = view.mScaleFactor;
                view.startPoint = view.point;

                return true;
            }

            /// <summary>
            /// Doubles the zoom about the tap point in view coordinates.
            /// </summary>
            public override bool OnDoubleTap(MotionEvent e) {
                var location = new Int32[2];
                view.GetLocationOnScreen(location);
                view.DoZoom(2, e.RawX - location[0], e.RawY - location[1]);

                return true;
            }

            /// <summary>
            /// Handlers receive the MotionEvent as sender and null as event args.
            /// </summary>
            public override void OnLongPress(MotionEvent e) {
                if (view.OnLongPressEvent != null) {
                    view.OnLongPressEvent(e, null);
                }

                base.OnLongPress(e);
            }
        }
        #region Handlers

        public event EventHandler OnMenuTapEvent;
        public event EventHandler OnDoubleTapEvent;
        public event EventHandler OnLongPressEvent;
        #endregion

        /// <summary>
        /// Every event goes to both detectors, and returning true claims the whole gesture for this
        /// view.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e) {
            mScaleDetector.OnTouchEvent(e);
            mGestureDetector.OnTouchEvent(e);

            return true;
        }

        /// <summary>
        /// Focus is requested first so the soft keyboard has a target view.
        /// </summary>
        public void ShowKeyboard() {
            this.RequestFocus();
            if (this.Context.GetSystemService(Context.InputMethodService) is InputMethodManager imm) {
                imm.ShowSoftInput(this, ShowFlags.Forced);
                imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
            }
        }

        public void HideKeyboard() {
            if (this.Context.GetSystemService(Context.InputMethodService) is InputMethodManager imm) {
                imm.HideSoftInputFromWindow(this.WindowToken, 0);
            }
        }

        /// <summary>
        /// The zoom is multiplied into mScaleFactor, while the offset is recomputed from the
        /// baseline left by the last scroll or reset and shifted so the focus point stays about
        /// fixed. With width 1000, baseline zoom 2 and offset 0, a double tap at x 250 makes the
        /// zoom 4. Then dw = 1000 / 2 * 4 - 1000 = 1000, and the x offset is 0 - 1000 / (1000 /
        /// 250) = -250. A focus of 0 gives an infinite float divisor, so that axis gets no shift.
        /// </summary>
        private void DoZoom(float scaleFactor, float focusX, float focusY) {
            mScaleFactor *= scaleFactor;
            float dw = (this.Width / startScaleFactor) * mScaleFactor - this.Width;
            float dh = (this.Height / startScaleFactor) * mScaleFactor - this.Height;

            PointF newPoint = new PointF(
                (startPoint.X / startScaleFactor) * mScaleFactor - (dw / (this.Width / focusX)),
                (startPoint.Y / startScaleFactor) * mScaleFactor - (dh / (this.Height / focusY)));
            point = newPoint;

            this.Invalidate();
        }

        /// <summary>
        /// Pan returns to zero and zoom to 2, and the baseline is set to match so the next zoom
        /// starts from this state.
        /// </summary>
        public void ResetPosition() {
            point = new PointF();
            mScaleFactor = 2;

            startPoint = PointF.Empty;
            startScaleFactor = 2;
        }

        #region Methods
        public virtual void Refresh() {

        }

        /// <summary>
        /// Posted through InvokeHelper so any thread may call it. The repaint therefore happens
        /// after the current UI message finishes.
        /// </summary>
        public override void Invalidate() {
            InvokeHelper.Invoke(() => { base.Invalidate(); });
        }

        public virtual void Insert(string value) {
        }

        /// <summary>
        /// Only key-down events are handled. Delete and Enter become the words BACK and ENTER for
        /// Insert. Back and keys that produce no character return false so the system handles them.
        /// Any other character goes to OnKeyPress, and its Handled flag is returned.
        /// </summary>
        public override bool DispatchKeyEvent(KeyEvent e) {
            if (e.Action != KeyEventActions.Down)
                return false;

            if (e.KeyCode == Keycode.Del) {
                this.Insert("BACK");

                return true;
            } else if (e.KeyCode == Keycode.Enter) {
                this.Insert("ENTER");

                return true;
            } else if (e.KeyCode == Keycode.Back || e.UnicodeChar == 0) {
                return false;
            }

            KeyPressEventArgs ke = new KeyPressEventArgs();
            ke.KeyChar = (char)e.UnicodeChar;
            this.OnKeyPress(ke);

            return ke.Handled;
        }

        public virtual void Invalidate(Rectangle rect) {
            InvokeHelper.Invoke(() => { base.Invalidate(); });
        }

        protected virtual void OnKeyUp(KeyEventArgs e) {

        }
        protected virtual void OnKeyDown(KeyEventArgs e) {

        }

        protected virtual void OnKeyPress(KeyPressEventArgs e) {
        }

        protected virtual void OnMouseDown(MouseEventArgs e) {

        }

        protected virtual void OnMouseMove(MouseEventArgs e) {

        }

        protected virtual void OnMouseUp(MouseEventArgs e) {

        }

        protected virtual void OnPaint(PaintEventArgs e) {

        }

        protected virtual void OnPaintBackground(PaintEventArgs e) {

        }

        protected virtual void OnGotFocus(EventArgs e) {

        }

        protected virtual void OnResize(EventArgs e) {

        }

        public void SaveState(Bundle outState) {

        }

        public void RestoreState(Bundle savedInstanceState) {

        }
        #endregion
    }
}
