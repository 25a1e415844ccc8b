// Stand-in for Android's display and frame drawing, host side (namespace AndroidStandIn.Host): screen size and density, layout, drawing a window or view into a Bitmap, PNG files.
using System;
using System.IO;
using Android.App;
using Android.Graphics;
using Android.Views;

namespace AndroidStandIn.Host
{
	/// <summary>
	/// The device screen. Set Width/Height/DensityDpi before creating views (bitmaps, slops and the
	/// canvas density read them).
	/// </summary>
	public static class Screen
	{
		public static int Width { get; set; } = 800;
		public static int Height { get; set; } = 1280;
		public static int DensityDpi { get; set; } = 160;

		/// <summary>Lays the activity's window out to the screen size (the content view gets MATCH_PARENT).</summary>
		public static void Layout(Activity activity)
		{
			activity.Window.DecorView.Layout(0, 0, Width, Height);
		}

		/// <summary>Lays a standalone view out at (0,0) with the given size.</summary>
		public static void Layout(View view, int width, int height)
		{
			view.Layout(0, 0, width, height);
		}

		/// <summary>Lays out and draws the whole window into a new screen-sized bitmap.</summary>
		public static Bitmap Draw(Activity activity)
		{
			Layout(activity);
			return Draw(activity.Window.DecorView);
		}

		/// <summary>Draws a view into a new bitmap of its size (laying it out at the screen size first if it has no size).</summary>
		public static Bitmap Draw(View view)
		{
			if (view.Width <= 0 || view.Height <= 0)
				Layout(view, Width, Height);
			var bitmap = Bitmap.CreateBitmap(Math.Max(1, view.Width), Math.Max(1, view.Height), Bitmap.Config.Argb8888);
			DrawInto(view, bitmap);
			return bitmap;
		}

		/// <summary>Draws a view into an existing bitmap at (0,0).</summary>
		public static void DrawInto(View view, Bitmap bitmap)
		{
			using var canvas = new Canvas(bitmap);
			view.Draw(canvas);
		}

		/// <summary>Writes a bitmap as PNG (creating the folder).</summary>
		public static void SavePng(Bitmap bitmap, string path)
		{
			var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			using var file = File.Create(path);
			if (!bitmap.Compress(Bitmap.CompressFormat.Png, 100, file))
				throw new IOException("PNG encoding failed: " + path);
		}

		/// <summary>Draws the window and writes it as PNG; returns the bitmap.</summary>
		public static Bitmap SaveFrame(Activity activity, string path)
		{
			var bitmap = Draw(activity);
			SavePng(bitmap, path);
			return bitmap;
		}
	}
}
