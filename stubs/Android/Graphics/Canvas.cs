// Stand-in for Android's Android.Graphics.Canvas: every call is handed to a SkiaSharp SKCanvas over the Bitmap's pixels.
using System;
using SkiaSharp;

namespace Android.Graphics
{
	/// <summary>
	/// Draws into a mutable Bitmap. ClipBounds follows Android (the device clip mapped back through the
	/// inverse matrix and rounded); DrawColor blends SRC_OVER; a Restore() with no matching Save() throws, as on Android.
	/// </summary>
	public class Canvas : IDisposable
	{
		readonly SKCanvas canvas;

		public Canvas(Bitmap bitmap)
		{
			if (bitmap == null)
				throw new ArgumentNullException(nameof(bitmap));
			if (!bitmap.IsMutable)
				throw new InvalidOperationException("Immutable bitmap passed to Canvas constructor");
			canvas = new SKCanvas(bitmap.SK);
			Density = bitmap.Density;
		}

		public int Density { get; set; }

		/// <summary>The current clip in local coordinates, rounded to ints (a new Rect each time).</summary>
		public Rect ClipBounds {
			get {
				var r = new Rect();
				GetClipBounds(r);
				return r;
			}
		}

		public bool GetClipBounds(Rect bounds)
		{
			var device = canvas.DeviceClipBounds;
			if (device.IsEmpty || !canvas.TotalMatrix.TryInvert(out var inverse)) {
				bounds.SetEmpty();
				return false;
			}
			var local = inverse.MapRect(new SKRect(device.Left, device.Top, device.Right, device.Bottom));
			bounds.Set(Round(local.Left), Round(local.Top), Round(local.Right), Round(local.Bottom));
			return true;
		}

		static int Round(float v) => (int)Math.Floor(v + 0.5f);

		public int Save() => canvas.Save();
		public void Restore()
		{
			if (canvas.SaveCount <= 1)
				throw new InvalidOperationException("Underflow in restore - more restores than saves");
			canvas.Restore();
		}
		public void RestoreToCount(int saveCount) => canvas.RestoreToCount(saveCount);

		public void Translate(float dx, float dy) => canvas.Translate(dx, dy);
		public void Scale(float sx, float sy) => canvas.Scale(sx, sy);

		bool ClipRectCore(SKRect rect)
		{
			canvas.ClipRect(rect, SKClipOperation.Intersect, false);
			return !canvas.DeviceClipBounds.IsEmpty;
		}

		public bool ClipRect(Rect rect) => ClipRectCore(new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom));
		public bool ClipRect(int left, int top, int right, int bottom) => ClipRectCore(new SKRect(left, top, right, bottom));

		public void DrawColor(Color color) => canvas.DrawColor(color.ToSK(), SKBlendMode.SrcOver);

		/// <summary>Text with its baseline at y, aligned on x by the paint's TextAlign.</summary>
		public void DrawText(string text, float x, float y, Paint paint)
		{
			// Android draws nothing for control characters such as "\r".
			text = text == null ? null : new string(Array.FindAll(text.ToCharArray(), c => !char.IsControl(c)));
			if (string.IsNullOrEmpty(text))
				return;
			canvas.DrawText(text, x, y, paint.TextAlign.SK, paint.SKFont, paint.SKPaint);
		}

		public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
			=> canvas.DrawLine(startX, startY, stopX, stopY, paint.SKPaint);

		public void DrawRect(RectF rect, Paint paint) => canvas.DrawRect(rect.ToSK(), paint.SKPaint);

		public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) => canvas.DrawRoundRect(rect.ToSK(), rx, ry, paint.SKPaint);

		public void DrawOval(RectF oval, Paint paint) => canvas.DrawOval(oval.ToSK(), paint.SKPaint);

		/// <summary>
		/// Draws the bitmap with its top-left at (left, top). Only the paint's alpha is used. A bitmap whose
		/// density differs from the canvas's is scaled by canvas/bitmap density, as on Android.
		/// </summary>
		public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
		{
			var sampling = new SKSamplingOptions(SKFilterMode.Linear);
			using var p = new SKPaint { Color = new SKColor(0, 0, 0, paint == null ? (byte)255 : paint.Color.A) };
			if (Density != 0 && bitmap.Density != 0 && Density != bitmap.Density) {
				float scale = Density / (float)bitmap.Density;
				var dest = new SKRect(left, top, left + bitmap.Width * scale, top + bitmap.Height * scale);
				canvas.DrawBitmap(bitmap.SK, dest, sampling, p);
			} else {
				canvas.DrawBitmap(bitmap.SK, left, top, sampling, p);
			}
		}

		public void Dispose()
		{
			canvas.Dispose();
		}
	}
}
