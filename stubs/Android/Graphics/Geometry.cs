// Stand-in for Android's Android.Graphics value types: Color, Rect and RectF (no Path, Point, PointF or Size: TalviMex takes those from System.IO / System.Drawing).
using System;
using SkiaSharp;

namespace Android.Graphics
{
	/// <summary>An ARGB color. Note the constructor order: red, green, blue, alpha.</summary>
	public struct Color : IEquatable<Color>
	{
		readonly uint argb;

		public Color(byte r, byte g, byte b, byte a)
		{
			argb = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
		}

		/// <summary>From a packed 0xAARRGGBB int.</summary>
		public Color(int argb)
		{
			this.argb = unchecked((uint)argb);
		}

		public byte A => (byte)(argb >> 24);

		public int ToArgb() => unchecked((int)argb);

		internal SKColor ToSK() => new SKColor(argb);

		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Red => new Color(unchecked((int)0xFFFF0000));
		public static Color Blue => new Color(unchecked((int)0xFF0000FF));

		public bool Equals(Color other) => argb == other.argb;
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => (int)argb;
		public override string ToString() => "#" + argb.ToString("X8");
	}

	/// <summary>An int rectangle; Width() and Height() are methods, as in the binding.</summary>
	public class Rect
	{
		public Rect()
		{
		}

		public Rect(int left, int top, int right, int bottom)
		{
			Set(left, top, right, bottom);
		}

		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }

		public int Width() => Right - Left;
		public int Height() => Bottom - Top;

		public void Set(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public void SetEmpty() => Set(0, 0, 0, 0);

		public override bool Equals(object obj) => obj is Rect r && r.Left == Left && r.Top == Top && r.Right == Right && r.Bottom == Bottom;
		public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
		public override string ToString() => "Rect(" + Left + ", " + Top + " - " + Right + ", " + Bottom + ")";
	}

	/// <summary>A float rectangle.</summary>
	public class RectF
	{
		public RectF(float left, float top, float right, float bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public float Left { get; set; }
		public float Top { get; set; }
		public float Right { get; set; }
		public float Bottom { get; set; }

		internal SKRect ToSK() => new SKRect(Left, Top, Right, Bottom);

		public override string ToString() => "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")";
	}
}
