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

		public Color(byte r, byte g, byte b) : this(r, g, b, (byte)255)
		{
		}

		public Color(int r, int g, int b, int a)
			: this((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255), (byte)Math.Clamp(a, 0, 255))
		{
		}

		public Color(int r, int g, int b) : this(r, g, b, 255)
		{
		}

		/// <summary>From a packed 0xAARRGGBB int.</summary>
		public Color(int argb)
		{
			this.argb = unchecked((uint)argb);
		}

		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;

		public int ToArgb() => unchecked((int)argb);

		internal SKColor ToSK() => new SKColor(argb);

		public static Color Transparent => new Color(0);
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Red => new Color(unchecked((int)0xFFFF0000));
		public static Color Green => new Color(unchecked((int)0xFF00FF00));
		public static Color Blue => new Color(unchecked((int)0xFF0000FF));
		public static Color Gray => new Color(unchecked((int)0xFF888888));

		public bool Equals(Color other) => argb == other.argb;
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => (int)argb;
		public static bool operator ==(Color a, Color b) => a.argb == b.argb;
		public static bool operator !=(Color a, Color b) => a.argb != b.argb;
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

		public Rect(Rect r) : this(r.Left, r.Top, r.Right, r.Bottom)
		{
		}

		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }

		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
		public int CenterX() => (Left + Right) >> 1;
		public int CenterY() => (Top + Bottom) >> 1;
		public bool IsEmpty => Left >= Right || Top >= Bottom;

		public void Set(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public void SetEmpty() => Set(0, 0, 0, 0);

		public bool Contains(int x, int y) => Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;

		public override bool Equals(object obj) => obj is Rect r && r.Left == Left && r.Top == Top && r.Right == Right && r.Bottom == Bottom;
		public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
		public override string ToString() => "Rect(" + Left + ", " + Top + " - " + Right + ", " + Bottom + ")";
	}

	/// <summary>A float rectangle.</summary>
	public class RectF
	{
		public RectF()
		{
		}

		public RectF(float left, float top, float right, float bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public RectF(Rect r) : this(r.Left, r.Top, r.Right, r.Bottom)
		{
		}

		public float Left { get; set; }
		public float Top { get; set; }
		public float Right { get; set; }
		public float Bottom { get; set; }

		public float Width() => Right - Left;
		public float Height() => Bottom - Top;
		public bool IsEmpty => Left >= Right || Top >= Bottom;

		internal SKRect ToSK() => new SKRect(Left, Top, Right, Bottom);

		public override string ToString() => "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")";
	}
}
