/*
 * Serializes a worksheet's regions to the XML document format, optionally preceded by a settings
 * block with identity, per-language metadata, calculation options, page layout, background images
 * and dependencies. WriteXML writes the prolog and root, then hands the enumerator to
 * WriteRegionsOneByOne. That method walks the enumerator once and recurses at each area start, so
 * enclosed regions nest inside the area's region element until the matching terminator.
 * Password-protected areas instead serialize their enclosed regions into a separate in-memory
 * document, pass it through an Archiver and embed the result as base64. All writes share one
 * FileParsingContext, whose Language is reset before each translated part is serialized.
 */
using System.Xml;
using System.Drawing;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Control;
using TalviMex.Manager;
using System.IO;
using System;
using Expression = TalviMex.Manager.Expression;

namespace TalviMexFileType
{
    /// <summary>
    /// Holds no fields; each WriteXML call builds its own XmlTextWriter and parsing context, so one
    /// instance can be reused.
    /// </summary>
    internal class SaveFile
    {
        /// <summary>
        /// Writes the whole document to stream and flushes it, but never closes the XmlTextWriter,
        /// since closing it would also close the caller's stream, which the compressed save path
        /// rewinds afterwards. When context.outside is set, this call also changes context: it
        /// bumps Revision and sorts Dependencies in place.
        /// </summary>
        public void WriteXML(System.IO.Stream stream, RegionsEnumerator regions, FileContext context, System.Xml.Formatting formatting)
        {
            XmlTextWriter writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);

        
			// Formatting is set to Indented in every case; None only sets the indentation width to
			// zero, so elements still start on new lines.
			if (formatting == System.Xml.Formatting.None)
                writer.Indentation = 0;
			writer.Formatting = System.Xml.Formatting.Indented;

            // Passing true writes standalone="yes" in the XML declaration.
            writer.WriteStartDocument(true);

            // Records the writing application's title and version in a processing instruction
            // placed before the root element.
            writer.WriteProcessingInstruction("application", "progid=\"" + GlobalProfile.Info.Title + "\" version=\"" + GlobalProfile.Info.Version.ToString() + "\"");

            // regions
            writer.WriteStartElement("regions", "http://talvimex.info/schemas/worksheet/1.0");


