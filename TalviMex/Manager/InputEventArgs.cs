using System;

namespace TalviMex.Manager
{
    /// <summary>
    /// A mouse (or tap) event in the control's coordinates.
    /// </summary>
    public class MouseEventArgs : EventArgs
    {
        public MouseButtons Button { get; private set; }
        public Int32 Clicks { get; private set; }
        public Int32 X { get; private set; }
        public Int32 Y { get; private set; }
        public Int32 Delta { get; private set; }

        public MouseEventArgs(MouseButtons button, Int32 clicks, Int32 x, Int32 y, Int32 delta)
        {
            Button = button;
            Clicks = clicks;
            X = x;
            Y = y;
            Delta = delta;
        }
    }

    /// <summary>
    /// A key pressed or released.
    /// </summary>
    public class KeyEventArgs : EventArgs
    {
        public Keys KeyData { get; private set; }
        /// <summary>
        /// This tests only the Alt bit, so it holds whatever key code is combined with it, e.g.
        /// Keys.Alt | Keys.T.
        /// </summary>
        public Boolean Alt { get { return (KeyData & Keys.Alt) == Keys.Alt; } }
        public Boolean Handled { get; set; }
    }

    /// <summary>
    /// A character typed.
    /// </summary>
    public class KeyPressEventArgs : EventArgs
    {
        public Char KeyChar { get; set; }
        public Boolean Handled { get; set; }
    }

    /// <summary>
    /// Key codes and modifiers.
    /// </summary>
    [Flags]
    public enum Keys
    {
        /// <summary>
        /// Key codes sit below 0x10000 and modifiers are single bits above that. A key and its
        /// modifiers therefore combine with | and separate with &amp;.
        /// </summary>
        Left = 37,
        Right = 39,
        T = 84,
        Control = 0x20000,
        Alt = 0x40000,
    }

    /// <summary>
    /// Shows a message to the user.
    /// </summary>
    public static class MessageBox
    {
        public static void Show(String text)
        {
            // The message is shown as a short Toast on the application context, not tied to an
            // activity.
            Android.Widget.Toast.MakeText(Android.App.Application.Context, text, Android.Widget.ToastLength.Short).Show();
        }
    }
}
