// Stand-in for Android's System.IO.AndroidExtensions (from Mono.Android): Stream.IsDataAvailable.
namespace System.IO
{
	public static class AndroidExtensions
	{
		/// <summary>
		/// True when the stream can still be read from. (Mono.Android asks the Java stream; here a
		/// seekable stream answers by its position, any other readable stream says yes.)
		/// </summary>
		public static bool IsDataAvailable(this Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			if (!stream.CanRead)
				return false;
			if (!stream.CanSeek)
				return true;
			return stream.Position < stream.Length;
		}
	}
}
