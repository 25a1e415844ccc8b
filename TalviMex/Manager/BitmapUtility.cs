/*
 * Small wrappers over Android's Bitmap and BitmapFactory that make, decode and PNG-encode
 * pictures.
 */
using System;
using System.IO;
using Android.Graphics;

namespace TalviMex.Manager
{
    /// <summary>
    /// Bitmap helpers.
    /// </summary>
    public static class BitmapUtility
    {
        public static Bitmap CreateBitmap(Int32 width, Int32 height)
        {
            // Each side is raised to at least 1, since Android refuses a bitmap with a zero or
            // negative size; CreateBitmap(0, 40) gives a 1×40 bitmap.
            return Bitmap.CreateBitmap(System.Math.Max(width, 1), System.Math.Max(height, 1), Bitmap.Config.Argb8888);
        }

        public static Bitmap FileToBitmap(String fileName)
        {
            return BitmapFactory.DecodeFile(fileName);
        }

        public static Bitmap StreamToBitmap(Stream stream)
        {
            return StreamToBitmap(stream, false);
        }

        /// <summary>
        /// Decodes the stream from its start; null when it holds no picture.
        /// </summary>
        public static Bitmap StreamToBitmap(Stream stream, Boolean copy)
        {
            // A seekable stream is rewound, so one already read once still decodes whole; a stream
            // that cannot seek is read from where it stands.
            if (stream.CanSeek)
                stream.Position = 0;
            var bitmap = BitmapFactory.DecodeStream(stream);
            // With copy set, the result is a mutable ARGB_8888 copy that can be drawn on.
            return copy && bitmap != null ? bitmap.Copy(Bitmap.Config.Argb8888, true) : bitmap;
        }

        public static void BitmapToPngStream(Bitmap bitmap, Stream stream)
        {
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
        }
    }
}
