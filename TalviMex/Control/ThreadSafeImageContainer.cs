/*
 * Holds one Android Bitmap behind a single lock, so every check, copy, scaled draw and stroke runs
 * under that lock. Images are stored and handed out as mutable ARGB_8888 copies, so no caller
 * holds the stored bitmap itself.
 */
using System.Collections.Generic;
using System.Drawing;
using Android.Graphics;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A picture's bitmap, used from the UI thread and from evaluation alike.
    /// </summary>
    internal class ThreadSafeImageContainer
    {
        private readonly object gate = new object();
        private Bitmap image;

        public ThreadSafeImageContainer()
        {
        }

        public ThreadSafeImageContainer(ThreadSafeImageContainer value)
        {
            // Exists and GetImageCopy take the source's lock one after the other. If the source is
            // emptied between them, the copy gets null.
            if (value.Exists)
                this.image = value.GetImageCopy();
        }

        public bool Exists
        {
            get { lock (gate) return image != null; }
        }

        public System.Drawing.Size Size
        {
            // Size.Empty when there is no image.
            get { lock (gate) return image == null ? System.Drawing.Size.Empty : new System.Drawing.Size(image.Width, image.Height); }
        }

        /// <summary>
        /// Keeps a mutable copy, so that strokes can be drawn into it.
        /// </summary>
        public void SetImage(Bitmap value)
        {
            lock (gate)
                image = value == null ? null : value.Copy(Bitmap.Config.Argb8888, true);
        }

        public Bitmap GetImageCopy()
        {
            lock (gate)
                return image == null ? null : image.Copy(Bitmap.Config.Argb8888, true);
        }

        /// <summary>
        /// Draws the image scaled into the rectangle.
        /// </summary>
        public void DrawImage(TalviMex.Manager.Graphics g, Rectangle rect)
        {
            lock (gate)
            {
                if (image == null || rect.Width <= 0 || rect.Height <= 0)
                    return;
                // CreateScaledBitmap can return the source bitmap itself when the size already
                // matches, so the scaled bitmap is disposed only when it is a different object.
                var scaled = Bitmap.CreateScaledBitmap(image, rect.Width, rect.Height, true);
                g.DrawImage(scaled, rect.X, rect.Y);
                if (scaled != image)
                    scaled.Dispose();
            }
        }

        public void DrawLines(Pen pen, List<KeyValuePair<System.Drawing.Point, System.Drawing.Point>> lines)
        {
            lock (gate)
            {
                if (image == null)
                    return;
                // Strokes are drawn straight into the stored bitmap, which SetImage made mutable.
                // Each pair is a start and end point in image pixels.
                var g = TalviMex.Manager.Graphics.FromImage(image);
                foreach (var line in lines)
                    g.DrawLine(pen, line.Key.X, line.Key.Y, line.Value.X, line.Value.Y);
            }
        }
    }
}
