/*
 * Loads a worksheet from its XML form into a list of RegionBase objects, and stores document
 * settings on a FileContext and a FileParsingContext. ReadRegionsOneByOne walks the reader node by
 * node. A settings element fills editing options, identity, per-language metadata, calculation
 * options, the page model and dependency checks. Each region element becomes an area, a
 * plugin-built region or a MissingRegion. An area that opens a block recurses into
 * ReadRegionsOneByOne until its terminator area; a protected block is unpacked from an embedded
 * archive and read with a second reader. Plugin regions read their own XML first, and then
 * ReadMathExpressionFromXML turns the remaining e elements into Term lists. The dpiScale field set
 * from settings is used by every later region read on the same instance, so regions read before
 * any settings element use a scale of 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Android.Graphics;
using System.Xml;

using TalviMex;
using TalviMex.Manager;
using TalviMex.Control;

using Color = System.Drawing.Color;

namespace TalviMexFileType
{
    /// <summary>
    /// Its only state between calls is dpiScale. Every recursive read of an area block or of
    /// protected content on the same instance therefore uses the scale taken from the settings
    /// element.
    /// </summary>
    class OpenFile
    {
        /// <summary>
        /// Decodes the base64 content of the element under the reader into a Bitmap. It returns
        /// null when there is no content or the bytes do not decode as an image.
        /// </summary>
        private Bitmap ReadImage(XmlTextReader reader)
        {
            int read;
            // Stays null unless decoding succeeds, so null is the result for empty or broken data.
            Bitmap image = null;
            Byte[] buffer = new Byte[50]; // used a small number to test if the client keeps buffering data
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // ReadBase64 returns the number of bytes decoded into the buffer and 0 once the
                // element's content is used up. Each chunk of up to 50 bytes is appended until
                // then; 120 decoded bytes arrive as 50, 50 and 20.
                while ((read = reader.ReadBase64(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the count actually read is written, so the last, partly filled buffer
                    // adds no stale bytes.
                    writer.Write(buffer, 0, read);
                }
                // The writer left the position at the end of the data, so the stream is rewound
                // before decoding or the decoder would see nothing.
                stream.Position = 0;
                // Any exception from decoding is swallowed, so a broken image makes this method
                // return null and loading goes on.
                try
                {
                    image = BitmapUtility.StreamToBitmap(stream);
                }
                catch // The image stream is corrupted.
                {
                }
            }
            // The using blocks have already disposed the stream, so the returned Bitmap must not
            // depend on it staying open.
            return image;
        }

        /// <summary>
        /// Ratio of the screen DPI to the DPI the file was saved at. Region positions and sizes are
        /// multiplied by it. It stays 1 until a settings element sets it.
        /// </summary>
        float dpiScale = 1;

        /// <summary>Parses the xml worksheet source.</summary>
        public bool ReadRegionsOneByOne(XmlTextReader reader, List<RegionBase> regions,
                                        FileContext context, FileParsingContext parsingContext,
                                        ref int regionOpen, ref int regionCurrent, ref Guid functionTypeOpen, bool fromStartArea)
        {
            // Name of the most recent start element. Text nodes are routed by this name, and it
            // changes only when the next start element arrives.
            string elementName = "";

            // Runs until the input ends, returning true; until a terminator area closes a nested
            // call started with fromStartArea, returning true; or until a version or cancel check
            // returns false. regionOpen, regionCurrent and functionTypeOpen are passed by ref, so
            // nested calls for area blocks and protected content update the caller's values.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.XmlDeclaration)
                {
                    // The declaration value holds pseudo-attributes such as version="x.y". The
                    // text between the first pair of double quotes is taken as the version.
                    if (reader.Value.IndexOf("version") != -1)
                    {
                        // For a value like version="1.0" encoding="utf-8", splitting on the quote
                        // character puts 1.0 at index 1.
                        string[] chunks = reader.Value.Split('"');
                        string v = chunks[1];

                        // Both '.' and ',' separate the parts, so "0,50" and "0.50" give the same
                        // two numbers.
                        string[] versionParts = v.Split('.', ',');
                        // The load is refused only when the first part is 0 or less and the second
                        // is 50 or less. "0.50" gives 0 and 50 and returns false, while "1.0"
                        // passes because its first part is 1.
                        if (Convert.ToInt32(versionParts[0]) <= 0 && Convert.ToInt32(versionParts[1]) <= 50)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // A declaration without a version field: one extra node is consumed before
                        // MoveToContent runs.
                        reader.Read();
                    }
                }

                // MoveToContent skips comments, whitespace and processing instructions, so the
                // checks below see an element, text or end tag.
                reader.MoveToContent();
                if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("settings", StringComparison.InvariantCultureIgnoreCase))
                {
                    // 96 is the DPI assumed when the attribute is absent or empty, which makes the
                    // scale simply screen DPI / 96.
                    int dpi = 96;
                    string attrDpi = reader.GetAttribute("dpi");
                    if (!string.IsNullOrEmpty(attrDpi))
                        int.TryParse(attrDpi, out dpi);
                    // With a screen of 144 DPI and a file saved at 96, the scale is 1.5, so a
                    // saved left of 100 becomes 150 before grid snapping.
                    dpiScale = (float)GlobalProfile.ScreenDpi / dpi;

                    // Reads every child node of settings. The chain below handles simple text
                    // values, and the block after it handles the structured child sections.
                    while (reader.Read())
                    {
                        reader.MoveToContent();
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            elementName = reader.Name;
                        }
                        else
                        {
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("settings", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // In info-only mode the read ends as soon as settings closes and
                                // returns true. No regions are loaded, so only header data is
                                // filled.
                                if (!context.infoOnly)
                                {
                                    break;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                            else
                            {                                
                                if (reader.NodeType == XmlNodeType.Text)
                                {
                                    // Text is matched against the last start element name. Case is
                                    // ignored for editable, shortcut, home and back, unlike the
                                    // exact matches used in the sections below.
                                    if (elementName.Equals("editable", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Convert.ToBoolean accepts "true" or "false" in any case
                                        // and throws on any other text, which ends the load with
                                        // an exception.
                                        context.worksheetStatus = Convert.ToBoolean(reader.Value) ? WorksheetEditStatus.Editable : WorksheetEditStatus.Readonly;
                                    }
                                    else
                                    {
                                        if (elementName.Equals("shortcut", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            context.Shortcut = reader.Value;
                                        }
                                        else
                                        {
                                            if (elementName.Equals("home", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                context.homeFile = reader.Value;
                                            }
                                            else
                                            {
                                                if (elementName.Equals("back", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    context.backFile = reader.Value;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Runs after the chain above has stored the element's name. Each section
                        // therefore starts while the reader sits on its own start tag and reads up
                        // to its own end tag before the outer settings loop resumes.
                        if (elementName == "identity" && reader.NodeType == XmlNodeType.Element)
                        {
                            // Reads id and revision text until the identity end tag; the end-tag
                            // check lowercases the name first.
                            while (reader.Read())
                            {
                                reader.MoveToContent();
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    elementName = reader.Name;
                                }
                                else
                                {
                                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLower() == "identity")
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (reader.NodeType == XmlNodeType.Text)
                                        {
                                            if (elementName == "id")
                                            {
                                                // The Guid constructor throws on text that is not a
                                                // valid GUID.
                                                context.Id = new Guid(reader.Value);
                                            }
                                            else
                                            {
                                                if (elementName == "revision")
                                                {
                                                    // Convert.ToInt32 throws on non-numeric text.
                                                    context.Revision = Convert.ToInt32(reader.Value);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                            if (elementName == "metadata" && reader.NodeType == XmlNodeType.Element)
                            {
                                // The language attribute picks which language entry this metadata
                                // block fills.
                                string lang = reader.GetAttribute("lang");
                                if (String.IsNullOrEmpty(lang))
                                {
                                    // A missing or empty lang falls back to eng, and the next line
                                    // uppercases every language, so the key is always uppercase,
                                    // for example "ENG".
                                    lang = "ENG".ToLower();
                                }
                                WorksheetInfo wsHeader = new WorksheetInfo(lang.ToUpper());
                                // Reads title, author, translator, description, company and
                                // keywords text until the metadata end tag. Other child names are
                                // ignored.
                                while (reader.Read())
                                {
                                    reader.MoveToContent();
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        elementName = reader.Name;
                                    }
                                    else
                                    {
                                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("metadata", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            if (reader.NodeType == XmlNodeType.Text)
                                            {
                                                if (elementName == "title")
                                                {
                                                    wsHeader.Title = reader.Value;
                                                }
                                                else
                                                {
                                                    if (elementName == "author")
                                                    {
                                                        wsHeader.Author = reader.Value;
                                                    }
                                                    else
                                                    {
                                                        if (elementName == "translator")
                                                        {
                                                            wsHeader.Translator = reader.Value;
                                                        }
                                                        else {
                                                            if (elementName == "description")
                                                            {
                                                                wsHeader.Description = reader.Value;
                                                            }
                                                            else
                                                            {
                                                                if (elementName == "company")
                                                                {
                                                                    wsHeader.Company = reader.Value;
                                                                }
                                                                else
                                                                {
                                                                    if (elementName == "keywords")
                                                                    {
                                                                        wsHeader.Keywords = reader.Value;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // One WorksheetInfo is stored per metadata block, keyed by its
                                // uppercase language code.
                                context.MetaData.Add(wsHeader.LanguageAbbr, wsHeader);
                            }
                            else
                                if (elementName == "calculation" && reader.NodeType == XmlNodeType.Element)
                                {
                                    // Reads the calculation options until the calculation end tag;
                                    // the end-tag check lowercases the name first.
                                    while (reader.Read())
                                    {
                                        reader.MoveToContent();
                                        if (reader.NodeType == XmlNodeType.Element)
                                        {
                                            elementName = reader.Name;
                                        }
                                        else
                                        {
                                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLower() == "calculation")
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                if (reader.NodeType == XmlNodeType.Text)
                                                {
                                                    if (elementName == "functions")
                                                    {
                                                        // functions text 0 selects namingEuro, and any other
                                                        // number selects namingWorld. The choice is passed
                                                        // back through the ref parameter and later handed to
                                                        // ReadMathExpressionFromXML.
                                                        int funtype=Convert.ToInt32(reader.Value);
                                                        functionTypeOpen = funtype == 0 ? GlobalProfile.namingEuro : GlobalProfile.namingWorld;
                                                    }
                                                    else
                                                    {
                                                        if (elementName == "precision")
                                                        {
                                                            // precision, exponentialThreshold, trailingZeros,
                                                            // significantDigitsMode and roundingMode all go to
                                                            // the parsing context. Text that does not convert
                                                            // throws.
                                                            parsingContext.DecimalPlaces = Convert.ToInt32(reader.Value);
                                                        }
                                                        else
                                                        {
                                                            if (elementName == "exponentialThreshold")
                                                            {
                                                                parsingContext.ExponentialThreshold = Convert.ToInt32(reader.Value);
                                                            }
                                                            else
                                                            {
                                                                if (elementName == "trailingZeros")
                                                                {
                                                                    parsingContext.TrailingZeros = Convert.ToBoolean(reader.Value);
                                                                }
                                                                else
                                                                {
                                                                    if (elementName == "significantDigitsMode")
                                                                    {
                                                                        parsingContext.SignificantDigitsMode = Convert.ToBoolean(reader.Value);
                                                                    }
                                                                    else
                                                                    {
                                                                        if (elementName == "roundingMode")
                                                                        {
                                                                            // The stored number is cast straight to
                                                                            // MidpointRounding, so 0 means ToEven and 1 means
                                                                            // AwayFromZero.
                                                                            parsingContext.Rounding = (MidpointRounding)Convert.ToInt32(reader.Value);
                                                                        }
                                                                        else if (elementName == "fractions")
                                                                        {
                                                                            // Only auto, fraction and decimal are recognised;
                                                                            // any other text leaves FractionType as it was.
                                                                            switch (reader.Value)
                                                                            {
                                                                                case "auto": parsingContext.FractionType = FractionsType.Auto; break;
                                                                                case "fraction": parsingContext.FractionType = FractionsType.Fraction; break;
                                                                                case "decimal": parsingContext.FractionType = FractionsType.Decimal; break;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                } 
                                else if (string.Equals(elementName, "pageModel", StringComparison.OrdinalIgnoreCase) && reader.NodeType == XmlNodeType.Element)
                                {
                                    // active stays true when the attribute is absent. If present
                                    // but unparsable, TryParse sets it to false.
                                    bool active = true;
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("active")))
                                        bool.TryParse(reader.GetAttribute("active"), out active);
                                    // An explicit viewMode wins. Otherwise active true gives mode
                                    // 0 and active false gives mode 1.
                                    int viewMode = 0;
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("viewMode")))
                                        int.TryParse(reader.GetAttribute("viewMode"), out viewMode);
                                    else
                                        viewMode = active ? 0 : 1;
                                    context.PageModel.Mode = (PageModelViewMode)viewMode;

                                    // Each print option has its own default when its attribute is
                                    // missing: printGrid false, printAreas true, simpleEqualsOnly
                                    // false, printBackgroundImages true.
                                    bool printGrid = false;
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("printGrid")))
                                        printGrid = Convert.ToBoolean(reader.GetAttribute("printGrid"));
                                    context.PageModel.PrintGrid = printGrid;

                                    bool printAreas = true;
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("printAreas")))
                                        printAreas = Convert.ToBoolean(reader.GetAttribute("printAreas"));
                                    context.PageModel.PrintAreas = printAreas;

                                    bool simpleEqOnly = false;
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("simpleEqualsOnly")))
                                        simpleEqOnly = Convert.ToBoolean(reader.GetAttribute("simpleEqualsOnly"));
                                    context.PageModel.SimpleEqualsOnly = simpleEqOnly;

                                    bool printBgrImages = true;
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("printBackgroundImages")))
                                        printBgrImages = Convert.ToBoolean(reader.GetAttribute("printBackgroundImages"));
                                    context.PageModel.PrintBackgroundImages = printBgrImages;
                                    // Reads the page-model children until the pageModel end tag.
                                    // Each start element is dispatched by name in the block below.
                                    while (reader.Read())
                                    {
                                        reader.MoveToContent();
                                        if (reader.NodeType == XmlNodeType.Element)
                                            elementName = reader.Name;
                                        else
                                            if (reader.NodeType == XmlNodeType.EndElement && string.Equals(reader.Name, "pageModel", StringComparison.InvariantCultureIgnoreCase))
                                                break;

                                        // Only start tags carry data here. Paper, margins, header,
                                        // footer and image settings all come from attributes,
                                        // apart from the header and footer text and the image
                                        // bytes.
                                        if (reader.NodeType == XmlNodeType.Element)
                                        {
                                            if (elementName.Equals("paper", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // Convert.ToInt32 turns a missing attribute into 0.
                                                // Enum.Parse uses ignoreCase true, so any casing of
                                                // the orientation name is accepted.
                                                context.PageModel.PaperId = Convert.ToInt32(reader.GetAttribute("id"));
                                                context.PageModel.Orientation = (PageOrientation)Enum.Parse(typeof(PageOrientation), reader.GetAttribute("orientation"), true);
                                                context.PageModel.Size = new System.Drawing.Size(Convert.ToInt32(reader.GetAttribute("width")), Convert.ToInt32(reader.GetAttribute("height")));
                                            }
                                            else if (elementName.Equals("margins", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // The margins are copied as stored, without
                                                // dpiScale.
                                                context.PageModel.Margins.Left = Convert.ToInt32(reader.GetAttribute("left"));
                                                context.PageModel.Margins.Right = Convert.ToInt32(reader.GetAttribute("right"));
                                                context.PageModel.Margins.Top = Convert.ToInt32(reader.GetAttribute("top"));
                                                context.PageModel.Margins.Bottom = Convert.ToInt32(reader.GetAttribute("bottom"));
                                            }
                                            else if (elementName.Equals("header", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // A missing alignment or color keeps the current
                                                // header's value, so only the attributes present
                                                // change it.
                                                TextAlignment align;
                                                if (!string.IsNullOrEmpty(reader.GetAttribute("alignment")))
                                                    align = (TextAlignment)Enum.Parse(typeof(TextAlignment), reader.GetAttribute("alignment"), true);                                        
                                                else                                            
                                                    align = context.PageModel.Header.Alignment;

                                                System.Drawing.Color color;
                                                if (!string.IsNullOrEmpty(reader.GetAttribute("color")))
                                                    color = Color.FromArgb(GlobalProfile.WebColorToColor(reader.GetAttribute("color")));
                                                else
                                                    color = context.PageModel.Header.Color;

                                                // ReadElementContentAsString returns the element's
                                                // text and moves the reader past its end tag.
                                                context.PageModel.Header = new RunningTitle(reader.ReadElementContentAsString(), color, align);
                                            }
                                            else if (elementName.Equals("footer", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // Handled the same way as the header: missing
                                                // attributes keep the current footer's alignment or
                                                // color.
                                                TextAlignment align;
                                                if (!string.IsNullOrEmpty(reader.GetAttribute("alignment")))
                                                    align = (TextAlignment)Enum.Parse(typeof(TextAlignment), reader.GetAttribute("alignment"), true);
                                                else
                                                    align = context.PageModel.Footer.Alignment;

                                                System.Drawing.Color color;
                                                if (!string.IsNullOrEmpty(reader.GetAttribute("color")))
                                                    color = Color.FromArgb(GlobalProfile.WebColorToColor(reader.GetAttribute("color")));
                                                else
                                                    color = context.PageModel.Footer.Color;

                                                context.PageModel.Footer = new RunningTitle(reader.ReadElementContentAsString(), color, align);
                                            }
                                            else if (elementName.Equals("image", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // StretchPage is the size used when the attribute is
                                                // missing.
                                                BackgroundImageSize size = BackgroundImageSize.StretchPage;
                                                if (!string.IsNullOrEmpty(reader.GetAttribute("size")))
                                                    size = (BackgroundImageSize)Enum.Parse(typeof(BackgroundImageSize), reader.GetAttribute("size"), true);
                                                // The page attribute is 1-based and 1 is subtracted
                                                // on the call below. page="1" therefore sets index
                                                // 0, and a missing attribute passes -2.
                                                int page = -1;
                                                if (!string.IsNullOrEmpty(reader.GetAttribute("page")))
                                                    page = Int16.Parse(reader.GetAttribute("page"));
                                                // A broken or empty image arrives here as null and
                                                // is still passed on to SetBackground.
                                                Bitmap image = ReadImage(reader);
                                                context.PagesOptions.SetBackground(image, page - 1, size);
                                            }
                                        }
                                    }
                                }
                                else if (elementName == "dependencies" || elementName == "dependences")
                                {
                                    // Both spellings of the section name are accepted, and only
                                    // its start tag starts the read.
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        // Set when any dependency is missing, disabled or older
                                        // than the file needs. The plugin request happens once,
                                        // after the whole list is read.
                                        bool getNewPlugin = false;
                                        while (reader.Read())
                                        {
                                            reader.MoveToContent();
                                            if (reader.NodeType == XmlNodeType.Element)
                                            {
                                                if (reader.Name.ToLower() == "assembly")
                                                {
                                                    // Name, version and GUID must all be present and
                                                    // well-formed; the Version and Guid constructors
                                                    // throw otherwise.
                                                    AssemblyInfo info = new AssemblyInfo(reader.GetAttribute("name"), new Version(reader.GetAttribute("version")), new Guid(reader.GetAttribute("guid")));
                                                    // An entry with the application's own GUID is the
                                                    // version that wrote the file, not a plugin. It is
                                                    // kept in the parsing context for the version checks
                                                    // below.
                                                    if (info.PublicGuid == GlobalProfile.Info.PublicGuid)
                                                    {
                                                        parsingContext.Version = info.Version;
                                                        // Uses full Version comparison, so 1.2.3 written by
                                                        // the file is newer than a running 1.2.0.
                                                        if (info.Version > GlobalProfile.Info.Version)
                                                        {
                                                            // Reports that a newer application is needed and
                                                            // names the file, the title and the required
                                                            // version. The handler can set Cancel to stop the
                                                            // load.
                                                            context.RaiseError(string.Format(GeneralException.GetErrorText(context.SessionProfile, Errors.FileNeedsNewerTalviMex), Path.GetFileName(context.FileName), info.Title, info.Version.ToString()));
                                                            // Cancel is read right after the error is raised, so
                                                            // a handler that sets it makes the whole read return
                                                            // false.
                                                            if (context.Cancel)
                                                                return false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Entries with either of these two fixed GUIDs are
                                                        // neither checked against installed plugins nor
                                                        // added as dependencies.
                                                        if (info.PublicGuid != new Guid("02F1AB51-215B-466E-A74D-5D8B1CF85E8D") &&
                                                            info.PublicGuid != new Guid("4974B228-4974-44cf-8274-BF2936B4A766"))
                                                        {
                                                            PluginInfo plInfo;
                                                            // An installed and enabled plugin is outdated only
                                                            // when the file's major version is higher, or the
                                                            // majors match and the file's minor is higher. Build
                                                            // and revision are ignored, so 2.3.9 against an
                                                            // installed 2.3.1 is fine.
                                                            if (PluginsManager.IsPluginInstalled(info.PublicGuid, out plInfo) && plInfo.Enabled)
                                                            {
                                                                //plugin is exist and is it enabled
                                                                if ((info.Version.Major > plInfo.Info.Version.Major) || ((info.Version.Major == plInfo.Info.Version.Major) && (info.Version.Minor > plInfo.Info.Version.Minor)))
                                                                {
                                                                    // file plugin's version is higher
                                                                    getNewPlugin = true;
                                                                }
                                                            }
                                                            else
                                                                getNewPlugin = true;

                                                            // Every checked plugin is recorded as a dependency,
                                                            // whether or not a new one is needed.
                                                            context.AddDependency(info);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                                if (reader.NodeType==XmlNodeType.EndElement && (reader.Name.ToLower() == "dependencies" || reader.Name.ToLower() == "dependences"))
                                                    break;
                                        }
                                        // Plugins are not requested in info-only mode.
                                        if (getNewPlugin && !context.infoOnly)
                                        {
                                            context.RequestPlugins();
                                            if (context.Cancel)
                                                return false;
                                        }
                                    }
                                }
                    }
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower() == "region" && !reader.IsEmptyElement)
                {
                    // Index the first region created by this element will take. Regions are only
                    // ever appended, so at this point regionCurrent (set to Count - 1 when
                    // assigned) is always below it.
                    regionOpen = regions.Count;
                    int left, top, width, height;
                    // Defaults used when the attributes are missing: font size 10, foreground and
                    // background color 0, no border.
                    float fontSize = 10;
                    int colorFore = 0, colorBack = 0;
                    bool border = false;
                    List<RegionBase.RegionMetaData> metaData = new List<RegionBase.RegionMetaData>();
                    // The position is scaled, then snapped to the canvas grid. With dpiScale 1.5
                    // and grid 10, a left of 103 becomes 154.5, and 15.45 rounds to 15, giving
                    // 150. Convert.ToInt32 of a missing attribute gives 0.
                    left = (int)Math.Round((float)Convert.ToInt32(reader.GetAttribute("left")) * dpiScale / GlobalProfile.CanvasGridSize) * GlobalProfile.CanvasGridSize;
                    top = (int)Math.Round((float)Convert.ToInt32(reader.GetAttribute("top")) * dpiScale / GlobalProfile.CanvasGridSize) * GlobalProfile.CanvasGridSize;

                    // The newer font-size name is tried before fontSize. The file's standard
                    // decimal symbol is swapped for the system one so Convert.ToSingle parses
                    // under the current culture.
                    if (!string.IsNullOrEmpty(reader.GetAttribute("font-size")))
                        fontSize = Convert.ToSingle(reader.GetAttribute("font-size").Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
                    else
                        if (!string.IsNullOrEmpty(reader.GetAttribute("fontSize")))
                            fontSize = Convert.ToSingle(reader.GetAttribute("fontSize").Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
                        else
                            fontSize = 10;

                    // Colors are stored in the file as web color strings and converted to ARGB
                    // integers.
                    if (!string.IsNullOrEmpty(reader.GetAttribute("color")))
                    {
                        colorFore = GlobalProfile.WebColorToColor(reader.GetAttribute("color"));
                    }

                    // background-color is tried before bgColor. With neither present, the
                    // background stays 0.
                    if (!string.IsNullOrEmpty(reader.GetAttribute("background-color")))
                    {
                        colorBack = GlobalProfile.WebColorToColor(reader.GetAttribute("background-color"));
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(reader.GetAttribute("bgColor")))
                        {
                            colorBack = GlobalProfile.WebColorToColor(reader.GetAttribute("bgColor"));
                        }
                    }

                    // Width is scaled but not snapped. A missing width gives 0, and so does a
                    // missing height because Convert.ToInt32 of null is 0.
                    if (!string.IsNullOrEmpty(reader.GetAttribute("width")))
                        width = (int)Math.Round((float)Convert.ToInt32(reader.GetAttribute("width")) * dpiScale);
                    else
                        width = 0;

                    height = (int)Math.Round((float)Convert.ToInt32(reader.GetAttribute("height")) * dpiScale);

                    // The border is given on the region element and applied to whatever region
                    // this element creates.
                    string attrOldBorder = reader.GetAttribute("border");
                    if (!string.IsNullOrEmpty(attrOldBorder))
                        border = Convert.ToBoolean(attrOldBorder);

                    // showInputData defaults to true and is applied only to regions that implement
                    // IRegionWithInputData.
                    bool showInputData = true;
                    if (!string.IsNullOrEmpty(reader.GetAttribute("showInputData")))
                        showInputData = Convert.ToBoolean(reader.GetAttribute("showInputData"));

                    // Reads the region element's children until its end tag. Metadata is collected
                    // first and attached to each region created afterwards.
                    while (reader.Read())
                    {
                        reader.MoveToContent();
                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLower() == "region")
                        {
                            // Holds when the region made current at this element's start index is
                            // the one this element created. A translatable region then gets
                            // SetCurrentValue once all its tags have been read.
                            if (regionCurrent == regionOpen && regionCurrent != -1)
                            {
                                if ((regions.Count > regionCurrent)&&(regions[regionCurrent] is RegionTranslatable))
                                {
                                    ((RegionTranslatable)regions[regionCurrent]).SetCurrentValue();
                                }
                            }
                            break;
                        }

                        // Collects value entries, each with its language, name and optional text,
                        // until the metadata end tag.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower() == "metadata")
                        {
                            while (reader.Read())
                            {
                                reader.MoveToContent();
                                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLower() == "metadata")
                                {
                                    break;
                                }
                                if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower() == "value")
                                {
                                    RegionBase.RegionMetaData data = new RegionBase.RegionMetaData();
                                    data.Language = reader.GetAttribute("lang");
                                    data.Name = reader.GetAttribute("name");
                                    // An empty value element has no text node, so Value stays
                                    // unset instead of taking the next node's text.
                                    if (!reader.IsEmptyElement)
                                    {
                                        // Steps onto the text inside value. MoveToContent keeps
                                        // the reader there because text counts as content.
                                        reader.Read();
                                        reader.MoveToContent();
                                        data.Value = reader.Value;
                                    }
                                    metaData.Add(data);
                                }
                            }
                        }
                        else
                            if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower() == "area")
                            {
                                // we add the area top region
                                AreaRegion area = new AreaRegion(context.SessionProfile);
                                // An area takes the region's colors, font, border and top
                                // position. Its width is the whole worksheet and its height comes
                                // from ScreenFactorAccept(17).
                                area.ResetColors(Color.FromArgb(colorFore), Color.FromArgb(colorBack));
                                area.FontHeight = fontSize;
                                area.Size = new System.Drawing.Size(context.WorksheetSize.Width, GlobalProfile.ScreenFactorAccept(17));
                                area.Border = border;
                                bool isProtected = false;
                                // A single area is collapsed, can carry a label, and does not
                                // start a block, so no terminator is awaited for it.
                                if (reader.GetAttribute("single") == "true")
                                {
                                    if (!string.IsNullOrEmpty(reader.GetAttribute("name")))
                                    {
                                        area.Label = reader.GetAttribute("name");
                                    }
                                    area.Collapse(true);
                                    area.Single = true;
                                }
                                else
                                {
                                    // Only an opening area reads its label, evaluate, protected
                                    // and collapsed settings and is marked Top. A terminator area
                                    // keeps the defaults.
                                    if (reader.GetAttribute("terminator") != "true")
                                    {
                                        if (!string.IsNullOrEmpty(reader.GetAttribute("name")))
                                        {
                                            area.Label = reader.GetAttribute("name");
                                        }
                                        if (!string.IsNullOrEmpty(reader.GetAttribute("evaluate")))
                                        {
                                            area.Evaluable = Convert.ToBoolean(reader.GetAttribute("evaluate"));
                                        }
                                        if (!string.IsNullOrEmpty(reader.GetAttribute("protected")))
                                        {
                                            isProtected = Convert.ToBoolean(reader.GetAttribute("protected"));
                                        }
                                        // is-collapsed is tried before collapsed, and the area is
                                        // expanded when neither is present.
                                        bool collapsed = false;
                                        if (!string.IsNullOrEmpty(reader.GetAttribute("is-collapsed")))
                                        {
                                            collapsed = Convert.ToBoolean(reader.GetAttribute("is-collapsed"));
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(reader.GetAttribute("collapsed")))
                                            {
                                                collapsed = Convert.ToBoolean(reader.GetAttribute("collapsed"));
                                            }
                                        }
                                        area.Collapse(collapsed);
                                        area.Top = true;
                                    }
                                }
                                // Areas always start at x 0, whatever left was in the file.
                                area.Location = new System.Drawing.Point(0, top);
                                area.MetaData = metaData;

                                regions.Add(area); // we add the top region to the worksheet
                                // The area becomes the current region, so the region end check and
                                // later tags in this element refer to it.
                                regionCurrent = regions.Count - 1;

                                // The attributes are read again here; the reader is still on the
                                // area start tag.
                                if (reader.GetAttribute("single") != "true")
                                {
                                    if (reader.GetAttribute("terminator") == "true")
                                    {
                                        // A terminator closes the block. When this call was
                                        // started by an opening area, it returns true so that the
                                        // outer call continues after the block.
                                        area.Invalidate();
                                        if (fromStartArea)
                                        {
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        // Reads the area's title elements, then the nested call
                                        // reads the block's regions until the matching terminator
                                        // area.
                                        RetrieveAreaTitles(reader, area, parsingContext, reader.Name, context.outside);
                                        if (!isProtected)
                                        {
                                            // Shares the regions list and the ref indexes, so the
                                            // block's regions are appended right after this area.
                                            // A false result, such as a cancel, stops the whole
                                            // load.
                                            if (!ReadRegionsOneByOne(reader, regions, context, parsingContext,
                                                       ref regionOpen, ref regionCurrent, ref functionTypeOpen, true))
                                            {
                                                return false;
                                            }
                                        }
                                        else
                                        {
                                            // For a protected area the next node is expected to be
                                            // the base64 text of an archive holding the block's
                                            // XML.
                                            reader.Read();
                                            byte[] archiveBytes = Convert.FromBase64String(reader.Value);
                                            using (MemoryStream ms = new MemoryStream())
                                            {
                                                ms.Write(archiveBytes, 0, archiveBytes.Length);
                                                ms.Flush();
                                                ms.Position = 0;

                                                using (Archiver archiver = Archiver.Open(ms, FileAccess.Read))
                                                {
                                                    // Only the first entry of the archive is read. Its
                                                    // file name is stored as the area's password.
                                                    Archiver.FileEntry entry = archiver.ReadCentralDir()[0];
                                                    area.Password = entry.FileName;
                                                    using (MemoryStream content = archiver.ExtractFile(entry))
                                                    {
                                                        // The extracted stream is rewound so the inner
                                                        // reader starts at its first byte.
                                                        content.Flush();
                                                        content.Position = 0;

                                                        using (XmlTextReader innerReader = new XmlTextReader(content))
                                                        {
                                                            // With no resolver, the inner reader does not fetch
                                                            // external DTDs or entities named in the extracted
                                                            // XML.
                                                            innerReader.XmlResolver = null;
                                                            // The extracted XML is read with the same regions
                                                            // list, contexts and ref indexes, so the block's
                                                            // regions land right after this area just as in the
                                                            // unprotected case.
                                                            if (!ReadRegionsOneByOne(innerReader, regions, context, parsingContext,
                                                                       ref regionOpen, ref regionCurrent, ref functionTypeOpen, true))
                                                            {
                                                                return false;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                                else // valid for zero length area
                                {
                                    // A single area has no block, but it can still carry title
                                    // elements.
                                    RetrieveAreaTitles(reader, area, parsingContext, reader.Name, context.outside);
                                }
                            }
                            else // if the region is a scripted tag
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    // Any other start element is a region tag. The first enabled
                                    // custom-region plugin whose TagName equals the element name
                                    // exactly builds the region.
                                    bool isCustomRegion = false;
                                    // we check all the formula plugins
                                    foreach (PluginInfo pluginInfo in Worksheet.CustomRegionPlugins)
                                    {
                                        if (pluginInfo.Enabled)
                                        {
                                            // Every plugin in CustomRegionPlugins is cast to
                                            // IPluginCustomRegion, so each entry there must
                                            // implement it.
                                            IPluginCustomRegion plugin = (IPluginCustomRegion)pluginInfo.Plugin;

                                            if (plugin.TagName == reader.Name)
                                            {
                                                RegionBase reg;
                                                // Equality means this same region element already
                                                // produced the current region, so a further tag is
                                                // read into that region instead of creating a new
                                                // one.
                                                if (regionCurrent != regionOpen)
                                                {
                                                    reg = plugin.CreateNew(context.SessionProfile);
                                                    reg.Border = border;
                                                    reg.Size = new System.Drawing.Size(width, height);
                                                    reg.Location = new System.Drawing.Point(left, top);
                                                    reg.ResetColors(Color.FromArgb(colorFore), Color.FromArgb(colorBack));
                                                    reg.FontHeight = fontSize;
                                                    reg.MetaData = metaData;
                                                    if (reg is RegionEvaluable)
                                                    {
                                                        // A missing, empty or "true" optimize value means 1
                                                        // and "false" means 0. Any other text must be a
                                                        // number, which is cast through byte to
                                                        // OptimizationType.
                                                        string optimValue = reader.GetAttribute("optimize");
                                                        if (string.IsNullOrEmpty(optimValue) || optimValue.ToLower() == "true")
                                                        {
                                                            optimValue = "1";
                                                        }
                                                        else if (optimValue.ToLower() == "false")
                                                            optimValue = "0";
                                                        ((RegionEvaluable)reg).Optimization = (OptimizationType)(byte)Convert.ToInt32(optimValue);

                                                        // A stored error number is restored as ErrorId, and
                                                        // its text is looked up for the session's profile.
                                                        if (!string.IsNullOrEmpty(reader.GetAttribute("error")))
                                                        {
                                                            ((RegionEvaluable)reg).ErrorId = (Errors)Convert.ToInt32(reader.GetAttribute("error"));
                                                            ((RegionEvaluable)reg).ErrorText = GeneralException.GetErrorText(context.SessionProfile, ((RegionEvaluable)reg).ErrorId);
                                                        }

                                                        if (!string.IsNullOrEmpty(reader.GetAttribute("evaluate")))
                                                        {
                                                            ((RegionEvaluable)reg).Evaluable = Convert.ToBoolean(reader.GetAttribute("evaluate"));
                                                        }
                                                    }

                                                    // The region's own FromXml runs first and moves the
                                                    // shared reader. The math read below then continues
                                                    // from that position until the end tag named after
                                                    // the plugin's tag.
                                                    RegionFromXml(reg, reader, parsingContext);
                                                    if (reg is RegionEvaluable)
                                                    {
                                                        // Holds the input, contract and result parts found
                                                        // in nested elements, along with any calculation
                                                        // type they set.
                                                        MathExpressionData mathData = new MathExpressionData();
                                                        List<Term> mathResult = ReadMathExpressionFromXML(reader, functionTypeOpen, plugin.TagName, ref mathData, (RegionEvaluable)reg, context, parsingContext);
                                                        // The description was read inside the math loop, so
                                                        // its current value is set only after that loop
                                                        // ends.
                                                        if (((RegionEvaluable)reg).Description != null)
                                                        {
                                                            ((RegionEvaluable)reg).Description.SetCurrentValue();
                                                        }

                                                        // With no top-level e elements, the terms are
                                                        // assembled from the nested parts. Input 2 x, result
                                                        // 8 and no contract give 2, x, 8, =, #, @, with "="
                                                        // and "@" taking 2 arguments and "#" standing in for
                                                        // the missing contract.
                                                        if (mathResult.Count == 0)
                                                        {
                                                            // mathResult becomes the same list object as
                                                            // mathData.Input, so the AddRange calls below extend
                                                            // that list too.
                                                            mathResult = mathData.Input;
                                                            if (mathData.Result.Count > 0)
                                                            {
                                                                mathResult.AddRange(mathData.Result);
                                                                mathResult.Add(new Term("=", TermType.Operator, 2));
                                                                if (mathData.Contract.Count > 0)
                                                                    mathResult.AddRange(mathData.Contract);
                                                                else
                                                                    mathResult.Add(new Term("#", TermType.Operand, 0));
                                                                mathResult.Add(new Term("@", TermType.Operator, 2));
                                                            }
                                                        }
                                                        else
                                                            if (mathResult.Count > 2 && mathResult[mathResult.Count - 1].Text == "=" && mathResult[mathResult.Count - 1].Type == TermType.Operator)
                                                            {
                                                                mathResult.Add(new Term("#", TermType.Operand, 0));
                                                                mathResult.Add(new Term("@", TermType.Operator, 2));
                                                            }

                                                        // A calculation type found in the expression, such
                                                        // as from an operator "—" or a result action,
                                                        // overrides the optimize attribute applied earlier.
                                                        if (mathData.IsCalculateTypeSet)
                                                            ((RegionEvaluable)reg).Optimization = mathData.CalculateType;
                                                        ((RegionEvaluable)reg).Terms = mathResult.ToArray();
                                                    }
                                                    // The showInputData value read from the region
                                                    // element, true by default, is applied here.
                                                    if (reg is IRegionWithInputData)
                                                    {
                                                        ((IRegionWithInputData)reg).InputDataVisibility = showInputData;
                                                    }

                                                    regions.Add(reg);               // we add this region to the worksheet
                                                    // Only translatable regions become current. Other
                                                    // regions never take part in the reuse check or the
                                                    // SetCurrentValue step at the region's end.
                                                    if (reg is RegionTranslatable)
                                                    {
                                                        regionCurrent = regions.Count - 1;
                                                    }
                                                }
                                                else
                                                {
                                                    // Reuses the region this element created earlier and
                                                    // lets it read another tag. No math expression is
                                                    // read for it here.
                                                    reg = regions[regionCurrent];
                                                    RegionFromXml(reg, reader, parsingContext);
                                                }
                                                isCustomRegion = true;
                                                break;
                                            }
                                        }
                                    }
                                    // if there is no custom region, we add the exception object
                                    if (!isCustomRegion)
                                    {
                                        RegionBase reg;
                                        if (regionCurrent != regionOpen)
                                        {
                                            // The placeholder keeps the stored geometry, colors,
                                            // font and metadata so the region's layout is not
                                            // lost.
                                            reg = new MissingRegion(context.SessionProfile);
                                            reg.Border = border;
                                            reg.Size = new System.Drawing.Size(width, height);
                                            reg.Location = new System.Drawing.Point(left, top);
                                            reg.ResetColors(Color.FromArgb(colorFore), Color.FromArgb(colorBack));
                                            reg.FontHeight = fontSize;
                                            reg.MetaData = metaData;

                                            regions.Add(reg);               // we add this region to the worksheet

                                            // Skip moves past the whole unknown element, since no
                                            // reader exists for its content.
                                            reader.Skip();
                                        }
                                        else
                                        {
                                            // Inside a region that already has a current region,
                                            // the unknown tag is handed to that region's FromXml
                                            // instead.
                                            reg = regions[regionCurrent];
                                            RegionFromXml(reg, reader, parsingContext);
                                        }
                                    }
                                }
                    }
                }
            }
            // Reached when the input ends, which for a nested protected-area reader is the end of
            // the extracted XML.
            return true;
        }

        /// <summary>
        /// Lets a region read its XML from the shared reader. Any exception is swallowed, so the
        /// region keeps whatever FromXml set before failing and loading goes on.
        /// </summary>
        private void RegionFromXml(RegionBase region, XmlTextReader reader, FileParsingContext parsingContext)
        {
            try
            {
                region.FromXml(reader, parsingContext);
            }
            catch { }
        }

        /// <summary>
        /// Reads title elements into the area's label region until the end tag whose name equals
        /// tagName. Without a title it leaves the label as the area's name attribute set it.
        /// </summary>
        private void RetrieveAreaTitles(XmlTextReader reader, AreaRegion region, FileParsingContext parsingContext, string tagName, bool outside)
        {
            // Skipped for files marked outside whose writer version is below 0.94, and for empty
            // area elements, which have no children to read.
            if (!(outside && parsingContext.Version < new Version(0, 94)) && !reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    reader.MoveToContent();
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "title")
                    {
                        // The label is parsed with a fresh parsing context built only from the
                        // session profile, so the file's calculation settings do not apply to
                        // titles.
                        RegionFromXml(region.LabelRegion, reader, new FileParsingContext(parsingContext.SessionProfile));
                        region.LabelRegion.SetCurrentValue();
                        // Skip moves past the title's subtree from wherever FromXml left the
                        // reader, so the loop resumes after the title.
                        reader.Skip();
                    }

                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Name.ToLower() == tagName)
                        break;
                }
            }
        }

        /// <summary>
        /// Turns the text of an operand or function e element into term text. Strings are quoted,
        /// units get a leading apostrophe with older unit names renamed, and other names lose
        /// separators.
        /// </summary>
        private string GetNormalizedName(string value, bool str, bool unit, FileContext context, FileParsingContext parsingContext)
        {
            string result = value;
            // Non-string values lose every ';' and ',', so "a,b;c" becomes "abc". String values
            // keep them.
            if (!str)
                result = result.Replace(";", string.Empty).Replace(",", string.Empty);

            // A string value is wrapped in double quotes, so hello becomes "hello". No unit
            // handling follows.
            if (str) result = "\"" + result + "\"";
            else
                if (unit)
                {
                    if (context.outside)
                    {
                        // Unit renames apply only to outside files from writers below 0.97.5190.
                        // Because the chain uses else-if, gm becomes g while an original g becomes
                        // g.e, and an original R becomes R.m.
                        if (parsingContext.Version < new Version(0, 97, 5190))
                        {
                            if (result == "gm")
                                result = "g";
                            else if (result == "g")
                                result = "g.e";
                            else if (result == "R")
                                result = "R.m";
                            else if (result == "hectare")
                                result = "ha";
                        }
                        // A second rename for writers below 0.99.6612: m.u becomes u. It can apply
                        // to a unit the chain above has already handled.
                        if (parsingContext.Version < new Version(0, 99, 6612))
                        {
                            if (result == "m.u")
                                result = "u";
                        }
                    }
                    // Units are marked with a leading apostrophe, so ha becomes 'ha.
                    result = "'" + result;
                }

            // For values not starting with a digit, trailing standard decimal symbols are trimmed,
            // so a unit like 'm followed by that symbol loses it. A value starting with a digit
            // keeps its trailing symbol.
            if (result.Length > 0)
                if (!MathMethods.IsNumber(result[0].ToString()))
                    if (result.EndsWith(GlobalProfile.DecimalSymbolStandard.ToString())) result = result.TrimEnd(GlobalProfile.DecimalSymbolStandard);            

            return result;
        }

        /// <summary>
        /// Collects the parts of an expression that sit in input, contract and result elements. One
        /// instance is shared by all nested reads of the same region.
        /// </summary>
        class MathExpressionData
        {
            public List<Term> Input = new List<Term>();
            public List<Term> Contract = new List<Term>();
            public List<Term> Result = new List<Term>();
            public string DescriptionText = string.Empty;

            /// <summary>
            /// Assigning CalculateType also sets IsCalculateTypeSet. The caller uses that flag to
            /// tell a value found in the file from the default.
            /// </summary>
            OptimizationType calculateType;
            public OptimizationType CalculateType
            {
                get { return calculateType; }
                set { calculateType = value; IsCalculateTypeSet = true; }
            }
            public bool IsCalculateTypeSet = false;
        }

        /// <summary>
        /// Reads e elements and nested sections into a Term list until an end tag for tagName,
        /// input, contract or result. Nested sections recurse with the same mathData, so one call
        /// fills mathData.Input, Contract and Result and returns the top-level terms.
        /// </summary>
        private List<Term> ReadMathExpressionFromXML(XmlTextReader reader, Guid functionTypeOpen, string tagName, ref MathExpressionData mathData, RegionEvaluable region, FileContext context, FileParsingContext parsingContext)
        {
            string currentItemType = string.Empty;
            // Keeps its value across e elements. An element whose only attribute is type reuses
            // the previous element's args count.
            int itemArgs = 0;
            bool itemTypeString = false;
            bool itemTypeUnit = false;
            // Set while a non-empty e element is waiting for its text, so that a whitespace-only
            // value is kept and not skipped.
            bool waitsText = false;
            
            List<Term> tempTerms = new List<Term>();
            while (reader.Read())
            {
                // MoveToContent would skip a whitespace node, so it is not called while waiting
                // for an element's text.
                if(!waitsText || reader.NodeType != XmlNodeType.Whitespace)
                    reader.MoveToContent();

                // The description element creates the region's description, sets its position and
                // visibility from attributes, and hands its content to the description's FromXml.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "description")
                {
                    region.CreateDescription();
                    if (!string.IsNullOrEmpty(reader.GetAttribute("position")))
                        region.DescriptionLocation = (ElementPosition)Enum.Parse(typeof(ElementPosition), reader.GetAttribute("position"), true);
                    // Convert.ToBoolean of a missing attribute gives false, so a description
                    // without an active attribute is hidden.
                    region.ShowDescription = Convert.ToBoolean(reader.GetAttribute("active"));

                    RegionFromXml(region.Description, reader, new FileParsingContext(context.SessionProfile));
                    // Skip moves past the rest of the description element from wherever FromXml
                    // left the reader.
                    reader.Skip();
                    continue;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.Name == "e")
                {
                    currentItemType = reader.GetAttribute("type");
                    // args is read only when the element has more than one attribute; otherwise
                    // the last value stays.
                    if (reader.AttributeCount > 1)
                        itemArgs = Convert.ToInt32(reader.GetAttribute("args"));

                    itemTypeString = (reader.GetAttribute("style") == "string");
                    itemTypeUnit = (reader.GetAttribute("style") == "unit");

                    // An empty e element still gives a term: "" for a string, ' for a unit, and #
                    // for any other element.
                    if (reader.IsEmptyElement)
                    {
                        if (itemTypeString)
                            tempTerms.Add(new Term("\"\"", TermType.Operand, 0));
                        else
                            if (itemTypeUnit)
                                tempTerms.Add(new Term("'", TermType.Operand, 0));
                            else
                                tempTerms.Add(new Term("#", TermType.Operand, 0));
                    }
                    else
                    {
                        // The term for a non-empty element is added when its text or whitespace
                        // node arrives, using the type and style stored here.
                        waitsText = true;
                    }

                    continue;
                }

                // A nested input section fills mathData.Input. Its end tag ends only the nested
                // call, and reading here continues after it.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "input")
                {
                    mathData.Input = ReadMathExpressionFromXML(reader, functionTypeOpen, tagName, ref mathData, region, context, parsingContext);
                    continue;
                }

                // A nested contract section fills mathData.Contract in the same way as input.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "contract")
                {
                    mathData.Contract = ReadMathExpressionFromXML(reader, functionTypeOpen, tagName, ref mathData, region, context, parsingContext);
                    continue;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.Name == "result")
                {
                    // The action attribute sets the calculation type before the result terms are
                    // read. A missing or unknown action gives Default.
                    switch (reader.GetAttribute("action"))
                    {
                        case "numeric":
                            mathData.CalculateType = OptimizationType.Numeric;
                            break;
                        case "symbolic":
                            mathData.CalculateType = OptimizationType.Symbolic;
                            break;
                        default:
                            mathData.CalculateType = OptimizationType.Default;
                            break;
                    }
                    mathData.Result = ReadMathExpressionFromXML(reader, functionTypeOpen, tagName, ref mathData, region, context, parsingContext);
                    continue;
                }

                // Ends on the end tag of the region tag or of any nested section, returning the
                // terms gathered at this level.
                if (reader.NodeType == XmlNodeType.EndElement &&
                                   (reader.Name.ToLower() == tagName || reader.Name.ToLower() == "input" || reader.Name.ToLower() == "contract" || reader.Name.ToLower() == "result"))
                    break;

                if (reader.NodeType == XmlNodeType.Text || waitsText && reader.NodeType == XmlNodeType.Whitespace)
                {
                    // The pending value is taken here; a later whitespace node is no longer
                    // treated as an element's value.
                    waitsText = false;
                    // Text is mapped to a term by the type attribute of the last e element. An
                    // unknown type adds no term.
                    switch (currentItemType)
                    {
                        case "operand":
                            {
                                string value = GetNormalizedName(reader.Value, itemTypeString, itemTypeUnit, context, parsingContext);
                                tempTerms.Add(new Term(value, TermType.Operand, 0));
                                continue;
                            }
                        case "operator":
                            {
                                string value = reader.Value;
                                // Stored operators become the internal ones. "=" marks a numeric
                                // calculation, "—" becomes "=" and marks a symbolic one, "←"
                                // becomes ":" and "~" becomes "¬".
                                if (reader.Value == "=")
                                    mathData.CalculateType = OptimizationType.Numeric;
                                else if (reader.Value == "—")
                                {
                                    mathData.CalculateType = OptimizationType.Symbolic;
                                    value = "=";
                                }
                                else if (reader.Value == "←")
                                    value = ":";
                                else if (reader.Value == "~")
                                    value = "¬";
                                else if (reader.Value == "%" && parsingContext.Version <= new Version(0, 97, 5582))
                                    value = "∓";
                                // The operator's argument count comes from the e element's args,
                                // or from the previous element when args was not read.
                                tempTerms.Add(new Term(value, TermType.Operator, itemArgs));
                                continue;
                            }
                        case "function":
                            {
                                // Function names go through the same normalization as operands,
                                // with the args count as their arity.
                                string value = GetNormalizedName(reader.Value, itemTypeString, itemTypeUnit, context, parsingContext);
                                tempTerms.Add(new Term(value, TermType.Function, itemArgs));
                                continue;
                            }
                        case "bracket":
                            {
                                // A bracket always becomes "(" with one argument, whatever its
                                // text.
                                tempTerms.Add(new Term("(", TermType.Bracket, 1));
                                continue;
                            }
                    }
                }
            }
            // Returns only the terms read at this level. Terms from nested input, contract and
            // result sections were stored in mathData instead.
            return tempTerms;
        }
    }
}
