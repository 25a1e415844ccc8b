// Stand-in for Android's Android.Graphics.Paint and Typeface: a Paint is a SkiaSharp SKPaint plus an SKFont; a Typeface is an SKTypeface.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics
{
	public enum TypefaceStyle
	{
		Normal = 0,
		Bold = 1,
	}

	/// <summary>
	/// Paint state. Defaults as on Android 12+: black, fill, antialiased, text size 12, left aligned.
	/// GetTextBounds measures the glyphs without the stroke, as Android does.
	/// </summary>
	public class Paint : IDisposable
	{
		readonly SKPaint paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
		readonly SKFont font = new SKFont(Typeface.Default.SK, 12f);
		Style style = Style.Fill;

		public Paint()
		{
			AntiAlias = true;
		}

		internal SKPaint SKPaint => paint;
		internal SKFont SKFont => font;

		public bool AntiAlias {
			get => paint.IsAntialias;
			set {
				paint.IsAntialias = value;
				font.Edging = value ? SKFontEdging.Antialias : SKFontEdging.Alias;
			}
		}

		public Color Color {
			get => new Color(unchecked((int)(uint)paint.Color));
			set => paint.Color = value.ToSK();
		}

		public float TextSize {
			get => font.Size;
			set => font.Size = value;
		}

		public float TextSkewX {
			get => font.SkewX;
			set => font.SkewX = value;
		}

		public float StrokeWidth {
			get => paint.StrokeWidth;
			set => paint.StrokeWidth = value;
		}

		public Align TextAlign { get; set; } = Align.Left;

		public void SetStyle(Style style)
		{
			// A null style gives Fill here; Android throws on null.
			this.style = style ?? Style.Fill;
			paint.Style = this.style.SK;
		}

		/// <summary>Sets the face (null = Typeface.Default) and returns the argument.</summary>
		public Typeface SetTypeface(Typeface typeface)
		{
			font.Typeface = (typeface ?? Typeface.Default).SK;
			return typeface;
		}

		/// <summary>The ink box of text[start..end) relative to the baseline origin, rounded outwards; (0,0,0,0) when there is no ink.</summary>
		public void GetTextBounds(string text, int start, int end, Rect bounds)
		{
			if (text == null)
				throw new ArgumentNullException(nameof(text));
			if (bounds == null)
				throw new ArgumentNullException(nameof(bounds));
			// Android throws IndexOutOfBoundsException for bad indices; this stub throws
			// ArgumentOutOfRangeException.
			if (start < 0 || end > text.Length || start > end)
				throw new ArgumentOutOfRangeException(nameof(start));
			if (start == end) {
				bounds.SetEmpty();
				return;
			}
			font.MeasureText(text.Substring(start, end - start), out SKRect b, null);
			if (b.IsEmpty) {
				bounds.SetEmpty();
				return;
			}
			bounds.Set((int)Math.Floor(b.Left), (int)Math.Floor(b.Top), (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom));
		}

		public void Dispose()
		{
			paint.Dispose();
			font.Dispose();
		}

		public sealed class Align
		{
			Align(string name, SKTextAlign sk)
			{
				Name = name;
				SK = sk;
			}

			/// <summary>
			/// Only LEFT exists here; Android also has CENTER and RIGHT.
			/// </summary>
			public static Align Left { get; } = new Align("LEFT", SKTextAlign.Left);

			internal string Name { get; }
			internal SKTextAlign SK { get; }

			public override string ToString() => Name;
		}

		public sealed class Style
		{
			Style(string name, SKPaintStyle sk)
			{
				Name = name;
				SK = sk;
			}

			public static Style Fill { get; } = new Style("FILL", SKPaintStyle.Fill);
			public static Style Stroke { get; } = new Style("STROKE", SKPaintStyle.Stroke);

			internal string Name { get; }
			internal SKPaintStyle SK { get; }

			public override string ToString() => Name;
		}
	}

	/// <summary>
	/// A font face. Default is DejaVu Sans (else the system sans-serif). CreateFromAsset is cached per
	/// asset and gives Default, with one warning on stderr, when the asset is missing or holds no font.
	/// </summary>
	public class Typeface
	{
		static readonly object gate = new object();
		static Typeface defaultFace;
		static readonly Dictionary<string, Typeface> assetCache = new Dictionary<string, Typeface>();
		static readonly HashSet<string> warned = new HashSet<string>();

		Typeface(SKTypeface sk)
		{
			SK = sk;
		}

		internal SKTypeface SK { get; }

		public static Typeface Default {
			get {
				lock (gate) {
					if (defaultFace == null) {
						var fm = SKFontManager.Default;
						var sk = fm.MatchFamily("DejaVu Sans") ?? fm.MatchFamily("sans-serif") ?? SKTypeface.Default;
						defaultFace = new Typeface(sk);
					}
					return defaultFace;
				}
			}
		}

		/// <summary>The family's face in the given style (Bold: the family's bold face, else the family's face).</summary>
		public static Typeface Create(Typeface family, TypefaceStyle style)
		{
			family = family ?? Default;
			if (style != TypefaceStyle.Bold)
				return family;
			var sk = SKFontManager.Default.MatchFamily(family.SK.FamilyName, SKFontStyle.Bold);
			return sk == null ? family : new Typeface(sk);
		}

		public static Typeface CreateFromAsset(AssetManager mgr, string path)
		{
			if (mgr == null)
				throw new ArgumentNullException(nameof(mgr));
			string key = mgr.Root + "\n" + path;
			lock (gate) {
				if (assetCache.TryGetValue(key, out var cached))
					return cached;
			}
			SKTypeface sk = null;
			try {
				using var stream = mgr.Open(path);
				using var buffer = new MemoryStream();
				stream.CopyTo(buffer);
				if (buffer.Length > 0) {
					using var data = SKData.CreateCopy(buffer.ToArray());
					sk = SKTypeface.FromData(data);
				}
			} catch (FileNotFoundException) {
				sk = null;
			}
			// Android throws RuntimeException for a missing or unusable font asset; here the
			// default face is returned.
			var face = sk != null ? new Typeface(sk) : Default;
			lock (gate) {
				if (sk == null && warned.Add(key))
					Console.Error.WriteLine("stand-in: font asset '" + path + "' is missing or holds no font; using the default typeface");
				if (assetCache.TryGetValue(key, out var raced))
					return raced;
				assetCache[key] = face;
			}
			return face;
		}
	}
}
