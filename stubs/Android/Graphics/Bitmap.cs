// Stand-in for Android's Android.Graphics.Bitmap and BitmapFactory: pixels live in a SkiaSharp SKBitmap; PNG/JPEG encode and decode are SkiaSharp's.
using System;
using System.IO;
using AndroidStandIn.Host;
using SkiaSharp;

namespace Android.Graphics
{
	public sealed class Bitmap : IDisposable
	{
		SKBitmap sk;

		internal Bitmap(SKBitmap sk, bool mutable)
		{
			this.sk = sk;
			IsMutable = mutable;
			Density = Screen.DensityDpi;
		}

		internal SKBitmap SK => sk ?? throw new InvalidOperationException("Can't use a recycled bitmap.");

		/// <summary>A new mutable bitmap, all pixels transparent; its Density is the device's.</summary>
		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			if (width <= 0 || height <= 0)
				throw new ArgumentException("width and height must be > 0");
			config ??= Config.Argb8888;
			var bitmap = new SKBitmap(new SKImageInfo(width, height, config.ColorType, config.AlphaType));
			bitmap.Erase(SKColors.Transparent);
			return new Bitmap(bitmap, true);
		}

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			if (dstWidth <= 0 || dstHeight <= 0)
				throw new ArgumentException("width and height must be > 0");
			if (dstWidth == src.Width && dstHeight == src.Height)
				return src;
			var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
			var scaled = src.SK.Resize(new SKImageInfo(dstWidth, dstHeight, src.SK.ColorType, src.SK.AlphaType), sampling);
			var result = new Bitmap(scaled, src.IsMutable);
			result.Density = src.Density;
			return result;
		}

		public int Width => SK.Width;
		public int Height => SK.Height;
		public int Density { get; set; }
		public bool IsMutable { get; }

		public Bitmap Copy(Config config, bool isMutable)
		{
			config ??= Config.Argb8888;
			var copy = SK.Copy(config.ColorType);
			if (copy == null)
				return null;
			return new Bitmap(copy, isMutable) { Density = Density };
		}

		/// <summary>Writes the bitmap to <paramref name="stream"/> (quality is ignored for PNG).</summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			// Encode to memory first, then write in managed code: an exception thrown by the stream inside
			// a SkiaSharp callback would cross native frames and end the process.
			using var data = SK.Encode(format.Format, Math.Clamp(quality, 0, 100));
			if (data == null)
				return false;
			var bytes = data.ToArray();
			stream.Write(bytes, 0, bytes.Length);
			return true;
		}

		/// <summary>The unpremultiplied 0xAARRGGBB color at (x, y).</summary>
		public int GetPixel(int x, int y)
		{
			if (x < 0 || y < 0 || x >= Width || y >= Height)
				throw new ArgumentException("x and y must be inside the bitmap");
			return unchecked((int)(uint)SK.GetPixel(x, y));
		}

		public void Recycle()
		{
			sk?.Dispose();
			sk = null;
		}

		public void Dispose() => Recycle();

		public sealed class Config
		{
			Config(string name, SKColorType colorType, SKAlphaType alphaType)
			{
				Name = name;
				ColorType = colorType;
				AlphaType = alphaType;
			}

			public static Config Argb8888 { get; } = new Config("ARGB_8888", SKColorType.Rgba8888, SKAlphaType.Premul);

			internal string Name { get; }
			internal SKColorType ColorType { get; }
			internal SKAlphaType AlphaType { get; }

			public override string ToString() => Name;
		}

		public sealed class CompressFormat
		{
			CompressFormat(string name, SKEncodedImageFormat format)
			{
				Name = name;
				Format = format;
			}

			public static CompressFormat Png { get; } = new CompressFormat("PNG", SKEncodedImageFormat.Png);

			internal string Name { get; }
			internal SKEncodedImageFormat Format { get; }

			public override string ToString() => Name;
		}
	}

	/// <summary>
	/// Decodes images with SkiaSharp; undecodable or missing data gives null, as on Android. The stream
	/// is read from its current position and left open.
	/// </summary>
	public static class BitmapFactory
	{
		public static Bitmap DecodeStream(Stream stream)
		{
			if (stream == null)
				return null;
			byte[] bytes;
			try {
				using var buffer = new MemoryStream();
				stream.CopyTo(buffer);
				bytes = buffer.ToArray();
			} catch (IOException) {
				return null;
			} catch (ObjectDisposedException) {
				return null;
			}
			return Decode(bytes, 0, bytes.Length);
		}

		public static Bitmap DecodeFile(string pathName)
		{
			if (string.IsNullOrEmpty(pathName) || !File.Exists(pathName))
				return null;
			byte[] bytes;
			try {
				bytes = File.ReadAllBytes(pathName);
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return null;
			}
			return Decode(bytes, 0, bytes.Length);
		}

		static Bitmap Decode(byte[] data, int offset, int length)
		{
			if (length <= 0)
				return null;
			if (offset < 0 || offset + length > data.Length)
				throw new ArgumentOutOfRangeException(nameof(offset));
			var bytes = offset == 0 && length == data.Length ? data : data.AsSpan(offset, length).ToArray();
			using var skData = SKData.CreateCopy(bytes);
			using var codec = SKCodec.Create(skData);
			if (codec == null)
				return null;
			var sk = SKBitmap.Decode(codec);
			return sk == null ? null : new Bitmap(sk, false);
		}
	}
}