            // settings
            Point regionsLocation;
            // Only a full-worksheet save (outside) writes the settings block; otherwise only
            // regions are written, with positions relative to their bounds.
            if(context.outside)
            {
                writer.WriteStartElement("settings");
                writer.WriteAttributeString("dpi", GlobalProfile.ScreenDpi.ToString());
                // The element is written only for non-editable worksheets, so its value is always
                // "false"; its absence means editable.
                if (context.worksheetStatus != WorksheetEditStatus.Editable)
                    writer.WriteElementString("editable", (context.worksheetStatus == WorksheetEditStatus.Editable).ToString().ToLower());
					
                if (!string.IsNullOrEmpty(context.Shortcut))
                    writer.WriteElementString("shortcut", context.Shortcut);
					
                writer.WriteStartElement("identity");
                // The "D" format gives the 32 hex digits separated by hyphens, without braces.
                writer.WriteElementString("id", context.Id.ToString("D"));

                //only increment the revision of the document one time
                if (context.Revision < int.MaxValue)
                    context.Revision += 1;

                // The guard above keeps the increment from overflowing; at int.MaxValue the same
                // revision is written again.
                writer.WriteElementString("revision", context.Revision.ToString());
                writer.WriteEndElement();
            
                // Languages are visited from the last available one to the first, and only those
                // with an entry in context.MetaData produce a metadata element; empty fields are
                // left out rather than written as empty elements.
                for (int i = GlobalProfile.AvailableLanguages.GetLength(0) - 1; i >= 0; i--)
                {
                    String translation = GlobalProfile.AvailableLanguages[i].Abbr;

                    WorksheetInfo worksheetInfo;
                    if (!context.MetaData.TryGetValue(translation, out worksheetInfo))
                        continue;

                    writer.WriteStartElement("metadata");

                    writer.WriteAttributeString("lang", translation.ToLower());

                    if (!string.IsNullOrEmpty(worksheetInfo.Title))
                        writer.WriteElementString("title", worksheetInfo.Title);

                    if (!string.IsNullOrEmpty(worksheetInfo.Author))
                        writer.WriteElementString("author", worksheetInfo.Author);

                    if (!string.IsNullOrEmpty(worksheetInfo.Translator))
                        writer.WriteElementString("translator", worksheetInfo.Translator);

                    if (!string.IsNullOrEmpty(worksheetInfo.Description))
                        writer.WriteElementString("description", worksheetInfo.Description);

                    if (!string.IsNullOrEmpty(worksheetInfo.Company))
                        writer.WriteElementString("company", worksheetInfo.Company);

                    if (!string.IsNullOrEmpty(worksheetInfo.Keywords))
                        writer.WriteElementString("keywords", worksheetInfo.Keywords);

                    writer.WriteEndElement();
                }
     
                writer.WriteStartElement("calculation");
                // These calculation options come from the session profile, except fractions, which
                // come from the global profile.
                writer.WriteElementString("precision", context.SessionProfile.DecimalPlaces.ToString());
                writer.WriteElementString("exponentialThreshold", context.SessionProfile.ExponentialThreshold.ToString());
                writer.WriteElementString("trailingZeros", context.SessionProfile.TrailingZeros.ToString().ToLower());
                writer.WriteElementString("significantDigitsMode", context.SessionProfile.SignificantDigits.ToString().ToLower());
                writer.WriteElementString("roundingMode", ((int)context.SessionProfile.RoundingMode).ToString());
                // Maps the three FractionsType cases: Auto to "auto", Fraction to "fraction", and
                // any other value to "decimal".
                writer.WriteElementString("fractions", GlobalProfile.FractionsTypeNumeric == FractionsType.Auto ? "auto" : GlobalProfile.FractionsTypeNumeric == FractionsType.Fraction ? "fraction" : "decimal");
                writer.WriteEndElement();

                writer.WriteStartElement("pageModel");
                // active is derived from the view mode and is true only for PrintingBounds; the
                // numeric mode is written next to it.
                writer.WriteAttributeString("active", (context.PageModel.Mode == PageModelViewMode.PrintingBounds).ToString().ToLower());
                writer.WriteAttributeString("viewMode", ((int)context.PageModel.Mode).ToString());
                writer.WriteAttributeString("printGrid", context.PageModel.PrintGrid.ToString());
                writer.WriteAttributeString("printAreas", context.PageModel.PrintAreas.ToString());
                writer.WriteAttributeString("simpleEqualsOnly", context.PageModel.SimpleEqualsOnly.ToString().ToLower());
                writer.WriteAttributeString("printBackgroundImages", context.PageModel.PrintBackgroundImages.ToString().ToLower());

                writer.WriteStartElement("paper");
                writer.WriteAttributeString("id", context.PageModel.PaperId.ToString());
                writer.WriteAttributeString("orientation", context.PageModel.Orientation.ToString());
                writer.WriteAttributeString("width", context.PageModel.Size.Width.ToString());
                writer.WriteAttributeString("height", context.PageModel.Size.Height.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("margins");
                writer.WriteAttributeString("left", context.PageModel.Margins.Left.ToString());
                writer.WriteAttributeString("right", context.PageModel.Margins.Right.ToString());
                writer.WriteAttributeString("top", context.PageModel.Margins.Top.ToString());
                writer.WriteAttributeString("bottom", context.PageModel.Margins.Bottom.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("header");
                writer.WriteAttributeString("alignment", context.PageModel.Header.Alignment.ToString());
                // Header and footer colours go through ColorToWebColor, the same conversion used
                // for region colours.
                writer.WriteAttributeString("color", GlobalProfile.ColorToWebColor(context.PageModel.Header.Color));
                writer.WriteString(context.PageModel.Header.Text);
                writer.WriteEndElement();

                writer.WriteStartElement("footer");
                writer.WriteAttributeString("alignment", context.PageModel.Footer.Alignment.ToString());
                writer.WriteAttributeString("color", GlobalProfile.ColorToWebColor(context.PageModel.Footer.Color));
                writer.WriteString(context.PageModel.Footer.Text);
                writer.WriteEndElement();

                writer.WriteStartElement("backgrounds");
                // The general background image, if present, is an image element without a page
                // attribute.
                if (context.PagesOptions.General.Exists)
                {
                    writer.WriteStartElement("image");
                    WriteImage(writer, context.PagesOptions.General);
                    writer.WriteEndElement();
                }                
                foreach (KeyValuePair<int, PageOptions> pageOption in context.PagesOptions.Pages)
                {
                    writer.WriteStartElement("image");
                    // Page keys are zero-based in memory and one-based in the file: key 0 is
                    // written as page="1". A page entry whose image doesn't exist still gets an
                    // empty image element that carries only its page number.
                    writer.WriteAttributeString("page", (pageOption.Key + 1).ToString());  
                    if (pageOption.Value.Exists)
                        WriteImage(writer, pageOption.Value);    
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteEndElement();



            
               // dependencies
                writer.WriteStartElement("dependencies");

                // The writing application itself is always listed first, ahead of the context's
                // dependencies.
                writer.WriteStartElement("assembly");
                writer.WriteAttributeString("name", GlobalProfile.Info.Title);
                writer.WriteAttributeString("version", GlobalProfile.Info.Version.ToString());
                writer.WriteAttributeString("guid", GlobalProfile.Info.PublicGuid.ToString());
                writer.WriteEndElement();

                // Sorts the context's own list in place, so the caller sees the new order too.
                context.Dependencies.Sort();

                foreach (AssemblyInfo info in context.Dependencies)
                {
                    writer.WriteStartElement("assembly");
                    writer.WriteAttributeString("name", info.Title);
                    writer.WriteAttributeString("version", info.Version.ToString());
                    writer.WriteAttributeString("guid", info.PublicGuid.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                // Closes settings; dependencies are nested inside it.
                writer.WriteEndElement();

            }
            
            // For a partial save, the origin of the regions bounds is subtracted from every
            // position. For example, a region at (120, 300) with bounds at (100, 250) is written
            // as left=20 top=50. A full save keeps absolute coordinates.
            regionsLocation = Point.Empty;
            if (!context.outside)
                regionsLocation = context.RegionsBounds.Location;
            
            // One parsing context is shared by every region written below; its Language is
            // overwritten for each translated part.
            FileParsingContext parsingContext = new FileParsingContext(context.SessionProfile);
             // Passing fromStartArea as false means a terminator at top level does not stop the
             // walk, so every remaining region is written.
             WriteRegionsOneByOne(writer, regions, parsingContext,false,regionsLocation);
            writer.WriteEndElement();        
    		writer.Flush();
        }
		
		/// <summary>
		/// Adds a size attribute and the image, PNG-encoded and written as base64 text, to the
		/// element the caller has opened and will close.
		/// </summary>
		private void WriteImage(XmlTextWriter writer, PageOptions options)
        {
            writer.WriteAttributeString("size", options.ImageSize.ToString());
            byte[] buffer;
            using (var stream = new MemoryStream())
            {
                // The image copy is disposed right after encoding; only its PNG bytes are kept.
                using (var image = options.GetImageCopy())
                {
                    BitmapUtility.BitmapToPngStream(image, stream);
                }
                buffer = stream.ToArray();
            }
            writer.WriteBase64(buffer, 0, buffer.Length);
        }
		
		/// <summary>
		/// Writes one region element per enumerator step. When called for an area start
		/// (fromStartArea true), it returns right after writing the matching terminator, so the
		/// caller continues with the region that follows it; otherwise it runs until the enumerator
		/// is exhausted. For example, with Top, A, B, End, C at top level, the recursive call
		/// writes A, B and End inside Top's region element, and the outer loop then writes C.
		/// </summary>
		private void WriteRegionsOneByOne(XmlTextWriter writer, RegionsEnumerator regions, FileParsingContext parsingContext, bool fromStartArea, Point regionsLocation)
        {
            bool areaEnded = false;

            // areaEnded is tested before MoveNext, so once a terminator ends a nested walk the
            // shared enumerator is not advanced past the region that follows.
            while (!areaEnded && regions.MoveNext())
            {
                RegionBase region = regions.Current;
				
                writer.WriteStartElement("region");                
                // The id comes from the enumerator's CurrentIndex; nested and protected areas
                // consume the same enumerator.
                writer.WriteAttributeString("id", System.Convert.ToString(regions.CurrentIndex));
                // Area regions carry only a vertical position; left, width and height are written
                // for other regions only.
                if (!(region is AreaRegion))
                {                        
                    writer.WriteAttributeString("left", System.Convert.ToString(regions.AbsoluteLocation.X - regionsLocation.X));
                }
                writer.WriteAttributeString("top", System.Convert.ToString(regions.AbsoluteLocation.Y - regionsLocation.Y));
                if (!(region is AreaRegion))
                {
                    writer.WriteAttributeString("width", System.Convert.ToString(region.BaseSize.Width));
                    writer.WriteAttributeString("height", System.Convert.ToString(region.BaseSize.Height));
                }
                // border is written only when true; its absence means no border.
                if (region.Border)
                    writer.WriteAttributeString("border", region.Border.ToString().ToLower());
                writer.WriteAttributeString("color", GlobalProfile.ColorToWebColor(region.TextColor));
                writer.WriteAttributeString("bgColor", GlobalProfile.ColorToWebColor(region.BackColor));                

                if (region is AreaRegion)
                {
                    writer.WriteStartElement("area");
                    // A single area is self-contained: it is marked collapsed, gets its titles and
                    // consumes no following regions.
                    if (((AreaRegion)region).Single)
                    {
                        writer.WriteAttributeString("single", "true");
                        writer.WriteAttributeString("collapsed", "true");
                        MakeAreaDescription((AreaRegion)region, writer, parsingContext);
                        writer.WriteEndElement();
                    }
                    else if (((AreaRegion)region).Top)
                    {
                        writer.WriteAttributeString("collapsed", ((AreaRegion)region).Collapsed.ToString().ToLower());
                        // evaluate is written only when it is false.
                        if (!((AreaRegion)region).Evaluable)
                            writer.WriteAttributeString("evaluate", "false");
                        
                       
                        // Without a password, the area element is closed first. The recursive call
                        // then writes the enclosed regions as further children of this region
                        // element, after the area element.
                        if (string.IsNullOrEmpty(((AreaRegion)region).Password))
                        {
                            MakeAreaDescription((AreaRegion)region, writer, parsingContext);
                            writer.WriteEndElement();
                            WriteRegionsOneByOne(writer, regions, parsingContext, true,regionsLocation);
                        }
                        else
                        {
                            // With a password, the enclosed regions are written to a separate
                            // in-memory XML document with its own regions root, so none of them
                            // appear as elements in the main output. The recursive call still
                            // consumes them from the shared enumerator up to the terminator.
                            writer.WriteAttributeString("protected", "true");
                            MakeAreaDescription((AreaRegion)region, writer, parsingContext);
                            writer.WriteEndElement();
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                using (XmlTextWriter innerWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8))
                                {
                                    innerWriter.WriteStartDocument(true);
                                    innerWriter.WriteStartElement("regions", "http://talvimex.info/schemas/worksheet/1.0");
                                    WriteRegionsOneByOne(innerWriter, regions, parsingContext, true,regionsLocation);
                                    innerWriter.WriteEndElement();
                                    innerWriter.Flush();

                                    memoryStream.Flush();
                                    // Rewinds the inner document so the archiver reads it from the
                                    // beginning.
                                    memoryStream.Position = 0;
                                    
                                    using (MemoryStream targetStream = new MemoryStream())
                                    {
                                        byte[] archiveBytes;
                                        using (Archiver archiver = Archiver.Create(targetStream, string.Empty))
                                        {
                                            // The area's password and the inner document are
                                            // handed to the archiver in one AddStream call,
                                            // timestamped with the current time.
                                            archiver.AddStream(((AreaRegion)region).Password, memoryStream, DateTime.Now, string.Empty);
                                            archiver.Flush();
                                            targetStream.Flush();
                                            targetStream.Position = 0;
                                            // The archive bytes are copied out after the
                                            // archiver's Flush, while it is still open.
                                            archiveBytes = new byte[targetStream.Length];
                                            targetStream.Read(archiveBytes, 0, archiveBytes.Length);
                                        }
                                        // The archive is embedded as base64 inside a CDATA section
                                        // of the region element.
                                        writer.WriteCData(Convert.ToBase64String(archiveBytes));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any area that is neither single nor top is written as a terminator.
                        writer.WriteAttributeString("terminator", "true");
                        writer.WriteEndElement();
                        // A terminator ends the walk only inside a recursive call; at top level it
                        // is written and the loop continues.
                        areaEnded = fromStartArea;
                    }
                }
                else
                {                    
                    if (region is IRegionWithEditableText)
                        writer.WriteAttributeString("fontSize", region.FontHeight.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
                    // showInputData is written only when input data is hidden.
                    if (region is IRegionWithInputData && !((IRegionWithInputData)region).InputDataVisibility)
                        writer.WriteAttributeString("showInputData", ((IRegionWithInputData)region).InputDataVisibility.ToString());
                    if (region is RegionTranslatable)
                    {
                        RegionTranslatable regionTranslated = (RegionTranslatable)region;

                        // Writes one child element per language the region has a translation for,
                        // last available language first. Language is set before each one so the
                        // region serializes that language's text.
                        for (int i = GlobalProfile.AvailableLanguages.GetLength(0) - 1; i >= 0; i--)
                        {
                            if (regionTranslated.ContainsTranslationValue(GlobalProfile.AvailableLanguages[i].Abbr))
                            {
                                writer.WriteStartElement(Worksheet.RegionTagName(region));
                                writer.WriteAttributeString("lang", GlobalProfile.AvailableLanguages[i].Abbr.ToLower());
                                parsingContext.Language = GlobalProfile.AvailableLanguages[i].Abbr;
                                RegionToXml(regionTranslated, writer, parsingContext);
                                writer.WriteEndElement();
                            }
                        }
                    }
                    else if (region is RegionEvaluable)
                    {
                        RegionEvaluable regionEvaluable = (RegionEvaluable)region;

                        writer.WriteStartElement(Worksheet.RegionTagName(region));
                        
                        // optimize is written only when Expression.IndexOf finds no "=" operator
                        // term in the expression and the optimization is not Symbolic.
                        if (Expression.IndexOf(regionEvaluable.Terms, new Term[] { new Term("=", TermType.Operator, 2) }) == -1 && regionEvaluable.Optimization != OptimizationType.Symbolic)
                            writer.WriteAttributeString("optimize", ((int)regionEvaluable.Optimization).ToString());
                        
                        
                        if (!regionEvaluable.Evaluable)
                            writer.WriteAttributeString("evaluate", regionEvaluable.Evaluable.ToString().ToLower());
                        // The error code is written as its integer value, and only when there is
                        // an error.
                        if (regionEvaluable.ErrorId != Errors.NoError)
                            writer.WriteAttributeString("error", ((int)regionEvaluable.ErrorId).ToString());

                        RegionToXml(region, writer, parsingContext);
                        if (regionEvaluable.Description != null)
                        {
                            // Descriptions follow the region's own content, one element per
                            // translated language, each repeating the shared active and position
                            // settings.
                            for (int i = GlobalProfile.AvailableLanguages.GetLength(0) - 1; i >= 0; i--)
                            {
                                if (regionEvaluable.Description.ContainsTranslationValue(GlobalProfile.AvailableLanguages[i].Abbr))
                                {
                                    writer.WriteStartElement("description");
                                    writer.WriteAttributeString("active", regionEvaluable.ShowDescription.ToString().ToLower());
                                    writer.WriteAttributeString("position", regionEvaluable.DescriptionLocation.ToString());
                                    writer.WriteAttributeString("lang", GlobalProfile.AvailableLanguages[i].Abbr.ToLower());
                                    parsingContext.Language = GlobalProfile.AvailableLanguages[i].Abbr;
                                    RegionToXml(regionEvaluable.Description, writer, parsingContext);
                                    writer.WriteEndElement();
                                }
                            }
                        }
                        // WriteMath receives the enumerator as well as the writer; its output goes
                        // inside the region's element, before that element is closed.
                        regionEvaluable.WriteMath(writer, regions);
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement(Worksheet.RegionTagName(region));
                        RegionToXml(region, writer, parsingContext);
                        writer.WriteEndElement();
                    }
                }

                // Region metadata is written after the content and, for areas, after any nested
                // regions, as the last child of the region element.
                if (region.MetaData.Count > 0)
                {
                    writer.WriteStartElement("metadata");

                    foreach (RegionBase.RegionMetaData tag in region.MetaData)
                    {
                        writer.WriteStartElement("value");
                        // lang is optional for each value; name and text are always written.
                        if (!string.IsNullOrEmpty(tag.Language)) writer.WriteAttributeString("lang", tag.Language);
                        writer.WriteAttributeString("name", tag.Name);
                        writer.WriteString(tag.Value);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }
		
		private void RegionToXml(RegionBase region, XmlTextWriter writer, FileParsingContext parsingContext)
        {
            // Any exception from a region's own serialization is caught and discarded, so one
            // failing region does not abort the save.
            try { region.ToXml(writer, parsingContext); }
            catch { }
        }
        /// <summary>
        /// Writes one title element per language in which the area's label has a translation,
        /// setting the shared Language before each one.
        /// </summary>
        private void MakeAreaDescription(AreaRegion control, System.Xml.XmlTextWriter writer, FileParsingContext parsingContext)
        {
            int i;
            RegionTranslatable label = control.LabelRegion;
            for (i = GlobalProfile.AvailableLanguages.GetLength(0) - 1; i >= 0; i--)
            {
                if (label.ContainsTranslationValue(GlobalProfile.AvailableLanguages[i].Abbr))
                {
                    writer.WriteStartElement("title");
                    writer.WriteAttributeString("lang", GlobalProfile.AvailableLanguages[i].Abbr.ToLower());
                    parsingContext.Language = GlobalProfile.AvailableLanguages[i].Abbr;
                    RegionToXml(label, writer, parsingContext);
                    writer.WriteEndElement();
                }
            }
        }
	}
}
