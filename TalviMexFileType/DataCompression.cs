/*
 * Gzips or ungzips the whole remainder of a stream into a new MemoryStream, which is returned
 * positioned at its end, so callers rewind it before reading.
 */
using System.IO;
using System.IO.Compression;

namespace TalviMexFileType
{
    /// <summary>
    /// The compression of .smz files (GZip).
    /// </summary>
    internal static class DataCompression
    {
        public static MemoryStream Compress(Stream source)
        {
            MemoryStream target = new MemoryStream();
            // Disposing the GZipStream writes the gzip trailer, and leaveOpen keeps target usable
            // afterwards.
            using (GZipStream zip = new GZipStream(target, CompressionMode.Compress, true))
                source.CopyTo(zip);
            return target;
        }

        public static MemoryStream Decompress(Stream source)
        {
            MemoryStream target = new MemoryStream();
            using (GZipStream zip = new GZipStream(source, CompressionMode.Decompress, true))
                zip.CopyTo(target);
            return target;
        }
    }
}
