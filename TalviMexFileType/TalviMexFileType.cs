/*
 * Registers the .sm and .smz worksheet formats with the host and routes open and save calls by the
 * extension on FileContext. Plain .sm files are read and written as XML directly. For .smz, the
 * same XML is wrapped in DataCompression: data is decompressed into memory before reading, and
 * unindented XML is written to memory before being compressed into the target stream. Reading is
 * delegated to OpenFile and writing to SaveFile.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalviMex.Control;
using TalviMex.Manager;
using System.IO;

namespace TalviMexFileType
{
    public class TalviMexFileType : IPluginHandleFileTypes, IPluginOpenFileTypes, IPluginSaveFileTypes, IPlugin, IDisposable
    {
        FileType[] IPluginHandleFileTypes.FileTypesHandled
        {
            get
            {
				// A new array is built on every access; both types allow open, save and export.
				return new FileType[] { new FileType("TalviMex Studio files", new string[] { ".sm" }, FileBehavior.Open | FileBehavior.Save | FileBehavior.Export),  new FileType("TalviMex Studio compressed files", new string[] { ".smz" }, FileBehavior.Open | FileBehavior.Save | FileBehavior.Export) };
            }
        }

        bool IPluginOpenFileTypes.OpenFileType(System.IO.Stream stream, List<RegionBase> controls, FileContext context)
        {
           // Any other extension returns false without reading the stream.
           if (context.Extension != ".sm" && context.Extension != ".smz")
            {
                return false;
            }
            FileParsingContext parsingContext = new FileParsingContext(context.SessionProfile);
            parsingContext.FractionType = GlobalProfile.FractionsTypeNumeric;

            // These values are passed by reference through OpenFile.ReadRegionsOneByOne.
            int regionOpen = -1, regionCurrent = -1;
            Guid functionTypeOpen = Guid.Empty;

            OpenFile open = new OpenFile();

            if (context.Extension == ".sm")
            {
			    using (XmlTextReader reader = new XmlTextReader(stream))
			    {
                    // A null resolver stops the reader from fetching external resources the
                    // document refers to.
                    reader.XmlResolver = null;
				    // Moves the reader to the first node before the region reader takes over.
				    reader.Read();
				    if (!open.ReadRegionsOneByOne(reader, controls, context, parsingContext, ref regionOpen, ref regionCurrent, ref functionTypeOpen, false))
					    return false;
			    }
            }
            else if (context.Extension == ".smz")
            {
                using (MemoryStream decompressed = DataCompression.Decompress(stream))
                {
                    // Rewinds the decompressed data so parsing starts at its beginning.
                    decompressed.Position = 0;
                    using (XmlTextReader reader = new XmlTextReader(decompressed))
                    {
                        reader.XmlResolver = null;
                        reader.Read();
                        if (!open.ReadRegionsOneByOne(reader, controls, context, parsingContext, ref regionOpen, ref regionCurrent, ref functionTypeOpen, false))
                            return false;
                    }
                }
            }

            // Copies the version held by the parsing context after a successful read.
            context.GeneratorVersion = parsingContext.Version;

            return true;
        }

        bool IPluginSaveFileTypes.SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context)
        {
            if(context.Extension != ".sm" && context.Extension != ".smz")
            {
                return false;
            }
            SaveFile save = new SaveFile();

            if (context.Extension == ".sm")
            {
			    save.WriteXML(stream, enumerator, context, System.Xml.Formatting.Indented);
            }
            else if (context.Extension == ".smz")
            {
                using (MemoryStream uncompressed = new MemoryStream())
                {
                    // Compressed files are written with Formatting.None, then rewound so Compress
                    // reads from the start.
                    save.WriteXML(uncompressed, enumerator, context, System.Xml.Formatting.None);
                    uncompressed.Position = 0;
                    using (MemoryStream compressed = DataCompression.Compress(uncompressed))
                    {
                        compressed.WriteTo(stream);
                    }
                }
            }
			
            return true;  
        }

        #region IPlugin Membri di

        void IPlugin.Initialize()
        {
            // Stores a single dependency record on the host application.
            this.dependences = new AssemblyInfo[] { new AssemblyInfo("TalviMex Studio", new Version(0, 99), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };
        }

        #endregion

        #region IDisposable Membri di

        /// <summary>
        /// There is nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion

        private AssemblyInfo[] dependences;
    }
}
