/*
 * Wraps a ZipArchive around a stream the caller owns: Create or Open builds the wrapper, AddStream
 * writes entries, ReadCentralDir lists them for ExtractFile, and Flush or Dispose finishes the
 * archive, after which the wrapper holds no archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TalviMexFileType
{
    /// <summary>
    /// A ZIP container; a protected area is stored as one entry named by its password.
    /// </summary>
    internal class Archiver : IDisposable
    {
        public class FileEntry
        {
            public string FileName;
            internal ZipArchiveEntry Entry;
        }

        ZipArchive zip;

        Archiver(ZipArchive zip)
        {
            this.zip = zip;
        }

        public static Archiver Create(Stream stream, string comment)
        {
            // Passing true leaves the caller's stream open after the archive is disposed, so the
            // caller can still read or rewind it.
            return new Archiver(new ZipArchive(stream, ZipArchiveMode.Create, true) { Comment = comment });
        }

        public static Archiver Open(Stream stream, FileAccess access)
        {
            // FileAccess.Read gives Read mode, and both Write and ReadWrite give Update mode.
            return new Archiver(new ZipArchive(stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update, true));
        }

        public void AddStream(string fileName, Stream source, DateTime modified, string comment)
        {
            ZipArchiveEntry entry = zip.CreateEntry(fileName);
            entry.LastWriteTime = modified;
            entry.Comment = comment;
            // The entry stream is closed before this method returns, because Create mode allows
            // only one open entry at a time. The source is copied from its current position.
            using (Stream target = entry.Open())
                source.CopyTo(target);
        }

        public List<FileEntry> ReadCentralDir()
        {
            List<FileEntry> entries = new List<FileEntry>();
            foreach (ZipArchiveEntry entry in zip.Entries)
                entries.Add(new FileEntry { FileName = entry.FullName, Entry = entry });
            return entries;
        }

        public MemoryStream ExtractFile(FileEntry entry)
        {
            MemoryStream target = new MemoryStream();
            using (Stream source = entry.Entry.Open())
                source.CopyTo(target);
            // The stream is returned positioned at its end.
            return target;
        }

        /// <summary>Writes the central directory: the archive is complete after this.</summary>
        public void Flush()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (zip != null)
                zip.Dispose();
            zip = null;
        }
    }
}
